using Selvedor.Licensing;

// Uses Selvedor.Licensing as the Selvedor app does. Every start: the trial is synced with the
// activation server, the activation checked in, and where the licence stands is shown.
//   activate KEY     activate this computer with a licence key or a pasted activation
//   deactivate       give up this computer's seat and remove the licence
//   update FOLDER    check the update feed and download this computer's app file into FOLDER
await LicenseService.SyncTrialAsync();
if (await LicenseService.CheckInAsync() is { } checkIn)
    Console.WriteLine(checkIn);

var status = LicenseService.Status();
Console.WriteLine(status.Summary);
Console.WriteLine(status.AllowsCapture ? "Selvedor may be used." : "Selvedor may not be used.");
Console.WriteLine("This computer's code: " + DeviceIdentity.Code);

switch (args)
{
    case ["activate", var key]:
        Console.WriteLine(await LicenseService.ActivateAsync(key) ?? "This computer is activated.");
        break;
    case ["deactivate"]:
        Console.WriteLine(await LicenseService.DeactivateAsync() ?? "The licence is removed from this computer.");
        break;
    case ["update", var folder]:
        UpdateFeed.Log = Console.WriteLine;
        var release = await UpdateFeed.FetchAsync();
        if (release is null)
        {
            Console.WriteLine("No release was found.");
            break;
        }
        Console.WriteLine("Release " + release.Version);
        Console.WriteLine("Newer than this build: " + UpdateFeed.IsNewer(release, typeof(Program).Assembly.GetName().Version!));
        Console.WriteLine("Covered by the licence: " + UpdateFeed.LicenceCovers(release));
        Console.WriteLine("Downloaded: " + await UpdateFeed.DownloadAsync(release.AppForThisPC, folder));
        break;
}
