/*
 * Declares the accounting service contract. It covers chart-of-accounts groups and ledgers,
 * voucher posting and cancellation, statutory statements, day and cash books, a dashboard, Tally
 * XML export, Excel voucher import, ledger statements and shop-rent detail. The simple payment,
 * receipt and contra methods each take two ledger ids and one amount, while
 * CreateDoubleEntryVoucherAsync takes a caller-built list of entry lines. Every posting method
 * takes the creating user id and an optional shift id, matching those fields on the voucher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    public interface IAccountingService
    {
        // Chart of Accounts Ledger management
        Task<List<AccountGroup>> GetAccountGroupsAsync();
        /// <summary>
        /// Returns three counts as a named tuple. forceOverwriteBalances defaults to false, so
        /// callers must opt in to overwriting.
        /// </summary>
        Task<(int Created, int Updated, int DeletedDuplicates)> SyncTallyChartOfAccountsAsync(bool forceOverwriteBalances = false);
        /// <summary>
        /// Both filters are optional, and includeInactive defaults to false.
        /// </summary>
        Task<List<AccountLedger>> GetLedgersAsync(AccountGroupType? groupType = null, bool includeInactive = false);
        Task<AccountLedger?> GetLedgerByIdAsync(int id);
        Task<AccountLedger> SaveLedgerAsync(AccountLedger ledger);
        /// <summary>
        /// Reports the outcome as a flag and a message instead of throwing or returning the ledger.
        /// </summary>
        Task<(bool Success, string Message)> DeleteLedgerAsync(int id);

        // Vouchers entry services
        Task<AccountingVoucher> CreateSimplePaymentVoucherAsync(
            string partyName,
            int expenseLedgerId,
            decimal amount,
            int paymentModeLedgerId,
            string? refDocNo,
            string? scannedDocPath,
            string? narration,
            int createdByUserId,
            long? shiftId);

        /// <summary>
        /// Mirrors the payment form, taking an income ledger and a deposit-to ledger where the
        /// payment form takes an expense ledger and a payment-mode ledger.
        /// </summary>
        Task<AccountingVoucher> CreateSimpleReceiptVoucherAsync(
            string partyName,
            int incomeLedgerId,
            decimal amount,
            int depositToLedgerId,
            string? refDocNo,
            string? scannedDocPath,
            string? narration,
            int createdByUserId,
            long? shiftId);

        /// <summary>
        /// Takes no party name, unlike the payment and receipt forms; it moves an amount between a
        /// cash ledger and a bank ledger.
        /// </summary>
        Task<AccountingVoucher> CreateBankDepositContraVoucherAsync(
            int bankLedgerId,
            int cashLedgerId,
            decimal amount,
            string? refDocNo,
            string? scannedDocPath,
            string? narration,
            int createdByUserId,
            long? shiftId);

        /// <summary>
        /// Only this method takes an explicit voucher date and a voucher type; the simpler forms
        /// take neither.
        /// </summary>
        Task<AccountingVoucher> CreateDoubleEntryVoucherAsync(
            VoucherType type,
            string partyOrParticulars,
            DateTime voucherDate,
            string? refDocNo,
            string? scannedDocPath,
            string? narration,
            List<VoucherEntryLine> lines,
            int createdByUserId,
            long? shiftId);

        Task<List<AccountingVoucher>> GetVouchersAsync(VoucherType? type = null, DateTime? fromDate = null, DateTime? toDate = null);
        Task<AccountingVoucher?> GetVoucherByIdAsync(long id);
        /// <summary>
        /// Returns only a flag, whereas the next method also returns a message and the reverse
        /// voucher, which may be null.
        /// </summary>
        Task<bool> CancelVoucherAsync(long id, string reason, int cancelledByUserId);
        Task<(bool Success, string Message, AccountingVoucher? ReverseVoucher)> CancelVoucherWithReverseEntryAsync(long id, string reason, int cancelledByUserId);

        // Statutory Financial Statement Reports
        Task<ReceiptsAndPaymentsStatement> GetReceiptsAndPaymentsStatementAsync(DateTime fromDate, DateTime toDate);
        Task<ProfitAndLossStatement> GetProfitAndLossStatementAsync(DateTime fromDate, DateTime toDate);
        Task<BalanceSheetStatement> GetBalanceSheetStatementAsync(DateTime asOnDate);
        /// <summary>
        /// There are two overloads: one for a single day, and one for a range whose end date may be
        /// null.
        /// </summary>
        Task<List<DayBookItem>> GetDayBookAsync(DateTime date);
        Task<List<DayBookItem>> GetDayBookAsync(DateTime fromDate, DateTime? toDate);
        Task<CashBookStatement> GetCashBookStatementAsync(DateTime fromDate, DateTime toDate);

        // Dynamic Dashboard Overview
        Task<FinancialDashboardStatement> GetFinancialDashboardAsync(DateTime? asOnDate = null);

        // Offline Tally Import / Export services
        Task<string> GenerateTallyXmlExportAsync(DateTime fromDate, DateTime toDate);
        Task<string> GenerateTallyMastersXmlExportAsync();
        /// <summary>
        /// Reports the imported, failed and skipped counts together with a list of error texts for
        /// the rows that did not go through.
        /// </summary>
        Task<(int Imported, int Failed, int Skipped, List<string> Errors)> ImportVouchersFromExcelAsync(Stream fileStream, int createdByUserId, long? shiftId);

        // Account Ledger Statement
        Task<List<AccountLedgerStatement>> GetAccountLedgerStatementsAsync(
            DateTime fromDate,
            DateTime toDate,
            List<int>? ledgerIds = null,
            bool onlyWithActivityOrBalance = false);

        // Shop Rent Detail generation for accounting
        Task<List<ShopRentAccountingDetailItem>> GetShopRentDetailsForShopAsync(
            int shopId,
            string shopNumber,
            DateTime? fromDate = null,
            DateTime? toDate = null);

        // Text/number match helper for Shop Rent ledgers
        bool DoesTextMatchShop(string text, string shopNumber);
    }
}
