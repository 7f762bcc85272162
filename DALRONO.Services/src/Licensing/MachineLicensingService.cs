/*
 * Binds the application to one workstation by keeping a single license row and checking it against
 * the injected fingerprint service. ValidateMachineLicenseAsync creates that row as a one-year
 * trial on first run. On later runs it rejects a machine whose fingerprint no longer verifies or a
 * license past its expiry, and records the verification time on success. ApplyLicenseKeyAsync
 * overwrites or creates the same row, rebinding it to the current machine. All times come from
 * local DateTime.Now.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.Licensing
{
    /// <summary>
    /// Machine hardware binding and workstation authorization service.
    /// Verifies copies of the desktop application or backed-up database files against machine hardware signatures.
    /// </summary>
    public class MachineLicensingService : IMachineLicensingService
    {
        private readonly DALRONODbContext _dbContext;
        private readonly IMachineFingerprintService _fingerprintService;

        public MachineLicensingService(DALRONODbContext dbContext, IMachineFingerprintService fingerprintService)
        {
            _dbContext = dbContext;
            _fingerprintService = fingerprintService;
        }

        public string GetCurrentMachineFingerprint()
        {
            return _fingerprintService.GetMachineFingerprint();
        }

        public async Task<(bool IsAuthorized, string Message, MachineLicense? License)> ValidateMachineLicenseAsync()
        {
            var currentFingerprint = _fingerprintService.GetMachineFingerprint();
            // Takes whichever license row the query returns first, with no ordering or filter, so
            // the table is treated as holding one license for the database.
            var license = await _dbContext.MachineLicenses.FirstOrDefaultAsync();

            // The trial key is built from the first 16 characters of the current fingerprint, so a
            // fingerprint shorter than 16 characters makes Substring throw before anything is
            // saved.
            if (license == null)
            {
                // First run initialization. Automatically provision machine-locked license.
                license = new MachineLicense
                {
                    MachineFingerprint = currentFingerprint,
                    MachineName = Environment.MachineName,
                    RegisteredOrganization = "Example Rest House Trust",
                    LicenseKey = "TRIAL-" + currentFingerprint.Substring(0, 16),
                    Status = LicenseStatus.Active,
                    IssuedAt = DateTime.Now,
                    ExpiryDate = DateTime.Now.AddYears(1),
                    LastVerifiedAt = DateTime.Now,
                    HardwareDetailsJson = _fingerprintService.GetHardwareSummaryJson()
                };

                // Saving at once means the next call finds this row and goes through the hardware
                // and expiry checks instead of provisioning again.
                await _dbContext.MachineLicenses.AddAsync(license);
                await _dbContext.SaveChangesAsync();

                return (true, "Authorized workstation (Local node verified).", license);
            }

            // Verify hardware matching (Anti-Cloning / Anti-Piracy Seal)
            if (!_fingerprintService.VerifyFingerprint(license.MachineFingerprint))
            {
                // The new status is set on the tracked entity and returned, but this path calls no
                // SaveChangesAsync, so it reaches the database only if the same context is saved
                // later; the expiry branch works the same way.
                license.Status = LicenseStatus.HardwareMismatch;
                return (false, "Anti-Piracy Security Alert: Database copy detected on unauthorized hardware. Please contact software administrator.", license);
            }

            // The check is strict greater-than, so the license still passes at the exact expiry
            // instant. Hardware is checked first, so an expired license on another machine reports
            // the mismatch.
            if (DateTime.Now > license.ExpiryDate)
            {
                license.Status = LicenseStatus.Expired;
                return (false, "License expired. Please renew the application license.", license);
            }

            // Update verification time
            license.LastVerifiedAt = DateTime.Now;
            await _dbContext.SaveChangesAsync();

            return (true, "Workstation authorized and active.", license);
        }

        public async Task<bool> ApplyLicenseKeyAsync(string licenseKey, string organizationName)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) return false;

            var currentFingerprint = _fingerprintService.GetMachineFingerprint();
            var license = await _dbContext.MachineLicenses.FirstOrDefaultAsync();

            if (license == null)
            {
                license = new MachineLicense();
                await _dbContext.MachineLicenses.AddAsync(license);
            }

            // Every field is overwritten, so a key applied on a new machine rebinds the existing
            // row to this fingerprint and restarts the one-year term. A null organization falls
            // back to the default name, but an all-whitespace one trims to an empty string.
            license.MachineFingerprint = currentFingerprint;
            license.MachineName = Environment.MachineName;
            license.LicenseKey = licenseKey.Trim();
            license.RegisteredOrganization = organizationName?.Trim() ?? "Dharamshala Management";
            license.Status = LicenseStatus.Active;
            license.IssuedAt = DateTime.Now;
            license.ExpiryDate = DateTime.Now.AddYears(1);
            license.LastVerifiedAt = DateTime.Now;
            license.HardwareDetailsJson = _fingerprintService.GetHardwareSummaryJson();

            await _dbContext.SaveChangesAsync();
            return true;
        }
    }
}
