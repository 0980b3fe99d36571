// Stand-in for the game's web backend (login server, server status, news, client and launcher
// update feeds), for running the launcher locally. Data comes from <root>/data, files from
// <root>/client and <root>/launcher. Start: dotnet stubs/server/bin/Release/net10.0/StubServer.dll --port 8787 --root stubs
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All));
var port = int.Parse(builder.Configuration["port"] ?? "8787");
var root = Path.GetFullPath(builder.Configuration["root"] ?? "stubs");
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

string Data(string name) => Path.Combine(root, "data", name);
JsonNode Read(string name) => JsonNode.Parse(File.ReadAllText(Data(name)))!;
string ClientDir = Path.Combine(root, "client"), LauncherDir = Path.Combine(root, "launcher");
static string Sha256(string path) { using var s = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(s)); }
static IResult Fail(int status, string message) => Results.Json(new { ok = false, message }, statusCode: status);

app.Use(async (context, next) =>
{
    var error = "";
    try { await next(); }
    catch (Exception e) when (!context.Response.HasStarted) { context.Response.StatusCode = 500; error = " " + e.GetType().Name + ": " + e.Message; }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}{error}");
});

app.MapGet("/api/health", () => Results.Json(new { ok = true }));

app.MapGet("/api/status", () => Results.Json(new { ok = true, rates = Read("status.json")["rates"] }));

app.MapGet("/api/news", () => Results.Json(new
{
    news = Read("news.json").AsArray().OrderByDescending(n => DateTimeOffset.Parse((string)n!["publishedAt"]!)).ToArray()
}));

app.MapPost("/api/login", async (HttpRequest request) =>
{
    if (Read("maintenance.json")["enabled"]?.GetValue<bool>() == true)
        return Results.Json(new { ok = false, maintenance = true, message = "На сервере проводятся технические работы" }, statusCode: 503);
    JsonNode? body;
    try { body = await JsonNode.ParseAsync(request.Body); } catch (JsonException) { body = null; }
    string user = ((string?)body?["username"] ?? "").Trim(), password = (string?)body?["password"] ?? "";
    if (user.Length == 0 || password.Length == 0) return Fail(400, "Введите логин и пароль.");
    var account = Read("accounts.json").AsArray().FirstOrDefault(a =>
        string.Equals((string?)a!["username"], user, StringComparison.OrdinalIgnoreCase) && (string?)a!["password"] == password);
    if (account is null) return Fail(401, "Неверный логин или пароль.");
    // A restriction applies while it is permanent or its expiry lies in the future.
    if (account["restriction"] is JsonObject restriction)
    {
        long expires = (long?)restriction["expiresAt"] ?? 0;
        if ((bool?)restriction["permanent"] == true || expires <= 0 || expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return Results.Json(new { ok = false, message = "Аккаунт заблокирован.", restriction = restriction.DeepClone() }, statusCode: 403);
    }
    if (account["antiCheat"] is not JsonObject antiCheat) return Results.Json(new { ok = true });
    var launch = antiCheat.DeepClone().AsObject();
    // Session values are issued per login unless the account data pins them.
    launch["ticket"] ??= Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    launch["identityToken"] ??= Convert.ToHexStringLower(SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes($"{user}:{body?["sid"]}:{body?["hwid"]}:{Guid.NewGuid()}")));
    return Results.Json(new { ok = true, antiCheat = launch });
});

app.MapGet("/client/manifest.json", () =>
{
    var info = Read("client.json");
    var files = Directory.EnumerateFiles(ClientDir, "*", SearchOption.AllDirectories)
        .Where(f => Path.GetFileName(f) != "AMo-session.log")
        .Select(f => new { path = Path.GetRelativePath(ClientDir, f).Replace('\\', '/'), size = new FileInfo(f).Length, sha256 = Sha256(f) })
        .OrderBy(f => f.path, StringComparer.Ordinal).ToArray();
    return Results.Json(new { version = (string?)info["version"], files, removed = info["removed"], protectedAssets = false });
});

app.MapGet("/client/{**path}", (string path) => ServeFile(ClientDir, path));

app.MapGet("/launcher/manifest.json", (HttpRequest request) =>
{
    var exes = Directory.GetFiles(LauncherDir, "*.exe");
    if (exes.Length == 0) return Fail(404, "Нет сборки лаунчера.");
    string exe = exes[0], name = Path.GetFileName(exe);
    try
    {
        return Results.Json(new
        {
            version = AssemblyName.GetAssemblyName(exe).Version?.ToString(),
            url = $"{request.Scheme}://{request.Host}/launcher/{Uri.EscapeDataString(name)}",
            sha256 = Sha256(exe)
        });
    }
    catch (BadImageFormatException) { return Fail(500, "Файл лаунчера не является сборкой .NET."); }
});

app.MapGet("/launcher/{file}", (string file) => ServeFile(LauncherDir, file));

Console.WriteLine($"Serving {root} on http://127.0.0.1:{port}");
app.Run();

static IResult ServeFile(string folder, string relative)
{
    var full = Path.GetFullPath(Path.Combine(folder, relative));
    return File.Exists(full)
        ? Results.File(full, "application/octet-stream")
        : Results.Json(new { ok = false, message = "Файл не найден." }, statusCode: 404);
}
