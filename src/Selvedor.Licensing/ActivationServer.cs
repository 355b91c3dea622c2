using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Selvedor.Licensing;

/// <summary>The server's answer.</summary>
internal abstract record ServerReply
{
    /// <summary>Activation worked — here is your licence.</summary>
    public sealed record Token(string Text) : ServerReply;

    /// <summary>The server said no.</summary>
    public sealed record Refused(string Code, string Message) : ServerReply;

    /// <summary>The server said yes, without a token.</summary>
    public sealed record Ok : ServerReply;

    /// <summary>The server could not be reached or failed.</summary>
    public sealed record Unreachable : ServerReply;
}

/// <summary>The server across the wire. Fifteen seconds, and then gone.</summary>
internal static class ActivationServer
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Where the server lives; an environment variable overrides the default.</summary>
    static Uri BaseUrl
    {
        get
        {
            string? u = Environment.GetEnvironmentVariable("SELVEDOR_LICENSE_SERVER");
            // An empty variable falls back to the default. The relative "api/..." path replaces
            // the last segment of this base unless the base ends in "/".
            return string.IsNullOrEmpty(u) ? LicenseService.PurchaseUrl : new Uri(u);
        }
    }

    static string Version
    {
        get
        {
            Version? v = typeof(LicenseService).Assembly.GetName().Version;
            // With no assembly version, an empty string is sent.
            return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static async Task<ServerReply> SendAsync(string action, string key, CancellationToken cancel)
    {
        try
        {
            var body = new Dictionary<string, string>
            {
                ["key"] = key,
                ["device"] = DeviceIdentity.Id,
                ["name"] = DeviceIdentity.Name,
                ["version"] = Version,
            };

            using HttpResponseMessage response =
                await Http.PostAsJsonAsync(new Uri(BaseUrl, $"api/licence/{action}"), body, cancel);
            // The body is read before the status is checked, so an unreadable body becomes
            // Unreachable even on a 4xx. A JSON null becomes an empty map.
            var reply = await response.Content.ReadFromJsonAsync<Dictionary<string, JsonElement>>(cancel)
                ?? new();

            if (response.StatusCode == HttpStatusCode.OK)
            {
                string? token = Str(reply, "token");
                // A 200 with no string "token" means success with nothing to store.
                return token is null ? new ServerReply.Ok() : new ServerReply.Token(token);
            }

            // A 5xx is a server failure, not a refusal, so the caller gets the same reply as for a
            // lost connection.
            if ((int)response.StatusCode >= 500)
                return new ServerReply.Unreachable();

            return new ServerReply.Refused(Str(reply, "error") ?? "error",
                Str(reply, "message") ?? "The activation server said no.");
        }
        catch
        {
            // Timeouts, cancellation, a malformed override URL and bad JSON all land here.
            return new ServerReply.Unreachable();
        }
    }

    /// <summary>
    /// When the trial began for this device as the server records it — or null when the
    /// server does not answer (it cannot be reached, or its answer is unreadable). The caller
    /// keeps its own <c>TrialStart</c> when this comes back empty.
    /// </summary>
    public static async Task<DateTime?> TrialStartAsync(DateTime local, CancellationToken cancel)
    {
        try
        {
            var body = new Dictionary<string, string>
            {
                ["device"] = DeviceIdentity.Id,
                ["started"] = local.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["platform"] = "windows",
            };

            using HttpResponseMessage response =
                await Http.PostAsJsonAsync(new Uri(BaseUrl, "api/trial"), body, cancel);
            if (response.StatusCode != HttpStatusCode.OK) return null;

            var reply = await response.Content.ReadFromJsonAsync<Dictionary<string, JsonElement>>(cancel)
                ?? new();
            // A string without an offset is taken as UTC, and one with an offset is converted, so
            // the result is always UTC.
            return reply.TryGetValue("started", out JsonElement started) &&
                started.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(started.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d)
                ? d
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A value that is present but not a string, such as a number, counts as absent.
    /// </summary>
    static string? Str(Dictionary<string, JsonElement> d, string name)
        => d.TryGetValue(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
