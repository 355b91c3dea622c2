using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

// The tests set process-wide variables (SELVEDOR_SUPPORT_DIR and the others), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selvedor.Tests;

/// <summary>
/// Each test starts with a new support folder, the test's own update key in SELVEDOR_UPDATE_PUBLIC_KEY,
/// and no server set.
/// </summary>
public abstract class Fresh
{
    /// <summary>
    /// One key for the whole run. Its public half is read from SELVEDOR_UPDATE_PUBLIC_KEY only by a
    /// Debug build of UpdateFeed.
    /// </summary>
    protected static readonly Ed25519PrivateKeyParameters TestKey = new(new SecureRandom());

    protected Fresh()
    {
        // These variables are process-wide, which is why the assembly turns off parallel tests.
        Environment.SetEnvironmentVariable("SELVEDOR_SUPPORT_DIR", Directory.CreateTempSubdirectory("selvedor-").FullName);
        Environment.SetEnvironmentVariable("SELVEDOR_UPDATE_PUBLIC_KEY", Convert.ToBase64String(TestKey.GeneratePublicKey().GetEncoded()));
        // Cleared so that no test inherits a feed or server another test set.
        Environment.SetEnvironmentVariable("SELVEDOR_UPDATE_FEED", null);
        Environment.SetEnvironmentVariable("SELVEDOR_LICENSE_SERVER", null);
    }

    protected static string SupportDir => Environment.GetEnvironmentVariable("SELVEDOR_SUPPORT_DIR")!;

    /// <summary>The payload's JSON, base64, and its Ed25519 signature by <paramref name="key"/>, base64.</summary>
    protected static (string Payload, string Signature) Signed(string json, Ed25519PrivateKeyParameters key)
    {
        // The signature covers these exact UTF-8 bytes, and the payload carries the same bytes
        // base64-encoded.
        var payload = Encoding.UTF8.GetBytes(json);
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(payload, 0, payload.Length);
        return (Convert.ToBase64String(payload), Convert.ToBase64String(signer.GenerateSignature()));
    }
}
