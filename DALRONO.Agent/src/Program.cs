/*
 * Runs as a single-instance background loop that, every 15 minutes, opens the encrypted local
 * SQLite database and runs three independent tasks: a licence heartbeat, sending unreported error
 * logs, and an update check. Endpoint URLs come from appsettings.json, and only the heartbeat and
 * telemetry URLs fall back to the first DeveloperConfigs row. Each task has its own try/catch, so
 * one failing task does not stop the others, and an outer catch keeps the loop alive. The licence
 * row changes only after the returned signed token verifies. An update zip is downloaded into
 * Updates, hash-checked, and extracted over the program folder only when no DALRONO.Web process
 * exists; the version it writes to Updates/current_version.txt is what ReadCurrentVersion reports
 * on the next pass.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;

using SQLitePCL;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

using DALRONO.Infrastructure.Data;
using DALRONO.Core.Entities;
using DALRONO.Infrastructure.Security;

// SQLite altyapısını başlat (Bulutlu Sunucu ve Telemetri tabloları İçin KRİTİK)
SQLitePCL.Batteries_V2.Init();

// -------------------------------------------------------------
// PROGRAM 3: DALRONO AGENT (ARKA PLAN AJANI)
// -------------------------------------------------------------
// Bu program DALRONO.Desktop ve DALRONO.Web'den BAĞIMSIZ arka planda çalışır.
// Görevleri: Periyodik lisans onayı, hata telemetri gönderimi, otomatik güncelleme kontrolü.

// ÇİFT PROCESS ENGELLEYİCİ (Mutex Lock)
bool isNewInstance;
// The mutex is created already owned, and the using keeps it held for the life of the process
// because the loop below never ends; any Agent started meanwhile gets isNewInstance false.
using var appMutex = new Mutex(true, "DALRONO_Agent_Background_Mutex", out isNewInstance);
if (!isNewInstance)
{
    // The duplicate exits without logging or touching the database.
    return; // Zaten çalışıyorsa sessizce çık
}

string baseDir = AppContext.BaseDirectory;
// The configuration is read again on every pass and reloadOnChange is on, so edits to
// appsettings.json reach later passes; with the file missing, all three URLs are empty unless the
// database supplies them.
var configuration = new ConfigurationBuilder()
    .SetBasePath(baseDir)
    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
    .Build();

var hardwareService = new HardwareFingerprintService();
string dbPassword = DatabaseConfig.GetDatabasePassword();
string dbPath = DatabaseConfig.GetDatabaseFilePath();
// Created up front because the downloaded zip and current_version.txt are both written under this
// folder.
string updatesDir = Path.Combine(baseDir, "Updates");
Directory.CreateDirectory(updatesDir);

// HTTP istemci
using var httpClient = new HttpClient();
// This 15 s limit covers the heartbeat, telemetry and manifest requests, but not the zip download.
httpClient.Timeout = TimeSpan.FromSeconds(15);
// The update zip is downloaded with its own client: a large one takes longer than 15 s
using var downloadClient = new HttpClient { Timeout = TimeSpan.FromHours(1) };

while (true)
{
    // This outer catch absorbs failures in opening or querying the database, such as a wrong
    // password or missing tables, and the pass then just waits.
    try
    {
        // 1. Geliştirici sunucu bilgilerini DB'den oku
        if (!File.Exists(dbPath)) { await Task.Delay(TimeSpan.FromMinutes(15)); continue; }

        // A new context is built on every pass, so no tracked entities carry over between passes.
        var optionsBuilder = new DbContextOptionsBuilder<DALRONODbContext>();
        optionsBuilder.UseSqlite($"Data Source={dbPath};Password={dbPassword};");

        await using var dbCtx = new DALRONODbContext(optionsBuilder.Options);
        // This is null when the table is empty; only the config-file URLs are then available.
        var config = await dbCtx.DeveloperConfigs.FirstOrDefaultAsync();

        string heartbeatUrl = configuration["LicenseClient:HeartbeatUrl"] ?? string.Empty;
        // The config file wins, and the database URL fills only an empty heartbeat URL; for
        // example, a blank LicenseClient:HeartbeatUrl with a DeveloperServerUrl set posts to that
        // server.
        if (string.IsNullOrWhiteSpace(heartbeatUrl) && !string.IsNullOrWhiteSpace(config?.DeveloperServerUrl))
            heartbeatUrl = config.DeveloperServerUrl;

        // telemetryUrl can end up null here when there is no config row; the IsNullOrWhiteSpace
        // check before the task handles that.
        string telemetryUrl = configuration["LicenseClient:TelemetryUrl"] ?? string.Empty;
        if (string.IsNullOrWhiteSpace(telemetryUrl))
            telemetryUrl = config?.TelemetryCloudServerUrl;

        // The manifest URL has no database fallback, so updates are checked only when the config
        // file names one.
        string manifestUrl = configuration["LicenseClient:UpdateManifestUrl"] ?? string.Empty;
        // The fingerprint identifies this machine to the server and is also the value the returned
        // token must be bound to.
        string token = hardwareService.GetMachineFingerprint();
        // A missing or unparsable install_state.json gives an empty id, which is still sent and
        // used in token verification.
        string installId = ReadInstallId(Path.Combine(DatabaseConfig.GetDatabaseDirectory(), "install_state.json"));
        string currentVersion = ReadCurrentVersion(baseDir);

        // -------------------------------------------------------
        // GÖREV 1: PERIYODIK LİSANS HEARTBEAT
        // -------------------------------------------------------
        if (!string.IsNullOrWhiteSpace(heartbeatUrl))
        {
            // Network, parse or verification failures end only this task and are swallowed.
            try
            {
                // Heartbeat isteği JSON body ile gönderiliyor.
                var body = System.Text.Json.JsonSerializer.Serialize(new
                {
                    hardwareFingerprint = token,
                    machineName = Environment.MachineName,
                    installId = installId,
                    appVersion = currentVersion
                });

                var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                // A non-success status leaves the database untouched for this pass.
                var verifyReq = await httpClient.PostAsync(heartbeatUrl, content);

                if (verifyReq.IsSuccessStatusCode)
                {
                    var resultText = await verifyReq.Content.ReadAsStringAsync();
                    // A body that is not JSON throws here and is absorbed by the task's catch.
                    using var doc = System.Text.Json.JsonDocument.Parse(resultText);
                    var root = doc.RootElement;

                    // KRİTİK: İmzalı token doğrulanıyor.
                    // Token yoksa veya imza geçersizse lokal DB'ye ASLA yazılmıyor.
                    if (root.TryGetProperty("signedToken", out var signedTokenProp) &&
                        signedTokenProp.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var signedToken = signedTokenProp.GetString();
                        // Verification is against this machine's fingerprint and install id; only
                        // a payload from a verified token supplies the expiry and status written
                        // below.
                        if (!string.IsNullOrWhiteSpace(signedToken) &&
                            DALRONO.Core.Security.LicenseTokenHelper.TryVerifyToken(
                                signedToken, token, installId, out var tokenPayload) &&
                            tokenPayload is not null)
                        {
                            // İmza geçerli — lokal DB'yi güncelle
                            var localLic = await dbCtx.MachineLicenses.FirstOrDefaultAsync();
                            // With no licence row, nothing is created; the verified token is
                            // simply dropped.
                            if (localLic is not null)
                            {
                                localLic.ValidationSignature = signedToken;
                                localLic.LastVerifiedAt      = DateTime.UtcNow;
                                // The payload expiry is UTC and is stored in local time.
                                localLic.ExpiryDate          = tokenPayload.ExpiryDateUtc.ToLocalTime();
                                // Matching is exact and case-sensitive; for example "active" or
                                // "Suspended" both become LicenseStatus.Unknown.
                                localLic.Status              = tokenPayload.Status switch
                                {
                                    "Active"   => LicenseStatus.Active,
                                    "Expired"  => LicenseStatus.Expired,
                                    "Revoked"  => LicenseStatus.Revoked,
                                    _          => LicenseStatus.Unknown
                                };

                                await dbCtx.SaveChangesAsync();
                            }
                        }
                        // İmza geçersizse veya token boşsa: lokal DB'ye dokunma — sessizce atla.
                    }
                }
            }
            catch { }
        }

        // -------------------------------------------------------
        // GÖREV 2: HATA TELEMETRİSİ GÖNDER
        // -------------------------------------------------------
        if (!string.IsNullOrWhiteSpace(telemetryUrl))
        {
            try
            {
                // At most the 10 oldest unreported errors go out per pass; for example 25 pending
                // errors need three passes.
                var pendingErrors = await dbCtx.SystemErrorLogs
                    .Where(e => !e.IsReportedToTelemetry)
                    .OrderBy(e => e.Timestamp)
                    .Take(10)
                    .ToListAsync();

                // Each error is posted separately; one that gets a non-success status stays
                // unreported and is picked up again on a later pass.
                foreach (var err in pendingErrors)
                {
                    var payload = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        hardwareFingerprint = token,
                        machineName = Environment.MachineName,
                        errorMessage = err.Message,
                        stackTrace = err.StackTrace ?? string.Empty,
                        sourceModule = err.SourceModule ?? string.Empty
                    });

                    var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                    var resp = await httpClient.PostAsync(telemetryUrl, content);

                    if (resp.IsSuccessStatusCode)
                    {
                        err.IsReportedToTelemetry = true;
                        err.ReportedAt = DateTime.UtcNow;
                    }
                }

                // Saving is skipped when no post succeeded, since nothing changed.
                if (pendingErrors.Any(p => p.IsReportedToTelemetry))
                    await dbCtx.SaveChangesAsync();
            }
            catch { }
        }

        // -------------------------------------------------------
        // GÖREV 3: OTOMATİK GÜNCELLEME KONTROLÜ
        // -------------------------------------------------------
        if (!string.IsNullOrWhiteSpace(manifestUrl))
        {
            try
            {
                var manifestResp = await httpClient.GetAsync(manifestUrl);
                if (manifestResp.IsSuccessStatusCode)
                {
                    var manifestText = await manifestResp.Content.ReadAsStringAsync();
                    using var manifestDoc = System.Text.Json.JsonDocument.Parse(manifestText);
                    var mRoot = manifestDoc.RootElement;

                    // A missing hasRelease means no update; a non-boolean value throws and the
                    // task's catch ends the check.
                    bool hasRelease = mRoot.TryGetProperty("hasRelease", out var hasReleaseProp) && hasReleaseProp.GetBoolean();
                    if (hasRelease)
                    {
                        // GetProperty throws when version or downloadUrl is absent, ending the
                        // update check for this pass.
                        string remoteVersion = mRoot.GetProperty("version").GetString() ?? "";
                        string downloadUrl = mRoot.GetProperty("downloadUrl").GetString() ?? "";
                        // A missing sha256 becomes an empty string, which IsSha256Valid always
                        // rejects, so such a zip is deleted after download.
                        string sha256 = mRoot.TryGetProperty("sha256", out var shaProp) ? (shaProp.GetString() ?? "") : "";

                        // Any version string other than the current one counts as a release, lower
                        // as well as higher; a name with invalid file-name characters is refused
                        // so the zip path cannot leave Updates.
                        if (!string.IsNullOrWhiteSpace(remoteVersion)
                            && !string.Equals(remoteVersion, currentVersion, StringComparison.OrdinalIgnoreCase)
                            && remoteVersion.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 // the zip stays inside Updates
                            && !string.IsNullOrWhiteSpace(downloadUrl))
                        {
                            // The file name carries the version, so each release has its own zip
                            // and an earlier release's zip is not reused.
                            string tempZip = Path.Combine(updatesDir, $"DALRONO_Update_{remoteVersion}.zip");

                            // An existing zip is reused, so a release waiting for DALRONO.Web to
                            // stop is not downloaded again on each pass.
                            if (!File.Exists(tempZip))
                            {
                                // The whole file is held in memory before being written.
                                byte[] fileBytes = await downloadClient.GetByteArrayAsync(downloadUrl);
                                await File.WriteAllBytesAsync(tempZip, fileBytes);
                            }

                            // SHA256 integrity check — detects corrupted or tampered downloads; a zip that fails
                            // it is deleted, so the next pass downloads it afresh
                            if (!IsSha256Valid(tempZip, sha256)) File.Delete(tempZip);
                            else if (!IsAppRunning())
                            {
                                // If DALRONO.Web is running, the verified zip stays in Updates and
                                // the install is tried again on a later pass.
                                ApplyUpdate(tempZip, baseDir, remoteVersion);
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }
    catch { }

    // 15 DAKİKA BEKLE (Bir sonraki döngü için)
    await Task.Delay(TimeSpan.FromMinutes(15));
}

// Helper: Read the install id from the install state file
static string ReadInstallId(string path)
{
    // An empty id is returned for a missing file and for unreadable or non-JSON content.
    if (!File.Exists(path)) return string.Empty;
    try
    {
        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
        // The property name is matched case-sensitively, so "installId" would not be found.
        return doc.RootElement.TryGetProperty("InstallId", out var idProp) ? (idProp.GetString() ?? "") : "";
    }
    catch
    {
        return string.Empty;
    }
}

// Helper: Yerel mevcut versiyona bak (current_version.txt okur, default 1.0.0)
static string ReadCurrentVersion(string baseDir)
{
    // This is the same file ApplyUpdate writes after extracting a release.
    string currentVersionFile = Path.Combine(baseDir, "Updates", "current_version.txt");
    if (File.Exists(currentVersionFile))
    {
        string version = File.ReadAllText(currentVersionFile).Trim();
        if (!string.IsNullOrWhiteSpace(version)) return version;
    }
    // The default applies when the file is missing or holds only whitespace.
    return "1.0.0";
}

// Helper: SHA256 check for downloaded update zip
static bool IsSha256Valid(string filePath, string expectedSha)
{
    // An empty expected hash always fails, which makes a missing manifest hash equivalent to a
    // mismatch.
    if (string.IsNullOrWhiteSpace(expectedSha)) return false; // SHA not provided — cannot verify
    using var stream = File.OpenRead(filePath);
    var hash = SHA256.HashData(stream);
    // The computed hash is hex text; the expected value is trimmed and compared ignoring case, so
    // an upper-case hash with surrounding spaces still matches.
    return string.Equals(Convert.ToHexString(hash).ToLowerInvariant(), expectedSha.Trim(), StringComparison.OrdinalIgnoreCase);
}

// Helper: Check if DALRONO.Web.exe is running
static bool IsAppRunning()
{
    // The lookup is by process name across the whole machine, so a DALRONO.Web started from any
    // folder or by any user blocks the install.
    return System.Diagnostics.Process.GetProcessesByName("DALRONO.Web").Length > 0;
}

// Helper: Extract the update zip and replace core files
static void ApplyUpdate(string zipPath, string targetDir, string newVersion)
{
    using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
    foreach (var entry in archive.Entries)
    {
        // Directory entries have an empty Name and produce no file.
        if (string.IsNullOrEmpty(entry.Name)) continue;

        // Zip entry names use '/', converted here so the prefix checks below work on Windows too.
        string relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);

        // Skip excluded directories
        if (relativePath.StartsWith($"Data{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)) continue;
        // Together with the Data check above, entries under Backups and Updates and the Agent's
        // own program files are never written, so the database, backups, downloaded zips, the
        // version file and the running Agent are left in place.
        if (relativePath.StartsWith($"Backups{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)) continue;
        if (relativePath.StartsWith($"Updates{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)) continue;
        if (relativePath.Equals("DALRONO.Agent.exe", StringComparison.OrdinalIgnoreCase)) continue;
        if (relativePath.Equals("DALRONO.Agent.dll", StringComparison.OrdinalIgnoreCase)) continue;
        if (relativePath.Equals("DALRONO.Agent", StringComparison.OrdinalIgnoreCase)) continue; // the Agent's own executable on Linux (busy while it runs)

        // GetFullPath resolves ".." segments; for example "../app-outside.txt" resolves to a path
        // beside targetDir, not inside it.
        string destPath = Path.GetFullPath(Path.Combine(targetDir, relativePath));
        // An entry resolving outside targetDir is skipped instead of written.
        if (!destPath.StartsWith(Path.GetFullPath(targetDir), StringComparison.OrdinalIgnoreCase)) continue;

        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        // Extracted beside the target and moved over it: the new file replaces the old one, and a
        // running process keeps the copy it loaded instead of seeing it rewritten in place.
        entry.ExtractToFile(destPath + ".update", overwrite: true);
        // The move replaces an existing file in one step.
        File.Move(destPath + ".update", destPath, overwrite: true);
    }

    // The version is written only after every entry is extracted; if extraction throws, the zip
    // stays and the next pass tries the install again.
    File.WriteAllText(Path.Combine(targetDir, "Updates", "current_version.txt"), newVersion);
}
