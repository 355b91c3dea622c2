// A STAND-IN for the vendor's activation server, which cannot be had here. Like any stand-in for a
// licence server it refuses everything: every licence action (activate, check, deactivate) in the
// form ActivationServer reads as a refusal, and every trial request.
// Start: dotnet run --project stubs/LicenceServer --urls http://127.0.0.1:5080
var app = WebApplication.Create(args);

app.MapPost("api/licence/{action}", (string action) => Results.Json(
    new { error = "refused", message = $"The activation server refused to {action}: this is a stand-in that refuses every request." },
    statusCode: StatusCodes.Status403Forbidden));
app.MapPost("api/trial", () => Results.StatusCode(StatusCodes.Status403Forbidden));

app.Run();
