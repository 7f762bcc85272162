/*
 * Decides whether this workstation may run, and exchanges status with a configured remote server.
 * ValidateMachineSecurityAsync reads the first MachineLicense row. It registers one on first run,
 * and otherwise checks hardware fingerprint, revocation, expiry and clock in that order.
 * SyncWithCentralServerAsync posts machine and license details, then acts on a returned command:
 * DEACTIVATE goes to ApplyRemoteKillSwitchAsync, and RENEW extends the expiry.
 * SyncGroupProfileFromServerAsync pulls group details into the DeveloperConfig row. All methods
 * work on the first row of each table through one shared DbContext, so entity changes persist on
 * the next SaveChangesAsync.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.TelemetryAndSecurity
{
    /// <summary>
    /// Every database read takes the first row only, so a single license and a single developer
    /// config act as the machine-wide state.
    /// </summary>
    public class AntiPiracyAndTelemetryService : IAntiPiracyAndTelemetryService
    {
        private readonly DALRONODbContext _dbContext;
        private readonly IMachineFingerprintService _fingerprintService;
        private readonly ISystemErrorLogger _errorLogger;

        public AntiPiracyAndTelemetryService(
            DALRONODbContext dbContext, 
            IMachineFingerprintService fingerprintService, 
            ISystemErrorLogger errorLogger)
        {
            _dbContext = dbContext;
            _fingerprintService = fingerprintService;
            _errorLogger = errorLogger;
        }

        /// <summary>
        /// Returns the verdict, a user-facing message and the license row; the row is returned even
        /// on refusal, so callers can read its status.
        /// </summary>
        public async Task<(bool IsAuthorized, string Message, MachineLicense? License)> ValidateMachineSecurityAsync()
        {
            string currentFp = _fingerprintService.GetMachineFingerprint();
            // With no license row, the current machine is trusted as-is and a fresh one-year
            // active license is registered for it.
            MachineLicense? license = await _dbContext.MachineLicenses.FirstOrDefaultAsync();

            // Auto-provision first-time trust node
            if (license == null)
            {
                license = new MachineLicense
                {
                    MachineFingerprint = currentFp,
                    MachineName = Environment.MachineName,
                    RegisteredOrganization = "Example Guest House Society",
                    LicenseKey = "DALRONO-PRO-" + currentFp.Substring(0, 16),
                    Status = LicenseStatus.Active,
                    IssuedAt = DateTime.Now,
                    ExpiryDate = DateTime.Now.AddYears(1),
                    LastVerifiedAt = DateTime.Now,
                    HardwareDetailsJson = _fingerprintService.GetHardwareSummaryJson()
                };

                await _dbContext.MachineLicenses.AddAsync(license);
                await _dbContext.SaveChangesAsync();

                return (true, "Authorized workstation node registered.", license);
            }

            // Strict Fingerprint Comparison
            if (!_fingerprintService.VerifyFingerprint(license.MachineFingerprint))
            {
                license.Status = LicenseStatus.TamperedHardware;
                await _dbContext.SaveChangesAsync();
                return (false, "Security Alert: Unauthorized hardware detected. Database replication lock active.", license);
            }

            // Check Revoked Status
            if (license.Status == LicenseStatus.Revoked)
            {
                return (false, "License revoked by developer central server. Application locked.", license);
            }

            // Check Expiry
            if (DateTime.Now > license.ExpiryDate)
            {
                license.Status = LicenseStatus.Expired;
                await _dbContext.SaveChangesAsync();
                return (false, "License period has expired. Please contact software administrator.", license);
            }

            // Check system clock integrity
            var clockIntegrity = await VerifySystemClockIntegrityAsync();
            if (!clockIntegrity.IsClockValid)
            {
                return (false, "System Clock Tamper Warning: " + clockIntegrity.AnomalyMessage, license);
            }

            // Refreshing LastVerifiedAt only on success sets the baseline that the next clock
            // check compares against.
            license.LastVerifiedAt = DateTime.Now;
            await _dbContext.SaveChangesAsync();

            return (true, "Hardware lock validated and authorized.", license);
        }

        public async Task<SystemClockIntegrityResult> VerifySystemClockIntegrityAsync()
        {
            DateTime now = DateTime.Now;
            var license = await _dbContext.MachineLicenses.FirstOrDefaultAsync();

            // Five minutes of tolerance lets small clock corrections pass. For example, last
            // verified at 10:00 and now 09:50: 10:00 > 09:55, so the clock is flagged. If now is
            // 09:58 instead, 10:00 > 10:03 is false, so it passes.
            if (license != null && license.LastVerifiedAt > now.AddMinutes(5))
            {
                return new SystemClockIntegrityResult
                {
                    IsClockValid = false,
                    SystemLocalTime = now,
                    LastRecordedDbTime = license.LastVerifiedAt,
                    AnomalyMessage = $"System clock back-dating detected! System clock is {now:dd-MMM-yyyy HH:mm}, but previous record was {license.LastVerifiedAt:dd-MMM-yyyy HH:mm}."
                };
            }

            // With no license row, the current time serves as the recorded time, so a first run
            // always passes.
            return new SystemClockIntegrityResult
            {
                IsClockValid = true,
                SystemLocalTime = now,
                LastRecordedDbTime = license?.LastVerifiedAt ?? now
            };
        }

        /// <summary>
        /// ServerStatus begins as "Connected" and is overwritten on every path, ending as Disabled,
        /// Online, Offline or "Server HTTP &lt;code&gt;".
        /// </summary>
        public async Task<RemoteTelemetryPingResult> SyncWithCentralServerAsync()
        {
            var devConfig = await _dbContext.DeveloperConfigs.FirstOrDefaultAsync();
            string machineFingerprint = _fingerprintService.GetMachineFingerprint();
            var license = await _dbContext.MachineLicenses.FirstOrDefaultAsync();

            var result = new RemoteTelemetryPingResult { PingTimestamp = DateTime.Now, ServerStatus = "Connected" };

            // When sync is disabled this returns early, so pending errors are not transmitted
            // either.
            if (devConfig == null || !devConfig.IsRemoteControlEnabled || string.IsNullOrEmpty(devConfig.DeveloperServerUrl))
            {
                result.ServerStatus = "Disabled";
                result.Message = "Remote sync is disabled in developer settings.";
                return result;
            }

            try
            {
                // A five-second timeout keeps an unreachable server from stalling the caller; a
                // timeout lands in the outer catch as Offline.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var payload = new
                {
                    machineFingerprint = machineFingerprint,
                    machineName = Environment.MachineName,
                    groupCode = devConfig.GroupCode,
                    groupName = devConfig.GroupName,
                    licenseStatus = license?.Status.ToString() ?? "Unknown",
                    licenseExpiry = license?.ExpiryDate,
                    lastSyncedAt = devConfig.LastSyncedAt,
                    pingTimestamp = DateTime.Now
                };

                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var resp = await client.PostAsync(devConfig.DeveloperServerUrl, content);

                if (resp.IsSuccessStatusCode)
                {
                    string body = await resp.Content.ReadAsStringAsync();
                    result.IsSuccess = true;
                    result.ServerStatus = "Online";

                    // A body that is not JSON, or a command that is not a string, is ignored here,
                    // so a successful HTTP reply still records LastSyncedAt.
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        var root = doc.RootElement;

                        if (root.TryGetProperty("command", out var cmd))
                        {
                            string? command = cmd.GetString();
                            result.RemoteCommand = command;

                            // Commands compare case-insensitively; any other command is stored in
                            // RemoteCommand but has no effect.
                            if (string.Equals(command, "DEACTIVATE", StringComparison.OrdinalIgnoreCase))
                            {
                                result.KillSwitchTriggered = true;
                                await ApplyRemoteKillSwitchAsync("Deactivated remotely via developer cloud command.");
                            }
                            else if (string.Equals(command, "RENEW", StringComparison.OrdinalIgnoreCase) &&
                                     root.TryGetProperty("newExpiry", out var renewEl) &&
                                     license != null && renewEl.TryGetDateTime(out DateTime newExpiry))
                            {
                                // These license changes are saved by the SaveChangesAsync below,
                                // together with LastSyncedAt.
                                license.ExpiryDate = newExpiry;
                                license.Status = LicenseStatus.Active;
                                result.LicenseRenewed = true;
                                result.NewExpiryDate = newExpiry;
                            }
                        }
                    }
                    catch { }

                    // Save LastSyncedAt
                    devConfig.LastSyncedAt = DateTime.Now;
                    // LastSyncedAt advances only on a success status, so a failed ping leaves the
                    // previous value in the next payload.
                    await _dbContext.SaveChangesAsync();
                    result.Message = "Telemetry sync completed successfully.";
                }
                else
                {
                    // The numeric HTTP code goes into ServerStatus, so a caller can tell a
                    // reachable server that refused apart from an offline one.
                    result.ServerStatus = "Server HTTP " + (int)resp.StatusCode;
                    result.Message = "Remote server returned non-success code.";
                }
            }
            catch (Exception ex)
            {
                result.ServerStatus = "Offline";
                result.Message = "Could not contact developer server: " + ex.Message;
            }

            // Transmit pending errors
            await TransmitPendingTelemetryErrorsAsync();

            return result;
        }

        public async Task<bool> ApplyRemoteKillSwitchAsync(string reason)
        {
            var license = await _dbContext.MachineLicenses.FirstOrDefaultAsync();
            if (license == null) return false;

            license.Status = LicenseStatus.Revoked;
            // The signature records the revocation time and reason; it is not checked anywhere
            // here.
            license.ValidationSignature = $"REVOKED_REMOTE:{DateTime.Now:yyyyMMddHHmmss}:{reason}";
            await _dbContext.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Returns true only when the server replied with success and the changes were saved; a
        /// missing URL, an error status or any exception yields false.
        /// </summary>
        public async Task<bool> SyncGroupProfileFromServerAsync()
        {
            var devConfig = await _dbContext.DeveloperConfigs.FirstOrDefaultAsync();
            if (devConfig == null || string.IsNullOrEmpty(devConfig.GroupDetailsRemoteUrl))
                return false;

            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var response = await client.GetAsync(devConfig.GroupDetailsRemoteUrl + "?groupCode=" + devConfig.GroupCode);
                if (response.IsSuccessStatusCode)
                {
                    string body = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;

                    // Only properties present in the reply overwrite the stored value, and a JSON
                    // null keeps the old value through the ?? fallback.
                    if (root.TryGetProperty("groupName", out var gn)) devConfig.GroupName = gn.GetString() ?? devConfig.GroupName;
                    if (root.TryGetProperty("groupNameHindi", out var gnh)) devConfig.GroupNameHindi = gnh.GetString() ?? devConfig.GroupNameHindi;
                    if (root.TryGetProperty("groupAddress", out var ga)) devConfig.GroupAddress = ga.GetString() ?? devConfig.GroupAddress;
                    if (root.TryGetProperty("groupAddressHindi", out var gah)) devConfig.GroupAddressHindi = gah.GetString() ?? devConfig.GroupAddressHindi;
                    if (root.TryGetProperty("contactNumber", out var cn)) devConfig.ContactNumber = cn.GetString() ?? devConfig.ContactNumber;

                    devConfig.LastSyncedAt = DateTime.Now;
                    await _dbContext.SaveChangesAsync();
                    return true;
                }
            }
            catch { }
            return false;
        }

        public async Task<int> TransmitPendingTelemetryErrorsAsync()
        {
            // The logger does the sending; this only passes on the count it returns.
            return await _errorLogger.ReportPendingErrorsToTelemetryAsync();
        }
    }
}
