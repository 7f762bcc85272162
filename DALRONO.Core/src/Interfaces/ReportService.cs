/*
 * Result shapes for the financial reports: receipts and payments, income and expenditure, balance
 * sheet, a daily dashboard, shop-rent detail rows and a per-ledger statement. Each statement holds
 * lists of FinancialReportItem rows plus totals that its builder fills in. Only a few figures are
 * computed here from other properties, so they always agree with the stored totals. Ledger
 * balances are kept as one signed number, positive for debit and negative for credit, and the
 * absolute amount and the Dr/Cr label are derived from it.
 */
namespace DALRONO.Core.Interfaces;

/// <summary>
/// One report row: an account's name in English and Hindi, its group and an amount. Every section
/// list of every statement in this file uses this shape.
/// </summary>
public class FinancialReportItem
{
    public string AccountName { get; set; } = string.Empty;
    public string AccountNameHindi { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}

public class ReceiptsAndPaymentsStatement
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }

    // Opening Balances
    public decimal OpeningCashBalance { get; set; }
    public decimal OpeningBankBalance { get; set; }

    // Entries
    public List<FinancialReportItem> Receipts { get; set; } = new();
    public List<FinancialReportItem> Payments { get; set; } = new();

    // Totals
    public decimal TotalReceipts { get; set; }
    public decimal TotalPayments { get; set; }

    // Closing Balances
    public decimal ClosingCashBalance { get; set; }
    public decimal ClosingBankBalance { get; set; }
    /// <summary>
    /// Computed on each read, so it always matches the two closing figures above; it has no setter
    /// to fill.
    /// </summary>
    public decimal TotalClosingBalance => ClosingCashBalance + ClosingBankBalance;
}

public class ProfitAndLossStatement
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }

    // Entries
    public List<FinancialReportItem> Incomes { get; set; } = new();
    public List<FinancialReportItem> Expenses { get; set; } = new();

    // Totals
    public decimal TotalIncome { get; set; }
    public decimal TotalExpenses { get; set; }
    /// <summary>
    /// A positive result is a surplus and a negative one a deficit; for example, income 50,000 and
    /// expenses 62,000 give -12,000.
    /// </summary>
    public decimal NetSurplusOrDeficit => TotalIncome - TotalExpenses;
}

public class BalanceSheetStatement
{
    public DateTime AsOnDate { get; set; }

    // Net Profit / Surplus
    public decimal NetProfitSurplus { get; set; }
    public decimal TotalLiabilities { get; set; }

    // Individual Sections
    public List<FinancialReportItem> CapitalAndFunds { get; set; } = new();
    public List<FinancialReportItem> CurrentLiabilities { get; set; } = new();

    public List<FinancialReportItem> FixedAssets { get; set; } = new();
    public List<FinancialReportItem> CurrentAssets { get; set; } = new();
    public List<FinancialReportItem> BankAccounts { get; set; } = new();

    public decimal CashInHand { get; set; }
    public decimal BankBalances { get; set; }
    public decimal TotalAssets { get; set; }
}

public class FinancialDashboardStatement
{
    /// <summary>
    /// Defaults to the local date at the moment the object is created, not when it is shown.
    /// </summary>
    public DateTime AsOnDate { get; set; } = DateTime.Today;
    public string FinancialYearCode { get; set; } = string.Empty;

    // 1. Today's Cash Proof (Nakad Samanvay / Cash Tally)
    public decimal TodayCashReceipts { get; set; }
    public decimal TodayCashPayments { get; set; }
    /// <summary>
    /// Net cash for the day; for example, 8,000 received and 3,500 paid give 4,500.
    /// </summary>
    public decimal TodayNetCashMovement => TodayCashReceipts - TodayCashPayments;
    public int TodayCashReceiptsCount { get; set; }
    public int TodayCashPaymentsCount { get; set; }

    // 2. Current Financial Year Savings (Kul Santulan / Savings)
    public DateTime FyStartDate { get; set; }
    public DateTime FyEndDate { get; set; }
    public decimal FyTotalIncome { get; set; }
    public decimal FyTotalExpenses { get; set; }
    public decimal FyNetSurplusOrDeficit { get; set; }
    /// <summary>
    /// A net result of exactly zero counts as a surplus.
    /// </summary>
    public bool IsFySurplus => FyNetSurplusOrDeficit >= 0;

    // 3. Balance Sheet Health (Baki Nirikshan / Solvency)
    public decimal BsTotalAssets { get; set; }
    public decimal BsTotalLiabilities { get; set; }
    public decimal BsDifference => BsTotalAssets - BsTotalLiabilities;
    /// <summary>
    /// Allows a gap of less than one paisa either way, so a difference of 0.009 counts as balanced
    /// but 0.01 does not.
    /// </summary>
    public bool IsBsBalanced => Math.Abs(BsDifference) < 0.01m;

    // 4. Liquid Funds Breakdown (Tadarth Bhandar / Fund Split)
    public decimal CurrentCashInHand { get; set; }
    public decimal CurrentBankBalances { get; set; }
    /// <summary>
    /// Sum of the two stored figures; BankBreakdown is filled separately, and nothing here checks
    /// that it adds up to CurrentBankBalances.
    /// </summary>
    public decimal TotalLiquidFunds => CurrentCashInHand + CurrentBankBalances;
    public List<FinancialReportItem> BankBreakdown { get; set; } = new();

    // 5. All Activities / Live Vouchers (Aaj ki Gatividhiyan)
    public int TodayTotalVouchersCount { get; set; }
    public decimal TodayTotalRevenue { get; set; }
    public int TodayReceiptsCount { get; set; }
}

public class ShopRentAccountingDetailItem
{
    public string VoucherOrReceiptNumber { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string Source { get; set; } = "Accounting Voucher"; // "Cash Receipt" or "Bank Receipt"
    public string PaymentMode { get; set; } = "Cash";         // "Bank" or "Cash"
    public string PartyOrParticulars { get; set; } = string.Empty;
    public string? ReferenceDocNo { get; set; }
    public string? Narration { get; set; }
    public decimal Amount { get; set; }
}

public class AccountLedgerTransactionEntry
{
    public long AccountingVoucherId { get; set; }
    public DateTime Date { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
    public string CounterLedgerName { get; set; } = string.Empty;
    public string PartyOrParticulars { get; set; } = string.Empty;
    public string? ReferenceDocumentNo { get; set; }
    public string? Narration { get; set; }
    public bool IsReversedOrReversal { get; set; }
    public string? CancellationReason { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    /// <summary>
    /// Signed running balance after this entry, positive for debit and negative for credit. The two
    /// properties below only present it, and a zero balance is labelled Dr.
    /// </summary>
    public decimal RunningSignedBalance { get; set; }
    public decimal RunningBalanceAbs => Math.Abs(RunningSignedBalance);
    public string RunningBalanceSide => RunningSignedBalance >= 0 ? "Dr" : "Cr";
}

public class AccountLedgerStatement
{
    public int LedgerId { get; set; }
    public string LedgerCode { get; set; } = string.Empty;
    public string LedgerName { get; set; } = string.Empty;
    public string LedgerNameHindi { get; set; } = string.Empty;
    public string TallyGroupName { get; set; } = string.Empty;
    public DALRONO.Core.Entities.AccountGroupType GroupType { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }

    /// <summary>
    /// Uses the same sign rule as the entries: positive for debit, negative for credit.
    /// </summary>
    public decimal OpeningSignedBalance { get; set; }
    public decimal OpeningBalanceAbs => Math.Abs(OpeningSignedBalance);
    public string OpeningBalanceSide => OpeningSignedBalance >= 0 ? "Dr" : "Cr";

    public List<AccountLedgerTransactionEntry> Entries { get; set; } = new();

    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }

    /// <summary>
    /// Derived rather than stored, so TotalDebit and TotalCredit must cover exactly the listed
    /// entries. For example, an opening of -1,000 (Cr 1,000) with debits of 3,000 and credits of
    /// 500 gives 1,500, shown as 1,500 Dr.
    /// </summary>
    public decimal ClosingSignedBalance => OpeningSignedBalance + TotalDebit - TotalCredit;
    public decimal ClosingBalanceAbs => Math.Abs(ClosingSignedBalance);
    public string ClosingBalanceSide => ClosingSignedBalance >= 0 ? "Dr" : "Cr";
}
