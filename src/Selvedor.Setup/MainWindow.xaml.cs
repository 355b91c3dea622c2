/*
 * Runs either a per-user install of Selvedor or the apply step of an update, with the constructor
 * choosing the mode from command-line arguments. In update mode it hides the options and, once
 * loaded, waits for the given process to exit, passes the --apply value to Installer.ApplyApp for
 * the target directory, then relaunches. Otherwise the Install button or a /S or /silent switch
 * starts the install. Installer's progress callbacks go through the Dispatcher to SetProgress.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Selvedor.Setup;

public partial class MainWindow : Window
{
    private readonly string _installDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Selvedor");
    private bool _busy;

    public MainWindow()
    {
        InitializeComponent();
        PathLabel.Text = $"Installs for you only, in {_installDir}";

        // Selvedor hands this window a downloaded update with --apply (and optionally
        // --dir and --pid); /S or /silent installs without asking.
        var args = Environment.GetCommandLineArgs();
        var apply = Arg(args, "--apply");
        if (apply is not null)
        {
            var dir = Arg(args, "--dir") ?? _installDir;
            // A missing or non-numeric --pid becomes 0, which is passed to
            // Installer.WaitForExitAsync unchanged.
            var pid = int.TryParse(Arg(args, "--pid"), out var p) ? p : 0;
            TitleText.Text = "Updating Selvedor";
            LeadText.Text = "Selvedor reopens by itself in a moment.";
            OptionsCard.Visibility = Visibility.Collapsed;
            InstallButton.Visibility = Visibility.Collapsed;
            // Work starts on Loaded rather than in the constructor, so the window is already
            // showing and can display progress.
            Loaded += async (_, _) => await RunUpdateAsync(apply, dir, pid);
        }
        else if (args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                               a.Equals("/silent", StringComparison.OrdinalIgnoreCase)))
        {
            Loaded += async (_, _) => await RunInstallAsync(silent: true);
        }
    }

    private static string? Arg(string[] args, string name)
    {
        var idx = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Takes the value after the first case-insensitive match. A name given last with no value
        // yields null, so a bare "--apply" falls through to install mode.
        return idx >= 0 && idx + 1 < args.Length ? args[idx + 1] : null;
    }

    private async void Install_Click(object sender, RoutedEventArgs e) => await RunInstallAsync();

    private async Task RunInstallAsync(bool silent = false)
    {
        // Stops a click from overlapping a silent run or an earlier click. The flag is cleared
        // only on failure, so a finished install stays locked.
        if (_busy) return;
        _busy = true;
        InstallButton.IsEnabled = false;
        DesktopShortcut.IsEnabled = false;
        LaunchAfter.IsEnabled = false;

        try
        {
            var desktop = DesktopShortcut.IsChecked == true;
            var launch = LaunchAfter.IsChecked == true;

            SetProgress(2, "Preparing…");
            await Installer.InstallAsync(_installDir, desktop,
                (pct, msg) => Dispatcher.Invoke(() => SetProgress(pct, msg)));

            SetProgress(100, "Selvedor is installed.");
            // Silent installs always launch the app, whatever the checkbox says.
            if (launch || silent) Installer.Launch(_installDir);

            if (silent)
            {
                Application.Current.Shutdown();
                return;
            }

            InstallButton.Content = "Close";
            // Swapping the handler makes the button close the window instead of starting another
            // install.
            InstallButton.Click -= Install_Click;
            InstallButton.Click += (_, _) => Close();
            InstallButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            SetProgress(0, ex.Message);
            InstallButton.IsEnabled = true;
            DesktopShortcut.IsEnabled = true;
            LaunchAfter.IsEnabled = true;
            InstallButton.Content = "Try again";
            _busy = false;
        }
    }

    /// <summary>
    /// Runs when Selvedor downloaded an update and handed it over: waits for the
    /// app to close, replaces its files, then reopens Selvedor.
    /// </summary>
    private async Task RunUpdateAsync(string zip, string dir, int pid)
    {
        try
        {
            SetProgress(10, "Waiting for Selvedor to close…");
            await Installer.WaitForExitAsync(pid);

            // Task.Run keeps the window responsive while ApplyApp works.
            await Task.Run(() => Installer.ApplyApp(zip, dir,
                (pct, msg) => Dispatcher.Invoke(() => SetProgress(pct, msg))));

            SetProgress(100, "Updated.");
            Installer.Launch(dir);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            SetProgress(0, "The update could not be installed: " + ex.Message + " Selvedor keeps the version you had.");
            // On failure the app is still relaunched from dir, but the window stays open to show
            // the error.
            Installer.Launch(dir);
        }
    }

    private void SetProgress(double value, string status)
    {
        Progress.Value = value;
        StatusText.Text = status;
    }
}
