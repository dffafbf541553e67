// Stand-in for the app's backend server: an ASP.NET Core minimal API with its state in memory,
// bound with --urls. It answers what the app's services send, in the forms they read. Options:
// --min-version X.Y.Z, the oldest app version it accepts (default: the app's own, 1.0.0).
using System.Collections.Concurrent;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var minVersion = Version.Parse(app.Configuration["min-version"] ?? "1.0.0");
const string appKey = "YOUR_APP_JWT"; // the bearer key that the app itself sends for a token
var tokens = new ConcurrentDictionary<string, bool>();
var specialKey = NewSecret();
var azureKey = NewSecret();
const string deploymentName = "chat";

static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
static string Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ") ? value.Substring(7) : "";

// Every route but the token route, the Azure OpenAI route (its own key) and the kept images wants
// a temporary token that this stand-in issued.
app.Use(async (context, next) =>
{
    var path = context.Request.Path;
    bool open = path.Equals("/user/GetTempJWT_GPT_APP", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/openai") || path.StartsWithSegments("/images");
    if (!open && !tokens.ContainsKey(Bearer(context.Request)))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapPost("/user/GetTempJWT_GPT_APP", (HttpRequest request) =>
{
    if (Bearer(request) != appKey)
        return Results.Unauthorized();
    var token = NewSecret();
    tokens[token] = true;
    return Results.Text(token);
});

app.MapGet("/GPT/GetMySpecialKey", () => Results.Text(specialKey));

app.MapPost("/GPT/GptMateVerifyVersion", (VersionRequest version) =>
    Results.Text(Version.TryParse(version.VersionNumber, out var v) && v >= minVersion ? "AVAILABLE" : "OUTDATED"));

app.MapPost("/GPT/GptMateGetAzureOpenAISetting", (HttpRequest request) =>
    Results.Json(new { endPoint = $"{request.Scheme}://{request.Host}", key = azureKey, deploymentName }));

app.Run();

record VersionRequest(string VersionNumber, string BuildNumber);
