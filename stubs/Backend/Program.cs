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

// Accounts, keyed by email (the app sends the email as Userid too). Codes are 'mailed' by
// printing them.
var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var mailedCodes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
// Renewal codes and their tokens; only a test's own call registers one.
var renewalCodes = new ConcurrentDictionary<string, int>();

string MailCode(string email)
{
    var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
    mailedCodes[email] = code;
    Console.WriteLine($"[mail] to {email}: verification code {code}");
    return code;
}

Account Find(User user) => accounts.TryGetValue(user.Userid ?? user.Email ?? "", out var account) ? account : null;
var refused = new User { Id = "000" };

// The sign-up code is mailed only; SignUp checks it and takes it once.
app.MapPost("/gptweb/SendCodeGetHash", (User user) =>
{
    MailCode(user.Email);
    return Results.Text("SUCCESS");
});

app.MapPost("/gptweb/SignUp", (User user) =>
{
    if (user.Code == null || !mailedCodes.TryRemove(new KeyValuePair<string, string>(user.Email, user.Code)))
        return Results.Json(new User { Id = "000", Status = "Invalid code" });
    var account = new Account(user.Email, user.UserName, user.Password, NewSecret().Substring(0, 8));
    return accounts.TryAdd(user.Email, account) ? Results.Json(account.ToUser()) : Results.Json(refused);
});

app.MapPost("/gptweb/Login", (User user) =>
    Find(user) is { } account && account.PasswordHash == user.Password ? Results.Json(account.ToUser()) : Results.Json(refused));

app.MapPost("/gptweb/SendVerificationCode", (User user) =>
{
    if (!accounts.ContainsKey(user.Email ?? ""))
        return Results.Text("NOT_REGISTERED");
    MailCode(user.Email);
    return Results.Text("SUCCESS");
});

app.MapPost("/gptweb/ResetUserPassword", (User user) =>
{
    if (Find(user) is not { } account || user.Code == null || !mailedCodes.TryRemove(new KeyValuePair<string, string>(user.Email, user.Code)))
        return Results.Json(new User { Status = "Invalid code" });
    account.PasswordHash = user.Password;
    return Results.Json(new User { Email = user.Email, Status = "Reset successful" });
});

app.MapPost("/gptweb/GetUserTotalAIToken", (User user) => Results.Text((Find(user)?.Tokens ?? 0).ToString()));

app.MapPost("/gptweb/DeleteAccount", (User user) =>
    accounts.TryRemove(user.Userid ?? user.Email ?? "", out var account) ? Results.Json(account.ToUser()) : Results.Json(refused));

// The billing stand-in: a code is good once, and only once a test has registered it.
app.MapPost("/gptweb/UseRenewalCode", (User user) =>
{
    if (Find(user) is not { } account || user.RenewalCode == null || !renewalCodes.TryRemove(user.RenewalCode, out var tokens))
        return Results.Text("FAILED");
    return Results.Text(Interlocked.Add(ref account.Tokens, tokens).ToString());
});

// What a language model would answer, computed from the conversation: the last question, and the
// one before it when there is one.
static string Reply(IEnumerable<(string Role, string Content)> messages)
{
    var questions = messages.Where(m => m.Role == "user").Select(m => m.Content ?? "").ToList();
    var last = questions.LastOrDefault() ?? "";
    var reply = $"You asked: \"{last}\" ({last.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length} words).";
    return questions.Count > 1 ? reply + $" Before that you asked: \"{questions[^2]}\"." : reply;
}

// AI Tokens a request costs; GPT-4 costs more. A balance that does not cover it is refused and
// nothing is charged.
static int Cost(string model, int baseCost) => model == "GPT-4" ? baseCost * 3 : baseCost;
static bool Charge(Account account, int cost)
{
    lock (account)
    {
        if (account.Tokens < cost)
            return false;
        account.Tokens -= cost;
        return true;
    }
}
var notCovered = Results.Text("Insufficient AI Tokens", statusCode: StatusCodes.Status402PaymentRequired);

app.MapPost("/GptWeb/GetChatCompletions", (ChatRequest chat) =>
{
    if (!accounts.TryGetValue(chat.Userid ?? "", out var account))
        return Results.NotFound();
    if (!Charge(account, Cost(chat.OpenAIModelName, 5)))
        return notCovered;
    Console.WriteLine($"[chat] {chat.Userid} ({chat.OpenAIModelName}): {chat.Messages.Count} messages");
    return Results.Text(Reply(chat.Messages.Select(m => (m.Role, m.Content))));
});

app.MapPost("/GPT/AfterCompletion", (User user) =>
{
    Console.WriteLine($"[after-completion] {user.Question}");
    return Results.Ok();
});

// Azure OpenAI chat completions, at the endpoint, key and deployment handed out above.
app.MapPost("/openai/deployments/{deployment}/chat/completions", (string deployment, HttpRequest request, System.Text.Json.JsonElement body) =>
{
    if (request.Headers["api-key"] != azureKey || deployment != deploymentName)
        return Results.Unauthorized();
    var messages = body.GetProperty("messages").EnumerateArray().Select(m => (
        Role: m.GetProperty("role").GetString(),
        Content: m.GetProperty("content") is { ValueKind: System.Text.Json.JsonValueKind.String } text ? text.GetString()
            : string.Concat(m.GetProperty("content").EnumerateArray().Select(part => part.GetProperty("text").GetString())))).ToList();
    Console.WriteLine("[azure] roles: " + string.Join(",", messages.Select(m => m.Role)));
    return Results.Json(new
    {
        id = "chatcmpl-" + NewSecret(),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = deployment,
        choices = new[] { new { index = 0, message = new { role = "assistant", content = Reply(messages) }, finish_reason = "stop" } },
        usage = new { prompt_tokens = 0, completion_tokens = 0, total_tokens = 0 },
    });
});

// What an image model would make, computed from the prompt: an 8 x 8 grid of cells coloured from
// the prompt's SHA-256, 128 pixels square. The PNGs are kept and served below.
static byte[] Picture(string prompt)
{
    var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(prompt ?? ""));
    using var bitmap = new SkiaSharp.SKBitmap(128, 128);
    using (var canvas = new SkiaSharp.SKCanvas(bitmap))
    {
        var ink = new SkiaSharp.SKColor(hash[0], hash[1], hash[2]);
        canvas.Clear(new SkiaSharp.SKColor(hash[3], hash[4], hash[5]));
        using var paint = new SkiaSharp.SKPaint { Color = ink };
        for (int cell = 0; cell < 64; cell++)
            if ((hash[cell / 8 + 6] >> (cell % 8) & 1) == 1)
                canvas.DrawRect(cell % 8 * 16, cell / 8 * 16, 16, 16, paint);
    }
    using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
    return data.ToArray();
}
var images = new ConcurrentDictionary<string, byte[]>();

app.MapPost("/GPT/GenerateImage_v2", (User user, HttpRequest request) =>
{
    if (!accounts.TryGetValue(user.Userid ?? "", out var account))
        return Results.NotFound();
    if (!Charge(account, 20))
        return notCovered;
    var name = NewSecret() + ".png";
    images[name] = Picture(user.Question);
    Console.WriteLine($"[image] {user.Userid}: {user.Question}");
    return Results.Text($"{request.Scheme}://{request.Host}/images/{name}");
});

app.MapGet("/images/{name}", (string name) =>
    images.TryGetValue(name, out var png) ? Results.Bytes(png, "image/png") : Results.NotFound());

// Documents: each keeps its text for its user.
var documents = new ConcurrentDictionary<string, Document>();

app.MapPost("/GptWeb/UploadDoc", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null || !accounts.ContainsKey(form["userid"].ToString()))
        return Results.BadRequest();
    using var reader = new StreamReader(file.OpenReadStream());
    var document = new Document(NewSecret(), file.FileName, form["userid"], await reader.ReadToEndAsync());
    documents[document.DocId] = document;
    Console.WriteLine($"[doc] {document.Userid} uploaded {document.FileName}");
    return Results.Json(new { id = document.DocId });
});

app.MapPost("/GptWeb/GetDocList", (HttpRequest request) =>
{
    var userid = request.Headers["Userid"].ToString();
    return Results.Json(documents.Values.Where(d => d.Userid == userid)
        .Select(d => new { d.DocId, d.FileName, d.Userid }).OrderBy(d => d.FileName));
});

app.MapPost("/GptWeb/DeleteDoc", (DocumentRequest request) =>
    documents.TryGetValue(request.DocId ?? "", out var document) && document.Userid == request.Userid && documents.TryRemove(document.DocId, out _)
        ? Results.Text("SUCCESS") : Results.Text("NOT_FOUND"));

// What a model would answer about a document, computed from its text and the prompt: the sentence
// that shares the most words with the prompt.
app.MapPost("/GptWeb/GetDocCompletions", (DocumentRequest request) =>
{
    if (!documents.TryGetValue(request.DocId ?? "", out var document) || document.Userid != request.Userid
        || !accounts.TryGetValue(request.Userid, out var account))
        return Results.NotFound();
    if (!Charge(account, Cost(request.OpenAIModelName, 10)))
        return notCovered;
    static string[] Words(string text) => text.ToLowerInvariant().Split(new[] { ' ', ',', ';', ':', '?', '!', '.', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    var asked = Words(request.Prompt ?? "").Where(w => w.Length > 2).ToHashSet();
    var sentences = document.Text.Split(new[] { '.', '!', '?', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var best = sentences.OrderByDescending(sentence => Words(sentence).Count(asked.Contains)).FirstOrDefault() ?? "";
    Console.WriteLine($"[doc] {request.Userid} asked about {document.FileName} ({request.OpenAIModelName}): {request.Prompt}");
    return Results.Text($"From {document.FileName} ({Words(document.Text).Length} words), on \"{request.Prompt}\": {best}.");
});

app.MapPost("/test/RegisterRenewalCode", (RenewalCode renewal) =>
{
    renewalCodes[renewal.Code] = renewal.Tokens;
    return Results.Ok();
});

app.Run();

record VersionRequest(string VersionNumber, string BuildNumber);
record RenewalCode(string Code, int Tokens);
record Document(string DocId, string FileName, string Userid, string Text);
record DocumentRequest(string DocId, string Userid, string Prompt, string OpenAIModelName);
record ChatMessage(string Role, string Content);
record ChatRequest(string Userid, string OpenAIModelName, List<ChatMessage> Messages);

/// <summary>The app's UserModel, as it travels.</summary>
class User
{
    public string Id { get; set; }
    public string Userid { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string Code { get; set; }
    public string Status { get; set; }
    public string AgentURL { get; set; }
    public bool IsLogin { get; set; }
    public int TotalAIToken { get; set; }
    public string RenewalCode { get; set; }
    public string Question { get; set; }
}

class Account(string email, string userName, string passwordHash, string promotionCode)
{
    public readonly string Id = Guid.NewGuid().ToString("N");
    public string PasswordHash = passwordHash;
    public int Tokens;

    public User ToUser() => new()
    {
        Id = Id,
        Userid = email,
        Email = email,
        UserName = userName,
        AgentURL = promotionCode,
        IsLogin = true,
        TotalAIToken = Tokens,
    };
}
