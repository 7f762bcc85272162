/*
 * Holds damage-penalty entries with assessed and recovered totals, and derives the outstanding
 * amount from them.
 */
using DALRONO.Core.Entities;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

public class DamageLedgerListViewModel
{
    public List<DamagePenaltyLedgerEntry> Entries { get; set; } = new();
    public bool OutstandingOnly { get; set; }
    public decimal TotalDamagesAssessed { get; set; }
    public decimal TotalRecovered { get; set; }
    /// <summary>
    /// Computed on each read. 5,000 assessed and 3,200 recovered give 1,800, and the result goes
    /// negative if recovery exceeds assessment.
    /// </summary>
    public decimal TotalOutstanding => TotalDamagesAssessed - TotalRecovered;
}
