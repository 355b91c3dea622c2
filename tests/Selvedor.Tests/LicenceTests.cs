/*
 * Tests LicenseService and DeviceIdentity against a fresh support folder. They cover the seven-day
 * trial countdown and the refusal of keys and activations not signed with the vendor's key,
 * checked locally before any request is sent. They also cover doing nothing when no licence is
 * stored, how a trial start from the server is merged with the local one, and that the device
 * identity lives in the support folder.
 */
using System.Net;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using Selvedor.Licensing;

namespace Selvedor.Tests;

public class LicenceTests : Fresh
{
    [Fact]
    public void ATrialRunsSevenDaysThenEnds()
    {
        var now = DateTime.UtcNow;
        // In a fresh folder the first Status call counts the trial from the given time, so day 0
        // has 7 days, day 6 has 1 day, and day 7 onward is Expired.
        var status = LicenseService.Status(now);
        Assert.Equal(new LicenseStatus.Trial(7), status);
        Assert.Equal("Trial · 7 days left", status.Summary);
        Assert.True(status.AllowsCapture);

        Assert.Equal("Trial · 1 day left", LicenseService.Status(now.AddDays(6)).Summary);
        Assert.IsType<LicenseStatus.Expired>(LicenseService.Status(now.AddDays(7)));

        status = LicenseService.Status(now.AddDays(8));
        Assert.IsType<LicenseStatus.Expired>(status);
        Assert.Equal("Trial ended", status.Summary);
        Assert.False(status.AllowsCapture);
    }

    [Fact]
    public async Task KeysAndActivationsNotSignedByTheVendorAreRefused()
    {
        // The server answers nothing useful; it is there only so the final assertion can show that
        // refused texts never reach it.
        using var server = new Loopback(_ => { });
        Environment.SetEnvironmentVariable("SELVEDOR_LICENSE_SERVER", server.Url);
        // Both payloads are signed with the test's update key, which licence checking is expected
        // not to accept.
        var key = Signed("""{"product":"selvedor","name":"Test","updates":"2099-01-01"}""", TestKey);
        var activation = Signed($$"""{"product":"selvedor","licence":"l","device":"{{DeviceIdentity.Id}}","checkBy":"2099-01-01","graceUntil":"2099-02-01"}""", TestKey);

        // A malformed text, a key-shaped text and an activation-shaped text with the "SPOKNA"
        // prefix must all be refused the same way.
        foreach (var text in new[] { "SELVEDOR.1.broken.key", $"SELVEDOR.1.{key.Payload}.{key.Signature}", $"SPOKNA.1.{activation.Payload}.{activation.Signature}" })
        {
            Assert.Equal("That licence key is not valid.", await LicenseService.ActivateAsync(text));
            Assert.Null(LicenseService.Evaluate(text));
        }
        Assert.Empty(Directory.GetFiles(SupportDir, "license.*"));
        Assert.Null(LicenseService.StoredDisplayName());
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task WithNoLicenceThereIsNothingToActivateCheckInOrDeactivate()
    {
        using var server = new Loopback(_ => { });
        Environment.SetEnvironmentVariable("SELVEDOR_LICENSE_SERVER", server.Url);

        // With no saved key, activation gives a message, and check-in and deactivation give null,
        // all without a request.
        Assert.Equal("Enter your licence key first.", await LicenseService.ActivateSavedKeyAsync());
        Assert.Null(await LicenseService.CheckInAsync());
        Assert.Null(await LicenseService.DeactivateAsync());
        Assert.Null(LicenseService.ActivationDates());
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task TheServersEarlierTrialStartIsTakenALaterOneOrARefusalIsNot()
    {
        var now = DateTime.UtcNow;
        var (refuse, started) = (true, now.AddDays(-5));
        using var server = new Loopback(context =>
        {
            if (refuse) context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes($$"""{"started":"{{started:O}}"}"""));
        });
        Environment.SetEnvironmentVariable("SELVEDOR_LICENSE_SERVER", server.Url);
        // Starts the local trial two days before now.
        LicenseService.Status(now.AddDays(-2));

        // Trace: the refused answer (start now-5) is ignored, leaving 7-2 = 5 days. The later
        // start now-1 is not taken either, so it is still 5. Then the earlier start now-5 is
        // taken, giving 7-5 = 2 days.
        await LicenseService.SyncTrialAsync(now);
        (refuse, started) = (false, now.AddDays(-1));
        await LicenseService.SyncTrialAsync(now);
        Assert.Equal(new LicenseStatus.Trial(5), LicenseService.Status(now));

        started = now.AddDays(-5);
        await LicenseService.SyncTrialAsync(now);
        Assert.Equal(new LicenseStatus.Trial(2), LicenseService.Status(now));
        Assert.Equal("/api/trial", server.Requests[^1].Url!.AbsolutePath);
    }

    [Fact]
    public void ThisComputersIdentityIsKeptInTheSupportFolder()
    {
        // A new load of the library is a new start of the app: nothing is remembered but the files.
        static string IdOnANewStart() => (string)new AssemblyLoadContext(null, isCollectible: true)
            .LoadFromAssemblyPath(typeof(DeviceIdentity).Assembly.Location)
            .GetType(typeof(DeviceIdentity).FullName!)!.GetProperty(nameof(DeviceIdentity.Id))!.GetValue(null)!;

        // The same support folder gives the same Id on a new start, and a new folder gives a new
        // one.
        var id = IdOnANewStart();
        Assert.Equal(id, IdOnANewStart());
        Environment.SetEnvironmentVariable("SELVEDOR_SUPPORT_DIR", Directory.CreateTempSubdirectory("selvedor-").FullName);
        Assert.NotEqual(id, IdOnANewStart());

        // Code is 24 uppercase hex digits in six dash-separated groups of four, and Id is the same
        // digits lowercased without dashes.
        Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$"), DeviceIdentity.Code);
        Assert.Equal(DeviceIdentity.Id, DeviceIdentity.Code.Replace("-", "").ToLowerInvariant());
    }
}
