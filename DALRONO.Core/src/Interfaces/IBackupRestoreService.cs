using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    /// <summary>
    /// Backup contract. Each password and database path parameter is optional and defaults to null,
    /// so callers may omit them.
    /// </summary>
    public interface IBackupRestoreService
    {
        /// <summary>
        /// Creates an AES-256 encrypted, ZIP-compressed full backup archive of hotel.db and config.json
        /// </summary>
        Task<BackupOperationResult> CreateBackupAsync(string targetDirectory, string? userPassword = null, string? customDbFilePath = null);

        /// <summary>
        /// Restores and decrypts a backup ZIP archive to overwrite current database and config
        /// </summary>
        Task<RestoreOperationResult> RestoreBackupAsync(string backupFilePath, string? userPassword = null, string? customTargetDbFilePath = null);

        /// <summary>
        /// Reads archive contents and decrypts metadata manifest without extracting database files
        /// </summary>
        Task<BackupMetadata?> InspectBackupFileAsync(string backupFilePath, string? userPassword = null);

        /// <summary>
        /// Scans a local or secondary drive directory for previous backup files
        /// </summary>
        List<BackupOperationResult> GetAvailableBackups(string backupDirectory);
    }
}
