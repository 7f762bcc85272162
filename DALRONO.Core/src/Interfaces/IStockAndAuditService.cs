using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    /// <summary>
    /// Stock register and police arrival register.
    /// </summary>
    public interface IStockAndAuditService
    {
        /// <summary>
        /// Retrieves inventory items with current stock qty and low stock threshold check.
        /// </summary>
        Task<List<StockItemMaster>> GetStockItemsAsync(StockItemCategory? category = null, bool? lowStockOnly = null);
        /// <summary>
        /// Returns null when the id is unknown.
        /// </summary>
        Task<StockItemMaster?> GetStockItemByIdAsync(int id);
        /// <summary>
        /// Saves and returns the item.
        /// </summary>
        Task<StockItemMaster> SaveStockItemAsync(StockItemMaster item);
        /// <summary>
        /// Deletion returns a message, so callers can show why it was refused.
        /// </summary>
        Task<(bool Success, string Message)> DeleteStockItemAsync(int id);

        /// <summary>
        /// Records stock inward entry (e.g. receiving from linen vendor or purchasing laundry) and automatically updates stock count.
        /// </summary>
        Task<StockTransaction> RecordStockInwardAsync(int stockItemId, int quantity, decimal unitPrice, string vendorName, string refInvoiceNo, string? remarks, int handledByUserId);

        /// <summary>
        /// Records stock outward/issuance entry (e.g. linen delivered to room, dispatch to dhobi) and automatically deducts stock count.
        /// </summary>
        Task<StockTransaction> RecordStockOutwardAsync(int stockItemId, int quantity, string targetRoomOrDept, string receiverName, string? remarks, int handledByUserId);

        /// <summary>
        /// Records worn-out, damaged, or accidental breakage write-off entry and deducts stock count.
        /// </summary>
        Task<StockTransaction> RecordStockWriteOffAsync(int stockItemId, int quantity, string damageReason, int handledByUserId);

        /// <summary>
        /// Retrieves historical stock ledger transactions.
        /// </summary>
        Task<List<StockTransaction>> GetStockTransactionsAsync(int? stockItemId = null, StockTransactionType? type = null, DateTime? fromDate = null, DateTime? toDate = null);

        /// <summary>
        /// Stock summary for executive KPI display: total unique items, stock value, low stock alerts.
        /// </summary>
        Task<StockRegisterSummary> GetStockSummaryAsync();

        /// <summary>
        /// Generates precise daily Police Arrival Register transcript mapping guest details and required government column format.
        /// Returns a list ordered by arrival (CheckInOn) time ascending.
        /// </summary>
        Task<List<PoliceRegisterEntry>> GetPoliceArrivalRegisterAsync(DateTime date);

        /// <summary>
        /// Filters police register history by an inclusive date range (for station in-charge audits).
        /// Optionally filters by nationality substring match (e.g. "Indian").
        /// </summary>
        Task<List<PoliceRegisterEntry>> GetPoliceDateRangeRegisterAsync(DateTime fromDate, DateTime toDate, string? nationalityFilter = null);

        /// <summary>
        /// Exports the filtered police register as a CSV string (comma-separated, Excel-friendly header row).
        /// Reuses the exact same <see cref="PoliceRegisterEntry"/> dataset as the printed register.
        /// </summary>
        Task<string> ExportPoliceRegisterCsvAsync(DateTime fromDate, DateTime toDate);
    }
}
