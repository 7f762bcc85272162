/*
 * Plain data records for backup and restore: one describes a backup's origin, database size and
 * SHA-256 checksum, and the other two report how a backup or a restore ended. A restore result can
 * carry the metadata read back from the backup. None of them hold logic.
 */
namespace DALRONO.Core.Entities;

public class BackupMetadata
{
    public string BackupVersion { get; set; } = "1.0";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Defaults to the name of the machine that constructs the object, which need not be the
    /// machine that made the backup.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string OrganizationName { get; set; } = string.Empty;
    public string GroupCode { get; set; } = string.Empty;
    public long OriginalDatabaseSizeBytes { get; set; }
    public string Sha256Checksum { get; set; } = string.Empty;
}

public class BackupOperationResult
{
    public bool IsSuccess { get; set; }
    public string BackupFilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public string ChecksumSha256 { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Message { get; set; } = string.Empty;
}

public class RestoreOperationResult
{
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime RestoredAt { get; set; } = DateTime.Now;
    public BackupMetadata? RestoredMetadata { get; set; }
}
