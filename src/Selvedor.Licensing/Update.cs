using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selvedor.Licensing;

// Where the desktop app looks for a newer version, and the copy it pulls down.
//
// The update feed is signed with its own key, kept apart from the licensing key on
// purpose: a leaked update key must not be able to mint licences.
//
// The manifest is trusted through its signature rather than HTTPS alone, so a poisoned
// bucket or a compromised mirror cannot change which version a user takes, or the
// address and digest the client trusts.
public static class UpdateFeed {
    // PUBLIC half of the update key. Safe to commit.
    internal const string PublicKey = "KP5DgSAnpXPpyriI9wp4fkjHYhswE+E5+rflRQV7Sco=";

    // Where the signed manifest is published. The manifest is signed either way; HTTPS
    // guards availability, the signature guards integrity.
    public static readonly Uri FeedUrl = new("https://downloads.vendor.example/windows/update.json");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    // No overall timeout: a large installer on a slow connection should not be cut off
    // mid-file. Stalls are caught by the read timeout below instead.
    private static readonly HttpClient Downloads = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);

    public static Action<string>? Log { get; set; }

    // Only a Debug build, for tests and local runs, takes another key from the environment:
    // a release build trusts the vendor's update key alone.
    private static string Key =>
#if DEBUG
        Environment.GetEnvironmentVariable("SELVEDOR_UPDATE_PUBLIC_KEY") is { Length: > 0 } v ? v :
#endif
        PublicKey;

    // Fetch and verify the manifest. Null when it cannot be trusted.
    //
    // Deliberately silent toward the caller: a failed check must not alarm someone.
    // The reason goes to the log, so a feed quietly failing is still something that gets seen.
    public static async Task<UpdateRelease?> FetchAsync(CancellationToken cancel = default) {
        try {
            var source = Environment.GetEnvironmentVariable("SELVEDOR_UPDATE_FEED") is { Length: > 0 } overridden
                ? new Uri(overridden)
                : FeedUrl;
            var release = Parse(await Http.GetStringAsync(source, cancel));
            if (release is null) Log?.Invoke("The feed was not signed with the update key.");
            return release;
        }
        catch (Exception ex) { Log?.Invoke($"Could not read the feed: {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    // The release named by a feed, or null when the signature does not match, the product is
    // someone else's, or the manifest is malformed.
    public static UpdateRelease? Parse(string feedText) {
        try {
            using var envelope = JsonDocument.Parse(feedText);
            var payload = Convert.FromBase64String(envelope.RootElement.GetProperty("payload").GetString()!);
            var signature = Convert.FromBase64String(envelope.RootElement.GetProperty("signature").GetString()!);
            if (!LicenseService.Verify(Key, payload, signature)) return null;

            using var feed = JsonDocument.Parse(payload);
            var root = feed.RootElement;
            if (root.GetProperty("product").GetString() != "selvedor-windows") return null;

            FeedFile File(string name) => ParseFile(root.GetProperty(name));
            Dictionary<string, FeedFile>? apps = null;
            if (root.TryGetProperty("apps", out var appsElement) && appsElement.ValueKind == JsonValueKind.Object)
                apps = appsElement.EnumerateObject().ToDictionary(p => p.Name, p => ParseFile(p.Value));
            return new UpdateRelease(
                root.GetProperty("version").GetString()!,
                LicenseService.Day(root.GetProperty("released").GetString()!) ?? throw new FormatException("released"),
                File("app"),
                File("speech"),
                root.GetProperty("speechVersion").GetInt32(),
                root.TryGetProperty("notes", out var n) ? n.GetString() : null,
                apps);
        }
        catch { return null; }
    }

    // Whether `release` is something this build has not run yet.
    public static bool IsNewer(UpdateRelease release, Version current) => release.Parsed > current;

    // Whether the stored licence still lets the user take `release`.
    //
    // Dates are compared by day. Someone whose update window has closed keeps their licence
    // and every version they already have; this only answers whether a newer one may be installed.
    public static bool LicenceCovers(UpdateRelease release) {
        var until = LicenseService.StoredUpdatesUntil();
        return until is null || release.Released.Date <= until.Value.Date;
    }

    // Download a file described by the verified manifest, resuming where the last attempt stopped.
    //
    // Progress is a number, so whether the caller draws a bar is its own concern.
    //
    // The *.part file outlives a failed attempt. A download that stalls or loses its connection
    // resumes instead of starting over. Aborted streams throw IOException rather than
    // HttpRequestException, so they are caught alongside it and the attempt is retried.
    public static async Task<string> DownloadAsync(FeedFile file, string folder,
            IProgress<double>? progress = null, CancellationToken cancel = default) {
        const int attempts = 4;
        string? failure = null;
        for (var attempt = 1; attempt <= attempts; attempt++) {
            if (attempt > 1) await Task.Delay(TimeSpan.FromSeconds(3 * (attempt - 1)), cancel);
            try { await DownloadPartAsync(file, file.PartialPath(folder), progress, cancel); break; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException
                                or UnauthorizedAccessException or FileNotFoundException) {
                failure = ex.Message;
                if (attempt == attempts) throw new HttpRequestException(
                    $"The file could not be downloaded after {attempts} attempts ({failure}). Try again when you have a better connection.");
            }
        }
        var destination = Path.Combine(folder, file.FileName());
        if (File.Exists(destination)) File.Delete(destination);
        File.Move(file.PartialPath(folder), destination);
        if (new FileInfo(destination).Length != file.Size)
            throw new InvalidDataException("The downloaded file is the wrong size.");
        if (await Sha256Async(destination, cancel) != file.Sha256) {
            File.Delete(destination);
            throw new InvalidDataException("The downloaded file does not match the signed manifest.");
        }
        return destination;
    }

    private static async Task DownloadPartAsync(FeedFile file, string partial, IProgress<double>? progress,
            CancellationToken cancel) {
        var have = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        if (have > file.Size) { File.Delete(partial); have = 0; }
        if (have == file.Size && file.Size > 0) return;

        using var request = new HttpRequestMessage(HttpMethod.Get, file.Url);
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        stall.CancelAfter(Stall);
        using var response = await Downloads.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token);
        response.EnsureSuccessStatusCode();
        if (have > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent) have = 0;

        await using var source = await response.Content.ReadAsStreamAsync(stall.Token);
        await using var sink = new FileStream(partial, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
        var buffer = new byte[1 << 20];
        var done = have;
        while (true) {
            stall.CancelAfter(Stall);
            var read = await source.ReadAsync(buffer, stall.Token);
            if (read <= 0) break;
            await sink.WriteAsync(buffer.AsMemory(0, read), cancel);
            done += read;
            progress?.Report(file.Size > 0 ? Math.Min(1, (double)done / file.Size) : 0);
        }
        if (done < file.Size) throw new IOException("The connection closed early.");
    }

    public static async Task<string> Sha256Async(string path, CancellationToken cancel = default) {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancel);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    // Kept next to the parser so the two cannot disagree about a field's shape.
    internal static FeedFile ParseFile(JsonElement f) => new(
        f.GetProperty("url").GetString()!,
        f.GetProperty("sha256").GetString()!.ToLowerInvariant(),
        f.GetProperty("size").GetInt64());
}
