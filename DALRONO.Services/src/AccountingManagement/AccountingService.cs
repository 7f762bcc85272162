/*
 * Keeps double-entry books on the shared DALRONODbContext. Every voucher goes through
 * CreateDoubleEntryVoucherAsync, which checks that debits and credits balance and draws a number
 * from the financial-year service. In the same save it adjusts each ledger's CurrentBalance
 * through Post. A voucher is cancelled either by unposting it in place or by posting a mirrored
 * reverse voucher; both vouchers of a reversed pair are then flagged cancelled. The statements do
 * not read CurrentBalance. They rebuild balances from each ledger's opening and the lines of
 * non-cancelled vouchers, working debit-positive and converting to the ledger's nature at the end.
 * Cash and bank ledgers are recognised only by ledger code. Two-line vouchers that touch cash also
 * report the amount to the shift service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.AccountingManagement
{
    /// <summary>
    /// Double-entry books: ledgers, vouchers numbered per financial year, statements and the Tally
    /// exchange. A ledger's CurrentBalance is kept in its nature: debit for assets and expenses,
    /// credit for the rest.
    /// </summary>
    public class AccountingService : IAccountingService
    {
        /// <summary>
        /// Cash is found by exact, case-sensitive comparison with this code in IsCash, the cash
        /// book and the shift hand-over. A cash ledger with any other code is treated as an
        /// ordinary ledger.
        /// </summary>
        private const string CashLedgerCode = "CASH_IN_HAND";
        /// <summary>
        /// Every ledger whose code starts with this prefix counts as a bank account in the
        /// statements and the shop rent view.
        /// </summary>
        private const string BankLedgerPrefix = "BANK_";

        /// <summary>
        /// All methods work on this one context. Entities loaded by one call stay tracked for later
        /// calls. The reverse-entry cancellation relies on this.
        /// </summary>
        private readonly DALRONODbContext _dbContext;
        /// <summary>
        /// Supplies the active financial year and the running voucher number.
        /// </summary>
        private readonly IFinancialYearService _fyService;
        /// <summary>
        /// Used only in CreateTwoLineVoucherAsync, to report counter cash to the open shift.
        /// </summary>
        private readonly IShiftService _shiftService;

        public AccountingService(DALRONODbContext dbContext, IFinancialYearService fyService, IShiftService shiftService)
        {
            _dbContext = dbContext;
            _fyService = fyService;
            _shiftService = shiftService;
        }

        #region Ledgers

        /// <summary>
        /// Only active groups are listed, ordered by display order and then by name.
        /// </summary>
        public async Task<List<AccountGroup>> GetAccountGroupsAsync()
        {
            return await _dbContext.AccountGroups
                .Where(g => g.IsActive)
                .OrderBy(g => g.DisplayOrder)
                .ThenBy(g => g.GroupName)
                .ToListAsync();
        }

        /// <summary>
        /// Returns (groups plus ledgers created, ledgers updated, duplicate ledgers removed).
        /// </summary>
        public async Task<(int Created, int Updated, int DeletedDuplicates)> SyncTallyChartOfAccountsAsync(bool forceOverwriteBalances = false)
        {
            // Ledgers that share a code are merged into the oldest one before the chart is synced.
            var ledgers = await _dbContext.AccountLedgers.OrderBy(l => l.Id).ToListAsync();
            int deleted = 0;
            // Codes are trimmed and upper-cased before grouping, so "cash_in_hand " and
            // "CASH_IN_HAND" fall in the same group. The list is ordered by Id, so the ledger kept
            // is the one with the lowest Id.
            foreach (var group in ledgers.GroupBy(l => l.LedgerCode.Trim().ToUpperInvariant()).Where(g => g.Count() > 1))
            {
                var keep = group.First();
                foreach (var duplicate in group.Skip(1))
                {
                    // The duplicate's voucher lines are re-pointed at the kept ledger, so it can
                    // be removed without leaving lines that refer to a missing ledger.
                    var lines = await _dbContext.VoucherEntryLines.Where(vl => vl.AccountLedgerId == duplicate.Id).ToListAsync();
                    lines.ForEach(vl => vl.AccountLedgerId = keep.Id);
                    // The kept ledger takes on the duplicate's movement since opening. A duplicate
                    // with opening 100 and current balance 350 adds 250 to the kept ledger's
                    // CurrentBalance.
                    keep.CurrentBalance += duplicate.CurrentBalance - duplicate.OpeningBalance;
                    _dbContext.AccountLedgers.Remove(duplicate);
                    deleted++;
                }
            }
            // The merges are saved before the seeder runs, so the seeder sees at most one ledger
            // per code.
            if (deleted > 0)
            {
                await _dbContext.SaveChangesAsync();
            }

            var (groupsCreated, ledgersCreated, ledgersUpdated) =
                await TallyChartOfAccountsSeeder.SyncTallyChartOfAccountsAsync(_dbContext, forceOverwriteBalances);
            // Groups and ledgers created by the seeder are reported as one Created count.
            return (groupsCreated + ledgersCreated, ledgersUpdated, deleted);
        }

        /// <summary>
        /// Results are ordered by the GroupType enum value and then by ledger name.
        /// </summary>
        public async Task<List<AccountLedger>> GetLedgersAsync(AccountGroupType? groupType = null, bool includeInactive = false)
        {
            IQueryable<AccountLedger> query = _dbContext.AccountLedgers;
            if (groupType.HasValue)
                query = query.Where(l => l.GroupType == groupType.Value);
            if (!includeInactive)
                query = query.Where(l => l.IsActive);

            return await query.OrderBy(l => l.GroupType).ThenBy(l => l.LedgerName).ToListAsync();
        }

        public async Task<AccountLedger?> GetLedgerByIdAsync(int id)
        {
            // FindAsync returns the tracked instance if this context has already loaded the
            // ledger, without querying again.
            return await _dbContext.AccountLedgers.FindAsync(id);
        }

        public async Task<AccountLedger> SaveLedgerAsync(AccountLedger ledger)
        {
            if (string.IsNullOrWhiteSpace(ledger.LedgerCode) || string.IsNullOrWhiteSpace(ledger.LedgerName))
                throw new ArgumentException("Ledger code and name are required.");

            var code = ledger.LedgerCode.Trim();
            // Both sides are upper-cased, so codes that differ only in case clash. On an update
            // the ledger's own Id is excluded; a new ledger has Id 0 and is compared with every
            // ledger.
            if (await _dbContext.AccountLedgers.AnyAsync(l => l.Id != ledger.Id && l.LedgerCode.ToUpper() == code.ToUpper()))
                throw new InvalidOperationException($"Ledger code '{code}' is already used by another account.");

            // The group is matched on its exact name. With no match, a new ledger gets no group
            // and an existing ledger keeps its current one (see below).
            var group = await _dbContext.AccountGroups.FirstOrDefaultAsync(g => g.GroupName == ledger.TallyGroupName);

            if (ledger.Id == 0)
            {
                ledger.LedgerCode = code;
                ledger.AccountGroupId = group?.Id;
                // A new ledger has no lines yet, so its balance is just the opening in its nature.
                // An expense ledger with a credit opening of 500 starts at -500; an income ledger
                // with the same opening starts at 500.
                ledger.CurrentBalance = InNature(ledger, SignedOpening(ledger));
                await _dbContext.AccountLedgers.AddAsync(ledger);
                await _dbContext.SaveChangesAsync();
                return ledger;
            }

            // The incoming object is not attached. Only the fields listed below are copied onto
            // the stored ledger, so CurrentBalance and any other field sent by the caller are
            // ignored.
            var stored = await _dbContext.AccountLedgers.FindAsync(ledger.Id)
                ?? throw new InvalidOperationException("Account ledger not found.");

            // The software finds system ledgers by code, so their code stays.
            if (!stored.IsSystemLedger)
                stored.LedgerCode = code;
            stored.LedgerName = ledger.LedgerName.Trim();
            stored.LedgerNameHindi = ledger.LedgerNameHindi;
            stored.GroupType = ledger.GroupType;
            stored.TallyGroupName = ledger.TallyGroupName;
            stored.TallyLedgerName = ledger.TallyLedgerName;
            stored.AccountGroupId = group?.Id ?? stored.AccountGroupId;
            stored.OpeningBalance = ledger.OpeningBalance;
            stored.IsDebitOpening = ledger.IsDebitOpening;
            stored.IsActive = ledger.IsActive;
            stored.Remarks = ledger.Remarks;

            // A new opening or group type changes the balance, so it is rebuilt from the books.
            var lines = await _dbContext.VoucherEntryLines
                .Where(vl => vl.AccountLedgerId == stored.Id && !vl.AccountingVoucher!.IsCancelled)
                .ToListAsync();
            // The stored balance is rebuilt as opening plus the debit-signed lines of
            // non-cancelled vouchers, converted to the ledger's nature. For an asset with a debit
            // opening of 1000 and lines Dr 300 and Cr 100, the balance is 1200. Both halves of a
            // reversed pair are flagged cancelled, so neither one counts.
            stored.CurrentBalance = InNature(stored, SignedOpening(stored) + DebitSigned(lines));

            await _dbContext.SaveChangesAsync();
            return stored;
        }

        /// <summary>
        /// Deletion is refused for system ledgers and for any ledger with voucher lines. Lines on
        /// cancelled vouchers count too, because the check has no cancellation filter.
        /// </summary>
        public async Task<(bool Success, string Message)> DeleteLedgerAsync(int id)
        {
            var ledger = await _dbContext.AccountLedgers.FindAsync(id);
            if (ledger == null)
                return (false, "Account ledger not found.");
            if (ledger.IsSystemLedger)
                return (false, $"'{ledger.LedgerName}' is a system ledger and cannot be deleted.");
            if (await _dbContext.VoucherEntryLines.AnyAsync(vl => vl.AccountLedgerId == id))
                return (false, $"'{ledger.LedgerName}' has voucher entries; mark it inactive instead.");

            _dbContext.AccountLedgers.Remove(ledger);
            await _dbContext.SaveChangesAsync();
            return (true, $"Account '{ledger.LedgerName}' (Code: {ledger.LedgerCode}) deleted.");
        }

        #endregion

        #region Vouchers

        /// <summary>
        /// The expense ledger is debited and the payment-mode ledger (cash or bank) is credited.
        /// </summary>
        public Task<AccountingVoucher> CreateSimplePaymentVoucherAsync(
            string partyName, int expenseLedgerId, decimal amount, int paymentModeLedgerId,
            string? refDocNo, string? scannedDocPath, string? narration, int createdByUserId, long? shiftId)
        {
            return CreateTwoLineVoucherAsync(VoucherType.Payment, partyName, expenseLedgerId, paymentModeLedgerId,
                amount, refDocNo, scannedDocPath, narration, createdByUserId, shiftId);
        }

        /// <summary>
        /// The deposit-to ledger is debited and the income ledger is credited, which is the
        /// opposite order to the payment voucher above.
        /// </summary>
        public Task<AccountingVoucher> CreateSimpleReceiptVoucherAsync(
            string partyName, int incomeLedgerId, decimal amount, int depositToLedgerId,
            string? refDocNo, string? scannedDocPath, string? narration, int createdByUserId, long? shiftId)
        {
            return CreateTwoLineVoucherAsync(VoucherType.Receipt, partyName, depositToLedgerId, incomeLedgerId,
                amount, refDocNo, scannedDocPath, narration, createdByUserId, shiftId);
        }

        /// <summary>
        /// The bank is debited and cash is credited. The bank is loaded only to name the voucher,
        /// and "bank" is used when the id is not found. An unknown id is still rejected later, when
        /// the lines are checked.
        /// </summary>
        public async Task<AccountingVoucher> CreateBankDepositContraVoucherAsync(
            int bankLedgerId, int cashLedgerId, decimal amount,
            string? refDocNo, string? scannedDocPath, string? narration, int createdByUserId, long? shiftId)
        {
            var bank = await _dbContext.AccountLedgers.FindAsync(bankLedgerId);
            return await CreateTwoLineVoucherAsync(VoucherType.Contra, $"Cash deposited into {bank?.LedgerName ?? "bank"}",
                bankLedgerId, cashLedgerId, amount, refDocNo, scannedDocPath, narration, createdByUserId, shiftId);
        }

        /// <summary>
        /// Every way of creating a voucher ends here. It checks the lines, resolves the ledgers,
        /// draws the number, posts to the ledger balances, and then saves the voucher, its lines
        /// and the changed balances in one SaveChangesAsync.
        /// </summary>
        public async Task<AccountingVoucher> CreateDoubleEntryVoucherAsync(
            VoucherType type, string partyOrParticulars, DateTime voucherDate, string? refDocNo, string? scannedDocPath,
            string? narration, List<VoucherEntryLine> lines, int createdByUserId, long? shiftId)
        {
            // A null or one-sided list fails before anything else is checked.
            if (lines == null || !lines.Any(l => l.IsDebit) || !lines.Any(l => !l.IsDebit))
                throw new InvalidOperationException("A voucher needs at least one debit and one credit line.");
            if (lines.Any(l => l.Amount <= 0))
                throw new InvalidOperationException("Every voucher line needs an amount greater than zero.");

            decimal totalDebit = lines.Where(l => l.IsDebit).Sum(l => l.Amount);
            decimal totalCredit = lines.Where(l => !l.IsDebit).Sum(l => l.Amount);
            // The totals are compared after rounding to two places, so 100.004 against 100.001
            // passes. TotalAmount stores the unrounded debit total.
            if (Math.Round(totalDebit, 2) != Math.Round(totalCredit, 2))
                throw new InvalidOperationException($"Voucher is not balanced: debits ₹{totalDebit:N2} against credits ₹{totalCredit:N2}.");

            // Each distinct ledger is loaded once. The ledgers are checked to exist but not to be
            // active, so inactive ledgers can still be posted to.
            var ledgerIds = lines.Select(l => l.AccountLedgerId).Distinct().ToList();
            var ledgers = await _dbContext.AccountLedgers.Where(l => ledgerIds.Contains(l.Id)).ToDictionaryAsync(l => l.Id);
            var missing = ledgerIds.Where(id => !ledgers.ContainsKey(id)).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException($"Account ledger #{string.Join(", #", missing)} does not exist.");

            // All validation finishes before the sequence number is drawn below.
            var activeFy = await _fyService.GetActiveAsync();
            if (activeFy == null)
                throw new InvalidOperationException("No active Financial Year is configured.");

            // One voucher sequence per financial year, drawn before the save like receipt numbers.
            var nextSeq = await _fyService.GetNextPaymentVoucherNumberAsync();
            // Every voucher type draws from this one sequence. The year code loses its spaces and
            // the "FY" text: "FY 2030-31" with sequence 7 gives "DALRONO-VCH-2030-31-0007".
            var voucher = new AccountingVoucher
            {
                FinancialYearId = activeFy.Id,
                FySequenceNumber = (int)nextSeq,
                VoucherNumberFormatted = $"DALRONO-VCH-{activeFy.YearCode.Replace(" ", "").Replace("FY", "")}-{nextSeq:D4}",
                VoucherType = type,
                VoucherDate = voucherDate,
                PartyOrParticulars = partyOrParticulars?.Trim() ?? string.Empty,
                TotalAmount = totalDebit,
                ReferenceDocumentNo = refDocNo?.Trim() ?? string.Empty,
                ScannedDocumentPath = scannedDocPath,
                Narration = narration,
                CreatedByUserId = createdByUserId,
                ShiftId = shiftId
            };

            // The caller's line objects are modified and added to the voucher as they are.
            // LedgerName keeps the ledger's name at posting time, and the reports prefer it to the
            // current name. Post changes balances only in memory until the save below.
            foreach (var line in lines)
            {
                var ledger = ledgers[line.AccountLedgerId];
                line.AccountLedger = ledger;
                line.LedgerName = ledger.LedgerName;
                voucher.Entries.Add(line);
                Post(ledger, line.IsDebit, line.Amount);
            }

            await _dbContext.AccountingVouchers.AddAsync(voucher);
            await _dbContext.SaveChangesAsync();
            return voucher;
        }

        /// <summary>
        /// Cancelled vouchers are included, and each voucher comes with its lines and their ledgers
        /// loaded.
        /// </summary>
        public async Task<List<AccountingVoucher>> GetVouchersAsync(VoucherType? type = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            IQueryable<AccountingVoucher> query = _dbContext.AccountingVouchers
                .Include(v => v.Entries)
                .ThenInclude(e => e.AccountLedger);
            if (type.HasValue)
                query = query.Where(v => v.VoucherType == type.Value);
            if (fromDate.HasValue)
                query = query.Where(v => v.VoucherDate >= fromDate.Value.Date);
            // The end is moved to midnight after the to-date, so every voucher timed during that
            // day is included. A to-date of day D at 18:00 becomes a bound of day D+1 at 00:00.
            if (toDate.HasValue)
            {
                var end = toDate.Value.Date.AddDays(1);
                query = query.Where(v => v.VoucherDate < end);
            }

            // The newest voucher comes first; vouchers with the same date are ordered by
            // descending Id.
            return await query.OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.Id).ToListAsync();
        }

        public async Task<AccountingVoucher?> GetVoucherByIdAsync(long id)
        {
            return await _dbContext.AccountingVouchers
                .Include(v => v.Entries)
                .ThenInclude(e => e.AccountLedger)
                .FirstOrDefaultAsync(v => v.Id == id);
        }

        /// <summary>
        /// Cancels in place: each line is posted again on the opposite side, which returns the
        /// ledger balances to where they were before the voucher. It returns false when the voucher
        /// is missing or already cancelled.
        /// </summary>
        public async Task<bool> CancelVoucherAsync(long id, string reason, int cancelledByUserId)
        {
            var voucher = await GetVoucherByIdAsync(id);
            if (voucher == null || voucher.IsCancelled)
                return false;

            // The voucher leaves the books, so its postings come off the ledger balances.
            foreach (var line in voucher.Entries.Where(e => e.AccountLedger != null))
            {
                // Lines whose ledger did not load are skipped and their postings stay on the
                // balances.
                Post(line.AccountLedger!, !line.IsDebit, line.Amount);
            }
            voucher.IsCancelled = true;
            voucher.CancellationReason = reason;
            await _dbContext.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Cancels by posting a mirror voucher with a new number, instead of changing the
        /// original's postings.
        /// </summary>
        public async Task<(bool Success, string Message, AccountingVoucher? ReverseVoucher)> CancelVoucherWithReverseEntryAsync(long id, string reason, int cancelledByUserId)
        {
            var original = await GetVoucherByIdAsync(id);
            if (original == null)
                return (false, "Voucher not found.", null);
            if (original.IsCancelled)
                return (false, $"Voucher {original.VoucherNumberFormatted} is already cancelled.", null);

            // Every line is kept with the same ledger and amount and the opposite side, so the
            // reverse voucher always balances.
            var reverseLines = original.Entries.Select(e => new VoucherEntryLine
            {
                AccountLedgerId = e.AccountLedgerId,
                IsDebit = !e.IsDebit,
                Amount = e.Amount,
                LineNarration = e.LineNarration
            }).ToList();

            AccountingVoucher reverse;
            try
            {
                // The reverse entry is dated now and refers to the original's number. Its
                // validation failures, such as no active financial year, come back as a message.
                // Exceptions of any other type propagate to the caller.
                reverse = await CreateDoubleEntryVoucherAsync(original.VoucherType, original.PartyOrParticulars, DateTime.Now,
                    original.VoucherNumberFormatted, null, $"Reverse entry of {original.VoucherNumberFormatted}: {reason}",
                    reverseLines, cancelledByUserId, original.ShiftId);
            }
            catch (InvalidOperationException ex)
            {
                return (false, ex.Message, null);
            }

            // The reverse entry has put the balances back; both vouchers stay listed but out of
            // the statements, linked to each other.
            original.IsCancelled = reverse.IsCancelled = true;
            original.CancellationReason = reverse.CancellationReason = reason;
            original.ReversedByVoucherId = reverse.Id;
            reverse.ReversalOfVoucherId = original.Id;
            await _dbContext.SaveChangesAsync();

            return (true, $"Voucher {original.VoucherNumberFormatted} cancelled; reverse entry {reverse.VoucherNumberFormatted} posted.", reverse);
        }

        #endregion

        #region Statements

        /// <summary>
        /// Opening cash and bank come from each ledger's opening plus all posted lines before the
        /// from-date. Closing adds the movement within the period. Receipts and payments are the
        /// non-liquid lines of vouchers that touch cash or bank.
        /// </summary>
        public async Task<ReceiptsAndPaymentsStatement> GetReceiptsAndPaymentsStatementAsync(DateTime fromDate, DateTime toDate)
        {
            var ledgers = await _dbContext.AccountLedgers.ToListAsync();
            var byId = ledgers.ToDictionary(l => l.Id);
            var opening = BalancesInNature(ledgers, await GetPostedLinesAsync(null, fromDate.Date), true);
            var periodLines = await GetPostedLinesAsync(fromDate.Date, toDate.Date.AddDays(1));
            var movement = BalancesInNature(ledgers, periodLines, false);

            // In each voucher that moves cash or bank, the other lines say where money came from
            // (credits) or went to (debits); cash-bank transfers have no other lines.
            var receipts = new Dictionary<int, decimal>();
            var payments = new Dictionary<int, decimal>();
            // A receipt Dr Cash 500 / Cr Room Rent 500 adds 500 to Room Rent under receipts. A
            // payment Dr Electricity 200 / Cr Bank 200 adds 200 under payments. A journal with no
            // cash or bank line is skipped.
            foreach (var voucherLines in periodLines.GroupBy(l => l.AccountingVoucherId))
            {
                if (!voucherLines.Any(l => IsLiquid(byId[l.AccountLedgerId])))
                    continue;
                foreach (var line in voucherLines.Where(l => !IsLiquid(byId[l.AccountLedgerId])))
                {
                    var side = line.IsDebit ? payments : receipts;
                    side[line.AccountLedgerId] = side.GetValueOrDefault(line.AccountLedgerId) + line.Amount;
                }
            }

            var statement = new ReceiptsAndPaymentsStatement
            {
                FromDate = fromDate.Date,
                ToDate = toDate.Date,
                OpeningCashBalance = ledgers.Where(IsCash).Sum(l => opening[l.Id]),
                OpeningBankBalance = ledgers.Where(IsBank).Sum(l => opening[l.Id]),
                Receipts = receipts.Select(r => Item(byId[r.Key], r.Value)).OrderBy(i => i.AccountName).ToList(),
                Payments = payments.Select(p => Item(byId[p.Key], p.Value)).OrderBy(i => i.AccountName).ToList()
            };
            statement.TotalReceipts = statement.Receipts.Sum(r => r.Amount);
            statement.TotalPayments = statement.Payments.Sum(p => p.Amount);
            // Closing equals opening plus the in-nature movement of the period; only period lines
            // count here, because movement was built without the openings.
            statement.ClosingCashBalance = statement.OpeningCashBalance + ledgers.Where(IsCash).Sum(l => movement[l.Id]);
            statement.ClosingBankBalance = statement.OpeningBankBalance + ledgers.Where(IsBank).Sum(l => movement[l.Id]);
            return statement;
        }

        /// <summary>
        /// Only the lines inside the period count, with no openings. Income and expense amounts are
        /// in their own nature, so each is positive in the normal case. Ledgers with a zero result
        /// are dropped by Items.
        /// </summary>
        public async Task<ProfitAndLossStatement> GetProfitAndLossStatementAsync(DateTime fromDate, DateTime toDate)
        {
            var ledgers = await _dbContext.AccountLedgers.ToListAsync();
            var balances = BalancesInNature(ledgers, await GetPostedLinesAsync(fromDate.Date, toDate.Date.AddDays(1)), false);

            var statement = new ProfitAndLossStatement
            {
                FromDate = fromDate.Date,
                ToDate = toDate.Date,
                Incomes = Items(ledgers.Where(l => IsIncome(l.GroupType)), balances),
                Expenses = Items(ledgers.Where(l => IsExpense(l.GroupType)), balances)
            };
            statement.TotalIncome = statement.Incomes.Sum(i => i.Amount);
            statement.TotalExpenses = statement.Expenses.Sum(e => e.Amount);
            return statement;
        }

        /// <summary>
        /// Balances include openings and every posted line up to the end of the as-on day.
        /// </summary>
        public async Task<BalanceSheetStatement> GetBalanceSheetStatementAsync(DateTime asOnDate)
        {
            var ledgers = await _dbContext.AccountLedgers.ToListAsync();
            var balances = BalancesInNature(ledgers, await GetPostedLinesAsync(null, asOnDate.Date.AddDays(1)), true);

            // The surplus is income less expenses over all posted history up to the as-on date,
            // including openings, not only the current financial year.
            var sheet = new BalanceSheetStatement
            {
                AsOnDate = asOnDate.Date,
                NetProfitSurplus = ledgers.Where(l => IsIncome(l.GroupType)).Sum(l => balances[l.Id])
                    - ledgers.Where(l => IsExpense(l.GroupType)).Sum(l => balances[l.Id]),
                CapitalAndFunds = Items(ledgers.Where(l => l.GroupType == AccountGroupType.CapitalCorpusFund), balances),
                CurrentLiabilities = Items(ledgers.Where(l => l.GroupType == AccountGroupType.CurrentLiability), balances),
                FixedAssets = Items(ledgers.Where(l => l.GroupType == AccountGroupType.FixedAsset), balances),
                CurrentAssets = Items(ledgers.Where(l => l.GroupType == AccountGroupType.CurrentAsset && !IsLiquid(l)), balances),
                BankAccounts = Items(ledgers.Where(IsBank), balances),
                CashInHand = ledgers.Where(IsCash).Sum(l => balances[l.Id])
            };
            sheet.BankBalances = sheet.BankAccounts.Sum(b => b.Amount);
            sheet.TotalAssets = sheet.FixedAssets.Sum(a => a.Amount) + sheet.CurrentAssets.Sum(a => a.Amount) + sheet.CashInHand + sheet.BankBalances;
            sheet.TotalLiabilities = sheet.CapitalAndFunds.Sum(c => c.Amount) + sheet.CurrentLiabilities.Sum(c => c.Amount) + sheet.NetProfitSurplus;
            return sheet;
        }

        /// <summary>
        /// A single day is treated as a range from that day to that day.
        /// </summary>
        public Task<List<DayBookItem>> GetDayBookAsync(DateTime date)
        {
            return GetDayBookAsync(date, date);
        }

        /// <summary>
        /// A null to-date gives no upper bound, so the book runs to the latest voucher.
        /// </summary>
        public async Task<List<DayBookItem>> GetDayBookAsync(DateTime fromDate, DateTime? toDate)
        {
            // Cancelled vouchers and reverse entries are listed too, flagged.
            var vouchers = await GetVouchersAsync(null, fromDate, toDate);
            // Vouchers are listed in date order, then by Id. Within each voucher the debit lines
            // come before the credit lines, because true sorts first in descending order.
            return vouchers
                .OrderBy(v => v.VoucherDate).ThenBy(v => v.Id)
                .SelectMany(v => v.Entries.OrderByDescending(e => e.IsDebit).Select(e => new DayBookItem
                {
                    VoucherId = v.Id,
                    VoucherDate = v.VoucherDate,
                    VoucherNumber = v.VoucherNumberFormatted,
                    VoucherType = v.VoucherType.ToString(),
                    PartyOrParticulars = v.PartyOrParticulars,
                    LedgerName = e.LedgerName ?? e.AccountLedger?.LedgerName ?? string.Empty,
                    DebitAmount = e.IsDebit ? e.Amount : 0m,
                    CreditAmount = e.IsDebit ? 0m : e.Amount,
                    Narration = v.Narration,
                    IsCancelled = v.IsCancelled
                }))
                .ToList();
        }

        /// <summary>
        /// Only ledgers with exactly the cash code are included. The opening is their signed
        /// openings plus every posted line before the from-date, in debit-positive form.
        /// </summary>
        public async Task<CashBookStatement> GetCashBookStatementAsync(DateTime fromDate, DateTime toDate)
        {
            var cashLedgers = await _dbContext.AccountLedgers.Where(l => l.LedgerCode == CashLedgerCode).ToListAsync();
            var cashIds = cashLedgers.Select(l => l.Id).ToHashSet();
            var earlier = (await GetPostedLinesAsync(null, fromDate.Date)).Where(l => cashIds.Contains(l.AccountLedgerId));

            var book = new CashBookStatement
            {
                FromDate = fromDate.Date,
                ToDate = toDate.Date,
                OpeningBalance = cashLedgers.Sum(SignedOpening) + DebitSigned(earlier)
            };

            var vouchers = await GetVouchersAsync(null, fromDate, toDate);
            // Cancelled vouchers are skipped here, unlike in the day book.
            foreach (var v in vouchers.Where(v => !v.IsCancelled).OrderBy(v => v.VoucherDate).ThenBy(v => v.Id))
            {
                // One row per voucher, holding its net cash movement. Dr Cash 500 / Cr Rent 500
                // gives net +500, shown as a receipt. A voucher whose cash lines net to zero, or
                // that has no cash lines, is left out.
                decimal net = DebitSigned(v.Entries.Where(e => cashIds.Contains(e.AccountLedgerId)));
                if (net == 0m)
                    continue;
                book.Entries.Add(new DayBookItem
                {
                    VoucherId = v.Id,
                    VoucherDate = v.VoucherDate,
                    VoucherNumber = v.VoucherNumberFormatted,
                    VoucherType = v.VoucherType.ToString(),
                    PartyOrParticulars = v.PartyOrParticulars,
                    LedgerName = string.Join(", ", v.Entries.Where(e => !cashIds.Contains(e.AccountLedgerId))
                        .Select(e => e.LedgerName ?? e.AccountLedger?.LedgerName).Distinct()),
                    DebitAmount = net > 0 ? net : 0m,
                    CreditAmount = net < 0 ? -net : 0m,
                    Narration = v.Narration
                });
            }
            book.TotalReceipts = book.Entries.Sum(e => e.DebitAmount);
            book.TotalPayments = book.Entries.Sum(e => e.CreditAmount);
            return book;
        }

        /// <summary>
        /// Builds the dashboard from the other statements. Each of the calls below runs its own
        /// queries.
        /// </summary>
        public async Task<FinancialDashboardStatement> GetFinancialDashboardAsync(DateTime? asOnDate = null)
        {
            var day = (asOnDate ?? DateTime.Today).Date;
            var activeFy = await _fyService.GetActiveAsync();
            // Without an active financial year, the start falls back to the 1 April rule: a day in
            // March belongs to the year that began the previous April, and a day in April or later
            // to the current one.
            var fyStart = activeFy?.StartDate.Date ?? new DateTime(day.Month >= 4 ? day.Year : day.Year - 1, 4, 1);

            var fyResult = await GetProfitAndLossStatementAsync(fyStart, day);
            var todayResult = await GetProfitAndLossStatementAsync(day, day);
            var sheet = await GetBalanceSheetStatementAsync(day);
            var cash = await GetCashBookStatementAsync(day, day);
            // Counts exclude cancelled vouchers, which also removes both halves of a reversed
            // pair.
            var todayVouchers = (await GetVouchersAsync(null, day, day)).Where(v => !v.IsCancelled).ToList();

            return new FinancialDashboardStatement
            {
                AsOnDate = day,
                FinancialYearCode = activeFy?.YearCode ?? string.Empty,
                TodayCashReceipts = cash.TotalReceipts,
                TodayCashPayments = cash.TotalPayments,
                TodayCashReceiptsCount = cash.Entries.Count(e => e.DebitAmount > 0),
                TodayCashPaymentsCount = cash.Entries.Count(e => e.CreditAmount > 0),
                FyStartDate = fyStart,
                FyEndDate = activeFy?.EndDate.Date ?? fyStart.AddYears(1).AddDays(-1),
                FyTotalIncome = fyResult.TotalIncome,
                FyTotalExpenses = fyResult.TotalExpenses,
                FyNetSurplusOrDeficit = fyResult.NetSurplusOrDeficit,
                BsTotalAssets = sheet.TotalAssets,
                BsTotalLiabilities = sheet.TotalLiabilities,
                CurrentCashInHand = sheet.CashInHand,
                CurrentBankBalances = sheet.BankBalances,
                BankBreakdown = sheet.BankAccounts,
                TodayTotalVouchersCount = todayVouchers.Count,
                TodayTotalRevenue = todayResult.TotalIncome,
                TodayReceiptsCount = todayVouchers.Count(v => v.VoucherType == VoucherType.Receipt)
            };
        }

        /// <summary>
        /// Builds one statement per selected ledger: the opening at the from-date, then each line
        /// in the period with a running debit-positive balance.
        /// </summary>
        public async Task<List<AccountLedgerStatement>> GetAccountLedgerStatementsAsync(
            DateTime fromDate, DateTime toDate, List<int>? ledgerIds = null, bool onlyWithActivityOrBalance = false)
        {
            var from = fromDate.Date;
            // The end is exclusive: midnight after the to-date.
            var end = toDate.Date.AddDays(1);
            var allLedgers = await _dbContext.AccountLedgers.OrderBy(l => l.GroupType).ThenBy(l => l.LedgerName).ToListAsync();
            var names = allLedgers.ToDictionary(l => l.Id, l => l.LedgerName);
            // With no id list, every ledger is included. Ids that match no ledger are ignored.
            var selected = ledgerIds == null ? allLedgers : allLedgers.Where(l => ledgerIds.Contains(l.Id)).ToList();
            var selectedIds = selected.Select(l => l.Id).ToList();

            // A reverse entry and the voucher it cancels are shown as a pair; together they net to nil.
            var lines = await _dbContext.VoucherEntryLines
                .Include(vl => vl.AccountingVoucher).ThenInclude(v => v!.Entries)
                .Where(vl => selectedIds.Contains(vl.AccountLedgerId) && vl.AccountingVoucher!.VoucherDate < end &&
                             (!vl.AccountingVoucher.IsCancelled || vl.AccountingVoucher.ReversalOfVoucherId != null || vl.AccountingVoucher.ReversedByVoucherId != null))
                .ToListAsync();

            var statements = new List<AccountLedgerStatement>();
            foreach (var ledger in selected)
            {
                var own = lines.Where(vl => vl.AccountLedgerId == ledger.Id).ToList();
                var statement = new AccountLedgerStatement
                {
                    LedgerId = ledger.Id,
                    LedgerCode = ledger.LedgerCode,
                    LedgerName = ledger.LedgerName,
                    LedgerNameHindi = ledger.LedgerNameHindi,
                    TallyGroupName = ledger.TallyGroupName,
                    GroupType = ledger.GroupType,
                    FromDate = from,
                    ToDate = toDate.Date,
                    OpeningSignedBalance = SignedOpening(ledger) + DebitSigned(own.Where(vl => vl.AccountingVoucher!.VoucherDate < from))
                };

                // Debits raise and credits lower the running balance. An opening of 1000 followed
                // by a credit of 300 shows 700.
                decimal running = statement.OpeningSignedBalance;
                foreach (var line in own.Where(vl => vl.AccountingVoucher!.VoucherDate >= from)
                             .OrderBy(vl => vl.AccountingVoucher!.VoucherDate).ThenBy(vl => vl.AccountingVoucherId))
                {
                    var v = line.AccountingVoucher!;
                    running += line.IsDebit ? line.Amount : -line.Amount;
                    statement.Entries.Add(new AccountLedgerTransactionEntry
                    {
                        AccountingVoucherId = v.Id,
                        Date = v.VoucherDate,
                        VoucherNumber = v.VoucherNumberFormatted,
                        VoucherType = v.VoucherType.ToString(),
                        CounterLedgerName = string.Join(", ", v.Entries.Where(e => e.IsDebit != line.IsDebit)
                            .Select(e => e.LedgerName ?? names.GetValueOrDefault(e.AccountLedgerId)).Distinct()),
                        PartyOrParticulars = v.PartyOrParticulars,
                        ReferenceDocumentNo = v.ReferenceDocumentNo,
                        Narration = v.Narration,
                        IsReversedOrReversal = v.ReversalOfVoucherId != null || v.ReversedByVoucherId != null,
                        CancellationReason = v.CancellationReason,
                        DebitAmount = line.IsDebit ? line.Amount : 0m,
                        CreditAmount = line.IsDebit ? 0m : line.Amount,
                        RunningSignedBalance = running
                    });
                }
                statement.TotalDebit = statement.Entries.Sum(e => e.DebitAmount);
                statement.TotalCredit = statement.Entries.Sum(e => e.CreditAmount);

                // The filter is applied after the statement is built. Only ledgers with no period
                // entries and a zero opening are dropped.
                if (onlyWithActivityOrBalance && statement.Entries.Count == 0 && statement.OpeningSignedBalance == 0m)
                    continue;
                statements.Add(statement);
            }
            return statements;
        }

        /// <summary>
        /// Lists rent taken for one shop: from vouchers whose text mentions the shop, then from the
        /// shop's receipts that no voucher in the range refers to.
        /// </summary>
        public async Task<List<ShopRentAccountingDetailItem>> GetShopRentDetailsForShopAsync(
            int shopId, string shopNumber, DateTime? fromDate = null, DateTime? toDate = null)
        {
            var items = new List<ShopRentAccountingDetailItem>();
            // Without a ledger coded INC_SHOP_RENT, no line matches, every voucher gives zero, and
            // only receipts are listed.
            var rentLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "INC_SHOP_RENT");
            var vouchers = await GetVouchersAsync(null, fromDate, toDate);

            foreach (var v in vouchers.Where(v => !v.IsCancelled && DoesTextMatchShop(v.PartyOrParticulars + " " + v.Narration, shopNumber)))
            {
                // Rent is the credit to the rent ledger less any debit to it. Cr 4500 gives
                // DebitSigned -4500, so the rent is 4500.
                decimal rent = -DebitSigned(v.Entries.Where(e => e.AccountLedgerId == rentLedger?.Id));
                if (rent == 0m)
                    continue;
                // The mode is Bank when any debit line goes to a bank ledger; any other debit side
                // is labelled Cash.
                bool toBank = v.Entries.Any(e => e.IsDebit && e.AccountLedger != null && IsBank(e.AccountLedger));
                items.Add(new ShopRentAccountingDetailItem
                {
                    VoucherOrReceiptNumber = v.VoucherNumberFormatted,
                    Date = v.VoucherDate,
                    PaymentMode = toBank ? "Bank" : "Cash",
                    PartyOrParticulars = v.PartyOrParticulars,
                    ReferenceDocNo = v.ReferenceDocumentNo,
                    Narration = v.Narration,
                    Amount = rent
                });
            }

            // The shop's receipts that no voucher carries (taken while the books were not posted).
            var posted = vouchers.Select(v => v.ReferenceDocumentNo).ToHashSet();
            IQueryable<OfficialReceipt> receipts = _dbContext.Receipts.Where(r => r.ShopId == shopId && !r.IsCancelled);
            if (fromDate.HasValue)
                receipts = receipts.Where(r => r.ReceiptDate >= fromDate.Value.Date);
            if (toDate.HasValue)
            {
                var end = toDate.Value.Date.AddDays(1);
                receipts = receipts.Where(r => r.ReceiptDate < end);
            }
            // A receipt is matched to a voucher by comparing its formatted number with the
            // voucher's reference number.
            foreach (var r in (await receipts.ToListAsync()).Where(r => !posted.Contains(r.ReceiptNumberFormatted)))
            {
                bool cash = r.ModeOfPayment == PaymentMode.Cash;
                items.Add(new ShopRentAccountingDetailItem
                {
                    VoucherOrReceiptNumber = r.ReceiptNumberFormatted,
                    Date = r.ReceiptDate,
                    Source = cash ? "Cash Receipt" : "Bank Receipt",
                    PaymentMode = cash ? "Cash" : "Bank",
                    PartyOrParticulars = r.PayerName,
                    ReferenceDocNo = r.TransactionReferenceNo,
                    Narration = r.Narration,
                    Amount = r.TotalAmount
                });
            }

            // OrderBy is stable, so on equal dates the voucher items stay ahead of the receipt
            // items.
            return items.OrderBy(i => i.Date).ToList();
        }

        /// <summary>
        /// True when the text names the shop. It returns false for blank input and for shop numbers
        /// with no digits that are not found as a whole word.
        /// </summary>
        public bool DoesTextMatchShop(string text, string shopNumber)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(shopNumber))
                return false;

            // The whole shop number as one word ("SHOP-01"), or "Shop" with the same number ("Shop No. 1").
            if (Regex.IsMatch(text, $@"(?<![\w-]){Regex.Escape(shopNumber.Trim())}(?![\w-])", RegexOptions.IgnoreCase))
                return true;
            var digits = Regex.Match(shopNumber, @"\d+");
            if (!digits.Success)
                return false;
            // Leading zeros are removed, and an all-zero number is kept as "0".
            var number = digits.Value.TrimStart('0');
            // For "SHOP-01" the number is 1. "Shop No. 1", "shop#001" and "SHOP: 1" match through
            // the optional label and 0*. "Shop No. 10" does not match, because of (?!\d).
            return Regex.IsMatch(text, $@"\bshop\s*(?:no\.?|number|#)?\s*[-:]?\s*0*{(number.Length == 0 ? "0" : number)}(?!\d)", RegexOptions.IgnoreCase);
        }

        #endregion

        #region Tally and Excel

        /// <summary>
        /// Only non-cancelled vouchers are exported, oldest first, one VOUCHER element each with
        /// one ALLLEDGERENTRIES.LIST per line.
        /// </summary>
        public async Task<string> GenerateTallyXmlExportAsync(DateTime fromDate, DateTime toDate)
        {
            var vouchers = (await GetVouchersAsync(null, fromDate, toDate))
                .Where(v => !v.IsCancelled)
                .OrderBy(v => v.VoucherDate).ThenBy(v => v.Id);

            // The narration joins the party and the narration, leaving out blanks. A debit line of
            // 500 is written as "-500.00" with ISDEEMEDPOSITIVE "Yes".
            var message = new XElement("TALLYMESSAGE", vouchers.Select(v =>
                new XElement("VOUCHER",
                    new XAttribute("VCHTYPE", v.VoucherType.ToString()),
                    new XAttribute("ACTION", "Create"),
                    new XElement("DATE", v.VoucherDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture)),
                    new XElement("VOUCHERTYPENAME", v.VoucherType.ToString()),
                    new XElement("VOUCHERNUMBER", v.VoucherNumberFormatted),
                    new XElement("REFERENCE", v.ReferenceDocumentNo),
                    new XElement("NARRATION", string.Join(" - ", new[] { v.PartyOrParticulars, v.Narration }.Where(s => !string.IsNullOrWhiteSpace(s)))),
                    v.Entries.Select(e => new XElement("ALLLEDGERENTRIES.LIST",
                        new XElement("LEDGERNAME", e.AccountLedger != null ? TallyName(e.AccountLedger) : e.LedgerName),
                        new XElement("ISDEEMEDPOSITIVE", e.IsDebit ? "Yes" : "No"),
                        // Tally writes debits as negative amounts.
                        new XElement("AMOUNT", TallyAmount(e.IsDebit ? -e.Amount : e.Amount)))))));

            return await WrapTallyEnvelopeAsync("Vouchers", message);
        }

        /// <summary>
        /// Only active ledgers are exported, since GetLedgersAsync is called with its defaults.
        /// </summary>
        public async Task<string> GenerateTallyMastersXmlExportAsync()
        {
            var ledgers = await GetLedgersAsync();
            // The opening uses the same sign rule as the vouchers: a debit opening of 1000 becomes
            // "-1000.00", and a credit opening becomes positive.
            var message = new XElement("TALLYMESSAGE", ledgers.Select(l =>
                new XElement("LEDGER",
                    new XAttribute("NAME", TallyName(l)),
                    new XAttribute("ACTION", "Create"),
                    new XElement("NAME", TallyName(l)),
                    new XElement("PARENT", l.TallyGroupName),
                    new XElement("OPENINGBALANCE", TallyAmount(-SignedOpening(l))))));

            return await WrapTallyEnvelopeAsync("All Masters", message);
        }

        /// <summary>
        /// Reads the first worksheet and turns each data row into a balanced two-line voucher. It
        /// returns the counts and one error message per failed row.
        /// </summary>
        public async Task<(int Imported, int Failed, int Skipped, List<string> Errors)> ImportVouchersFromExcelAsync(Stream fileStream, int createdByUserId, long? shiftId)
        {
            var errors = new List<string>();
            int imported = 0, failed = 0, skipped = 0;

            using var workbook = new XLWorkbook(fileStream);
            var ws = workbook.Worksheets.First();

            // Columns are found by their header text in the first row, in any order.
            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var cell in ws.Row(1).CellsUsed())
                columns.TryAdd(cell.GetString().Trim(), cell.Address.ColumnNumber);
            // Reference and Narration are optional; Text returns an empty string for columns that
            // are absent.
            var missingColumns = new[] { "Date", "Type", "Party", "Debit Ledger", "Credit Ledger", "Amount" }.Where(c => !columns.ContainsKey(c)).ToList();
            if (missingColumns.Count > 0)
            {
                errors.Add("Missing column(s) in the first row: " + string.Join(", ", missingColumns));
                return (0, 0, 0, errors);
            }
            string Text(IXLRow row, string column) => columns.TryGetValue(column, out var c) ? row.Cell(c).GetString().Trim() : string.Empty;

            // Only active ledgers can be matched. A name can match a ledger code, a ledger name or
            // a Tally name, and the first ledger that matches in list order wins.
            var ledgers = await _dbContext.AccountLedgers.Where(l => l.IsActive).ToListAsync();
            AccountLedger FindLedger(string name) => ledgers.FirstOrDefault(l =>
                    l.LedgerCode.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                    l.LedgerName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(l.TallyLedgerName, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"ledger '{name}' not found");

            // A sheet with nothing after the header row, or with nothing used at all, never enters
            // the loop.
            int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
            for (int r = 2; r <= lastRow; r++)
            {
                var row = ws.Row(r);
                // Blank rows are neither counted nor reported.
                if (row.IsEmpty())
                    continue;
                try
                {
                    if (!row.Cell(columns["Date"]).TryGetValue<DateTime>(out var date))
                        throw new InvalidOperationException("the date is not valid");
                    // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers that
                    // are not a VoucherType value. Text matching ignores case.
                    if (!Enum.TryParse<VoucherType>(Text(row, "Type"), true, out var type) || !Enum.IsDefined(type))
                        throw new InvalidOperationException("the type must be Receipt, Payment, Journal or Contra");
                    if (!row.Cell(columns["Amount"]).TryGetValue<decimal>(out var amount) || amount <= 0)
                        throw new InvalidOperationException("the amount must be greater than zero");
                    var debit = FindLedger(Text(row, "Debit Ledger"));
                    var credit = FindLedger(Text(row, "Credit Ledger"));
                    string party = Text(row, "Party"), reference = Text(row, "Reference");

                    // A row already in the books (same date, party, reference and amount) is skipped.
                    var sameDay = await _dbContext.AccountingVouchers.Where(v => !v.IsCancelled && v.VoucherDate == date.Date).ToListAsync();
                    if (sameDay.Any(v => v.PartyOrParticulars == party && v.ReferenceDocumentNo == reference && v.TotalAmount == amount))
                    {
                        skipped++;
                        continue;
                    }

                    // Each row is saved as its own voucher. A later failure does not undo earlier
                    // rows. Only InvalidOperationException is caught per row; any other exception
                    // ends the whole import.
                    await CreateDoubleEntryVoucherAsync(type, party, date.Date, reference, null, Text(row, "Narration"), new List<VoucherEntryLine>
                    {
                        new VoucherEntryLine { AccountLedgerId = debit.Id, IsDebit = true, Amount = amount },
                        new VoucherEntryLine { AccountLedgerId = credit.Id, IsDebit = false, Amount = amount }
                    }, createdByUserId, shiftId);
                    imported++;
                }
                catch (InvalidOperationException ex)
                {
                    failed++;
                    errors.Add($"Row {r}: {ex.Message}");
                }
            }

            return (imported, failed, skipped, errors);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Dated now. It rejects a non-positive amount and identical ledgers before the shared
        /// validation runs.
        /// </summary>
        private async Task<AccountingVoucher> CreateTwoLineVoucherAsync(
            VoucherType type, string partyName, int debitLedgerId, int creditLedgerId, decimal amount,
            string? refDocNo, string? scannedDocPath, string? narration, int createdByUserId, long? shiftId)
        {
            if (amount <= 0)
                throw new ArgumentException("Amount must be greater than zero.", nameof(amount));
            if (debitLedgerId == creditLedgerId)
                throw new InvalidOperationException("The two accounts of a voucher must differ.");

            var voucher = await CreateDoubleEntryVoucherAsync(type, partyName, DateTime.Now, refDocNo, scannedDocPath, narration,
                new List<VoucherEntryLine>
                {
                    new VoucherEntryLine { AccountLedgerId = debitLedgerId, IsDebit = true, Amount = amount },
                    new VoucherEntryLine { AccountLedgerId = creditLedgerId, IsDebit = false, Amount = amount }
                }, createdByUserId, shiftId);

            // Cash taken in or paid out at the counter changes what the shift must hand over. As
            // with cash receipts, a shift that is no longer active just misses the amount.
            var cashLine = voucher.Entries.FirstOrDefault(e => e.AccountLedger?.LedgerCode == CashLedgerCode);
            if (shiftId.HasValue && cashLine != null)
            {
                // The voucher is already saved when this runs, so a shift failure is swallowed and
                // the voucher stays in place.
                try
                {
                    await _shiftService.RecordCollectionAsync(shiftId.Value, cashLine.IsDebit ? "Misc" : "Refund", amount);
                }
                catch (InvalidOperationException)
                {
                }
            }
            return voucher;
        }

        private async Task<string> WrapTallyEnvelopeAsync(string reportName, XElement message)
        {
            // The Tally company is the organisation this copy is licensed to, else the configured group name.
            var company = await _dbContext.MachineLicenses.Select(l => l.RegisteredOrganization).FirstOrDefaultAsync();
            if (string.IsNullOrWhiteSpace(company))
                company = (await _dbContext.DeveloperConfigs.FirstOrDefaultAsync())?.GroupName ?? string.Empty;

            var envelope = new XElement("ENVELOPE",
                new XElement("HEADER", new XElement("TALLYREQUEST", "Import Data")),
                new XElement("BODY", new XElement("IMPORTDATA",
                    new XElement("REQUESTDESC",
                        new XElement("REPORTNAME", reportName),
                        new XElement("STATICVARIABLES", new XElement("SVCURRENTCOMPANY", company))),
                    new XElement("REQUESTDATA", message))));
            // ToString writes indented XML without an XML declaration.
            return envelope.ToString();
        }

        /// <summary>
        /// Lines of the vouchers that stand in the books (not cancelled), dated from the start
        /// date up to but not including the end.
        /// </summary>
        private async Task<List<VoucherEntryLine>> GetPostedLinesAsync(DateTime? from, DateTime? toExclusive)
        {
            // Lines of cancelled vouchers are excluded, which removes both halves of a reversed
            // pair.
            IQueryable<VoucherEntryLine> query = _dbContext.VoucherEntryLines
                .Include(vl => vl.AccountingVoucher)
                .Where(vl => !vl.AccountingVoucher!.IsCancelled);
            if (from.HasValue)
                query = query.Where(vl => vl.AccountingVoucher!.VoucherDate >= from.Value);
            if (toExclusive.HasValue)
                query = query.Where(vl => vl.AccountingVoucher!.VoucherDate < toExclusive.Value);
            return await query.ToListAsync();
        }

        /// <summary>Each ledger's balance in its nature, from the given lines and optionally its opening.</summary>
        private static Dictionary<int, decimal> BalancesInNature(List<AccountLedger> ledgers, List<VoucherEntryLine> lines, bool withOpening)
        {
            // Movements are debit-positive per ledger. Every ledger gets a key, 0 when it has no
            // lines, which the balances[l.Id] lookups in the statements rely on.
            var movements = lines.GroupBy(vl => vl.AccountLedgerId).ToDictionary(g => g.Key, g => DebitSigned(g));
            return ledgers.ToDictionary(l => l.Id,
                l => InNature(l, (withOpening ? SignedOpening(l) : 0m) + movements.GetValueOrDefault(l.Id)));
        }

        private static List<FinancialReportItem> Items(IEnumerable<AccountLedger> ledgers, Dictionary<int, decimal> balances)
        {
            // Ledgers whose balance is exactly zero do not appear in a statement section.
            return ledgers.Where(l => balances[l.Id] != 0m).Select(l => Item(l, balances[l.Id])).ToList();
        }

        private static FinancialReportItem Item(AccountLedger ledger, decimal amount) => new FinancialReportItem
        {
            AccountName = ledger.LedgerName,
            AccountNameHindi = ledger.LedgerNameHindi,
            GroupName = ledger.TallyGroupName,
            Amount = amount
        };

        private static void Post(AccountLedger ledger, bool isDebit, decimal amount)
        {
            // The balance rises when the posting side matches the ledger's nature. Crediting an
            // expense by 200 lowers it by 200; crediting an income by 200 raises it by 200.
            ledger.CurrentBalance += isDebit == IsDebitNature(ledger.GroupType) ? amount : -amount;
        }

        /// <summary>
        /// Assets and expenses are debit-natured; every other group type, such as income,
        /// liabilities and capital, is credit-natured.
        /// </summary>
        private static bool IsDebitNature(AccountGroupType type) =>
            type is AccountGroupType.CurrentAsset or AccountGroupType.FixedAsset or AccountGroupType.DirectExpense or AccountGroupType.IndirectExpense;

        private static bool IsIncome(AccountGroupType type) => type is AccountGroupType.DirectIncome or AccountGroupType.IndirectIncome;

        private static bool IsExpense(AccountGroupType type) => type is AccountGroupType.DirectExpense or AccountGroupType.IndirectExpense;

        private static bool IsCash(AccountLedger ledger) => ledger.LedgerCode == CashLedgerCode;

        private static bool IsBank(AccountLedger ledger) => ledger.LedgerCode.StartsWith(BankLedgerPrefix);

        private static bool IsLiquid(AccountLedger ledger) => IsCash(ledger) || IsBank(ledger);

        /// <summary>Debits less credits.</summary>
        private static decimal DebitSigned(IEnumerable<VoucherEntryLine> lines) => lines.Sum(vl => vl.IsDebit ? vl.Amount : -vl.Amount);

        /// <summary>The opening as debit-positive, from its amount and side.</summary>
        private static decimal SignedOpening(AccountLedger ledger) => ledger.IsDebitOpening ? ledger.OpeningBalance : -ledger.OpeningBalance;

        /// <summary>
        /// Turns a debit-positive figure into the ledger's nature by flipping the sign for
        /// credit-natured ledgers: -500 on an income ledger becomes 500.
        /// </summary>
        private static decimal InNature(AccountLedger ledger, decimal debitSigned) => IsDebitNature(ledger.GroupType) ? debitSigned : -debitSigned;

        /// <summary>
        /// A blank Tally name falls back to the ledger name.
        /// </summary>
        private static string TallyName(AccountLedger ledger) =>
            string.IsNullOrWhiteSpace(ledger.TallyLedgerName) ? ledger.LedgerName : ledger.TallyLedgerName;

        /// <summary>
        /// The invariant culture keeps "." as the decimal point on any machine locale.
        /// </summary>
        private static string TallyAmount(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

        #endregion
    }
}
