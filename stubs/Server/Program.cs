// Stand-in for the launcher's web site (login), the game server (session/bind) and the CDN,
// used only for runs and tests here; not part of the launcher.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var content = builder.Configuration["content"];
var usersFile = builder.Configuration["users"];
var certFile = builder.Configuration["cert"];
var keyFile = builder.Configuration["key"];
if (content == null || usersFile == null || certFile == null || keyFile == null)
{
    Console.Error.WriteLine("usage: Server --content <dir> --users <file> --cert <pem> --key <pem>");
    return 2;
}
var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(content));
var users = File.ReadAllLines(usersFile)
    .Select(l => l.Trim())
    .Where(l => l.Length > 0 && !l.StartsWith('#') && l.Contains(':'))
    .Select(l => (Name: l[..l.IndexOf(':')], Password: l[(l.IndexOf(':') + 1)..]))
    .ToList();
var sessions = new ConcurrentDictionary<string, string>();

// Linux takes the PEM key as it is; on Windows SslStream refuses its ephemeral key, hence the PKCS#12 round trip.
using var pem = X509Certificate2.CreateFromPemFile(certFile, keyFile);
var cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var app = builder.Build();
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Host}{ctx.Request.Path} -> {ctx.Response.StatusCode}");
});

app.MapPost("/api/login", async (HttpRequest req) =>
{
    var c = await ReadBody(req);
    if (c?.Username != null && c.Password != null && users.Any(u => u.Name == c.Username && u.Password == c.Password))
    {
        var session = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        sessions[session] = c.Username;
        return Results.Json(new { ok = true, session });
    }
    return Results.Json(new { ok = false, message = "Wrong username or password." }, statusCode: 401);
});

app.MapPost("/session/bind", async (HttpRequest req) =>
{
    var c = await ReadBody(req);
    var ok = c?.Session != null && c.Username != null && sessions.TryGetValue(c.Session, out var name)
        && string.Equals(name, c.Username, StringComparison.OrdinalIgnoreCase);
    return ok ? Results.Json(new { ok = true }) : Results.Json(new { ok = false }, statusCode: 403);
});

app.MapGet("/{**path}", (HttpRequest req) =>
{
    var rel = (req.Path.Value ?? "").TrimStart('/');
    var full = Path.GetFullPath(Path.Combine(root, rel));
    if (!full.StartsWith(root + Path.DirectorySeparatorChar))
        return Results.NotFound();
    if (File.Exists(full))
        return Results.File(full, full.EndsWith(".json") ? "application/json" : "application/octet-stream");

    var dir = Path.GetDirectoryName(full)!;
    var prefix = Path.GetRelativePath(root, dir).Replace('\\', '/');
    prefix = prefix == "." ? "" : prefix + "/";
    var name = Path.GetFileName(full);
    var filesDir = Path.Combine(dir, "files");
    if (name == "manifest.json" && Directory.Exists(filesDir))
    {
        var announcementFile = Path.Combine(dir, "announcement.txt");
        var files = Directory.GetFiles(filesDir, "*", SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal)
            .Select(f => new
            {
                path = Path.GetRelativePath(filesDir, f).Replace('\\', '/'),
                sha256 = Hash(f),
                size = new FileInfo(f).Length,
            });
        return Results.Json(new
        {
            announcement = File.Exists(announcementFile) ? File.ReadAllText(announcementFile) : null,
            files,
        });
    }
    if (full.EndsWith(".sha256") && File.Exists(full[..^7]))
        return Results.Text(Hash(full[..^7]), "text/plain");
    var exe = Path.Combine(dir, "launcher", "FO3_Launcher.exe");
    var versionFile = Path.Combine(dir, "launcher", "version.txt");
    if (name == "launcher.json" && File.Exists(exe) && File.Exists(versionFile))
    {
        var lines = File.ReadAllLines(versionFile);
        var changelog = string.Join("\n", lines.Skip(1)).Trim();
        return Results.Json(new
        {
            version = lines.FirstOrDefault()?.Trim() ?? "",
            changelog = changelog.Length > 0 ? changelog : null,
            url = "https://cdn.launcher-site.example/" + prefix + "launcher/FO3_Launcher.exe",
            sha256 = Hash(exe),
        });
    }
    return Results.NotFound();
});

app.Run();
return 0;

static string Hash(string path)
{
    using var s = File.OpenRead(path);
    return Convert.ToHexStringLower(SHA256.HashData(s));
}

static async Task<Body?> ReadBody(HttpRequest req)
{
    try
    {
        return await JsonSerializer.DeserializeAsync<Body>(req.Body, JsonSerializerOptions.Web);
    }
    catch (JsonException)
    {
        return null;
    }
}

/// <summary>Login and bind request body.</summary>
record Body(string? Username, string? Password, string? Session);
