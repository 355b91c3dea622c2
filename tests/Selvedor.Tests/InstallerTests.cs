/*
 * Tests Installer.ApplyApp, which unpacks an update zip over an existing Selvedor folder. Files in
 * the zip replace or add files in the folder, files not in the zip are kept, and the zip is
 * deleted afterwards. An entry whose path climbs out of the folder is not written. A folder
 * without Selvedor.exe is refused with a fixed message.
 */
using System.IO.Compression;
using Selvedor.Setup;

namespace Selvedor.Tests;

public class InstallerTests : Fresh
{
    /// <summary>
    /// A callback that ignores both arguments ApplyApp passes to it.
    /// </summary>
    private static readonly Action<double, string> Quiet = (_, _) => { };

    [Fact]
    public void AnUpdateReplacesAndAddsFilesAndTheZipIsRemoved()
    {
        var dir = Directory.CreateDirectory(Path.Combine(SupportDir, "Selvedor")).FullName;
        File.WriteAllText(Path.Combine(dir, "Selvedor.exe"), "old");
        File.WriteAllText(Path.Combine(dir, "settings.txt"), "kept");
        var zip = Path.Combine(SupportDir, "update.zip");
        // "../x" would land in SupportDir beside the install folder, and the last assertion checks
        // that it does not.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { "Selvedor.exe", "Models/new.onnx", "../x" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write("new");

        Installer.ApplyApp(zip, dir, Quiet);

        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "Selvedor.exe")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "Models", "new.onnx")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "settings.txt")));
        Assert.False(File.Exists(zip));
        Assert.False(File.Exists(Path.Combine(SupportDir, "x")));
    }

    [Fact]
    public void AnUpdateNeedsSelvedorInTheFolder()
    {
        // The zip does not exist either, so getting this exception rather than a file error shows
        // the install-folder check comes first.
        var error = Assert.Throws<InvalidOperationException>(() => Installer.ApplyApp(Path.Combine(SupportDir, "update.zip"), SupportDir, Quiet));
        Assert.Equal("Selvedor is not installed in that folder.", error.Message);
    }
}
