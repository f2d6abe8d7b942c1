// Stand-in for the app's backend API (https://apiv1.<portal>/api/v1/...): minimal ASP.NET Core server for local runs.
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
string Setting(string key, string def) => Path.Combine(app.Environment.ContentRootPath, app.Configuration[key] ?? def);
var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
// Read on every request, so an edit of the data file takes effect at once.
Data LoadData() => JsonSerializer.Deserialize<Data>(File.ReadAllText(Setting("DataFile", "data.json")), opts)!;
var records = Setting("RecordsDir", "records");
var files = Setting("FilesDir", "files");
Directory.CreateDirectory(records);
var stateFile = Path.Combine(records, "refresh_tokens.json");
// Refresh tokens issued since the data file was written; also read on every request.
Dictionary<Guid, string> Tokens() => File.Exists(stateFile) ? JsonSerializer.Deserialize<Dictionary<Guid, string>>(File.ReadAllText(stateFile))! : new();
var gate = new object();

async Task<JsonElement?> Body(HttpRequest r)
{
    try { return await JsonSerializer.DeserializeAsync<JsonElement>(r.Body, opts); } catch (JsonException) { return null; }
}
string? Str(JsonElement? e, string name) => e is { ValueKind: JsonValueKind.Object } o
    && o.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
User? FindUser(JsonElement? b) => Guid.TryParse(Str(b, "UserId"), out var g) ? LoadData().Users.FirstOrDefault(u => u.UserId == g) : null;
static Version V(string? s) => Version.TryParse(s, out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : new Version(0, 0, 0, 0);
static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

app.Use(async (c, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.Method} {c.Request.Path} {c.Response.StatusCode} {c.Items["Note"]}");
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Backend ready on {string.Join(", ", app.Urls)}"));

app.MapGet("/files/{name}", (string name) =>
{
    var f = Path.Combine(files, Path.GetFileName(name));
    return File.Exists(f) ? Results.File(f, f.EndsWith(".apk") ? "application/vnd.android.package-archive" : "application/octet-stream") : Results.NotFound();
});

var api = app.MapGroup("/api/v1");
api.MapPost("app/check_latest_app_version", async (HttpRequest r) =>
{
    var data = LoadData();
    return new
    {
        Data = new
        {
            IsUpdateAvailable = V(data.LatestVersion) > V(Str(await Body(r), "CurrentAppVersion")),
            Url = string.IsNullOrEmpty(data.UpdateFile) ? "" : $"{r.Scheme}://{r.Host}/files/{Uri.EscapeDataString(data.UpdateFile)}"
        }
    };
});
api.MapPost("users/check_biometrics_enabled", async (HttpRequest r) =>
    new { Data = FindUser(await Body(r)) is { } u ? new { u.IsBiometricsEnabled } : null });
api.MapPost("account/refresh_token", async (HttpRequest r) =>
{
    var b = await Body(r);
    var u = FindUser(b);
    lock (gate)
    {
        var tokens = Tokens();
        if (u == null || Str(b, "RefreshToken") != tokens.GetValueOrDefault(u.UserId, u.RefreshToken)) return new { Data = (object?)null };
        tokens[u.UserId] = NewToken();
        File.WriteAllText(stateFile, JsonSerializer.Serialize(tokens));
        return new { Data = (object?)new { AccessToken = NewToken(), RefreshToken = tokens[u.UserId], u.UserId, u.UserName } };
    }
});
foreach (var path in new[] { "app/device_token/insert", "app/app_analytics/insert", "app/users_statistics/update", "app/crash_report/log" })
    api.MapPost(path, async (HttpContext c) =>
    {
        var line = JsonSerializer.Serialize(new { At = DateTimeOffset.Now, Path = path, Body = await Body(c.Request) });
        lock (gate) File.AppendAllText(Path.Combine(records, "requests.jsonl"), line + "\n");
        c.Items["Note"] = line;
        return new { Data = true };
    });

app.Run();

record User(Guid UserId, string UserName, bool IsBiometricsEnabled, string RefreshToken);
record Data(string LatestVersion, string? UpdateFile, List<User> Users);
