namespace DALRONO.Core.Interfaces;

/// <summary>One voucher line of the day book (IAccountingService.GetDayBookAsync).</summary>
public class DayBookItem
{
    public long VoucherId { get; set; }
    public DateTime VoucherDate { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
    public string PartyOrParticulars { get; set; } = string.Empty;
    /// <summary>The line's ledger; in a cash book, the ledgers on the other side of the cash.</summary>
    public string LedgerName { get; set; } = string.Empty;
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? Narration { get; set; }
    public bool IsCancelled { get; set; }
}

/// <summary>Cash book for a date range (IAccountingService.GetCashBookStatementAsync).</summary>
public class CashBookStatement
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public decimal OpeningBalance { get; set; }
    /// <summary>Cash received is DebitAmount, cash paid is CreditAmount.</summary>
    public List<DayBookItem> Entries { get; set; } = new();
    public decimal TotalReceipts { get; set; }
    public decimal TotalPayments { get; set; }
    public decimal ClosingBalance => OpeningBalance + TotalReceipts - TotalPayments;
}
