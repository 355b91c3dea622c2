/*
 * Tests UpdateFeed on feeds built from a payload JSON that is base64-encoded and Ed25519-signed
 * with the test key. It checks the parsed release fields, version comparison and licence coverage.
 * It also checks that a swapped payload, a different product, or no configured public key make
 * Parse return null. FetchAsync is run against a Loopback server and should log why it returns
 * null on a bad signature or an unreachable server.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Selvedor.Licensing;

namespace Selvedor.Tests;

public class UpdateTests : Fresh
{
    /// <summary>
    /// The digest is uppercase here; the parsed FeedFile holds it lowercased as "ab12".
    /// </summary>
    private static string Entry(string name) => $$"""{"url":"https://host.example/{{name}}","sha256":"AB12","size":42}""";

    /// <summary>
    /// "apps" holds one entry per architecture, and AppForThisPC picks the one named by
    /// UpdateRelease.ThisPC.
    /// </summary>
    private static string Payload(string product = "selvedor-windows") =>
        $$$"""{"product":"{{{product}}}","version":"1.10.0","released":"2026-12-01","app":{{{Entry("app.zip")}}},"speech":{{{Entry("speech.zip")}}},"speechVersion":3,"apps":{"x64":{{{Entry("x64.zip")}}},"arm64":{{{Entry("arm64.zip")}}}}}""";

    private static string Feed(string payload, Ed25519PrivateKeyParameters key)
    {
        var (signed, signature) = Signed(payload, key);
        return $$"""{"payload":"{{signed}}","signature":"{{signature}}"}""";
    }

    [Fact]
    public void ASignedFeedGivesItsRelease()
    {
        var release = UpdateFeed.Parse(Feed(Payload(), TestKey))!;

        Assert.Equal("1.10.0", release.Version);
        Assert.Equal(new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc), release.Released);
        Assert.Equal(new FeedFile("https://host.example/app.zip", "ab12", 42), release.App);
        Assert.Equal("https://host.example/speech.zip", release.Speech.Url);
        Assert.Equal(3, release.SpeechVersion);
        Assert.Equal($"https://host.example/{UpdateRelease.ThisPC}.zip", release.AppForThisPC.Url);
        // The comparison is numeric, so 1.10.0 is newer than 1.9.0, and an equal version is not
        // newer.
        Assert.True(UpdateFeed.IsNewer(release, new Version(1, 9, 0)));
        Assert.False(UpdateFeed.IsNewer(release, new Version(1, 10, 0)));
        // This holds in a fresh support folder with no stored licence.
        Assert.True(UpdateFeed.LicenceCovers(release));
    }

    [Fact]
    public void AFeedThatCannotBeTrustedGivesNull()
    {
        // Pairs the signature of the real payload with an altered payload, so the signature does
        // not match.
        var (_, signature) = Signed(Payload(), TestKey);
        var (payload, _) = Signed(Payload().Replace("1.10.0", "9.0.0"), TestKey);
        Assert.Null(UpdateFeed.Parse($$"""{"payload":"{{payload}}","signature":"{{signature}}"}"""));
        Assert.Null(UpdateFeed.Parse(Feed(Payload("another-product"), TestKey)));

        // With no update key set, even a correctly signed feed is rejected.
        Environment.SetEnvironmentVariable("SELVEDOR_UPDATE_PUBLIC_KEY", null);
        Assert.Null(UpdateFeed.Parse(Feed(Payload(), TestKey)));
    }

    [Fact]
    public async Task FetchReadsTheFeedOrLogsWhyNot()
    {
        var log = new List<string>();
        UpdateFeed.Log = log.Add;
        var feed = Feed(Payload(), TestKey);
        using var server = new Loopback(context => context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(feed)));
        Environment.SetEnvironmentVariable("SELVEDOR_UPDATE_FEED", server.Url + "update.json");

        Assert.Equal("1.10.0", (await UpdateFeed.FetchAsync())?.Version);
        Assert.Empty(log);

        // The server's callback reads the captured feed variable, so the next fetch gets this text
        // signed with an unknown key.
        feed = Feed(Payload(), new Ed25519PrivateKeyParameters(new SecureRandom()));
        Assert.Null(await UpdateFeed.FetchAsync());
        Assert.Equal("The feed was not signed with the update key.", log.Single());

        // Once the server is gone, the request fails and the logged reason starts with a fixed
        // prefix.
        server.Dispose();
        Assert.Null(await UpdateFeed.FetchAsync());
        Assert.StartsWith("Could not read the feed:", log[^1]);
    }
}
