/*
 * Totals for the stock register: valuation, item count and low-stock alerts.
 */
namespace DALRONO.Core.Interfaces;

public class StockRegisterSummary
{
    public decimal TotalStockValuation { get; set; }
    public int TotalItemsCount { get; set; }
    public int LowStockAlertsCount { get; set; }
}
