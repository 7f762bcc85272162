/*
 * Records and tracks money received across four areas, all through one EF Core context: receipt
 * head configuration, numbered official receipts, monthly shop invoices and a damage penalty
 * ledger. Shop invoicing feeds the other areas. A payment against an invoice updates the invoice
 * and the shop's running balance, issues an official receipt (which may also log cash into a
 * shift), and, when an accounting service is supplied, posts a two-line voucher. Cancelling an
 * invoice reverses its unpaid part on the shop balance and flags the linked receipt and vouchers.
 * Most methods save immediately, so later steps in a chained call see rows already written by
 * earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.BillingManagement
{
    /// <summary>
    /// Implementation of billing service
    /// Manages receipt heads masters, receipts, shop invoices, and damage penalty ledgers.
    /// </summary>
    public class BillingService : IBillingService
    {
        /// <summary>
        /// Shared by every method; several public methods call each other and rely on the same
        /// context, so one method's pending changes are saved by another's SaveChangesAsync.
        /// </summary>
        private readonly DALRONODbContext _dbContext;
        private readonly IFinancialYearService _fyService;
        private readonly IShiftService _shiftService;
        /// <summary>
        /// Optional; when null, shop payments still produce receipts but no accounting voucher is
        /// posted.
        /// </summary>
        private readonly IAccountingService? _accountingService;

        public BillingService(
            DALRONODbContext dbContext,
            IFinancialYearService fyService,
            IShiftService shiftService,
            IAccountingService? accountingService = null)
        {
            _dbContext = dbContext;
            _fyService = fyService;
            _shiftService = shiftService;
            _accountingService = accountingService;
        }

        #region Heads Configuration

        /// <summary>
        /// Returns every head, active or not, sorted by HeadName.
        /// </summary>
        public async Task<List<ReceiptHeadMaster>> GetReceiptHeadsAsync()
        {
            return await _dbContext.ReceiptHeads
                .OrderBy(h => h.HeadName)
                .ToListAsync();
        }

        /// <summary>
        /// FindAsync returns an already-tracked entity without a query when one is loaded,
        /// otherwise queries by key; null when absent.
        /// </summary>
        public async Task<ReceiptHeadMaster?> GetReceiptHeadByIdAsync(int id)
        {
            return await _dbContext.ReceiptHeads.FindAsync(id);
        }

        public async Task<ReceiptHeadMaster> SaveReceiptHeadAsync(ReceiptHeadMaster head)
        {
            // Id 0 marks a new head and adds it as given; any other Id must match an existing row
            // or the call throws.
            if (head.Id == 0)
            {
                await _dbContext.ReceiptHeads.AddAsync(head);
            }
            else
            {
                // Updates copy each editable field onto the tracked row; the caller's object is
                // not attached, and it is what gets returned in both branches.
                var existing = await _dbContext.ReceiptHeads.FindAsync(head.Id);
                if (existing == null)
                    throw new ArgumentException("Receipt head not found");

                existing.HeadName = head.HeadName;
                existing.HeadNameHindi = head.HeadNameHindi;
                existing.HeadCode = head.HeadCode;
                existing.HeadType = head.HeadType;
                existing.TallyLedgerName = head.TallyLedgerName;
                existing.IsActive = head.IsActive;
                existing.Description = head.Description;
            }
            await _dbContext.SaveChangesAsync();
            return head;
        }

        #endregion

        #region Dual-Head Receipts

        public async Task<OfficialReceipt> IssueReceiptAsync(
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
            DateTime? receiptDate = null)
        {
            // Whitespace-only names are rejected the same as null or empty.
            if (string.IsNullOrWhiteSpace(payerName))
                throw new ArgumentException("Payer name is required", nameof(payerName));

            if (lineItems == null || !lineItems.Any())
                throw new ArgumentException("Receipt must contain at least one line item", nameof(lineItems));

            // Numbering needs the active financial year; without one nothing is saved and the call
            // throws.
            var activeFy = await _fyService.GetActiveAsync();
            if (activeFy == null)
                throw new InvalidOperationException("No active Financial Year is configured.");

            // The sequence is taken from the financial year service before the receipt is saved,
            // so a later failure leaves that number used without a receipt.
            var nextSeq = await _fyService.GetNextReceiptNumberAsync();
            // Spaces and the text "FY" are stripped from YearCode and the sequence is zero-padded
            // to at least four digits; for example YearCode "FY A1" with sequence 7 gives
            // "DALRONO-RCT-A1-0007", and sequence 12345 stays "12345".
            string formatted = $"DALRONO-RCT-{activeFy.YearCode.Replace(" ", "").Replace("FY", "")}-{nextSeq:D4}";

            // The receipt total is always the sum of the line amounts; zero or negative line
            // amounts are not rejected here.
            decimal totalAmt = lineItems.Sum(x => x.Amount);

            // ReceiptDate falls back to the current date and time, while
            // CollectShopRentPaymentAsync always passes a date with no time part.
            var receipt = new OfficialReceipt
            {
                FinancialYearId = activeFy.Id,
                FySequenceNumber = (int)nextSeq,
                ReceiptNumberFormatted = formatted,
                ReceiptDate = receiptDate ?? DateTime.Now,
                PayerName = payerName.Trim(),
                PayerMobile = payerMobile?.Trim(),
                PayerAddress = payerAddress?.Trim(),
                PrimaryHeadType = primaryHeadType,
                ModeOfPayment = paymentMode,
                TransactionReferenceNo = transactionRef?.Trim(),
                TotalAmount = totalAmt,
                RoomStayId = roomStayId,
                ReservationBookingId = reservationBookingId,
                ShopId = shopId,
                IssuedByUserId = issuedByUserId,
                ShiftId = shiftId,
                Narration = narration
            };

            // Line items are attached to the receipt's collection so a single SaveChangesAsync
            // inserts the receipt and its lines together.
            foreach (var item in lineItems)
            {
                receipt.LineItems.Add(item);
            }

            await _dbContext.Receipts.AddAsync(receipt);
            // The receipt is saved before the shift update, so a shift failure cannot undo it.
            await _dbContext.SaveChangesAsync();

            // If Cash, record in active shift
            if (paymentMode == PaymentMode.Cash && shiftId.HasValue && totalAmt > 0)
            {
                // Shift bookkeeping runs only for cash with a shift and a positive total; any
                // exception it throws is swallowed and the saved receipt is still returned.
                try
                {
                    await _shiftService.RecordCollectionAsync(shiftId.Value, primaryHeadType.ToString(), totalAmt);
                }
                catch
                {
                    // Ignore errors
                }
            }

            return receipt;
        }

        public async Task<List<OfficialReceipt>> GetReceiptsAsync(
            BillingHeadType? headType = null,
            DateTime? fromDate = null,
            DateTime? toDate = null,
            string? searchQuery = null)
        {
            // Loads year, shop and line items with their heads for display; cancelled receipts are
            // not filtered out.
            var query = _dbContext.Receipts
                .Include(r => r.FinancialYear)
                .Include(r => r.Shop)
                .Include(r => r.LineItems).ThenInclude(li => li.ReceiptHeadMaster)
                .AsQueryable();

            if (headType.HasValue)
            {
                query = query.Where(r => r.PrimaryHeadType == headType.Value);
            }

            if (fromDate.HasValue)
            {
                // fromDate is cut to midnight, so a receipt at any time on that day qualifies.
                query = query.Where(r => r.ReceiptDate >= fromDate.Value.Date);
            }

            if (toDate.HasValue)
            {
                // toDate is widened to the last tick of its day: a toDate at 09:00 on day d still
                // admits receipts stamped 23:59 on d.
                query = query.Where(r => r.ReceiptDate <= toDate.Value.Date.AddDays(1).AddTicks(-1));
            }

            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // Number and payer name are compared case-insensitively by lowering both sides;
                // the mobile is matched as entered, since it is not lowercased.
                string term = searchQuery.Trim().ToLower();
                query = query.Where(r =>
                    r.ReceiptNumberFormatted.ToLower().Contains(term) ||
                    r.PayerName.ToLower().Contains(term) ||
                    (r.PayerMobile != null && r.PayerMobile.Contains(term)));
            }

            return await query
                .OrderByDescending(r => r.ReceiptDate)
                .ToListAsync();
        }

        public async Task<OfficialReceipt?> GetReceiptByIdAsync(long id)
        {
            // The only lookup that also loads the room stay and reservation links.
            return await _dbContext.Receipts
                .Include(r => r.FinancialYear)
                .Include(r => r.Shop)
                .Include(r => r.RoomStay)
                .Include(r => r.ReservationBooking)
                .Include(r => r.LineItems).ThenInclude(li => li.ReceiptHeadMaster)
                .FirstOrDefaultAsync(r => r.Id == id);
        }

        public async Task<OfficialReceipt?> GetReceiptByNumberAsync(string receiptNumber)
        {
            // Exact match on the formatted number, e.g. "DALRONO-RCT-A1-0007"; partial numbers
            // return null.
            return await _dbContext.Receipts
                .Include(r => r.FinancialYear)
                .Include(r => r.Shop)
                .Include(r => r.LineItems).ThenInclude(li => li.ReceiptHeadMaster)
                .FirstOrDefaultAsync(r => r.ReceiptNumberFormatted == receiptNumber);
        }

        /// <summary>
        /// Cancelling only flags the row and stamps the reason and time; the receipt, its lines and
        /// any shift collection stay in place. Returns false when the Id is unknown.
        /// </summary>
        public async Task<bool> CancelReceiptAsync(long id, string reason, int cancelledByUserId)
        {
            var receipt = await _dbContext.Receipts.FindAsync(id);
            if (receipt == null) return false;

            receipt.IsCancelled = true;
            receipt.CancellationReason = reason;
            receipt.CancelledAt = DateTime.Now;

            await _dbContext.SaveChangesAsync();
            return true;
        }

        #endregion

        #region Shop Invoicing

        public async Task<ShopRentInvoice> GenerateMonthlyShopInvoiceAsync(
            int shopId,
            string? billingMonthYear = null,
            decimal electricityCharges = 0,
            decimal waterCharges = 0,
            decimal maintenanceCharges = 0,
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
            long? shiftId = null)
        {
            // The shop is loaded tracked because its outstanding balance is changed and saved with
            // the invoice.
            var shop = await _dbContext.Shops.FindAsync(shopId);
            if (shop == null)
                throw new ArgumentException("Shop not found", nameof(shopId));

            var activeFy = await _fyService.GetActiveAsync();
            if (activeFy == null)
                throw new InvalidOperationException("No active FY configured.");

            // All invoice dates come from this date with the time removed; it defaults to today.
            DateTime recDate = (receivedDate ?? DateTime.Today).Date;

            // Pre-calculate which charges are included and pick the rent amount
            decimal rentAmt = monthlyRentAmount.HasValue
                ? Math.Max(0, monthlyRentAmount.Value)
                : (shop.GetEffectiveRent(recDate));

            // An explicit rent amount below zero is clamped to 0; when omitted, the shop's
            // effective rent for the received date is used. Rent is included only when the amount
            // is positive.
            bool incRent = rentAmt > 0;
            // A utility counts as included when it has a positive charge or a period text, so a
            // period with a zero charge is still flagged as included.
            bool incElec = electricityCharges > 0 || !string.IsNullOrWhiteSpace(electricityPeriod);
            bool incWater = waterCharges > 0 || !string.IsNullOrWhiteSpace(waterPeriod);
            bool incMaint = maintenanceCharges > 0 || !string.IsNullOrWhiteSpace(maintenancePeriod);

            // Summarize billing periods for the granular view
            string summaryPeriod = (billingMonthYear ?? string.Empty).Trim();
            // A blank billingMonthYear is built from the included charges. Example: rent 5000 with
            // no rent period and electricity period "P1" gives "Rent: <MMM yyyy of the received
            // date> | Elec: P1"; with nothing included it falls back to the full month name and
            // year.
            if (string.IsNullOrEmpty(summaryPeriod))
            {
                var activeParts = new List<string>();
                if (incRent && !string.IsNullOrWhiteSpace(rentPeriod))
                {
                    activeParts.Add("Rent: " + rentPeriod.Trim());
                }
                else if (incRent)
                {
                    activeParts.Add($"Rent: {recDate:MMM yyyy}");
                }

                if (incElec && !string.IsNullOrWhiteSpace(electricityPeriod))
                {
                    activeParts.Add("Elec: " + electricityPeriod.Trim());
                }

                if (incWater && !string.IsNullOrWhiteSpace(waterPeriod))
                {
                    activeParts.Add("Water: " + waterPeriod.Trim());
                }

                if (incMaint && !string.IsNullOrWhiteSpace(maintenancePeriod))
                {
                    activeParts.Add("Maint: " + maintenancePeriod.Trim());
                }

                summaryPeriod = activeParts.Count > 0
                    ? string.Join(" | ", activeParts)
                    : recDate.ToString("MMMM yyyy");
            }

            // The next number counts every invoice row of the active year, cancelled ones
            // included, plus one; after PurgeAllShopInvoicesAndVouchersAsync the count is zero and
            // numbering restarts at 0001.
            int nextSeq = await _dbContext.ShopRentInvoices
                .CountAsync(i => i.FinancialYearId == activeFy.Id) + 1;

            // Same year-code stripping and four-digit padding as receipt numbers, under the
            // SHOP-INV prefix.
            string formatted = $"DALRONO-SHOP-INV-{activeFy.YearCode.Replace(" ", "").Replace("FY", "")}-{nextSeq:D4}";

            // DueDate is fixed at ten days after the received date. Charges are clamped at zero
            // here, and the total below reads these clamped fields.
            var invoice = new ShopRentInvoice
            {
                ShopId = shopId,
                FinancialYearId = activeFy.Id,
                InvoiceNumberFormatted = formatted,
                BillingMonthYear = summaryPeriod,
                ReceivedDate = recDate,
                InvoiceDate = recDate,
                DueDate = recDate.AddDays(10),
                
                IncludeRent = incRent,
                RentPeriod = rentPeriod,
                IncludeElectricity = incElec,
                ElectricityPeriod = electricityPeriod,
                IncludeWater = incWater,
                WaterPeriod = waterPeriod,
                IncludeMaintenance = incMaint,
                MaintenancePeriod = maintenancePeriod,

                MonthlyRentAmount = rentAmt,
                ElectricityCharges = Math.Max(0, electricityCharges),
                WaterCharges = Math.Max(0, waterCharges),
                MaintenanceCharges = Math.Max(0, maintenanceCharges),
                PreviousArrears = Math.Max(0, shop.CurrentOutstandingBalance),
                AmountPaid = 0,
                Remarks = remarks
            };

            // Add to Shop's cumulative outstanding ledger balance
            decimal currentBillTotal = invoice.MonthlyRentAmount + invoice.ElectricityCharges + invoice.WaterCharges + invoice.MaintenanceCharges;
            // PreviousArrears captures the balance before this bill, and only the new charges are
            // added to it. Example: balance 1000, rent 5000, electricity 300 gives arrears 1000,
            // bill total 5300 and a new balance of 6300.
            shop.CurrentOutstandingBalance += currentBillTotal;
            shop.UpdatedAt = DateTime.Now;

            await _dbContext.ShopRentInvoices.AddAsync(invoice);
            // The invoice must be saved first because the immediate collection reloads it by its
            // generated Id.
            await _dbContext.SaveChangesAsync();

            // Collect payment immediately if requested
            if (collectImmediately && currentBillTotal > 0)
            {
                // Immediate collection pays only this bill's charges, not the arrears, and uses
                // user 1 when no user is given.
                int collectorId = userId ?? 1;
                await CollectShopRentPaymentAsync(
                    invoice.Id,
                    currentBillTotal,
                    paymentMode,
                    txnRef,
                    collectorId,
                    shiftId,
                    recDate);
            }

            return invoice;
        }

        public async Task<List<ShopRentInvoice>> GetShopInvoicesAsync(int? shopId = null, bool? pendingOnly = null, bool includeCancelled = false)
        {
            var query = _dbContext.ShopRentInvoices
                .Include(i => i.Shop)
                .Include(i => i.FinancialYear)
                .AsQueryable();

            // Cancelled invoices are excluded unless requested; a shopId of zero or less means all
            // shops.
            if (!includeCancelled)
                query = query.Where(i => !i.IsCancelled);

            if (shopId.HasValue && shopId.Value > 0)
                query = query.Where(i => i.ShopId == shopId.Value);

            // Pending means the charges plus arrears minus paid is positive, computed in the
            // query; cancelled invoices are never pending even when includeCancelled is true.
            if (pendingOnly.GetValueOrDefault())
                query = query.Where(i => !i.IsCancelled && (i.MonthlyRentAmount + i.ElectricityCharges + i.WaterCharges + i.MaintenanceCharges + i.PreviousArrears - i.AmountPaid) > 0);

            return await query
                .OrderByDescending(i => i.InvoiceDate)
                .ToListAsync();
        }

        public async Task<ShopRentInvoice?> GetShopInvoiceByIdAsync(long id)
        {
            return await _dbContext.ShopRentInvoices
                .Include(i => i.Shop)
                .Include(i => i.FinancialYear)
                .FirstOrDefaultAsync(i => i.Id == id);
        }

        public async Task<OfficialReceipt> CollectShopRentPaymentAsync(
            long invoiceId,
            decimal amountPaid,
            PaymentMode paymentMode,
            string? transactionRef,
            int collectedByUserId,
            long? shiftId,
            DateTime? paymentDate = null)
        {
            // The shop is included so the payment can update its balance and supply tenant details
            // for the receipt.
            var invoice = await _dbContext.ShopRentInvoices
                .Include(i => i.Shop)
                .FirstOrDefaultAsync(i => i.Id == invoiceId);

            if (invoice == null)
                throw new ArgumentException("Shop invoice not found", nameof(invoiceId));

            if (invoice.IsCancelled)
                throw new InvalidOperationException("Cannot collect payment for a cancelled invoice.");

            // Overpayment is not checked; any positive amount is accepted and added to AmountPaid.
            if (amountPaid <= 0)
                throw new ArgumentException("Payment amount must be greater than zero", nameof(amountPaid));

            // The payment date defaults to the invoice's received date, not today.
            DateTime effectiveDate = (paymentDate ?? invoice.ReceivedDate).Date;

            // Apply to invoice
            invoice.AmountPaid += amountPaid;
            // The settled date is stamped once the invoice reports no balance left; partial
            // payments leave it unchanged.
            if (invoice.BalanceDue <= 0)
            {
                invoice.SettledDate = effectiveDate;
            }

            // Deduct from shop's cumulative ledger balance
            if (invoice.Shop != null)
            {
                // The shop balance never goes below zero. Example: balance 6300 and payment 5300
                // leaves 1000; a payment of 7000 leaves 0.
                invoice.Shop.CurrentOutstandingBalance = Math.Max(0, invoice.Shop.CurrentOutstandingBalance - amountPaid);
                invoice.Shop.UpdatedAt = DateTime.Now;
            }

            // Generate receipt line item charges
            var lineItems = new List<ReceiptLineItem>
            {
                new ReceiptLineItem
                {
                    // A single line carries the whole payment, tagged with a fixed ledger
                    // override.
                    Particulars = $"Shop Rent & Utilities ({invoice.Shop?.ShopNumber} - {invoice.Shop?.ShopName}) Month: {invoice.BillingMonthYear}",
                    Amount = amountPaid,
                    TallyLedgerOverride = "Shop Rent Account"
                }
            };

            // IssueReceiptAsync saves the shared context, which also persists the invoice and shop
            // changes above, and records cash in the shift when applicable.
            var receipt = await IssueReceiptAsync(
                payerName: invoice.Shop?.TenantName ?? "Shop Tenant",
                payerMobile: invoice.Shop?.TenantMobile,
                payerAddress: invoice.Shop?.Location,
                primaryHeadType: BillingHeadType.ShopRent,
                paymentMode: paymentMode,
                transactionRef: transactionRef,
                lineItems: lineItems,
                issuedByUserId: collectedByUserId,
                shiftId: shiftId,
                shopId: invoice.ShopId,
                narration: $"Payment received against invoice {invoice.InvoiceNumberFormatted}",
                receiptDate: effectiveDate);

            // Each payment overwrites this link, so after partial payments it points at the latest
            // receipt only.
            invoice.SettlementReceiptId = receipt.Id;
            await _dbContext.SaveChangesAsync();

            // Automation: Create Double-Entry Posting Voucher (Dr Cash/Bank, Cr Incomes)
            if (_accountingService != null)
            {
                try
                {
                    // Cash is found by code or name; the bank ledger is the first bank-group
                    // ledger whose code starts with "BANK_".
                    var cashLedger = await _dbContext.AccountLedgers
                        .FirstOrDefaultAsync(l => l.LedgerCode == "CASH_IN_HAND" || l.LedgerName == "Cash in Hand");

                    var bankLedger = await _dbContext.AccountLedgers
                        .FirstOrDefaultAsync(l => l.GroupType == AccountGroupType.BankAccounts && l.LedgerCode.StartsWith("BANK_"));

                    // The income ledger is looked up by its primary code first, then by name,
                    // Tally name or an alternate code.
                    var incomeLedger = await _dbContext.AccountLedgers
                        .FirstOrDefaultAsync(l => l.LedgerCode == "INC_SHOP_RENT") ??
                        await _dbContext.AccountLedgers
                        .FirstOrDefaultAsync(l => l.LedgerName == "Shop Rent Account" || l.TallyLedgerName == "Shop Rent Account" || l.LedgerCode == "REV_SHOP_RENT");

                    // Non-cash payments post to the bank ledger only when one exists; otherwise
                    // they fall back to cash.
                    var debitLedger = (paymentMode == PaymentMode.Cash || bankLedger == null) ? cashLedger : bankLedger;

                    // Missing debit or income ledger skips the voucher silently, and any exception
                    // is swallowed, so the receipt is returned either way.
                    if (debitLedger != null && incomeLedger != null)
                    {
                        var voucherLines = new List<VoucherEntryLine>
                        {
                            new VoucherEntryLine
                            {
                                AccountLedgerId = debitLedger.Id,
                                IsDebit = true,
                                Amount = amountPaid,
                                LineNarration = $"Received via {paymentMode} for Shop {invoice.Shop?.ShopNumber} ({invoice.Shop?.ShopName})"
                            },
                            new VoucherEntryLine
                            {
                                AccountLedgerId = incomeLedger.Id,
                                IsDebit = false,
                                Amount = amountPaid,
                                LineNarration = $"Shop Rent Month: {invoice.BillingMonthYear} from {invoice.Shop?.TenantName}"
                            }
                        };

                        // The voucher references the receipt number, and its narration contains
                        // the invoice number, which is how CancelShopInvoiceAsync later finds it.
                        await _accountingService.CreateDoubleEntryVoucherAsync(
                            type: VoucherType.Receipt,
                            partyOrParticulars: $"{invoice.Shop?.TenantName ?? "Shop Tenant"} (Shop {invoice.Shop?.ShopNumber})",
                            voucherDate: effectiveDate,
                            refDocNo: receipt.ReceiptNumberFormatted,
                            scannedDocPath: null,
                            narration: $"Shop rent payment for {invoice.Shop?.ShopNumber} - {invoice.Shop?.ShopName} ({invoice.BillingMonthYear}) against bill {invoice.InvoiceNumberFormatted}",
                            lines: voucherLines,
                            createdByUserId: collectedByUserId,
                            shiftId: shiftId);
                    }
                }
                catch
                {
                    // Ignore errors
                }
            }

            return receipt;
        }

        public async Task<ShopRentInvoice> CancelShopInvoiceAsync(long invoiceId, string reason, int userId)
        {
            var invoice = await _dbContext.ShopRentInvoices
                .Include(i => i.Shop)
                .FirstOrDefaultAsync(i => i.Id == invoiceId);

            if (invoice == null)
                throw new ArgumentException("Shop invoice not found", nameof(invoiceId));

            if (invoice.IsCancelled)
                throw new InvalidOperationException("This invoice has already been cancelled.");

            // The unpaid amount covers only this bill's charges, not its arrears. Example: rent
            // 5000, electricity 300, paid 2000 gives 3300 removed from the shop balance, floored
            // at zero.
            decimal unpaidBalance = invoice.MonthlyRentAmount + invoice.ElectricityCharges + invoice.WaterCharges + invoice.MaintenanceCharges - invoice.AmountPaid;

            // Deduct from shop outstanding balance
            if (invoice.Shop != null)
            {
                invoice.Shop.CurrentOutstandingBalance = Math.Max(0, invoice.Shop.CurrentOutstandingBalance - unpaidBalance);
                invoice.Shop.UpdatedAt = DateTime.Now;
            }

            // Cancel attached settlement receipt if exists
            if (invoice.SettlementReceiptId.HasValue)
            {
                // Only the receipt in SettlementReceiptId is cancelled, meaning the latest
                // payment; CancelReceiptAsync saves the shared context, so the balance change is
                // written at that point. Failures are swallowed.
                try
                {
                    await CancelReceiptAsync(invoice.SettlementReceiptId.Value, $"Invoice {invoice.InvoiceNumberFormatted} cancelled: {reason}", userId);
                }
                catch { }
            }

            // Cancel any vouchers related to this invoice
            var relatedVouchers = await _dbContext.AccountingVouchers
                .Where(v => !v.IsCancelled && (v.ReferenceDocumentNo == invoice.InvoiceNumberFormatted || (v.Narration != null && v.Narration.Contains(invoice.InvoiceNumberFormatted))))
                .ToListAsync();

            foreach (var v in relatedVouchers)
            {
                v.IsCancelled = true;
                v.CancellationReason = "Shop bill cancelled: " + reason;
            }

            // The invoice is kept and flagged, so its number still counts toward later invoice
            // numbering.
            invoice.IsCancelled = true;
            invoice.CancellationReason = reason;
            invoice.CancelledAt = DateTime.Now;
            invoice.CancelledByUserId = userId;

            await _dbContext.SaveChangesAsync();
            return invoice;
        }

        public async Task<int> PurgeAllShopInvoicesAndVouchersAsync()
        {
            // Shop receipts are those tied to a shop, of the shop-rent head, or with the invoice
            // prefix in their narration.
            var shopReceipts = await _dbContext.Receipts
                .Where(r => r.ShopId != null || r.PrimaryHeadType == BillingHeadType.ShopRent || (r.Narration != null && r.Narration.Contains("DALRONO-SHOP-INV-")))
                .ToListAsync();

            var receiptIds = shopReceipts.Select(r => r.Id).ToList();
            var lineItems = await _dbContext.ReceiptLineItems
                .Where(li => receiptIds.Contains(li.OfficialReceiptId))
                .ToListAsync();

            // Line items are removed explicitly alongside their receipts; nothing is written until
            // the single SaveChangesAsync at the end.
            _dbContext.ReceiptLineItems.RemoveRange(lineItems);
            _dbContext.Receipts.RemoveRange(shopReceipts);

            // Every shop invoice is deleted regardless of shop, year or state; their count is the
            // return value.
            var shopInvoices = await _dbContext.ShopRentInvoices.ToListAsync();
            int count = shopInvoices.Count;
            _dbContext.ShopRentInvoices.RemoveRange(shopInvoices);

            // Voucher matching is broad: any narration or party text containing the listed terms
            // qualifies, not just invoice references.
            var shopVouchers = await _dbContext.AccountingVouchers
                .Where(v => (v.ReferenceDocumentNo != null && v.ReferenceDocumentNo.StartsWith("DALRONO-SHOP-INV-")) || 
                            (v.Narration != null && (v.Narration.Contains("Shop") || v.Narration.Contains("shop") || v.Narration.Contains("दुकान"))) || 
                            (v.PartyOrParticulars != null && v.PartyOrParticulars.Contains("Shop")))
                .ToListAsync();

            var vchIds = shopVouchers.Select(v => v.Id).ToList();
            var vchLines = await _dbContext.VoucherEntryLines
                .Where(vl => vchIds.Contains(vl.AccountingVoucherId))
                .ToListAsync();

            _dbContext.VoucherEntryLines.RemoveRange(vchLines);
            _dbContext.AccountingVouchers.RemoveRange(shopVouchers);

            // Every shop's outstanding balance is reset to zero to match the removed invoices.
            var shops = await _dbContext.Shops.ToListAsync();
            foreach (var s in shops)
            {
                s.CurrentOutstandingBalance = 0;
            }

            await _dbContext.SaveChangesAsync();
            return count;
        }

        #endregion

        #region Penalty Ledger

        public async Task<DamagePenaltyLedgerEntry> RecordDamageAssessmentAsync(
            string sourceType,
            string roomOrHallNumber,
            string responsiblePersonName,
            string? contactNumber,
            string itemDamagedDescription,
            decimal penaltyAmount,
            decimal amountRecovered,
            int recordedByUserId,
            long? roomStayId = null,
            long? reservationBookingId = null,
            string? recoveryReceiptNo = null,
            string? remarks = null)
        {
            // The entry date is always the current time. Names and description are trimmed, so
            // null values for them throw, and both amounts are floored at zero.
            var entry = new DamagePenaltyLedgerEntry
            {
                EntryDate = DateTime.Now,
                SourceType = sourceType,
                RoomStayId = roomStayId,
                ReservationBookingId = reservationBookingId,
                RoomOrHallNumber = roomOrHallNumber,
                ResponsiblePersonName = responsiblePersonName.Trim(),
                ContactNumber = contactNumber?.Trim(),
                ItemDamagedDescription = itemDamagedDescription.Trim(),
                AssessedPenaltyAmount = Math.Max(0, penaltyAmount),
                AmountRecovered = Math.Max(0, amountRecovered),
                RecoveryReceiptNumber = recoveryReceiptNo,
                RecordedByUserId = recordedByUserId,
                Remarks = remarks
            };

            await _dbContext.DamagePenaltyLedgers.AddAsync(entry);
            await _dbContext.SaveChangesAsync();

            return entry;
        }

        public async Task<List<DamagePenaltyLedgerEntry>> GetDamageLedgerEntriesAsync(bool? outstandingOnly = null)
        {
            var query = _dbContext.DamagePenaltyLedgers.AsQueryable();

            if (outstandingOnly.GetValueOrDefault())
            {
                // Outstanding means assessed minus recovered is positive, computed in the query.
                query = query.Where(d => d.AssessedPenaltyAmount - d.AmountRecovered > 0);
            }

            return await query
                .OrderByDescending(d => d.EntryDate)
                .ToListAsync();
        }

        /// <summary>
        /// Returns false for an unknown entry or a non-positive amount.
        /// </summary>
        public async Task<bool> SettleOutstandingDamageAsync(long entryId, decimal recoveryAmount, string receiptNumber)
        {
            var entry = await _dbContext.DamagePenaltyLedgers.FindAsync(entryId);
            if (entry == null || recoveryAmount <= 0) return false;

            // Recoveries accumulate without a cap, and each call replaces the stored receipt
            // number with the latest one.
            entry.AmountRecovered += recoveryAmount;
            entry.RecoveryReceiptNumber = receiptNumber;

            await _dbContext.SaveChangesAsync();
            return true;
        }

        #endregion
    }
}
