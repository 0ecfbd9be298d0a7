// The quanoZa chat backend REPLACEMENT: stands in for https://chatbackend.example, which can't be had; it is not
// the real backend. HTTPS on 127.0.0.1 only, with a self-signed certificate made by cert.sh (clients trust it
// through SSL_CERT_FILE). Serves the SignalR 2 hub "chatHub" (SignalR.cs, Hub.cs), the REST API under /api/auth
// and /api/storage as the app's RestServices calls it, and the blob URLs that /api/storage answers.
//
//   dotnet run --project stubs/Backend -- [--urls https://localhost:5443] [--certdir DIR | --cert PEM --key PEM] [--seed FILE]
//
// Port: --urls, else QUANOZA_BACKEND_URL, else 5443. Certificate: --cert/--key, else Kestrel:Certificates:Default:Path
// and :KeyPath, else DIR/cert.pem and DIR/key.pem with DIR = --certdir, QUANOZA_CERT_DIR or stubs/Backend/.cert
// (made there by cert.sh when missing).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using QuanozaBackend;

// Builds an HTTPS server on the loopback address, with the port taken from the first URL given. It
// loads the PEM certificate, making it first when missing. It reads the seed into one Hub and maps
// that hub's SignalR endpoint next to the REST routes. Each REST route that reads or changes users
// or chats takes hub.L, as the hub calls do, while uploaded blobs go into a concurrent dictionary
// in memory.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var cfg = builder.Configuration;
builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

string url = cfg["urls"] ?? Environment.GetEnvironmentVariable("QUANOZA_BACKEND_URL") ?? "https://localhost:5443";
int port = new Uri(url.Split(';')[0].Replace("://*", "://localhost").Replace("://+", "://localhost")).Port;

string projectDir = typeof(Hub).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "ProjectDir")?.Value ?? AppContext.BaseDirectory;
string certDir = cfg["certdir"] ?? Environment.GetEnvironmentVariable("QUANOZA_CERT_DIR") ?? Path.Combine(projectDir, ".cert");
string certPath = cfg["cert"] ?? cfg["Kestrel:Certificates:Default:Path"] ?? Path.Combine(certDir, "cert.pem");
string keyPath = cfg["key"] ?? cfg["Kestrel:Certificates:Default:KeyPath"] ?? Path.Combine(certDir, "key.pem");
if (!File.Exists(certPath) || !File.Exists(keyPath))
{
    using var p = Process.Start("bash", [Path.Combine(AppContext.BaseDirectory, "cert.sh"), Path.GetDirectoryName(Path.GetFullPath(certPath))]);
    p.WaitForExit();
}
var cert = X509Certificate2.CreateFromPemFile(certPath, keyPath);
builder.WebHost.UseUrls($"https://{IPAddress.Loopback}:{port}");   // loopback only, whatever --urls names
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(o => o.ServerCertificate = cert));

string seedPath = cfg["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), SignalRServer.Json);

var app = builder.Build();
var sr = new SignalRServer();
var hub = new Hub(seed, sr);
var blobs = new ConcurrentDictionary<string, (byte[] Data, string Type)>(StringComparer.OrdinalIgnoreCase);
var json = SignalRServer.Json;
sr.Map(app);

static async Task<JsonElement> Body(HttpRequest r)
{
    try { return (await JsonDocument.ParseAsync(r.Body)).RootElement; }
    catch (JsonException) { return default; }
}

app.MapGet("/api/auth/domains", () => { lock (hub.L) return Results.Json(hub.Domains.ToList(), json); });

app.MapPost("/api/auth/signup", async (HttpRequest r) =>
{
    var b = await Body(r);
    string login = Hub.Str(Hub.Prop(b, "Login"))?.Trim(), pswd = Hub.Str(Hub.Prop(b, "Pswd"));
    string name = Hub.Str(Hub.Prop(b, "Name"))?.Trim(), email = Hub.Str(Hub.Prop(b, "Email"))?.Trim();
    int domainId = Hub.Int(Hub.Prop(b, "DomainId"));
    lock (hub.L)
    {
        var d = hub.Domain(domainId);
        if (d == null || !d.IsPublic) return Results.Text("Signup is open in public universities only", statusCode: 400);
        if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(pswd)) return Results.Text("Login and password are needed", statusCode: 400);
        if (hub.FindUser(login, domainId) != null) return Results.Text("This login is taken", statusCode: 409);
        var u = new UserRec
        {
            Id = Guid.NewGuid().ToString(), Login = login, Password = pswd, Name = string.IsNullOrEmpty(name) ? login : name,
            Email = email, DomainId = domainId,
        };
        hub.Users[u.Id] = u;
        Console.WriteLine($"[rest] signed up {u.Login} in {d.DomainTitle}");
        return Results.Json(new { u.Id, u.Login, u.Name, Pswd = u.Token, u.DomainId, u.Email }, json);
    }
});

app.MapPost("/api/auth/reset", async (HttpRequest r) =>
{
    var b = await Body(r);
    lock (hub.L)
    {
        var u = hub.FindUser(Hub.Str(Hub.Prop(b, "Login")), Hub.Int(Hub.Prop(b, "DomainId")));
        if (u == null || u.IsBot) return Results.Text("No such user", statusCode: 404);
        u.Password = Hub.NewToken()[..10];
        // The new password reaches only this console, and no mail is sent.
        Console.WriteLine($"[mail] To {u.Email ?? u.Login}: your new password is {u.Password}");
        return Results.Json(new { result = "sent" }, json);
    }
});

app.MapPost("/api/auth/update", async (HttpRequest r) =>
{
    var b = await Body(r);
    var current = Hub.Prop(b, "CurrentUser") ?? default;
    string id = Hub.Str(Hub.Prop(current, "Id")), pswd = Hub.Str(Hub.Prop(current, "Pswd")), old = Hub.Str(Hub.Prop(b, "OldPswd"));
    lock (hub.L)
    {
        if (id == null || !hub.Users.TryGetValue(id, out var u) || u.Token == null || u.Token != old)
            return Results.Text("Invalid token", statusCode: 401);
        if (string.IsNullOrEmpty(pswd)) return Results.Text("No new password", statusCode: 400);
        u.Password = pswd;   // and so a new token
        Console.WriteLine($"[rest] password of {u.Login} updated");
        return Results.Text(u.Token, "text/plain");
    }
});

app.MapGet("/api/storage/{kind:regex(^(upload|download)$)}", (HttpRequest r) =>
{
    var h = r.Headers;
    string file = h["file"];
    if (string.IsNullOrEmpty(file)) return Results.Text("No file", statusCode: 400);
    string container;
    lock (hub.L) container = hub.Container(h["container"], h["id1"], h["id2"]);
    if (container == null) return Results.Text("No such chat", statusCode: 404);
    return Results.Json($"https://{r.Host}/blobs/{container}/{Uri.EscapeDataString(file)}", json);
});

app.MapPut("/blobs/{container}/{file}", async (HttpRequest r, string container, string file) =>
{
    using var ms = new MemoryStream();
    await r.Body.CopyToAsync(ms);
    // Kept only until this process ends.
    blobs[container + "/" + file] = (ms.ToArray(), r.ContentType ?? "application/octet-stream");
    Console.WriteLine($"[blob] stored {container}/{file} ({ms.Length} bytes)");
    return Results.Created();
});

app.MapGet("/blobs/{container}/{file}", (string container, string file) =>
    blobs.TryGetValue(container + "/" + file, out var b) ? Results.Bytes(b.Data, b.Type) : Results.NotFound());

Console.WriteLine($"quanoZa backend replacement (not the real backend): https://127.0.0.1:{port}, seed {seedPath}, cert {certPath}");
app.Run();
