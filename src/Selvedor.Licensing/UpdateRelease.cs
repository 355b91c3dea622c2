using System.Runtime.InteropServices;

namespace Selvedor.Licensing;

/// <summary>A file the updater may download: an address, the SHA-256 of its bytes and its size.</summary>
public sealed record FeedFile(string Url, string Sha256, long Size)
{
    /// <summary>The name the file is saved under: the last segment of the path of <see cref="Url"/>.</summary>
    public string FileName() => Path.GetFileName(new Uri(Url).LocalPath);

    /// <summary>Where the download gathers until it is whole, in <paramref name="folder"/>, which is created if missing.</summary>
    public string PartialPath(string folder) => Path.Combine(Directory.CreateDirectory(folder).FullName, FileName() + ".part");
}

/// <summary>
/// One release as the update feed describes it.
/// </summary>
public sealed record UpdateRelease(
    string Version,
    DateTime Released,
    FeedFile App,
    FeedFile Speech,
    int SpeechVersion,
    string Notes,
    IReadOnlyDictionary<string, FeedFile>? Apps = null)
{
    /// <summary>The version, numerically — <c>"0.1.2"</c> compared as text is wrong from 1.10 up.</summary>
    public Version Parsed => System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);

    /// <summary>This PC's installer — the matching arm when the feed carries them, else the flat build.</summary>
    public FeedFile AppForThisPC => Apps is not null && Apps.TryGetValue(ThisPC, out var f) ? f : App;

    /// <summary><c>"x64"</c> or <c>"arm64"</c> — the build this PC installs.</summary>
    public static string ThisPC =>
        RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
}
