/*
 * Decides whether Selvedor runs licensed, needs activation, is in trial or has expired, and
 * carries out activation, periodic check-in and deactivation against the activation server. A
 * licence key is a signed record that is decoded and checked on every read and never cached, and
 * it is stored both in the Windows registry and in a file under the support directory. An
 * activation token from the server ties that key to this device and is saved only as a file. The
 * trial start is kept the same way in both stores, and every step ignores storage failures rather
 * than throwing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Selvedor.Licensing;

/// <summary>
/// Holds no state of its own beyond constants, so every call reads the registry and files afresh
/// and sees changes made by any earlier call.
/// </summary>
public static class LicenseService
{
    public const int TrialDays = 7;
    public const string Product = "selvedor";
    private const string RegistryPath = "Software\\Selvedor\\Licence";

    public static readonly Uri PurchaseUrl = new("https://vendor.example");
    /// <summary>
    /// Parsed once when the type initialises; keys whose updates end before this day get
    /// UpdatesEnded instead of Licensed.
    /// </summary>
    public static readonly DateTime ReleaseDate = Day("2026-11-24")!.Value;

    /// <summary>
    /// A key is accepted if its signature verifies against any one of these, so several signing
    /// keys can be valid at once.
    /// </summary>
    private static readonly string[] PublicKeys =
    {
        "COFJAF1AEv6sd1v6tsKGOZ7IxbHHamT0CnPDvBOuRIc=",
        "zpLHnRK29uAaM5N2ib8+gtsmyVIOTGccDtMIPWyLMXo=",
        "q9jON3MkKlO2UNI+ge2G1/bJigaXL7F/GFqUFvDLMko=",
    };

    public static string SupportDirectory
    {
        get
        {
            // The environment variable overrides the default folder and also turns off registry
            // use (see UseRegistry).
            var dir = Environment.GetEnvironmentVariable("SELVEDOR_SUPPORT_DIR");
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selvedor");
            // Created on every access, so the file writers never fail just because the folder does
            // not exist yet.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string KeyFile => Path.Combine(SupportDirectory, "license.key");
    private static string TokenFile => Path.Combine(SupportDirectory, "license.activation");
    private static string TrialFile => Path.Combine(SupportDirectory, ".trial");

    public static LicenseStatus Status(DateTime? now = null, DateTime? release = null)
    {
        var at = now ?? DateTime.UtcNow;
        var record = StoredLicense();
        // A key past its expiry is treated like no key, so the user drops back to the trial count
        // below.
        if (record is not null && record.IsValid(at))
        {
            var status = record.StatusFor(release ?? ReleaseDate);
            if (status is not LicenseStatus.Licensed)
                return status;

            var token = StoredToken();
            // The token must name this licence and this device, and its grace time must not have
            // passed; otherwise a valid key still needs activation.
            if (token is null || token.Licence != record.Id || token.Device != DeviceIdentity.Id || at >= token.GraceUntil)
                return new LicenseStatus.NeedsActivation(record.Name);
            return status;
        }

        var start = TrialStart(at);
        // Counts whole calendar days. With a start at 23:00 on day 1 and now 01:00 on day 3, the
        // end is day 8, so 5 days are left; on day 8 itself the result is 0, which means Expired.
        var daysLeft = (int)(start.Date.AddDays(TrialDays) - at.Date).TotalDays;
        if (daysLeft <= 0)
            return new LicenseStatus.Expired();
        return new LicenseStatus.Trial(daysLeft);
    }

    public static async Task<string?> ActivateAsync(string text, CancellationToken cancel = default)
    {
        var trimmed = text.Trim();
        // Text with this prefix is a token pasted by hand, not a licence key, and is routed
        // separately.
        if (trimmed.StartsWith("SPOKNA.", StringComparison.Ordinal))
            return AcceptPastedActivation(trimmed);

        var record = Decode(trimmed);
        if (record is null)
            return "That licence key is not valid.";
        // Expiry and updates are checked locally first, so the server is contacted only for a key
        // that could actually work.
        if (record.Expires is { } expires && DateTime.UtcNow >= expires)
            return "That licence key has expired.";
        if (record.StatusFor(ReleaseDate) is LicenseStatus.UpdatesEnded ended)
            return "That key covers versions released until " + Formatted(ended.Until) + ". This version is newer. Renew updates for a new key.";

        var reply = await ActivationServer.SendAsync("activate", trimmed, cancel);
        switch (reply)
        {
            case ServerReply.Token token:
                var parsed = ActivationToken.Parse(token.Text);
                // The returned token is checked against the key just entered and this device
                // before anything is stored.
                if (parsed is null || parsed.Licence != record.Id || parsed.Device != DeviceIdentity.Id)
                    return "The activation server sent something Selvedor could not check. Try again.";
                // The key must be saved before the token, because Status reads the key first and
                // ignores a token without it.
                if (!SaveKey(trimmed))
                    return "That key is valid, but Selvedor could not save it. Try again.";
                SaveToken(token.Text);
                return null;
            case ServerReply.Refused refused:
                if (refused.Code == "invalid")
                    return "That licence key is not valid.";
                // A refusal other than invalid still keeps the key, so a later retry or pasted
                // activation has a key to match.
                SaveKey(trimmed);
                return refused.Message;
            case ServerReply.Unreachable:
                // Saving here lets AcceptPastedActivation pair a hand-delivered token with this
                // key when the network blocks the server.
                SaveKey(trimmed);
                return "Selvedor could not reach the activation server. Check the internet connection and try again. If your network blocks it, send support this computer's code below.";
            default:
                return "The activation server did not answer properly. Try again.";
        }
    }

    private static string? AcceptPastedActivation(string text)
    {
        // The token must parse, name this device and match the stored key; otherwise nothing is
        // written.
        var token = ActivationToken.Parse(text);
        if (token is null)
            return "That licence key is not valid.";
        if (token.Device != DeviceIdentity.Id)
            return "That activation is for a different computer.";
        var record = StoredLicense();
        if (record is null || record.Id != token.Licence)
            return "Enter your licence key first, then the activation.";
        SaveToken(text);
        return null;
    }

    public static Task<string?> ActivateSavedKeyAsync(CancellationToken cancel = default)
    {
        // Only a stored key that still decodes is used; key text that does not decode counts as no
        // key.
        var key = StoredKeyText();
        if (key is null)
            return Task.FromResult<string?>("Enter your licence key first.");
        return ActivateAsync(key, cancel);
    }

    /// <summary>
    /// Returns null in every case except a server refusal, so offline use continues silently until
    /// the token's grace time runs out in Status.
    /// </summary>
    public static async Task<string?> CheckInAsync(DateTime? now = null, CancellationToken cancel = default)
    {
        var at = now ?? DateTime.UtcNow;
        var key = StoredKeyText();
        if (key is null)
            return null;
        var record = Decode(key);
        if (record is null)
            return null;

        var token = StoredToken();
        // While the token is current (before CheckBy), no network call is made.
        if (token is not null && token.Licence == record.Id && token.Device == DeviceIdentity.Id && at < token.CheckBy)
            return null;

        // With no token on disk, the call asks for a fresh activation instead of a check.
        var reply = await ActivationServer.SendAsync(token is null ? "activate" : "check", key, cancel);
        switch (reply)
        {
            case ServerReply.Token fresh:
                var parsed = ActivationToken.Parse(fresh.Text);
                if (parsed is not null && parsed.Licence == record.Id && parsed.Device == DeviceIdentity.Id)
                    SaveToken(fresh.Text);
                return null;
            case ServerReply.Refused refused:
                // Deleting the token makes Status report NeedsActivation on its next call; the key
                // itself stays stored.
                if (refused.Code is "revoked" or "not-activated")
                    TryDelete(TokenFile);
                return refused.Message;
            default:
                return null;
        }
    }

    public static async Task<string?> DeactivateAsync(CancellationToken cancel = default)
    {
        var key = StoredKeyText();
        if (key is null)
            return null;

        var reply = await ActivationServer.SendAsync("deactivate", key, cancel);
        switch (reply)
        {
            // A token reply is accepted as success here too, and it clears key and token alike.
            case ServerReply.Ok:
            case ServerReply.Token:
                ClearLicense();
                return null;
            case ServerReply.Refused refused:
                return refused.Message;
            default:
                return "Selvedor could not reach the activation server. Check the internet connection and try again.";
        }
    }

    /// <summary>
    /// Returns the check-in and grace times of the saved token; it is matched only to this device,
    /// not to a stored key.
    /// </summary>
    public static (DateTime, DateTime)? ActivationDates()
    {
        var token = StoredToken();
        if (token is null || token.Device != DeviceIdentity.Id)
            return null;
        return (token.CheckBy, token.GraceUntil);
    }

    public static void ClearLicense()
    {
        // Registry and file copies are both removed, since StoredLicense would otherwise pick up
        // whichever one remains.
        RegistryDelete("key");
        TryDelete(KeyFile);
        TryDelete(TokenFile);
    }

    public static string? StoredDisplayName() => StoredLicense()?.Name;

    public static DateTime? StoredUpdatesUntil() => StoredLicense()?.Updates;

    /// <summary>
    /// Returns null for a key that does not decode or has expired at the given time.
    /// </summary>
    public static LicenseStatus? Evaluate(string key, DateTime? release = null, DateTime? now = null)
    {
        var record = Decode(key);
        if (record is null || !record.IsValid(now ?? DateTime.UtcNow))
            return null;
        return record.StatusFor(release ?? ReleaseDate);
    }

    private static Record? Decode(string key)
    {
        // A key has four dot-separated parts: the literal SELVEDOR, format version 1, the base64
        // payload and the base64 signature.
        var parts = key.Trim().Split('.');
        if (parts.Length != 4 || parts[0] != "SELVEDOR" || parts[1] != "1")
            return null;

        var payload = FromBase64(parts[2]);
        var signature = FromBase64(parts[3]);
        if (payload is null || signature is null)
            return null;
        // The signature is checked over the raw payload bytes before any JSON is read.
        if (!PublicKeys.Any(k => Verify(k, payload, signature)))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(payload));
            var root = doc.RootElement;
            if (!root.TryGetProperty("product", out var product) || product.GetString() != Product)
                return null;

            var name = root.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null;
            if (string.IsNullOrEmpty(name))
                return null;

            DateTime? expires = !root.TryGetProperty("expires", out var expiresElement) || string.IsNullOrEmpty(expiresElement.GetString())
                ? null
                : Day(expiresElement.GetString()!);

            DateTime? updates = null;
            // An updates value that is present but unparsable rejects the whole key.
            if (root.TryGetProperty("updates", out var updatesElement) && !string.IsNullOrEmpty(updatesElement.GetString()))
            {
                updates = Day(updatesElement.GetString()!);
                if (updates is null)
                    return null;
            }

            var id = root.TryGetProperty("id", out var idElement) && !string.IsNullOrEmpty(idElement.GetString())
                ? idElement.GetString()!
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(parts[2]))).ToLowerInvariant().Substring(0, 24);

            return new Record(id, name, expires, updates);
        }
        catch
        {
            return null;
        }
    }

    internal static bool Verify(string publicKey, byte[] payload, byte[] signature)
    {
        try
        {
            var signer = new Ed25519Signer();
            // An Ed25519 public key with a wrong length or bad base64 throws, which ends up as
            // false.
            signer.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey), 0));
            signer.BlockUpdate(payload, 0, payload.Length);
            return signer.VerifySignature(signature);
        }
        catch
        {
            return false;
        }
    }

    internal static byte[]? FromBase64(string value)
    {
        try
        {
            // Restores stripped padding: 42 characters gets 2 '=' signs, while 44 gets none
            // because (4 - 0) % 4 is 0.
            return Convert.FromBase64String(value + new string('=', (4 - value.Length % 4) % 4));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only the first 10 characters are read, so a full timestamp becomes midnight UTC of its day,
    /// and the result has Kind Utc.
    /// </summary>
    public static DateTime? Day(string raw) =>
        DateTime.TryParseExact(raw.Length >= 10 ? raw.Substring(0, 10) : raw, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d
            : null;

    /// <summary>
    /// Invariant culture gives a day without leading zero and a three-letter English month,
    /// whatever the user's locale.
    /// </summary>
    public static string Formatted(DateTime day) => day.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// The registry copy wins over the file when both decode; entries that do not decode are
    /// skipped.
    /// </summary>
    private static Record? StoredLicense() =>
        new[] { RegistryRead("key"), ReadFile(KeyFile) }
            .Where(v => v != null)
            .Select(v => Decode(v!))
            .FirstOrDefault(r => r is not null);

    private static string? StoredKeyText() =>
        new[] { RegistryRead("key"), ReadFile(KeyFile) }
            .Select(v => v?.Trim())
            .FirstOrDefault(v => v != null && Decode(v) is not null);

    private static ActivationToken? StoredToken()
    {
        var text = ReadFile(TokenFile);
        if (text is null)
            return null;
        return ActivationToken.Parse(text);
    }

    private static bool SaveKey(string key)
    {
        var inRegistry = RegistryWrite("key", key);
        var inFile = WriteFile(KeyFile, key);
        // The non-short-circuiting | makes sure both stores are attempted; saving succeeds if
        // either one takes.
        return inRegistry | inFile;
    }

    private static void SaveToken(string text) => WriteFile(TokenFile, text);

    private static DateTime TrialStart(DateTime now)
    {
        var fromRegistry = ParseTime(RegistryRead("trial-started"));
        var fromFile = ParseTime(ReadFile(TrialFile));
        // Uses the earliest stored start that is not in the future, or now on a first run, so
        // deleting one copy or setting a start ahead of now does not give back trial days.
        var start = new[] { fromRegistry, fromFile }
            .Where(d => d.HasValue && d <= now)
            .Select(d => d!.Value)
            .DefaultIfEmpty(now)
            .Min();
        var text = start.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Rewrites whichever copy differs, so a missing or future-dated copy is repaired to match
        // the chosen start.
        if (fromRegistry != start)
            RegistryWrite("trial-started", text);
        if (fromFile != start)
            WriteFile(TrialFile, text);
        return start;
    }

    public static async Task SyncTrialAsync(DateTime? now = null, CancellationToken cancel = default)
    {
        var at = now ?? DateTime.UtcNow;
        var record = StoredLicense();
        if (record is not null && record.IsValid(at))
            return;

        var local = TrialStart(at);
        var server = await ActivationServer.TrialStartAsync(local, cancel);
        // Only an earlier, non-future server start is adopted, so syncing can shorten the trial
        // but never lengthen it.
        if (server is not { } started || started >= local || started > at)
            return;

        var text = started.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        RegistryWrite("trial-started", text);
        WriteFile(TrialFile, text);
    }

    private static string? ReadFile(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool WriteFile(string path, string text)
    {
        try
        {
            // Writes to a temporary file and then replaces the target, so readers never see a
            // half-written file.
            var temp = path + ".tmp";
            File.WriteAllText(temp, text);
            File.Move(temp, path, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The registry is used only on Windows and only when no support directory override is set, so
    /// an override keeps everything in that folder.
    /// </summary>
    private static bool UseRegistry =>
        OperatingSystem.IsWindows() && Environment.GetEnvironmentVariable("SELVEDOR_SUPPORT_DIR") == null;

    private static string? RegistryRead(string name)
    {
        if (!UseRegistry || !OperatingSystem.IsWindows())
            return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return key?.GetValue(name) as string;
        }
        catch
        {
            return null;
        }
    }

    private static bool RegistryWrite(string name, string value)
    {
        if (!UseRegistry || !OperatingSystem.IsWindows())
            return false;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue(name, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void RegistryDelete(string name)
    {
        if (!UseRegistry || !OperatingSystem.IsWindows())
            return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
            // The false argument makes a missing value not an error.
            key?.DeleteValue(name, false);
        }
        catch
        {
        }
    }

    /// <summary>A UTC time from a timestamp or a <c>YYYY-MM-DD</c> date, which is how they are saved.</summary>
    internal static DateTime? ParseTime(string? s) =>
        DateTime.TryParse(s?.Trim(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var d)
            ? d
            : null;

    /// <summary>
    /// Expires is the key's own end; Updates is the last release date the key covers.
    /// </summary>
    private sealed record Record(string Id, string Name, DateTime? Expires, DateTime? Updates)
    {
        // A key without an expiry never ends; updates ending is judged later, per built version.
        public bool IsValid(DateTime now) => Expires is not { } exp || now < exp;

        /// <summary>Judged against the version being run, so a key bought before a given release still opens later ones.</summary>
        public LicenseStatus StatusFor(DateTime release) =>
            Updates is { } until && release > until
                ? new LicenseStatus.UpdatesEnded(Name, until)
                : new LicenseStatus.Licensed(Name);
    }
}
