/*
 * Entity types for commercial rent billing and damage recovery. A shop rent invoice stores each
 * charge amount separately, with an include flag and a period text per charge. It works out its
 * total, balance due and paid status from the stored amounts on every read. A damage penalty entry
 * follows the same pattern: it derives the outstanding amount and its recovered status from the
 * assessed and recovered amounts. It can refer to a room stay or a reservation by id.
 */
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities;

/// <summary>
/// Monthly or periodical commercial rent invoice for shops/dukans/halls,
/// with independent itemized charge toggles (Rent, Bijli, Pani, Maintenance).
/// </summary>
public class ShopRentInvoice
{
    public long Id { get; set; }
    public int ShopId { get; set; }
    public ShopMaster? Shop { get; set; }

    public int FinancialYearId { get; set; }
    public FinancialYear? FinancialYear { get; set; }

    [Required, MaxLength(50)]
    public string InvoiceNumberFormatted { get; set; } = string.Empty;

    public DateTime ReceivedDate { get; set; } = DateTime.Today;
    public DateTime InvoiceDate { get; set; } = DateTime.Now;
    /// <summary>
    /// Defaults to ten days after the moment the object is created, time of day included.
    /// ReceivedDate defaults to midnight today instead.
    /// </summary>
    public DateTime DueDate { get; set; } = DateTime.Now.AddDays(10);

    [MaxLength(100)]
    public string? BillingMonthYear { get; set; }
    [MaxLength(50)]
    public string? RentPeriod { get; set; }

    public bool IncludeRent { get; set; } = true;
    public bool IncludeElectricity { get; set; }
    [MaxLength(50)]
    public string? ElectricityPeriod { get; set; }

    public bool IncludeWater { get; set; }
    [MaxLength(50)]
    public string? WaterPeriod { get; set; }

    public bool IncludeMaintenance { get; set; }
    [MaxLength(50)]
    public string? MaintenancePeriod { get; set; }

    public decimal MonthlyRentAmount { get; set; }
    public decimal ElectricityCharges { get; set; }
    public decimal WaterCharges { get; set; }
    public decimal MaintenanceCharges { get; set; }
    public decimal PreviousArrears { get; set; }

    /// <summary>
    /// The Include flags are not read here, so the total is the sum of all five stored amounts.
    /// Example: rent 3000, electricity 450, water 0, maintenance 200 and arrears 1000 give 4650.
    /// </summary>
    public decimal TotalBillAmount => MonthlyRentAmount + ElectricityCharges + WaterCharges + MaintenanceCharges + PreviousArrears;

    public decimal AmountPaid { get; set; }
    /// <summary>
    /// Recomputed on each read, and it goes negative when more than the total has been paid.
    /// Example: a total of 4650 with 5000 paid gives -350.
    /// </summary>
    public decimal BalanceDue => TotalBillAmount - AmountPaid;
    /// <summary>
    /// Uses &lt;= so an overpaid invoice, whose balance is negative, also counts as fully paid. An
    /// invoice with zero charges and nothing paid is fully paid as well.
    /// </summary>
    public bool IsFullyPaid => BalanceDue <= 0;
    public DateTime? SettledDate { get; set; }
    public long? SettlementReceiptId { get; set; }

    public string? Remarks { get; set; }

    public bool IsCancelled { get; set; }
    [MaxLength(250)]
    public string? CancellationReason { get; set; }
    public DateTime? CancelledAt { get; set; }
    public int? CancelledByUserId { get; set; }
}

/// <summary>
/// Department damage penalty / cleaning fines recovery ledger
/// </summary>
public class DamagePenaltyLedgerEntry
{
    public long Id { get; set; }
    public long? RoomStayId { get; set; }
    public long? ReservationBookingId { get; set; }

    [MaxLength(50)]
    public string? RoomOrHallNumber { get; set; }

    [Required, MaxLength(150)]
    public string ResponsiblePersonName { get; set; } = string.Empty;
    [MaxLength(20)]
    public string? ContactNumber { get; set; }

    [Required, MaxLength(200)]
    public string ItemDamagedDescription { get; set; } = string.Empty;

    [Required, MaxLength(100)]
    public string SourceType { get; set; } = "RoomCheckout"; // RoomCheckout, BanquetHallVacancy, Internal

    public decimal AssessedPenaltyAmount { get; set; }
    public decimal AmountRecovered { get; set; }
    /// <summary>
    /// Assessed minus recovered: 800 assessed with 500 recovered leaves 300. Over-recovery gives a
    /// negative value, which IsFullyRecovered still treats as recovered.
    /// </summary>
    public decimal OutstandingPenalty => AssessedPenaltyAmount - AmountRecovered;
    public bool IsFullyRecovered => OutstandingPenalty <= 0;

    public string? RecoveryReceiptNumber { get; set; }

    public DateTime EntryDate { get; set; } = DateTime.Now;
    public int RecordedByUserId { get; set; }
    public string? Remarks { get; set; }
}
