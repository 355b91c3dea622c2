using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Selvedor.Licensing;

// -------------------------------------------------------------------------------------------
// WHAT THE APP SHOWS
// -------------------------------------------------------------------------------------------
//
// The state of the local licence, as the UI sees it: which surface (or modal, on expiry) is up,
// and what each screen says.

/// <summary>
/// Where the licence stands. The UI maps this to a surface and copy.
/// </summary>
public abstract record LicenseStatus
{
    /// <summary>A licence is on this computer.</summary>
    public sealed record Licensed(string Name) : LicenseStatus;

    /// <summary>Still inside the trial window.</summary>
    public sealed record Trial(int DaysLeft) : LicenseStatus;

    /// <summary>Trial over and no licence.</summary>
    public sealed record Expired : LicenseStatus;

    /// <summary>
    /// Licensed, but the purchase's updates window has lapsed.
    /// </summary>
    public sealed record UpdatesEnded(string Name, DateTime Until) : LicenseStatus;

    /// <summary>
    /// A licence is there but this computer is not yet activated for it.
    /// </summary>
    public sealed record NeedsActivation(string Name) : LicenseStatus;

    /// <summary>Whether the app may be used: only when licensed or on trial.</summary>
    public bool AllowsCapture => this is Licensed or Trial;

    /// <summary>One line for Settings.</summary>
    public string Summary => this switch
    {
        Licensed l => "Licensed · " + l.Name,
        Trial t => t.DaysLeft == 1 ? "Trial · 1 day left" : $"Trial · {t.DaysLeft} days left",
        Expired => "Trial ended",
        UpdatesEnded => "Updates ended",
        NeedsActivation => "Activate this computer",
        _ => ""
    };
}

/// <summary>
/// A refusal phrased for the person at the modal, so <see cref="Exception.Message"/> can be
/// shown as it is.
/// </summary>
public sealed class LicenseException(string message) : Exception(message);

// -------------------------------------------------------------------------------------------
// THIS COMPUTER
// -------------------------------------------------------------------------------------------

/// <summary>
/// This computer's identity for seat counting.
///
/// It is the Windows machine guid, passed through a domain separator and SHA-256, truncated to
/// 96 bits and formatted as 24 hex.
///
/// - Survives reinstall, so the same PC keeps one seat.
/// - The domain separator keeps the identifier from matching other uses of the same machine guid.
///
/// The fallback (no machine guid) is persisted in the support directory, so it too
/// survives reinstalling into the same account.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>
    /// Computed once per process, so the registry and the fallback file are read at most once and
    /// every caller sees the same Id.
    /// </summary>
    private static readonly Lazy<string> Value = new(() =>
    {
        var source = MachineGuid() ?? FallbackId();
        // The prefix is part of the hashed input, so changing it (including its version tag) gives
        // every computer a new Id and the server counts it as a new seat.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("selvedor.device.v1:" + source));
        // Keeps the first 24 of 64 hex digits, i.e. 12 of the 32 hash bytes (96 bits); Code relies
        // on this length to make six groups of four.
        return Convert.ToHexString(hash).ToLowerInvariant()[..24];
    });

    public static string Id => Value.Value;

    /// <summary>
    /// The same identity as six groups of four upper-case hex digits, easier to read out and
    /// compare between two screens.
    /// </summary>
    public static string Code =>
        string.Join("-", Enumerable.Range(0, Id.Length / 4)
            .Select(i => Id.Substring(i * 4, 4).ToUpperInvariant()));

    /// <summary>
    /// A human name for this computer: <c>Environment.MachineName</c>.
    /// </summary>
    public static string Name => Environment.MachineName;

    /// <summary>The machine's install guid, or null where there is none to speak of.</summary>
    private static string? MachineGuid()
    {
        // Off Windows there is no machine guid, so the persisted fallback is always used.
        if (!OperatingSystem.IsWindows())
            return null;

#pragma warning disable CA1416 // the call is guarded by the runtime check above
        return ReadMachineGuid();
#pragma warning restore CA1416
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same MachineGuid as a 64-bit one, so
            // both agree on the Id.
            using var software = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypt = software.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

            // A missing value, or one that is not a string, returns null and falls back.
            return crypt?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null; // no access or no key: fall back below
        }
    }

    /// <summary>Hosts with no install guid; persisted so the identity survives a reinstall.</summary>
    private static string FallbackId()
    {
        var path = Path.Combine(LicenseService.SupportDirectory, ".device");
        try
        {
            // A missing, empty or whitespace-only file counts as no stored identity and a new one
            // is made.
            var text = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            if (text.Length > 0)
                return text;
        }
        catch { }

        var id = Guid.NewGuid().ToString();
        try
        {
            // If this write fails the new id lives only for this process, and the next run makes
            // another.
            File.WriteAllText(path, id);
        }
        catch { }

        return id;
    }
}

// -------------------------------------------------------------------------------------------
// A SERVER-SIGNED TOKEN
// -------------------------------------------------------------------------------------------
//
// The server vouches for a seat; this service cannot mint one. The token is a JSON payload the
// server signs with its private key.

/// <summary>
/// The signed proof that the server has counted this computer against its licence's seats.
///
/// A token cannot be made without the private half of <see cref="PublicKey"/>.
/// </summary>
/// <param name="Licence">The licence the token belongs to.</param>
/// <param name="Device">The device this token was issued to.</param>
/// <param name="CheckBy">When the server next wants to hear from this device.</param>
/// <param name="GraceUntil">The end of the grace period after <paramref name="CheckBy"/>.</param>
public sealed record ActivationToken(
    string Licence,
    string Device,
    DateTime CheckBy,
    DateTime GraceUntil)
{
    /// <summary>
    /// The public half of the server's signing key.
    /// </summary>
    internal const string PublicKey = "Ilc/drNMufrrQt31htRJ4fbIQvOpgYZCRT50m//3Drc=";

    /// <summary>
    /// Reads a token of four dot-separated segments and checks the signature over the payload
    /// bytes as sent; null for anything that does not verify or is not one of ours.
    /// </summary>
    public static ActivationToken? Parse(string text)
    {
        var segments = text.Trim().Split('.');
        // Exactly four segments, with the fixed tag and format version "1" in front; any other
        // shape is refused before decoding.
        if (segments.Length != 4 || segments[0] != "SPOKNA" || segments[1] != "1")
            return null;

        var payload = LicenseService.FromBase64(segments[2]);
        var signature = LicenseService.FromBase64(segments[3]);
        // The signature is checked on the decoded bytes before any JSON is parsed, so unsigned
        // content never reaches the parser.
        if (payload is null || signature is null
            || !LicenseService.Verify(PublicKey, payload, signature))
            return null;

        // A missing property, a non-string value or an unparsable date throws inside this block
        // and becomes null below.
        try
        {
            using var json = JsonDocument.Parse(payload);
            var root = json.RootElement;
            // A validly signed payload for another product is refused here.
            if (root.GetProperty("product").GetString() != "selvedor")
                return null;

            // Times carrying an offset are converted to UTC.
            return new ActivationToken(
                Licence: root.GetProperty("licence").GetString()!,
                Device: root.GetProperty("device").GetString()!,
                CheckBy: DateTime.Parse(root.GetProperty("checkBy").GetString()!,
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
                GraceUntil: DateTime.Parse(root.GetProperty("graceUntil").GetString()!,
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal));
        }
        catch
        {
            return null; // a signed payload that is not one of ours
        }
    }
}
