/*
 * Installs the product for the current user, either by unpacking a zip found beside the running
 * setup or, failing that, by reading a release from the update feed and downloading the speech
 * engine and app packages. Both paths go through Extract, which reports progress as a slice of a
 * 0–100 range; each stage passes its own start and end percentages. Once the files are in place,
 * InstallAsync writes an uninstall script, creates shortcuts through WScript.Shell and records an
 * uninstall entry in the per-user registry. ApplyApp reuses Extract to update an existing install,
 * and WaitForExitAsync lets a caller wait for a running copy to release its files. The static
 * Version field is shared: it starts as setup's own version, and the online path overwrites it
 * before RegisterUninstall reads it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Selvedor.Licensing;

namespace Selvedor.Setup;

/// <summary>
/// Installs Selvedor for the current user, applies app updates in place and registers the
/// install with Windows so it can be uninstalled.
/// </summary>
internal static class Installer
{
    private const string ProductName = "Selvedor";
    private const string Publisher = "Selvedor";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Selvedor";
    private static string Downloads =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvedor", "downloads");

    private static string Version = typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>
    /// Offline installs report 10–70 and then jump to 95. Online installs use 4, then 5–55, 55–75,
    /// 75–85 and 85–92. Throws InvalidOperationException with a message for the user when the feed
    /// returns nothing, a download returns null, or Selvedor.exe is absent after unpacking.
    /// </summary>
    public static async Task InstallAsync(string installDir, bool desktopShortcut, Action<double, string> progress)
    {
        Directory.CreateDirectory(installDir);
        // A local package takes priority, so an install from it never contacts the feed.
        string? offline = OfflinePayload();
        if (offline != null)
        {
            progress(10, "Copying files from the package next to Setup…");
            await Task.Run(() => Extract(offline, installDir, progress, 10, 70));
        }
        else
        {
            progress(4, "Checking downloads.vendor.example…");
            UpdateRelease? release = await UpdateFeed.FetchAsync();
            if (release == null) throw new InvalidOperationException(
                "Setup could not reach downloads.vendor.example. Check the internet connection and try again.");

            string marker = Path.Combine(installDir, "speech.version");
            // The installed speech engine is kept only when the marker matches the release's
            // speech version and each model folder holds at least one of its model files, full
            // precision or int8. Any miss forces a fresh download.
            bool haveSpeech = File.Exists(marker)
                              && File.ReadAllText(marker).Trim() == release.SpeechVersion.ToString()
                              && new[] { "encoder.onnx", "encoder.int8.onnx" }.Any(f =>
                                  File.Exists(Path.Combine(installDir, "Models", "english-ear", f)))
                              && new[] { "medical-ear.onnx", "medical-ear.int8.onnx" }.Any(f =>
                                  File.Exists(Path.Combine(installDir, "Models", "medical-ear", f)));
            if (!haveSpeech)
            {
                // A download fraction of 0.4 shows as 5 + 50 × 0.4 = 25 on the overall bar.
                string? speech = await UpdateFeed.DownloadAsync(release.Speech, Downloads,
                    new Progress<double>(f => progress(5 + 50 * f, $"Downloading the speech engine… {f:P0}")));
                if (speech == null) throw new InvalidOperationException(
                    "The speech engine download was damaged. Try again.");
                progress(55, "Unpacking the speech engine…");
                // Extract only adds and overwrites files, so the old engine folders are removed
                // first; otherwise files dropped from a newer engine package would remain.
                foreach (string folder in new[] { "Runtime", "Models", "workers" })
                {
                    string dir = Path.Combine(installDir, folder);
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                }
                await Task.Run(() => Extract(speech, installDir, progress, 55, 75));
                // Last, so a marker is only ever left behind once the files it describes are whole.
                File.WriteAllText(marker, release.SpeechVersion.ToString());
                TryDelete(speech);
            }

            // Scaled as 75 + 10 × f, this download fills 75–85, leaving 85–92 for unpacking.
            string? app = await UpdateFeed.DownloadAsync(release.AppForThisPC, Downloads,
                new Progress<double>(f => progress(75 + 10 * f, $"Downloading Selvedor {release.Version}… {f:P0}")));
            if (app == null) throw new InvalidOperationException(
                "The Selvedor download was damaged. Try again.");
            await Task.Run(() => Extract(app, installDir, progress, 85, 92));
            // Replaces setup's own version with the release version, so the registry records the
            // version actually unpacked.
            Version = release.Version;
            TryDelete(app);
        }

        string exe = Path.Combine(installDir, "Selvedor.exe");
        if (!File.Exists(exe)) throw new InvalidOperationException("Selvedor.exe is missing from the install package.");

        progress(95, "Creating shortcuts…");
        // The script is written before the shortcuts, so CreateShortcut finds the file and uses
        // the install folder as the working directory for the uninstall shortcut.
        WriteUninstallScript(installDir);
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", ProductName);
        Directory.CreateDirectory(startMenu);
        CreateShortcut(Path.Combine(startMenu, $"{ProductName}.lnk"), exe, ProductName);
        CreateShortcut(Path.Combine(startMenu, "Uninstall Selvedor.lnk"), BuildUninstallCommand(installDir), "Uninstall Selvedor");
        if (desktopShortcut)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            CreateShortcut(Path.Combine(desktop, $"{ProductName}.lnk"), exe, ProductName);
        }

        progress(97, "Registering uninstall…");
        RegisterUninstall(installDir, exe);
    }

    /// <summary>
    /// Put a downloaded Selvedor package on top of an install that is already there.
    /// </summary>
    public static void ApplyApp(string zip, string installDir, Action<double, string> progress)
    {
        // An update is applied only to a folder that already holds Selvedor.exe.
        if (!File.Exists(Path.Combine(installDir, ProductName + ".exe")))
            throw new InvalidOperationException("Selvedor is not installed in that folder.");
        Extract(zip, installDir, progress, 20, 95);
        Version = typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? Version;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKey, writable: true);
            // DisplayVersion is taken from the unpacked exe's product version. It is left
            // unchanged when the exe has none or the key does not exist.
            string? now = ReadVersion(installDir);
            if (now != null)
            {
                key?.SetValue("DisplayVersion", now);
            }
        }
        catch { /* it is still working */ }
        TryDelete(zip);
    }

    public static async Task WaitForExitAsync(int pid)
    {
        // A non-positive id means there is no process to wait for.
        if (pid <= 0) return;
        try
        {
            using Process p = Process.GetProcessById(pid);
            // A process still running after 30 seconds is killed and then awaited without a
            // timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try { await p.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { p.Kill(); await p.WaitForExitAsync(); }
        }
        catch (ArgumentException) { /* already gone */ }
        await Task.Delay(500); // let the files unlock
    }

    private static string? ReadVersion(string installDir)
    {
        string exe = Path.Combine(installDir, ProductName + ".exe");
        // Build metadata after a plus sign is dropped, so 1.4.2+abc becomes 1.4.2; returns null if
        // the exe or its product version is missing.
        return File.Exists(exe)
            ? FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0]
            : null;
    }

    private static void Extract(string zip, string installDir, Action<double, string> progress, double from, double to)
    {
        using var archive = ZipFile.OpenRead(zip);
        // Entries with an empty Name are folder records and are skipped; each file's folder is
        // created from its own path.
        List<ZipArchiveEntry> entries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
        // The trailing separator stops a sibling such as C:\App2 from passing the prefix check for
        // C:\App.
        string root = Path.GetFullPath(installDir) + Path.DirectorySeparatorChar;
        for (int i = 0; i < entries.Count; i++)
        {
            string dest = Path.GetFullPath(Path.Combine(installDir, entries[i].FullName.Replace('/', Path.DirectorySeparatorChar)));
            // An entry whose resolved path falls outside the install folder is skipped without an
            // error.
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // refuse path traversal
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entries[i].ExtractToFile(dest, overwrite: true);
            // Progress is reported on every 50th entry and on the last. With 200 entries and a
            // 20–95 range, index 100 reports 20 + 75 × 101 / 200 = 57.875.
            if (i % 50 == 0 || i == entries.Count - 1)
                progress(from + (to - from) * (i + 1) / entries.Count, $"Unpacking… {i + 1} of {entries.Count} files");
        }
    }

    /// <summary>
    /// A file left behind does not fail the install or update.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch { /* leave it */ } }

    /// <summary>
    /// Start Selvedor through the shell, from its install folder, in a normal window.
    /// </summary>
    public static void Launch(string installDir)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(installDir, ProductName + ".exe"),
            UseShellExecute = true,
            WorkingDirectory = installDir,
            WindowStyle = ProcessWindowStyle.Normal,
        });
    }

    /// <summary>
    /// Returns the first candidate that exists, or null, which sends InstallAsync online.
    /// </summary>
    private static string? OfflinePayload() => PayloadCandidates().FirstOrDefault(File.Exists);

    /// <summary>
    /// Checks the app base directory, then the executable's folder, for Selvedor.payload.zip and
    /// then payload\app.zip. Duplicates are removed case-insensitively when both folders are the
    /// same, and the first occurrence keeps its place.
    /// </summary>
    private static IEnumerable<string> PayloadCandidates()
    {
        var list = new List<string>();
        void Add(string? dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            list.Add(Path.Combine(dir, "Selvedor.payload.zip"));
            list.Add(Path.Combine(dir, "payload", "app.zip"));
        }
        Add(AppContext.BaseDirectory);
        Add(Path.GetDirectoryName(Environment.ProcessPath));
        return list.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The uninstall shortcut and the registry UninstallString both point at this same script.
    /// </summary>
    private static string BuildUninstallCommand(string installDir) =>
        Path.Combine(installDir, "Uninstall.cmd");

    private static void WriteUninstallScript(string installDir)
    {
        string script = Path.Combine(installDir, "Uninstall.cmd");
        string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs", ProductName);
        string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"{ProductName}.lnk");
        // The script ends running copies and removes the registry entry and shortcuts. It then
        // starts a separate cmd that pauses one second before deleting the install folder.
        string[] lines =
        {
            "@echo off",
            $"taskkill /IM {ProductName}.exe /F >nul 2>&1",
            $@"reg delete ""HKCU\{UninstallKey}"" /f >nul 2>&1",
            $@"rmdir /S /Q ""{startMenuDir}"" >nul 2>&1",
            $@"del /F /Q ""{desktopShortcut}"" >nul 2>&1",
            // Move out before rmdir, so the script's own folder is not in use.
            @"cd /d ""%TEMP%""",
            "start \"\" cmd /c \"timeout /t 1 /nobreak >nul & rmdir /S /Q \"" + installDir + "\"\"",
        };
        File.WriteAllLines(script, lines);
    }

    private static void RegisterUninstall(string installDir, string exe)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)
            ?? throw new InvalidOperationException("Could not write uninstall registration.");
        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayVersion", Version);
        key.SetValue("Publisher", Publisher);
        key.SetValue("InstallLocation", installDir);
        key.SetValue("DisplayIcon", exe);
        key.SetValue("UninstallString", Path.Combine(installDir, "Uninstall.cmd"));
        // NoModify and NoRepair hide the Change and Repair options in the Windows uninstall list.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        try
        {
            long kb = DirSize(new DirectoryInfo(installDir)) / 1024;
            // The size is stored in kilobytes and capped at int.MaxValue, so the cast to a DWord
            // cannot overflow.
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord);
        }
        catch { /* size is cosmetic */ }
    }

    private static long DirSize(DirectoryInfo dir) => dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    private static void CreateShortcut(string linkPath, string targetPath, string description)
    {
        // The object and its property setters resolve at runtime through WScript.Shell.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                            ?? throw new InvalidOperationException("WScript.Shell is unavailable."))
            ?? throw new InvalidOperationException("Could not create WScript.Shell.");
        // CreateShortcut loads an existing .lnk or starts a new one; nothing is written to disk
        // until Save.
        dynamic lnk = shell.CreateShortcut(linkPath);
        lnk.TargetPath = targetPath;
        string? dir = Path.GetDirectoryName(targetPath);
        // The working directory is the target's folder when the target exists, otherwise the
        // system folder.
        lnk.WorkingDirectory = dir is { Length: > 0 } && File.Exists(targetPath)
            ? dir : Environment.GetFolderPath(Environment.SpecialFolder.System);
        lnk.Description = description;
        // Only existing .exe targets get their first icon; the shortcut to Uninstall.cmd keeps the
        // default icon.
        if (File.Exists(targetPath) && targetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            lnk.IconLocation = targetPath + ",0";
        lnk.Save();
        // The COM objects are released only on Windows, and any failure there is ignored.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        try { Marshal.FinalReleaseComObject(lnk); } catch { }
        try { Marshal.FinalReleaseComObject(shell); } catch { }
    }
}
