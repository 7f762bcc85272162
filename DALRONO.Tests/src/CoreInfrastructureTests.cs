/*
 * Exercises the data layer and core services against real SQLite database files. Each database
 * test builds a context on a fresh file with a password in its connection string, runs
 * DbInitializer.InitializeAsync to create and seed it, acts through one service, asserts on the
 * stored rows, and deletes the file in a finally block. Tests share nothing except the SQLite
 * provider setup in the constructor. Many assertions hard-code seed data (role, user and room
 * counts, room 101's rate, ledger codes), so changing the seeding means changing these
 * expectations. The fingerprint and localization tests need no database.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Xunit;
using SQLitePCL;
using DALRONO.Infrastructure.Data;
using DALRONO.Core.Entities;
using DALRONO.Infrastructure.Logging;
using DALRONO.Infrastructure.Security;
using DALRONO.Services.Licensing;
using DALRONO.Services.Configuration;
using DALRONO.Services.Localization;
using DALRONO.Core.Interfaces;

namespace DALRONO.Tests
{
    public class CoreInfrastructureTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so this runs before each one and registers
        /// the native SQLite provider with SQLitePCL before any connection is opened.
        /// </summary>
        public CoreInfrastructureTests()
        {
            // Initialize SQLitePCL for unit testing
            SQLitePCL.Batteries_V2.Init();
        }

        private (DALRONODbContext Context, string DbPath, string EncryptionKey) CreateTestEncryptedDbContext()
        {
            // A GUID in compact "N" form (32 hex digits, no hyphens) gives each call its own
            // folder, so separate tests and leftover runs do not share a database file.
            string testSuffix = Guid.NewGuid().ToString("N");
            string tempDir = Path.Combine(Path.GetTempPath(), "DALRONO_Tests_" + testSuffix);
            Directory.CreateDirectory(tempDir);
            
            string dbPath = Path.Combine(tempDir, "test_dalrono.db");
            // The value goes into the connection string's Password keyword, which
            // Microsoft.Data.Sqlite passes to SQLite as the database key.
            string testPassword = "TestEncryptedPassword_2026!#";

            // Connection string with EF Core SQLite password
            string connectionString = $"Data Source={dbPath};Password={testPassword};";

            var options = new DbContextOptionsBuilder<DALRONODbContext>()
                .UseSqlite(connectionString)
                .Options;

            // The context is not opened or migrated here; DbInitializer.InitializeAsync creates
            // the file and schema, which the first test checks with File.Exists.
            var context = new DALRONODbContext(options);
            return (context, dbPath, testPassword);
        }

        /// <summary>
        /// Best-effort teardown used in every finally block: each stage has its own empty catch, so
        /// a failure to close or delete does not replace the test's own result or exception.
        /// </summary>
        private static void SafeCleanup(DALRONODbContext? context, string dbPath)
        {
            try
            {
                // Null when a test has already disposed the context itself, as the wrong-password
                // test does.
                if (context != null)
                {
                    context.Database.CloseConnection();
                    context.Dispose();
                }
            }
            catch { }

            try
            {
                // Pooled connections keep the file handle open after Dispose; clearing the pools
                // releases them so the delete below is not blocked by a locked file.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // Forcing a collection and waiting for finalizers lets undisposed connection or
                // command objects release their handles before the file is deleted.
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
        public async Task Test_Database_Creation_And_Seeding()
        {
            var (context, dbPath, _) = CreateTestEncryptedDbContext();
            var fpService = new HardwareFingerprintService();
            try
            {
                // Act: Initialize and Seed database
                await DbInitializer.InitializeAsync(context, fpService);

                // Assert: Verify database file is created
                Assert.True(File.Exists(dbPath));

                // Verify Roles are seeded
                int roleCount = await context.Roles.CountAsync();
                // The counts are exact, so an extra seeded role or user fails these assertions
                // just as a missing one does.
                Assert.Equal(3, roleCount);

                // Verify Default Users
                int userCount = await context.Users.CountAsync();
                Assert.Equal(4, userCount);

                // Verify an active Financial Year is seeded
                var activeFY = await context.FinancialYears.FirstOrDefaultAsync(f => f.IsActive);
                Assert.NotNull(activeFY);
                // Seeded year codes must begin with "FY". The master-data tests create new years in
                // the same form.
                Assert.StartsWith("FY", activeFY.YearCode);

                // Verify Developer Config is seeded
                var devConfig = await context.DeveloperConfigs.FirstOrDefaultAsync();
                // The seeded group names, in English and Devanagari, are compared literally;
                // editing the seed text means editing these strings too.
                Assert.NotNull(devConfig);
                Assert.Equal("Shri Soltemex Dharamshala Trust", devConfig.GroupName);
                Assert.Equal("श्री बालाजी धर्मशाला ट्रस्ट", devConfig.GroupNameHindi);

                // Verify License is created and active
                var license = await context.MachineLicenses.FirstOrDefaultAsync();
                Assert.NotNull(license);
                // InitializeAsync is given the fingerprint service, and the anti-piracy test
                // relies on the seeded license matching the current machine; here it must start
                // Active.
                Assert.Equal(LicenseStatus.Active, license.Status);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task Test_Database_Encrypted_Cannot_Be_Opened_With_Wrong_Password()
        {
            var (context, dbPath, _) = CreateTestEncryptedDbContext();
            var fpService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fpService);
                // The initializing connection is closed and the context disposed so that only the
                // wrong-password connection below touches the file.
                await context.Database.CloseConnectionAsync();
                context.Dispose();
                // Setting the variable to null makes SafeCleanup skip the already-disposed context
                // and go straight to deleting the file.
                context = null!;

                // Try opening with wrong password
                string wrongPwdConnectionString = $"Data Source={dbPath};Password=WrongPassword123;";
                using var wrongConn = new Microsoft.Data.Sqlite.SqliteConnection(wrongPwdConnectionString);
                // Open, the command and the query are all inside the lambda because a wrong key
                // may be rejected when the connection opens or only when the first table read
                // fails; ThrowsAny accepts any exception type from either point.
                var ex = Assert.ThrowsAny<Exception>(() =>
                {
                    wrongConn.Open();
                    using var cmd = wrongConn.CreateCommand();
                    cmd.CommandText = "SELECT COUNT(*) FROM Users";
                    cmd.ExecuteScalar();
                });
                Assert.NotNull(ex);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public void Test_Hardware_Fingerprint_Generation_Is_Deterministic()
        {
            var fpService = new HardwareFingerprintService();

            // Get dynamic composite fingerprint multiple times
            string fingerprint1 = fpService.GetMachineFingerprint();
            // Two calls on the same instance must give the same value; a fingerprint that changed
            // between calls could never match the stored license.
            string fingerprint2 = fpService.GetMachineFingerprint();

            Assert.False(string.IsNullOrWhiteSpace(fingerprint1));
            Assert.Equal(64, fingerprint1.Length); // SHA-256 hash length in hex
            Assert.Equal(fingerprint1, fingerprint2); // Identical on consecutive execution

            // Verify Fingerprint matches self
            Assert.True(fpService.VerifyFingerprint(fingerprint1));

            // Verify tampered input does not match
            Assert.False(fpService.VerifyFingerprint("TAMPERED_FINGERPRINT_123"));
        }

        [Fact]
        public async Task Test_Anti_Piracy_Hardware_Mismatch_Detection()
        {
            var (context, dbPath, _) = CreateTestEncryptedDbContext();
            var fingerprintService = new HardwareFingerprintService();
            try
            {
                // Seeding writes a license row; overwriting its fingerprint below with a value
                // that cannot match this machine reproduces a database brought over from
                // elsewhere.
                await DbInitializer.InitializeAsync(context, fingerprintService);

                // Manually tamper the stored fingerprint in database
                var license = await context.MachineLicenses.FirstAsync();
                license.MachineFingerprint = "FOREIGN_UNAUTHORIZED_MACHINE_FINGERPRINT_123456789";
                // The change is saved through the same context the licensing service is given, so
                // validation reads the foreign value.
                await context.SaveChangesAsync();

                // Validate machine license
                var licensingService = new MachineLicensingService(context, fingerprintService);
                // Besides returning false, validation must change the returned license's status,
                // and the message must contain the alert phrase asserted below.
                var (isValid, message, returnedLicense) = await licensingService.ValidateMachineLicenseAsync();

                // Assert: Validation fails, license gets flagged as blocked
                Assert.False(isValid);
                Assert.Equal(LicenseStatus.BlockedHardwareMismatch, returnedLicense.Status);
                Assert.Contains("Anti-Piracy Security Alert", message);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task Test_Developer_Config_Authentication_And_Endpoint_Updates()
        {
            var (context, dbPath, _) = CreateTestEncryptedDbContext();
            var fpService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fpService);

                // DeveloperConfigService works on the seeded developer configuration row, and both
                // password checks and updates use the seeded developer password.
                var devService = new DeveloperConfigService(context);

                // Test Authentication
                bool validPwd = await devService.VerifyDeveloperPasswordAsync("Dev@DALRONO#2026");
                Assert.True(validPwd);

                bool invalidPwd = await devService.VerifyDeveloperPasswordAsync("WrongPassword");
                Assert.False(invalidPwd);

                // Test Update Settings with custom endpoints
                var updatedConfig = new DeveloperConfig
                {
                    AadhaarVerificationApiUrl = "https://sandbox.aadhaar.gov.in/test/verify",
                    AadhaarApiKey = "SEC_KEY_999",
                    DeveloperServerUrl = "https://custom.developer.com/api",
                    LicenseCloudServerUrl = "https://custom.developer.com/license",
                    TelemetryCloudServerUrl = "https://custom.developer.com/telemetry",
                    GroupDetailsRemoteUrl = "https://custom.developer.com/group",
                    GroupName = "Updated Soltemex Dharamshala",
                    GroupNameHindi = "अपडेटेड बालाजी धर्मशाला",
                    IsAadhaarVerificationActive = true
                };

                // Updates are gated by the same password; after the save only the API URL, group
                // name and activation flag are asserted.
                bool updateSuccess = await devService.UpdateDeveloperSettingsAsync(updatedConfig, "Dev@DALRONO#2026");
                Assert.True(updateSuccess);

                // Verify updates
                var loadedConfig = await devService.GetConfigAsync();
                // Values are re-read through GetConfigAsync, so the assertions check what was
                // stored rather than the object that was passed in.
                Assert.Equal("https://sandbox.aadhaar.gov.in/test/verify", loadedConfig.AadhaarVerificationApiUrl);
                Assert.Equal("Updated Soltemex Dharamshala", loadedConfig.GroupName);
                Assert.True(loadedConfig.IsAadhaarVerificationActive);

                // Test update failure with wrong password
                bool blockedUpdate = await devService.UpdateDeveloperSettingsAsync(updatedConfig, "WrongPassword");
                // A rejected update is reported through the return value rather than an exception.
                Assert.False(blockedUpdate);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task Test_Developer_Resets_Clear_Operations_And_Restore_Masters()
        {
            var (context, dbPath, _) = CreateTestEncryptedDbContext();
            try
            {
                await DbInitializer.InitializeAsync(context, new HardwareFingerprintService());
                var devService = new DeveloperConfigService(context);
                var fyService = new DALRONO.Services.FinancialYearManagement.FinancialYearService(context);
                var guestService = new DALRONO.Services.GuestManagement.GuestService(context, fyService, devService);
                // A guest registration and a stay in seeded room 101 give the reset something to
                // delete; the rate of 999 differs from the seeded 350, so the two kinds of reset
                // can be told apart.
                var reg = await guestService.RegisterGuestAsync(new GuestRegistration { MaleCount = 1 },
                    new GuestProfile { FullName = "Reset Guest", MobileNumber = "9000000077", IdNumber = "RST-1" });
                var room = await context.Rooms.FirstAsync(r => r.RoomNumber == "101");
                context.RoomStays.Add(new RoomStay { RoomId = room.Id, GuestRegistrationId = reg.Id });
                room.Status = RoomStatus.Occupied;
                room.CurrentRatePerDay = 999m;
                await context.SaveChangesAsync();

                // A wrong password must fail without deleting anything, which the summary's stay
                // count of 1 confirms.
                Assert.False((await devService.ResetOperationalDataAsync("WrongPassword")).Success);
                Assert.Equal(1, (await devService.GetOperationalDataSummaryAsync()).TotalStays);

                // Transactions go, masters stay as edited, rooms are Vacant and numbering restarts.
                Assert.True((await devService.ResetOperationalDataAsync("Dev@DALRONO#2026")).Success);
                Assert.False(await context.GuestProfiles.AnyAsync() || await context.RoomStays.AnyAsync());
                room = await context.Rooms.FirstAsync(r => r.RoomNumber == "101");
                // The tuple compares status and rate in one assertion: the operational reset frees
                // the room but keeps its edited rate of 999.
                Assert.Equal((RoomStatus.Vacant, 999m), (room.Status, room.CurrentRatePerDay));
                // A next registration number of 1 shows the reset also restarted the active year's
                // counter, not just deleted rows.
                Assert.Equal(1, await fyService.GetNextRegistrationNumberAsync());

                // The factory reset brings the seeded masters back and keeps the users.
                Assert.True((await devService.ResetAllMastersToDefaultsAsync("Dev@DALRONO#2026")).Success);
                // Only the factory reset puts room 101 back to its seeded 350 and restores the
                // seeded cash ledger, while the user count stays at the seeded 4.
                Assert.Equal(350m, (await context.Rooms.FirstAsync(r => r.RoomNumber == "101")).CurrentRatePerDay);
                Assert.True(await context.AccountLedgers.AnyAsync(l => l.LedgerCode == "CASH_IN_HAND"));
                Assert.Equal(4, await context.Users.CountAsync());
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public void Test_Bilingual_Localization_Service()
        {
            // The indexer returns the text for a key in the current language; SetLanguage switches
            // the same instance between English and Hindi.
            var locService = new LocalizationService();

            // Check initial English / fallback mapping
            locService.SetLanguage("en");
            // Keys and texts are compared literally, including the ampersand in the penalty label,
            // so renaming a key or rewording a text breaks these lines.
            Assert.Equal("Live Dashboard", locService["NavDashboard"]);
            Assert.Equal("Guest Registration", locService["NavGuestReg"]);
            Assert.Equal("Vacant", locService["StatusVacant"]);
            Assert.Equal("Damage & Loss Penalty", locService["DamagePenalty"]);

            // Check Hindi translations in active session
            locService.SetLanguage("hi");
            Assert.Equal("लाइव डैशबोर्ड", locService["NavDashboard"]);
            Assert.Equal("यात्री पंजीकरण", locService["NavGuestReg"]);
            Assert.Equal("खाली", locService["StatusVacant"]);
            Assert.Equal("नुकसान / टूट-फूट जुर्माना", locService["DamagePenalty"]);
        }

        [Fact]
        public async Task Test_System_Error_Logger_Records_Exceptions()
        {
            var (context, dbPath, _) = CreateTestEncryptedDbContext();
            var fpService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fpService);

                // The logger writes through the context it is given, so the row can be read back
                // from that context immediately below.
                var logger = new SystemErrorLogger(context);
                var testEx = new InvalidOperationException("Simulation test runtime crash");

                // Act: Log the exception
                await logger.LogErrorAsync(testEx, "CoreInfrastructure_UnitTest", "/api/test", "testuser");

                // Assert: Error is recorded in the database
                var errorLog = await context.SystemErrorLogs.FirstOrDefaultAsync();
                Assert.NotNull(errorLog);
                Assert.Equal("CoreInfrastructure_UnitTest", errorLog.SourceModule);
                Assert.Equal("Simulation test runtime crash", errorLog.Message);
                // ErrorType holds the exception's namespace-qualified type name, not the short
                // class name.
                Assert.Equal("System.InvalidOperationException", errorLog.ErrorType);
                Assert.Equal("testuser", errorLog.Username);
                Assert.False(errorLog.IsReportedToTelemetry); // Not yet synchronized
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }
    }
}
