/*
 * Decides whether this workstation may run by checking a signed license token, stored in the first
 * MachineLicense row, against the machine fingerprint and a per-install id kept in a JSON file
 * beside the database. CheckLocalActivationStateAsync works offline: it verifies the stored token
 * against the current fingerprint and install id, then checks the token's status and expiry.
 * VerifyOrRegisterOnlineAsync posts machine and organization details to a configured server. When
 * the reply carries a token that verifies for this machine, it saves the token into the license
 * row and copies organization details into DeveloperConfig before returning. Both methods call
 * GetOrCreateInstallId first, so the install file exists after either call and every token check
 * uses that id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Core.Security;
using DALRONO.Infrastructure.Data;
using DALRONO.Services.Licensing;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DALRONO.Services.Licensing
{
    /// <summary>
    /// SaaS Online Activation & Verification Service
    /// </summary>
    public class OnlineActivationService : IOnlineActivationService
    {
        /// <summary>
        /// Context whose first MachineLicense and DeveloperConfig rows are read and updated; no
        /// other rows are considered.
        /// </summary>
        private readonly DALRONODbContext _dbContext;
        private readonly IMachineFingerprintService _fingerprintService;
        private readonly IConfiguration _config;

        public OnlineActivationService(
            DALRONODbContext dbContext,
            IMachineFingerprintService fingerprintService,
            IConfiguration config)
        {
            _dbContext = dbContext;
            _fingerprintService = fingerprintService;
            _config = config;
        }

        /// <summary>
        /// Returns the id stored in install_state.json in the database directory. A missing file,
        /// unreadable or malformed JSON, or a blank id all lead to a fresh 32-character hex id
        /// (Guid format "N") that overwrites the file. Errors from the write itself are not caught
        /// and reach the caller.
        /// </summary>
        public string GetOrCreateInstallId()
        {
            string dbDir = DatabaseConfig.GetDatabaseDirectory();
            string idFile = Path.Combine(dbDir, "install_state.json");

            if (File.Exists(idFile))
            {
                try
                {
                    string json = File.ReadAllText(idFile);
                    var state = JsonSerializer.Deserialize<InstallStateFile>(json);
                    if (state != null && !string.IsNullOrWhiteSpace(state.InstallId))
                    {
                        return state.InstallId;
                    }
                }
                catch { /* Fall through to create new */ }
            }

            // CreatedAtUtc is written to the file but never read back by this class.
            var newState = new InstallStateFile
            {
                InstallId = Guid.NewGuid().ToString("N"),
                CreatedAtUtc = DateTime.UtcNow
            };

            string newJson = JsonSerializer.Serialize(newState);
            File.WriteAllText(idFile, newJson);

            return newState.InstallId;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure decides the result: no row or
        /// signature, then a token that fails verification, then Revoked, then expiry, then any
        /// non-Active status. Because Revoked is tested before expiry, a token that is both revoked
        /// and past its date reports Revoked. No network or database writes happen here.
        /// </summary>
        public async Task<OnlineActivationCheckResult> CheckLocalActivationStateAsync()
        {
            string fp = _fingerprintService.GetMachineFingerprint();
            string installId = GetOrCreateInstallId();

            // Only the first row returned is used; nothing orders the query.
            var lic = await _dbContext.MachineLicenses.FirstOrDefaultAsync();

            if (lic == null || string.IsNullOrWhiteSpace(lic.ValidationSignature))
            {
                return new OnlineActivationCheckResult
                {
                    IsAuthorized = false,
                    Status = "VerificationRequired",
                    Message = "Online activation or reinstall verification is required.",
                    MachineFingerprint = fp,
                    InstallId = installId
                };
            }

            LicenseTokenPayload? payload;
            // The token is verified against the current fingerprint and install id, so a changed
            // value for either lands in the second VerificationRequired branch.
            bool valid = LicenseTokenHelper.TryVerifyToken(lic.ValidationSignature, fp, installId, out payload);

            if (!valid || payload == null)
            {
                return new OnlineActivationCheckResult
                {
                    IsAuthorized = false,
                    Status = "VerificationRequired",
                    Message = "Reinstall or hardware change detected. Online verification is required.",
                    MachineFingerprint = fp,
                    InstallId = installId
                };
            }

            // Signature is valid. Check local token lifecycle state:
            if (payload.Status == "Revoked")
            {
                return new OnlineActivationCheckResult
                {
                    IsAuthorized = false,
                    Status = "Revoked",
                    Message = "This license has been revoked by the administrator.",
                    MachineFingerprint = fp,
                    InstallId = installId
                };
            }

            // Either the token's own status or the clock can expire it; a token marked Active
            // whose ExpiryDateUtc was yesterday returns Expired together with that date.
            if (payload.Status == "Expired" || DateTime.UtcNow > payload.ExpiryDateUtc)
            {
                return new OnlineActivationCheckResult
                {
                    IsAuthorized = false,
                    Status = "Expired",
                    Message = "License has expired. Please renew and verify online.",
                    MachineFingerprint = fp,
                    InstallId = installId,
                    ExpiryDateUtc = payload.ExpiryDateUtc
                };
            }

            // Any other status, such as PendingActivation, is copied into the result unchanged.
            if (payload.Status != "Active")
            {
                return new OnlineActivationCheckResult
                {
                    IsAuthorized = false,
                    Status = payload.Status,
                    Message = "Waiting for online activation by administrator.",
                    MachineFingerprint = fp,
                    InstallId = installId
                };
            }

            return new OnlineActivationCheckResult
            {
                IsAuthorized = true,
                Status = "Active",
                Message = "Workstation activated and verified.",
                MachineFingerprint = fp,
                InstallId = installId,
                ExpiryDateUtc = payload.ExpiryDateUtc
            };
        }

        /// <summary>
        /// Optional arguments override the stored organization name and contact for this request; a
        /// non-blank contactInfo is also saved when a valid token comes back. The database is only
        /// written when the server returns a token that verifies.
        /// </summary>
        public async Task<OnlineActivationCheckResult> VerifyOrRegisterOnlineAsync(string? organizationName = null, string? contactInfo = null)
        {
            string fp = _fingerprintService.GetMachineFingerprint();
            string installId = GetOrCreateInstallId();

            // Resolve central server API URL
            var devConfig = await _dbContext.DeveloperConfigs.FirstOrDefaultAsync();
            // A non-blank configuration value wins; otherwise the DeveloperConfig URL is used, and
            // if both are blank the method returns Offline without any network call.
            string? apiUrl = _config["LicenseClient:VerifyInstallUrl"];
            if (string.IsNullOrWhiteSpace(apiUrl))
            {
                apiUrl = devConfig?.LicenseCloudServerUrl;
            }

            if (string.IsNullOrWhiteSpace(apiUrl))
            {
                return new OnlineActivationCheckResult
                {
                    IsAuthorized = false,
                    Status = "Offline",
                    Message = "License server URL is not configured.",
                    MachineFingerprint = fp,
                    InstallId = installId
                };
            }

            try
            {
                // The 8-second timeout surfaces as an exception, which the catch below turns into
                // an Offline result.
                using var httpClient = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(8)
                };

                // Falls back to "1.0.0" when the entry assembly or its version is unavailable.
                string appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";

                // Organization and contact each use the trimmed argument when it is non-blank,
                // else the DeveloperConfig value, else an empty string.
                var requestPayload = new
                {
                    fingerprint = fp,
                    machineName = Environment.MachineName,
                    installId = installId,
                    appVersion = appVersion,
                    organizationName = !string.IsNullOrWhiteSpace(organizationName) ? organizationName.Trim() : (devConfig?.GroupName ?? ""),
                    contactNumber = !string.IsNullOrWhiteSpace(contactInfo) ? contactInfo.Trim() : (devConfig?.ContactNumber ?? ""),
                    hardware = _fingerprintService.GetHardwareSummaryJson()
                };

                string jsonRequest = JsonSerializer.Serialize(requestPayload);
                var httpContent = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync(apiUrl, httpContent);

                // A non-success reply, for example 503, is reported as Offline with the numeric
                // code; nothing is stored.
                if (!response.IsSuccessStatusCode)
                {
                    return new OnlineActivationCheckResult
                    {
                        IsAuthorized = false,
                        Status = "Offline",
                        Message = $"Server returned HTTP {((int)response.StatusCode)}. Please verify internet and server availability.",
                        MachineFingerprint = fp,
                        InstallId = installId
                    };
                }

                string jsonResponse = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(jsonResponse);
                var root = doc.RootElement;

                // A missing or null status defaults to PendingActivation, and signedToken is taken
                // only when it is a JSON string, so a number or object there counts as no token.
                string status = root.TryGetProperty("status", out var statusEl) ? (statusEl.GetString() ?? "PendingActivation") : "PendingActivation";
                string message = root.TryGetProperty("message", out var msgEl) ? (msgEl.GetString() ?? "") : "";
                string? signedToken = root.TryGetProperty("signedToken", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String ? tokenEl.GetString() : null;

                // Nothing is saved unless the token verifies for this fingerprint and install id.
                // Otherwise the server's own status and message are returned and the database is
                // untouched.
                if (!string.IsNullOrWhiteSpace(signedToken) && 
                    LicenseTokenHelper.TryVerifyToken(signedToken, fp, installId, out var payload) && 
                    payload != null)
                {
                    // Signature verified offline-style
                    var dbLic = await _dbContext.MachineLicenses.FirstOrDefaultAsync();
                    // The first successful activation creates the single license row.
                    if (dbLic == null)
                    {
                        dbLic = new MachineLicense();
                        await _dbContext.MachineLicenses.AddAsync(dbLic);
                    }

                    dbLic.MachineFingerprint = fp;
                    dbLic.MachineName = Environment.MachineName;
                    dbLic.ValidationSignature = signedToken;
                    dbLic.LicenseKey = payload.LicenseKey;
                    dbLic.RegisteredOrganization = payload.OrganizationName;
                    // The stored expiry is converted to local time, while every authorization
                    // check in this class uses the payload's UTC value.
                    dbLic.ExpiryDate = payload.ExpiryDateUtc.ToLocalTime();
                    dbLic.LastVerifiedAt = DateTime.UtcNow;

                    // Map status
                    dbLic.Status = payload.Status switch
                    {
                        "Active" => LicenseStatus.Active,
                        "Expired" => LicenseStatus.Expired,
                        "Revoked" => LicenseStatus.Revoked,
                        _ => LicenseStatus.PendingActivation
                    };

                    // Sync DeveloperConfig with organization name & contact
                    if (devConfig != null)
                    {
                        if (!string.IsNullOrWhiteSpace(payload.OrganizationName))
                        {
                            devConfig.GroupName = payload.OrganizationName.Trim();
                            // The Hindi group name is overwritten with the organization name when
                            // it is blank or still contains the fixed Hindi text shown.
                            if (string.IsNullOrWhiteSpace(devConfig.GroupNameHindi) ||
                                devConfig.GroupNameHindi.Contains("धर्मशाला प्रबंधन"))
                            {
                                devConfig.GroupNameHindi = payload.OrganizationName.Trim();
                            }
                        }
                        // The contact number comes only from the explicit argument, never from the
                        // token or the server reply.
                        if (!string.IsNullOrWhiteSpace(contactInfo))
                        {
                            devConfig.ContactNumber = contactInfo.Trim();
                        }
                    }

                    // One save commits both the license row and the DeveloperConfig changes.
                    await _dbContext.SaveChangesAsync();

                    // In this branch authorization is derived from the token alone, not from the
                    // server's top-level status: an Active token expiring tomorrow gives true,
                    // while the same token expired an hour ago gives false.
                    bool authorized = payload.Status == "Active" && DateTime.UtcNow <= payload.ExpiryDateUtc;

                    return new OnlineActivationCheckResult
                    {
                        IsAuthorized = authorized,
                        Status = payload.Status,
                        Message = message,
                        MachineFingerprint = fp,
                        InstallId = installId,
                        ExpiryDateUtc = payload.ExpiryDateUtc
                    };
                }
                else
                {
                    return new OnlineActivationCheckResult
                    {
                        IsAuthorized = false,
                        Status = status,
                        Message = string.IsNullOrWhiteSpace(message) ? "Waiting for online activation by administrator." : message,
                        MachineFingerprint = fp,
                        InstallId = installId
                    };
                }
            }
            catch (Exception ex)
            {
                // Covers network failures, timeouts, malformed JSON and failures while saving,
                // reporting each as Offline with the exception message appended.
                return new OnlineActivationCheckResult
                {
                    IsAuthorized = false,
                    Status = "Offline",
                    Message = $"Internet connection required for online verification. ({ex.Message})",
                    MachineFingerprint = fp,
                    InstallId = installId
                };
            }
        }

        /// <summary>
        /// Shape of install_state.json, written with default serializer settings, so the property
        /// names appear exactly as declared.
        /// </summary>
        private sealed class InstallStateFile
        {
            public string InstallId { get; set; } = string.Empty;
            public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        }
    }
}
