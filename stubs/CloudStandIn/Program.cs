// CloudStandIn: a local stand-in for the maker's servers, which can't be had: the licence server
// (VerifyInstallUrl / LicenseCloudServerUrl, and the Agent's HeartbeatUrl), the developer central
// server (DeveloperServerUrl), the telemetry collector (TelemetryCloudServerUrl / TelemetryUrl),
// the group-profile service (GroupDetailsRemoteUrl) and the update server (UpdateManifestUrl).
// It listens on 127.0.0.1 only. Licence requests are always refused (it never issues a signed
// token); the developer server answers without a command; telemetry reports are appended to
// telemetry-reports.jsonl; group profiles come from groups.json; the update manifest describes
// the newest zip in updates/ (version taken from its file name, e.g. DALRONO_Update_1.1.0.zip).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5055");
var app = builder.Build();
string root = app.Environment.ContentRootPath;
string updatesDir = Path.Combine(root, "updates");
var telemetryLock = new object();

IResult RefuseLicence() => Results.Json(new
{
    status = "Rejected",
    message = "Licence refused: this server issues no licence to this workstation."
});
app.MapPost("/api/app/license/verify", RefuseLicence);
app.MapPost("/api/app/license/heartbeat", RefuseLicence);

app.MapPost("/api/app/control", (JsonObject ping) => Results.Json(new { status = "Online", receivedAt = DateTime.UtcNow }));

app.MapPost("/api/app/telemetry/errors", (JsonObject report) =>
{
    report["receivedAt"] = DateTime.UtcNow;
    lock (telemetryLock) File.AppendAllText(Path.Combine(root, "telemetry-reports.jsonl"), report.ToJsonString() + "\n");
    return Results.Json(new { status = "Received" });
});

app.MapGet("/api/app/tenant/group-profile", (string? groupCode) =>
{
    var groups = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "groups.json")))!.AsArray();
    var group = groups.FirstOrDefault(g => string.Equals((string?)g?["groupCode"], groupCode, StringComparison.OrdinalIgnoreCase));
    return group is null ? Results.NotFound(new { message = $"Unknown group code '{groupCode}'." }) : Results.Json(group);
});

(string File, Version Version)? NewestUpdate() =>
    Directory.Exists(updatesDir)
        ? Directory.GetFiles(updatesDir, "*.zip")
            .Select(f => (File: f, Ok: Version.TryParse(Path.GetFileNameWithoutExtension(f).Split('_', '-').Last(), out var v), Version: v!))
            .Where(u => u.Ok).OrderBy(u => u.Version).Select(u => ((string, Version)?)(u.File, u.Version)).LastOrDefault()
        : null;

app.MapGet("/api/app/updates/manifest", (HttpRequest req) =>
{
    if (NewestUpdate() is not { } u) return Results.Json(new { hasRelease = false });
    using var stream = File.OpenRead(u.File);
    return Results.Json(new
    {
        hasRelease = true,
        version = u.Version.ToString(),
        downloadUrl = $"{req.Scheme}://{req.Host}/api/app/updates/download/{Path.GetFileName(u.File)}",
        sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()
    });
});

app.MapGet("/api/app/updates/download/{name}", (string name) =>
    Directory.Exists(updatesDir) && Directory.GetFiles(updatesDir, "*.zip").FirstOrDefault(f => Path.GetFileName(f) == name) is { } file
        ? Results.File(file, "application/zip", name)
        : Results.NotFound());

app.Run();
