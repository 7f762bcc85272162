/*
 * Exercises the licensing and telemetry service against a real SQLite file created fresh for each
 * test, with two stubs standing in for the fingerprint and error-logging dependencies. Each test
 * creates the schema, seeds licence or configuration rows where the scenario needs them, calls one
 * service method and asserts on its result and on the stored rows. The stubs let a test choose
 * which fingerprint the machine reports and whether verification passes. A finally block in every
 * test closes the context and deletes the database file even when an assertion fails.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Xunit;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Services.TelemetryAndSecurity;
using DALRONO.Services.BackupAndRestore;

namespace DALRONO.Tests
{
    /// <summary>
    /// Stub fingerprint provider whose reported fingerprint and verification outcome are set per
    /// test through its two properties, so a test can simulate either the registered machine or a
    /// different one.
    /// </summary>
    public class TestFingerprintService : IMachineFingerprintService
    {
        public string FingerprintToReturn { get; set; } = "TEST_FP_1234567890ABCDEF";
        public bool VerifyResultToReturn { get; set; } = true;

        public string GetMachineFingerprint() => FingerprintToReturn;
        public string GetHardwareSummaryJson() => "{\"Test\":\"Hardware\"}";
        /// <summary>
        /// Ignores the expected fingerprint it is given and returns the preset result, so a
        /// mismatch is simulated only by setting VerifyResultToReturn to false.
        /// </summary>
        public bool VerifyFingerprint(string expectedFingerprint) => VerifyResultToReturn;
    }

    /// <summary>
    /// Logger stub that discards every error and completes at once, keeping tests independent of
    /// any error table or telemetry endpoint.
    /// </summary>
    public class TestSystemErrorLogger : ISystemErrorLogger
    {
        public Task LogErrorAsync(Exception ex, string sourceModule, string requestUrl = null, string username = null)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports zero pending errors, so nothing is ever forwarded.
        /// </summary>
        public Task<int> ReportPendingErrorsToTelemetryAsync()
        {
            return Task.FromResult(0);
        }
    }

    public class AntiPiracyAndTelemetryServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the SQLite native provider is initialised
        /// before every test, ahead of any connection being opened.
        /// </summary>
        public AntiPiracyAndTelemetryServiceTests()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        /// <summary>
        /// Returns a context on a database file that does not exist yet; callers must call
        /// EnsureCreatedAsync before using it and must pass both values to SafeCleanup.
        /// </summary>
        private (DALRONODbContext context, string dbPath) CreateTestDbContext()
        {
            // The GUID formatted with N is 32 hex digits without hyphens, giving every test its
            // own directory so no two tests share a database file.
            string baseDir = Path.Combine(Path.GetTempPath(), "DALRONO_AntiPiracyAndTelemetryServiceTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(baseDir);
            string dbPath = Path.Combine(baseDir, "test_antipiracy_telemetry.db");

            string key = "SecureAntiPiracyTelemetryPassword_2026!";
            // The fixed key goes through the connection string's Password keyword, so every
            // connection the context opens uses that key.
            string connectionString = $"Data Source={dbPath};Password={key};";

            var options = new DbContextOptionsBuilder<DALRONODbContext>()
                .UseSqlite(connectionString)
                .Options;

            var context = new DALRONODbContext(options);
            return (context, dbPath);
        }

        /// <summary>
        /// Tears down in two independent stages whose exceptions are swallowed, so a failure to
        /// close or delete never masks the test's own result.
        /// </summary>
        private static void SafeCleanup(DALRONODbContext context, string dbPath)
        {
            try
            {
                if (context != null)
                {
                    context.Database.CloseConnection();
                    context.Dispose();
                }
            }
            catch { }

            try
            {
                // Pooled connections can keep the file open after the context is gone; clearing
                // the pools and forcing collection and finalisation releases those handles so the
                // delete can succeed, since an open file cannot be deleted on Windows.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (File.Exists(dbPath))
                {
                    File.Delete(dbPath);
                }
            }
            catch { }
        }

        [Fact]
        public async Task ValidateMachineSecurity_InitialRegistration_AuthorizesNewMachine()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                await context.Database.EnsureCreatedAsync();

                var fingerprintSvc = new TestFingerprintService
                {
                    FingerprintToReturn = "TEST_FP_1234567890ABCDEF",
                    VerifyResultToReturn = true
                };
                var errorLogger = new TestSystemErrorLogger();

                var service = new AntiPiracyAndTelemetryService(context, fingerprintSvc, errorLogger);

                // The service returns a tuple of validity flag, message and licence, deconstructed
                // here; the message is not checked in this case.
                var (valid, message, license) = await service.ValidateMachineSecurityAsync();

                Assert.True(valid);
                Assert.NotNull(license);
                Assert.Equal(LicenseStatus.Active, license.Status);
                // Contains rather than Equal allows the stored fingerprint to hold more than the
                // raw value the stub reported.
                Assert.Contains("TEST_FP_1234567890ABCDEF", license.MachineFingerprint);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task ValidateMachineSecurity_DetectsHardwareMismatch_LocksApplication()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                await context.Database.EnsureCreatedAsync();

                // Insert existing authorised machine license
                var existingLicense = new MachineLicense
                {
                    MachineFingerprint = "ORIGINAL_AUTHORIZED_PC_FP_99999",
                    MachineName = "AUTHORIZED-DESKTOP",
                    RegisteredOrganization = "Lakeside Pilgrim Lodge Society",
                    LicenseKey = "DALRONO-PRO-ORIGINAL12345",
                    Status = LicenseStatus.Active,
                    IssuedAt = DateTime.Now.AddDays(-10),
                    ExpiryDate = DateTime.Now.AddYears(1),
                    LastVerifiedAt = DateTime.Now.AddHours(-1)
                };
                // Seeds one active licence bound to a different fingerprint, so the service finds
                // an existing registration that the current machine does not match.
                await context.MachineLicenses.AddAsync(existingLicense);
                await context.SaveChangesAsync();

                // Simulate a running OS on DIFFERENT machine (clone / virtual machine copy)
                var fingerprintSvc = new TestFingerprintService
                {
                    FingerprintToReturn = "PIRATED_COPIED_PC_FP_11111",
                    VerifyResultToReturn = false
                };
                var errorLogger = new TestSystemErrorLogger();

                var service = new AntiPiracyAndTelemetryService(context, fingerprintSvc, errorLogger);

                // The stub both reports a different fingerprint and fails verification, so the
                // service sees a machine other than the registered one.
                var (valid, message, license) = await service.ValidateMachineSecurityAsync();

                Assert.False(valid);
                // The test expects the stored licence to be marked Tampered, not merely reported
                // invalid, and the message to name the hardware mismatch.
                Assert.Equal(LicenseStatus.Tampered, license.Status);
                Assert.Contains("Unauthorized hardware detected", message);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task VerifySystemClockIntegrity_WhenClockTurnedBack_DetectsAnomaly()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                await context.Database.EnsureCreatedAsync();

                // LastVerifiedAt two hours ahead of now makes the current clock read earlier than
                // the last recorded check; for example, last verified at 14:00 but checked at
                // 12:00, which is the back-dating condition under test.
                var license = new MachineLicense
                {
                    MachineFingerprint = "FP_TEST_CLOCK_TAMPER",
                    MachineName = "TEST-PC",
                    RegisteredOrganization = "Lakeside Pilgrim Lodge Society",
                    LicenseKey = "DALRONO-PRO-TESTCLOCK",
                    Status = LicenseStatus.Active,
                    IssuedAt = DateTime.Now.AddDays(-5),
                    ExpiryDate = DateTime.Now.AddYears(1),
                    LastVerifiedAt = DateTime.Now.AddHours(2) // Future anchor date!
                };
                await context.MachineLicenses.AddAsync(license);
                await context.SaveChangesAsync();

                var fingerprintSvc = new TestFingerprintService();
                var errorLogger = new TestSystemErrorLogger();
                var service = new AntiPiracyAndTelemetryService(context, fingerprintSvc, errorLogger);

                // The result exposes a validity flag and an anomaly message rather than the tuple
                // used by ValidateMachineSecurityAsync.
                var result = await service.VerifySystemClockIntegrityAsync();

                Assert.False(result.IsClockValid);
                Assert.Contains("System clock back-dating detected", result.AnomalyMessage);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task ApplyRemoteKillSwitch_RevokesLicenseAndSetsSignature()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                await context.Database.EnsureCreatedAsync();

                var license = new MachineLicense
                {
                    MachineFingerprint = "FP_TEST_KILL_SWITCH",
                    MachineName = "TEST-PC",
                    RegisteredOrganization = "Lakeside Pilgrim Lodge Society",
                    LicenseKey = "DALRONO-PRO-TESTKILL",
                    Status = LicenseStatus.Active,
                    IssuedAt = DateTime.Now.AddDays(-1),
                    ExpiryDate = DateTime.Now.AddYears(1),
                    LastVerifiedAt = DateTime.Now
                };
                await context.MachineLicenses.AddAsync(license);
                await context.SaveChangesAsync();

                var fingerprintSvc = new TestFingerprintService();
                var errorLogger = new TestSystemErrorLogger();
                var service = new AntiPiracyAndTelemetryService(context, fingerprintSvc, errorLogger);

                var success = await service.ApplyRemoteKillSwitchAsync("Contract non-payment termination");

                Assert.True(success);

                // The fresh database holds just the one seeded licence, so the first row is the
                // one the kill switch should have changed.
                var updated = await context.MachineLicenses.FirstOrDefaultAsync();
                Assert.NotNull(updated);
                Assert.Equal(LicenseStatus.RevokedRemote, updated.Status);
                Assert.Contains("REVOKED_REMOTE", updated.ValidationSignature);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task SyncWithCentralServer_DisabledWhenNoUrl_ReportsDisabledStatus()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                await context.Database.EnsureCreatedAsync();

                // Remote control is switched off and no server URL is configured, so the sync has
                // no server to reach.
                var config = new DeveloperConfig
                {
                    GroupCode = "DALRONO-001",
                    GroupName = "Lakeside Society",
                    IsRemoteControlEnabled = false,
                    DeveloperServerUrl = ""
                };
                await context.DeveloperConfigs.AddAsync(config);
                await context.SaveChangesAsync();

                var fingerprintSvc = new TestFingerprintService { FingerprintToReturn = "FP_TEST_OFFLINE" };
                var errorLogger = new TestSystemErrorLogger();
                var service = new AntiPiracyAndTelemetryService(context, fingerprintSvc, errorLogger);

                var result = await service.SyncWithCentralServerAsync();

                Assert.Equal("Disabled", result.ServerStatus);
                Assert.False(result.IsSuccess);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }
    }
}
