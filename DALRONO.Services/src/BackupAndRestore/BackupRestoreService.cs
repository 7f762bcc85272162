/*
 * Creates, restores, inspects and lists password-encrypted backup packages of the application's
 * SQLite database file. Backup first flushes pending EF changes and checkpoints the write-ahead
 * log. It then reads the database file, hashes it with SHA-256, zips a JSON metadata record with
 * the raw bytes, and encrypts the zip with AES using a key and IV derived by PBKDF2 from the
 * password and a random salt. Restore and inspection reverse this: read the salt prefix, derive
 * the same key, decrypt, and open the zip. Restore also checks the hash, releases pooled SQLite
 * connections, copies the current file aside and overwrites it. A blank password selects the same
 * built-in passphrase on both sides, so a package opens only with the password it was created
 * with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.BackupAndRestore
{
    /// <summary>
    /// Encrypted Database Backup & Restore Service using AES-256 and ZIP compression.
    /// Bundles database, fingerprint, and metadata inside encrypted .sbdbackup packages.
    /// </summary>
    public class BackupRestoreService : IBackupRestoreService
    {
        /// <summary>
        /// Supplies the organisation details for the metadata, is flushed and checkpointed before a
        /// backup, and is closed before a restore overwrites the file it uses.
        /// </summary>
        private readonly DALRONODbContext _dbContext;
        private readonly IMachineFingerprintService _fingerprintService;
        private readonly ISystemErrorLogger _logger;

        // Static passphrase for default backup encryption (AES-256)
        private const string DefaultBackupPassphrase = "<BACKUP_PASSPHRASE>";

        public BackupRestoreService(
            DALRONODbContext dbContext,
            IMachineFingerprintService fingerprintService,
            ISystemErrorLogger logger)
        {
            _dbContext = dbContext;
            _fingerprintService = fingerprintService;
            _logger = logger;
        }

        /// <summary>
        /// Never throws to the caller: each exception is logged and turned into a result with
        /// IsSuccess false. A null or whitespace userPassword selects the default passphrase, and a
        /// null or empty customDbFilePath selects the configured database path.
        /// </summary>
        public async Task<BackupOperationResult> CreateBackupAsync(string targetDirectory, string userPassword = null, string customDbFilePath = null)
        {
            try
            {
                // Creating the directory here lets the final WriteAllBytesAsync succeed even for a
                // new target folder.
                if (!Directory.Exists(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                string dbPath = !string.IsNullOrEmpty(customDbFilePath) ? customDbFilePath : DatabaseConfig.GetDatabaseFilePath();
                if (!File.Exists(dbPath))
                {
                    return new BackupOperationResult { IsSuccess = false, Message = "Database file does not exist at expected path." };
                }

                // 1. Get Org details
                var sysConfig = await _dbContext.DeveloperConfigs.FirstOrDefaultAsync();
                // These fallbacks apply when no config row exists. groupCode also becomes part of
                // the package file name.
                string orgName = sysConfig?.GroupName ?? "Sample Guest House";
                string groupCode = sysConfig?.GroupCode ?? "DALRONO";

                // 2. Persist pending changes before copying the database file, and move what the
                // write-ahead log holds into it (EF creates the database in WAL mode)
                await _dbContext.SaveChangesAsync();
                // A TRUNCATE checkpoint copies committed pages from the -wal file into the main
                // database file and empties the log. Without it, recent commits held only in the
                // log would be absent from the bytes read below.
                await _dbContext.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);");

                // 3. Read DB file bytes via stream sharing (in case SQLite has open read locks)
                byte[] dbBytes;
                // FileShare.ReadWrite lets this open succeed while the context's own connection
                // still has the file open.
                using (var fs = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var ms = new MemoryStream())
                {
                    await fs.CopyToAsync(ms);
                    dbBytes = ms.ToArray();
                }

                // 4. Compute SHA256 checksum for database file security integrity
                string sha256Checksum;
                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(dbBytes);
                    // Turns the 32-byte hash into 64 hex characters, e.g. bytes 0A 1F give "0A-1F"
                    // and then "0A1F". Restore compares this string case-insensitively.
                    sha256Checksum = BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                }

                // CreatedAt and MachineName are later shown in the restore success message.
                var metadata = new BackupMetadata
                {
                    BackupVersion = "1.0",
                    CreatedAt = DateTime.Now,
                    MachineName = Environment.MachineName,
                    MachineFingerprint = _fingerprintService.GetMachineFingerprint(),
                    OrganizationName = orgName,
                    GroupCode = groupCode,
                    OriginalDatabaseSizeBytes = dbBytes.Length,
                    Sha256Checksum = sha256Checksum
                };

                string timestampStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The name changes only once per second, and WriteAllBytesAsync replaces any
                // existing file with the same name.
                string fileName = $"DALRONO_Backup_{groupCode}_{timestampStr}.sbdbackup";
                string fullBackupPath = Path.Combine(targetDirectory, fileName);

                // 5. Build compressed in-memory ZIP archive
                using (var ms = new MemoryStream())
                {
                    // leaveOpen true keeps ms usable after the archive is disposed. Disposing the
                    // archive writes the zip's central directory, so ms.ToArray must run after
                    // this block closes, as it does.
                    using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        // Entry 1: metadata.json
                        var metaEntry = archive.CreateEntry("metadata.json", CompressionLevel.Optimal);
                        using (var metaStream = metaEntry.Open())
                        {
                            string jsonStr = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
                            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonStr);
                            await metaStream.WriteAsync(jsonBytes, 0, jsonBytes.Length);
                        }

                        // Entry 2: database.enc (raw SQLite database bytes)
                        var dbEntry = archive.CreateEntry("database.enc", CompressionLevel.Optimal);
                        // Despite the entry name, this holds the unencrypted database bytes;
                        // encryption is applied to the whole zip at step 6.
                        using (var dbStream = dbEntry.Open())
                        {
                            await dbStream.WriteAsync(dbBytes, 0, dbBytes.Length);
                        }
                    }

                    byte[] zipBytes = ms.ToArray();

                    // 6. Generate AES-256 encrypted package
                    string passKey = string.IsNullOrWhiteSpace(userPassword) ? DefaultBackupPassphrase : userPassword;
                    // The package layout is a 16-byte salt followed by the AES ciphertext of the
                    // zip.
                    byte[] encryptedBytes = EncryptAes256(zipBytes, passKey);

                    // 7. Write binary .sbdbackup package
                    await File.WriteAllBytesAsync(fullBackupPath, encryptedBytes);
                }

                // The reported size is that of the encrypted package on disk, not the database.
                // The message uses integer division, e.g. 5000 bytes shows as 4 KB.
                var resultInfo = new FileInfo(fullBackupPath);

                return new BackupOperationResult
                {
                    IsSuccess = true,
                    BackupFilePath = fullBackupPath,
                    FileName = fileName,
                    FileSizeBytes = resultInfo.Length,
                    ChecksumSha256 = sha256Checksum,
                    Timestamp = DateTime.Now,
                    Message = $"Encrypted backup created successfully: {fileName} ({resultInfo.Length / 1024} KB)"
                };
            }
            catch (Exception ex)
            {
                await _logger.LogErrorAsync(ex, "BackupRestoreService", "CreateBackup", null);
                return new BackupOperationResult
                {
                    IsSuccess = false,
                    Message = "Backup creation failed: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Each expected failure returns a result with IsSuccess false and its own message: missing
        /// file, failed decryption, invalid zip, missing entries, or checksum mismatch. Any other
        /// exception is logged and reported the same way.
        /// </summary>
        public async Task<RestoreOperationResult> RestoreBackupAsync(string backupFilePath, string userPassword = null, string customTargetDbFilePath = null)
        {
            try
            {
                if (!File.Exists(backupFilePath))
                {
                    return new RestoreOperationResult { IsSuccess = false, Message = "Specified backup file does not exist." };
                }

                string passKey = string.IsNullOrWhiteSpace(userPassword) ? DefaultBackupPassphrase : userPassword;
                byte[] encryptedBytes = await File.ReadAllBytesAsync(backupFilePath);

                // 1. Decrypt the package
                byte[] zipBytes;
                // Any exception here, including the short-input check and padding errors from a
                // wrong key, is reported as a wrong password.
                try
                {
                    zipBytes = DecryptAes256(encryptedBytes, passKey);
                }
                catch
                {
                    return new RestoreOperationResult { IsSuccess = false, Message = "Decryption failed. The backup package password or encryption key is incorrect." };
                }

                // 2. Extract ZIP archive from memory stream
                BackupMetadata metadata = null;
                byte[] restoredDbBytes = null;

                // A wrong key can occasionally yield valid padding, since PKCS7 accepts about one
                // random block ending in 256. The garbage bytes then fail as a zip with
                // InvalidDataException, which is caught below.
                try
                {
                    using (var memoryStream = new MemoryStream(zipBytes))
                    using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Read))
                    {
                        var metaFile = archive.GetEntry("metadata.json");
                        if (metaFile != null)
                        {
                            using (var ms = metaFile.Open())
                            using (var reader = new StreamReader(ms))
                            {
                                string jsonStr = await reader.ReadToEndAsync();
                                metadata = JsonSerializer.Deserialize<BackupMetadata>(jsonStr);
                            }
                        }

                        var dbFile = archive.GetEntry("database.enc");
                        if (dbFile != null)
                        {
                            using (var ms = dbFile.Open())
                            using (var dbMem = new MemoryStream())
                            {
                                await ms.CopyToAsync(dbMem);
                                restoredDbBytes = dbMem.ToArray();
                            }
                        }
                    }
                }
                catch (InvalidDataException)
                {
                    return new RestoreOperationResult { IsSuccess = false, Message = "Decryption failed or invalid package. The backup package password or encryption key is incorrect." };
                }

                // Both entries are required. Metadata is needed for the checksum, and the database
                // bytes are what gets written.
                if (restoredDbBytes == null || metadata == null)
                {
                    return new RestoreOperationResult { IsSuccess = false, Message = "Corrupt backup package: Missing database payload or metadata." };
                }

                // 3. Verify SHA256 Checksum of extracted payload
                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(restoredDbBytes);
                    string computedChecksum = BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();

                    // Verifying before touching the live database means a tampered or damaged
                    // payload leaves the current file untouched.
                    if (!string.Equals(computedChecksum, metadata.Sha256Checksum, StringComparison.OrdinalIgnoreCase))
                    {
                        return new RestoreOperationResult { IsSuccess = false, Message = "Security checksum mismatch! The backup database file is corrupted or modified." };
                    }
                }

                // 4. Safely close database connection and clear SQLite connection pools to unlock .db files
                try
                {
                    // Errors from closing are ignored so the pool clearing and file replacement
                    // still run.
                    _dbContext.Database.CloseConnection();
                }
                catch { }

                // Pooled SQLite connections keep the database file handle open even after the
                // context closes. ClearAllPools releases them, and the forced collection plus
                // WaitForPendingFinalizers releases handles of connections that were never
                // disposed, so the overwrite below can open the file.
                SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // 5. Replace active database file
                string dbPath = !string.IsNullOrEmpty(customTargetDbFilePath) ? customTargetDbFilePath : DatabaseConfig.GetDatabaseFilePath();
                
                // Create a safety backup copy of the current DB before overwriting
                if (File.Exists(dbPath))
                {
                    // For example, "app.db" gets a sibling
                    // "app.db.prerestore_<yyyyMMdd_HHmmss>.bak". The overwrite flag lets a second
                    // copy within the same second replace the first.
                    string safetyBackup = dbPath + ".prerestore_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
                    File.Copy(dbPath, safetyBackup, true);
                }

                // This replaces the whole file with the verified bytes. The returned metadata lets
                // the caller show where the backup came from.
                await File.WriteAllBytesAsync(dbPath, restoredDbBytes);

                return new RestoreOperationResult
                {
                    IsSuccess = true,
                    Message = $"Database successfully restored from backup created at {metadata.CreatedAt:dd-MMM-yyyy HH:mm} on machine '{metadata.MachineName}'.",
                    RestoredAt = DateTime.Now,
                    RestoredMetadata = metadata
                };
            }
            catch (Exception ex)
            {
                await _logger.LogErrorAsync(ex, "BackupRestoreService", "RestoreBackup", null);
                return new RestoreOperationResult
                {
                    IsSuccess = false,
                    Message = "Restore process failed: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Returns null on a missing file, on any decryption or zip failure, or when the metadata
        /// entry is absent. It neither verifies the checksum nor extracts the database.
        /// </summary>
        public async Task<BackupMetadata> InspectBackupFileAsync(string backupFilePath, string userPassword = null)
        {
            if (!File.Exists(backupFilePath))
            {
                return null;
            }

            try
            {
                string passKey = string.IsNullOrWhiteSpace(userPassword) ? DefaultBackupPassphrase : userPassword;
                byte[] encryptedBytes = await File.ReadAllBytesAsync(backupFilePath);
                byte[] zipBytes = DecryptAes256(encryptedBytes, passKey);

                using (var memoryStream = new MemoryStream(zipBytes))
                using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Read))
                {
                    var metaFile = archive.GetEntry("metadata.json");
                    if (metaFile != null)
                    {
                        using (var ms = metaFile.Open())
                        using (var reader = new StreamReader(ms))
                        {
                            string jsonStr = await reader.ReadToEndAsync();
                            // Returning inside the using blocks still disposes the reader, entry
                            // stream, archive and memory stream.
                            return JsonSerializer.Deserialize<BackupMetadata>(jsonStr);
                        }
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Lists packages without decrypting them, so only file system facts are filled in.
        /// Timestamp comes from the file's creation time rather than the metadata, and
        /// ChecksumSha256 is left unset.
        /// </summary>
        public List<BackupOperationResult> GetAvailableBackups(string backupDirectory)
        {
            var backups = new List<BackupOperationResult>();
            if (!Directory.Exists(backupDirectory))
            {
                return backups;
            }

            var files = Directory.GetFiles(backupDirectory, "*.sbdbackup");
            // Newest first by creation time. The ordering is evaluated lazily when the loop
            // starts.
            var sortedFiles = System.Linq.Enumerable.OrderByDescending(files, f => File.GetCreationTime(f));

            foreach (var file in sortedFiles)
            {
                var info = new FileInfo(file);
                backups.Add(new BackupOperationResult
                {
                    IsSuccess = true,
                    BackupFilePath = info.FullName,
                    FileName = info.Name,
                    FileSizeBytes = info.Length,
                    Timestamp = info.CreationTime,
                    Message = "Available local backup"
                });
            }

            return backups;
        }

        #region AES-256-CBC Cryptography Helpers

        /// <summary>
        /// Encrypts bytes using AES-256. Prepends 16-byte salt to output.
        /// </summary>
        private static byte[] EncryptAes256(byte[] plainBytes, string password)
        {
            // Generate 16-byte cryptographic salt
            byte[] salt = new byte[16];
            // A fresh salt per call means the same password and data yield a different key, IV and
            // output each time.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            // PBKDF2 with SHA-256 and 10,000 iterations. DecryptAes256 must use the same salt
            // length, iteration count and hash, or it derives a different key.
            var keyStrategy = new Rfc2898DeriveBytes(password, salt, 10000, HashAlgorithmName.SHA256);
            try
            {
                // Consecutive GetBytes calls continue one output stream: the first 32 bytes become
                // the key and the next 16 the IV. Decryption must request them in the same order.
                byte[] key = keyStrategy.GetBytes(32); // 256-bit key
                byte[] iv = keyStrategy.GetBytes(16);  // 128-bit IV

                // Aes.Create defaults to CBC with PKCS7 padding, so the ciphertext is the
                // plaintext rounded up to the next multiple of 16. For example, a 100-byte input
                // gives 112 bytes plus the 16-byte salt, 128 in total, and a 96-byte input also
                // gives 112 because a full padding block is added.
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;

                    using (var outputStream = new MemoryStream())
                    {
                        // First 16 bytes = salt
                        outputStream.Write(salt, 0, salt.Length);

                        using (var cryptoStream = new CryptoStream(outputStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                            // Writes the padded last block, which must be in outputStream before
                            // ToArray.
                            cryptoStream.FlushFinalBlock();
                        }

                        return outputStream.ToArray();
                    }
                }
            }
            finally
            {
                // The finally block disposes the derivation object even if encryption throws.
                keyStrategy.Dispose();
            }
        }

        /// <summary>
        /// Decrypts bytes using AES-256. Extracts 16-byte salt from input prefix.
        /// </summary>
        private static byte[] DecryptAes256(byte[] cipherBytes, string password)
        {
            // Input shorter than 16 bytes cannot hold the salt. The resulting InvalidDataException
            // reaches the callers' catch blocks.
            if (cipherBytes.Length < 16)
            {
                throw new InvalidDataException("Invalid cipher bytes length.");
            }

            // Extract 16-byte salt from prefix
            byte[] salt = new byte[16];
            Array.Copy(cipherBytes, 0, salt, 0, 16);

            // Mirrors EncryptAes256 exactly, so the same password and stored salt reproduce the
            // original key and IV.
            using (var keyStrategy = new Rfc2898DeriveBytes(password, salt, 10000, HashAlgorithmName.SHA256))
            {
                byte[] key = keyStrategy.GetBytes(32);
                byte[] iv = keyStrategy.GetBytes(16);

                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;

                    using (var outputStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(outputStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            // Write cipher payload after skipping the 16-byte salt
                            cryptoStream.Write(cipherBytes, 16, cipherBytes.Length - 16);
                            // Processing the final block checks and strips the padding. With a
                            // wrong key this usually throws CryptographicException.
                            cryptoStream.FlushFinalBlock();
                        }
                        return outputStream.ToArray();
                    }
                }
            }
        }

        #endregion
    }
}
