namespace DALRONO.Core.Interfaces;

/// <summary>One voucher line of the day book (IAccountingService.GetDayBookAsync).</summary>
public class DayBookItem
{
}

/// <summary>Cash book for a date range (IAccountingService.GetCashBookStatementAsync).</summary>
public class CashBookStatement
{
}
