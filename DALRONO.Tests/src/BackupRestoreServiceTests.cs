/*
 * Exercises the backup and restore service on a real SQLite database inside a per-test working
 * directory that also holds the backup files it produces. Tests create an encrypted backup and
 * read its metadata back, try restoring with the wrong password, feed a corrupt package to
 * inspection and list backups in a folder. The fingerprint and logger stubs come from the other
 * test class in this namespace, and each test removes its whole working directory afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Services.BackupAndRestore;

namespace DALRONO.Tests
{
    public class BackupRestoreServiceTests
    {
        /// <summary>
        /// Runs before each test because xUnit creates a new instance per test, initialising the
        /// SQLite native provider before any connection opens.
        /// </summary>
        public BackupRestoreServiceTests()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        /// <summary>
        /// Unlike the licensing tests this also returns the working directory, because backups are
        /// written beside the database and cleanup removes the folder as a whole.
        /// </summary>
        private (DALRONODbContext context, string dbPath, string workDir) CreateTestEnvironment()
        {
            string workDir = Path.Combine(Path.GetTempPath(), "DALRONO_BackupRestoreServiceTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            string dbPath = Path.Combine(workDir, "test_backup_restore.db");

            string key = "SecureBackupRestorePassword_2026!";
            string connectionString = $"Data Source={dbPath};Password={key};";

            var options = new DbContextOptionsBuilder<DALRONODbContext>()
                .UseSqlite(connectionString)
                .Options;

            var context = new DALRONODbContext(options);
            return (context, dbPath, workDir);
        }

        /// <summary>
        /// Deletes the whole working directory recursively, so the database and any backups written
        /// under it go together.
        /// </summary>
        private static void SafeCleanup(DALRONODbContext context, string workDir)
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
                // Clearing pools and forcing finalisation releases file handles that would
                // otherwise block the recursive delete.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (Directory.Exists(workDir))
                {
                    Directory.Delete(workDir, recursive: true);
                }
            }
            catch { }
        }

        [Fact]
        public async Task CreateBackup_CreatesValidEncryptedPackageWithMetadata()
        {
            var (context, dbPath, workDir) = CreateTestEnvironment();
            try
            {
                await context.Database.EnsureCreatedAsync();
                
                // Add distinct transaction to track contents
                var year = new FinancialYear
                {
                    YearCode = "2026-27",
                    StartDate = new DateTime(2026, 4, 1),
                    EndDate = new DateTime(2027, 3, 31),
                    IsActive = true
                };
                // Saving one financial-year row gives the database content, so the backup is not
                // of an empty schema.
                await context.FinancialYears.AddAsync(year);
                await context.SaveChangesAsync();

                string backupsDir = Path.Combine(workDir, "Backups");
                Directory.CreateDirectory(backupsDir);

                var fingerprintSvc = new TestFingerprintService();
                var errorLogger = new TestSystemErrorLogger();
                var service = new BackupRestoreService(context, fingerprintSvc, errorLogger);

                string password = "CustomSecretPassphrase@2026";

                // The same passphrase must be supplied again later to read the package back.
                var result = await service.CreateBackupAsync(backupsDir, password, dbPath);

                Assert.True(result.IsSuccess);
                Assert.True(File.Exists(result.BackupFilePath));
                Assert.EndsWith(".sbdbackup", result.FileName);
                Assert.True(result.FileSizeBytes > 0);
                Assert.NotEmpty(result.ChecksumSha256);

                // Verify metadata inspection
                var metadata = await service.InspectBackupFileAsync(result.BackupFilePath, password);
                Assert.NotNull(metadata);
                Assert.Equal("1.0", metadata.BackupVersion);
                // The checksum returned at creation must match the one recovered from the
                // package's metadata, showing it is stored inside the package and readable with
                // the passphrase.
                Assert.Equal(result.ChecksumSha256, metadata.Sha256Checksum);
            }
            finally
            {
                SafeCleanup(context, workDir);
            }
        }

        [Fact]
        public async Task RestoreBackup_WrongPassword_ReturnsDecryptionFailure()
        {
            var (context, dbPath, workDir) = CreateTestEnvironment();
            try
            {
                await context.Database.EnsureCreatedAsync();

                string backupsDir = Path.Combine(workDir, "Backups");
                Directory.CreateDirectory(backupsDir);

                var fingerprintSvc = new TestFingerprintService();
                var errorLogger = new TestSystemErrorLogger();
                var service = new BackupRestoreService(context, fingerprintSvc, errorLogger);

                var backupResult = await service.CreateBackupAsync(backupsDir, "CorrectKey#12345", dbPath);
                Assert.True(backupResult.IsSuccess);

                // The package was written with a different passphrase, so restoring must fail; the
                // third argument is left null in this case.
                var restoreResult = await service.RestoreBackupAsync(backupResult.BackupFilePath, "WrongPassword#99999", null);

                Assert.False(restoreResult.IsSuccess);
                Assert.Contains("Decryption failed", restoreResult.Message);
            }
            finally
            {
                SafeCleanup(context, workDir);
            }
        }

        [Fact]
        public async Task InspectBackup_CorruptPayload_ReturnsNullMetadata()
        {
            var (context, dbPath, workDir) = CreateTestEnvironment();
            try
            {
                await context.Database.EnsureCreatedAsync();

                string corruptFile = Path.Combine(workDir, "corrupted.sbdbackup");
                // Five arbitrary bytes carry the right extension but no package content; the test
                // expects inspection to return null rather than throw.
                await File.WriteAllBytesAsync(corruptFile, new byte[] { 1, 2, 3, 4, 5 });

                var fingerprintSvc = new TestFingerprintService();
                var errorLogger = new TestSystemErrorLogger();
                var service = new BackupRestoreService(context, fingerprintSvc, errorLogger);

                var metadata = await service.InspectBackupFileAsync(corruptFile, "AnyPass");

                Assert.Null(metadata);
            }
            finally
            {
                SafeCleanup(context, workDir);
            }
        }

        [Fact]
        public void GetAvailableBackups_ListsAllExistingBackupFiles()
        {
            // This test never creates the schema; the context is needed only to construct the
            // service.
            var (context, dbPath, workDir) = CreateTestEnvironment();
            try
            {
                string backupsDir = Path.Combine(workDir, "BackupsList");
                Directory.CreateDirectory(backupsDir);

                // Create dummy .sbdbackup files
                File.WriteAllText(Path.Combine(backupsDir, "backup1.sbdbackup"), "dummy");
                File.WriteAllText(Path.Combine(backupsDir, "backup2.sbdbackup"), "dummy");
                // A file with another extension is placed beside the backups to check that the
                // listing filters by extension.
                File.WriteAllText(Path.Combine(backupsDir, "otherfile.txt"), "dummy");

                var fingerprintSvc = new TestFingerprintService();
                var errorLogger = new TestSystemErrorLogger();
                var service = new BackupRestoreService(context, fingerprintSvc, errorLogger);

                var list = service.GetAvailableBackups(backupsDir);

                // Two of the three files match, so the text file must be excluded; dummy content
                // is enough, as the assertions check only names and count.
                Assert.Equal(2, list.Count);
                Assert.Contains(list, b => b.FileName == "backup1.sbdbackup");
                Assert.Contains(list, b => b.FileName == "backup2.sbdbackup");
            }
            finally
            {
                SafeCleanup(context, workDir);
            }
        }
    }
}
