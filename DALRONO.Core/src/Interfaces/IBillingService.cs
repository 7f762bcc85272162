/*
 * Declares billing for official receipts, the receipt heads they are issued under, monthly shop
 * rent invoices and the damage and penalty ledger. OfficialReceipt ties these together:
 * IssueReceiptAsync and CollectShopRentPaymentAsync both return one, and a receipt can carry a
 * room stay, reservation or shop id. Receipts, invoices and ledger entries are read back by id or
 * through filtered lists. Cancelling takes a reason and the acting user's id.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    public interface IBillingService
    {
        // --- Official Receipt Heads CRUD ---
        Task<List<ReceiptHeadMaster>> GetReceiptHeadsAsync();
        Task<ReceiptHeadMaster?> GetReceiptHeadByIdAsync(int id);
        /// <summary>
        /// One save call covers both new and existing heads, since there is no separate add or
        /// update method, and the saved head is returned.
        /// </summary>
        Task<ReceiptHeadMaster> SaveReceiptHeadAsync(ReceiptHeadMaster head);

        // --- Official Receipt Issuance & Entry ---
        Task<OfficialReceipt> IssueReceiptAsync(
            string payerName,
            string? payerMobile,
            string? payerAddress,
            BillingHeadType primaryHeadType,
            PaymentMode paymentMode,
            string? transactionRef,
            List<ReceiptLineItem> lineItems,
            int issuedByUserId,
            long? shiftId,
            long? roomStayId = null,
            long? reservationBookingId = null,
            int? shopId = null,
            string? narration = null,
            DateTime? receiptDate = null);

        /// <summary>
        /// Each filter defaults to null, so callers pass only the head type, date bounds or search
        /// text they need.
        /// </summary>
        Task<List<OfficialReceipt>> GetReceiptsAsync(
            BillingHeadType? headType = null,
            DateTime? fromDate = null,
            DateTime? toDate = null,
            string? searchQuery = null);

        /// <summary>
        /// The result is nullable, so callers must handle the case where no receipt comes back for
        /// the id.
        /// </summary>
        Task<OfficialReceipt?> GetReceiptByIdAsync(long id);

        /// <summary>
        /// Looks up a receipt by its exact receipt number (for duplicate print / audit).
        /// </summary>
        Task<OfficialReceipt?> GetReceiptByNumberAsync(string receiptNumber);

        /// <summary>
        /// Cancelling needs a reason and the id of the user who cancels, and reports the outcome as
        /// a bool instead of returning the receipt.
        /// </summary>
        Task<bool> CancelReceiptAsync(long id, string reason, int cancelledByUserId);

        // --- Monthly Shop Rent Invoicing & Collection ---
        Task<ShopRentInvoice> GenerateMonthlyShopInvoiceAsync(
            int shopId,
            string? billingMonthYear = null,
            decimal electricityCharges = 0m,
            decimal waterCharges = 0m,
            decimal maintenanceCharges = 0m,
            string? remarks = null,
            DateTime? receivedDate = null,
            decimal? monthlyRentAmount = null,
            string? rentPeriod = null,
            string? electricityPeriod = null,
            string? waterPeriod = null,
            string? maintenancePeriod = null,
            bool collectImmediately = false,
            PaymentMode paymentMode = PaymentMode.Cash,
            string? txnRef = null,
            int? userId = null,
            long? shiftId = null);

        /// <summary>
        /// Cancelled invoices are opt-in through includeCancelled, which defaults to false; shopId
        /// and pendingOnly are nullable filters that default to null.
        /// </summary>
        Task<List<ShopRentInvoice>> GetShopInvoicesAsync(int? shopId = null, bool? pendingOnly = null, bool includeCancelled = false);
        Task<ShopRentInvoice?> GetShopInvoiceByIdAsync(long id);

        /// <summary>
        /// Records a payment of amountPaid against an existing invoice by its id. The result is an
        /// OfficialReceipt, which places shop rent collections in the same receipt register as
        /// other payments.
        /// </summary>
        Task<OfficialReceipt> CollectShopRentPaymentAsync(
            long invoiceId,
            decimal amountPaid,
            PaymentMode paymentMode,
            string? transactionRef,
            int collectedByUserId,
            long? shiftId,
            DateTime? paymentDate = null);

        /// <summary>
        /// Unlike CancelReceiptAsync, this returns the updated invoice rather than a bool.
        /// </summary>
        Task<ShopRentInvoice> CancelShopInvoiceAsync(long invoiceId, string reason, int userId);
        /// <summary>
        /// Takes no parameters to limit it by shop or period, and the int result is a count.
        /// </summary>
        Task<int> PurgeAllShopInvoicesAndVouchersAsync();

        // --- Damage, Penalty & Concession-Lapse Collection Management ---
        Task<DamagePenaltyLedgerEntry> RecordDamageAssessmentAsync(
            string sourceType,
            string roomOrHallNumber,
            string responsiblePersonName,
            string contactNumber,
            string itemDamagedDescription,
            decimal penaltyAmount,
            decimal amountRecovered,
            int recordedByUserId,
            long? roomStayId = null,
            long? reservationBookingId = null,
            string? recoveryReceiptNo = null,
            string? remarks = null);

        /// <summary>
        /// outstandingOnly is a nullable flag that defaults to null.
        /// </summary>
        Task<List<DamagePenaltyLedgerEntry>> GetDamageLedgerEntriesAsync(bool? outstandingOnly = null);
        /// <summary>
        /// Links the recovery to a receipt by its number string, not by a receipt id.
        /// </summary>
        Task<bool> SettleOutstandingDamageAsync(long entryId, decimal recoveryAmount, string receiptNumber);
    }
}
