/*
 * Holds per-role module permissions, the store stock register and its movements, and records for
 * error logs, audit trails, remote telemetry replies and clock checks. StockTransaction refers to
 * a StockItemMaster and a FinancialYear by id. The item's CurrentStockQuantity is a plain stored
 * field, and nothing in these types changes it when a movement is recorded. IsLowStock and
 * TotalAmount are recomputed from the other fields on every read.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities
{
    /// <summary>
    /// Permissions list assigned per user profile.
    /// </summary>
    public class RolePermission
    {
        public int Id { get; set; }

        public int RoleId { get; set; }
        public Role Role { get; set; } = null!;

        /// <summary>
        /// Required and MaxLength are data annotations, so they take effect through validation or
        /// the schema; the setter itself accepts any text.
        /// </summary>
        [Required, MaxLength(50)]
        public string ModuleName { get; set; } = string.Empty; // "Guests", "Accounts", "Users", "Stock"

        /// <summary>
        /// A new permission row allows viewing, creating and editing but denies deleting. A row
        /// saved without setting its flags therefore grants everything except deletion.
        /// </summary>
        public bool CanView { get; set; } = true;
        public bool CanCreate { get; set; } = true;
        public bool CanEdit { get; set; } = true;
        public bool CanDelete { get; set; } = false;
    }

    /// <summary>
    /// Store inventory items registry.
    /// </summary>
    public class StockItemMaster
    {
        public int Id { get; set; }

        [Required, MaxLength(100)]
        public string ItemName { get; set; } = string.Empty;

        [MaxLength(100)]
        public string ItemNameHindi { get; set; } = string.Empty;

        [Required, MaxLength(50)]
        public string ItemCode { get; set; } = string.Empty;

        public StockItemCategory Category { get; set; } = StockItemCategory.LinenAndBedding;

        [MaxLength(30)]
        public string UnitOfMeasurement { get; set; } = "Pcs"; // Sets, Gallons, Packs

        public decimal StandardCostPrice { get; set; } = 0;
        public int CurrentStockQuantity { get; set; } = 0;
        public int MinimumAlertQuantity { get; set; } = 10;

        [MaxLength(100)]
        public string StorageLocation { get; set; } = "Central Store Room";

        public bool IsActive { get; set; } = true;

        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public string? Remarks { get; set; }

        /// <summary>
        /// Uses &lt;=, so an item exactly at its alert level counts as low. With the default of 10,
        /// a quantity of 10 is low and 11 is not. IsActive is not consulted.
        /// </summary>
        public bool IsLowStock => CurrentStockQuantity <= MinimumAlertQuantity;
    }

    /// <summary>
    /// Stock item movements registers.
    /// </summary>
    public class StockTransaction
    {
        public long Id { get; set; }

        public int FinancialYearId { get; set; }
        public FinancialYear FinancialYear { get; set; } = null!;

        public int StockItemId { get; set; }
        public StockItemMaster StockItem { get; set; } = null!;

        public DateTime TransactionDate { get; set; } = DateTime.Now;
        public StockTransactionType TransactionType { get; set; } = StockTransactionType.PurchaseReceipt;

        public int Quantity { get; set; } = 0;
        public decimal UnitPrice { get; set; } = 0;

        [MaxLength(150)]
        public string? SourceOrVendorName { get; set; }

        [MaxLength(100)]
        public string? TargetRoomOrDepartment { get; set; }

        [MaxLength(100)]
        public string? ReceiverOrIssuerName { get; set; }

        [MaxLength(100)]
        public string? InvoiceOrRefDocNo { get; set; }

        public int HandledByUserId { get; set; }
        public string? Remarks { get; set; }

        /// <summary>
        /// The int Quantity is promoted to decimal, so 3 units at 12.50 give 37.50. A zero quantity
        /// gives 0.
        /// </summary>
        public decimal TotalAmount => Quantity * UnitPrice;
    }

    /// <summary>
    /// Logs capturing program exceptions.
    /// </summary>
    public class SystemErrorLog
    {
        public long Id { get; set; }

        public DateTime Timestamp { get; set; } = DateTime.Now;

        public string SourceModule { get; set; } = string.Empty;

        public string ErrorType { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;
        public string? StackTrace { get; set; }
        public string? RequestUrl { get; set; }
        public string? Username { get; set; }

        /// <summary>
        /// The value is read when the object is constructed, so it names the machine that created
        /// the log entry.
        /// </summary>
        public string MachineName { get; set; } = Environment.MachineName;

        /// <summary>
        /// The flag, the time and the response stay at their defaults until something records a
        /// telemetry send.
        /// </summary>
        public bool IsReportedToTelemetry { get; set; } = false;
        public DateTime? ReportedAt { get; set; }
        public string? TelemetryResponse { get; set; }
    }

    /// <summary>
    /// Audit logs matrix capturing user and system event snapshots.
    /// </summary>
    public class AuditLog
    {
        public long Id { get; set; }

        public DateTime Timestamp { get; set; } = DateTime.Now;

        public string Username { get; set; } = string.Empty;

        public string Action { get; set; } = string.Empty; // Create, Update, Delete

        public string EntityName { get; set; } = string.Empty;

        public string? EntityKey { get; set; }

        /// <summary>
        /// Both hold free text; this type enforces no format and does not require them to be
        /// filled.
        /// </summary>
        public string? OldValues { get; set; }
        public string? NewValues { get; set; }

        public string? IpAddress { get; set; }
    }

    /// <summary>
    /// Remote Dashboard response container.
    /// </summary>
    public class RemoteTelemetryPingResult
    {
        /// <summary>
        /// The defaults describe a failed, offline ping: no success, no kill switch and no renewal.
        /// A result that is never filled in therefore reports nothing as granted.
        /// </summary>
        public bool IsSuccess { get; set; } = false;
        public string ServerStatus { get; set; } = "Offline";
        public string Message { get; set; } = string.Empty;
        public bool KillSwitchTriggered { get; set; } = false;
        public bool LicenseRenewed { get; set; } = false;
        public DateTime? NewExpiryDate { get; set; }
        public string? RemoteCommand { get; set; }
        public DateTime PingTimestamp { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Result of comparing the local system clock against the last recorded database time.
    /// </summary>
    public class SystemClockIntegrityResult
    {
        /// <summary>
        /// Defaults to a valid clock. LastRecordedDbTime has no initializer and stays
        /// DateTime.MinValue until it is set.
        /// </summary>
        public bool IsClockValid { get; set; } = true;
        public DateTime SystemLocalTime { get; set; } = DateTime.Now;
        public DateTime LastRecordedDbTime { get; set; }
        public string? AnomalyMessage { get; set; }
    }
}
