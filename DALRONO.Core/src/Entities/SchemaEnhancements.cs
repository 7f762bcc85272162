using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities;

/// <summary>
/// Master configuration for check-in additional service charges (e.g. extra towel, storage locker, extra guest charges)
/// </summary>
public class AdditionalChargeMaster
{
    public int Id { get; set; }
    [Required, MaxLength(100)]
    public string ChargeName { get; set; } = string.Empty; // e.g., Extra Towel Kit
    [MaxLength(100)]
    public string ChargeNameHindi { get; set; } = string.Empty; // e.g., अतिरिक्त तौलिया
    [Required, MaxLength(50)]
    public string ChargeCode { get; set; } = string.Empty; // e.g., TWL-001
    public decimal DefaultRate { get; set; }
    /// <summary>
    /// Decides whether DefaultRate is charged once or multiplied per day of the stay.
    /// </summary>
    public ChargeBillingCycle BillingCycle { get; set; } = ChargeBillingCycle.PerDay;
    public bool IsMandatory { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Register and cafeteria commercial shop room boxes (dukans/canteens/utility centers)
/// </summary>
public class ShopMaster
{
    public int Id { get; set; }
    [Required, MaxLength(50)]
    public string ShopNumber { get; set; } = string.Empty; // e.g., Shop-01
    [Required, MaxLength(100)]
    public string ShopName { get; set; } = string.Empty;
    [MaxLength(100)]
    public string ShopNameHindi { get; set; } = string.Empty;
    [MaxLength(100)]
    public string Location { get; set; } = "Front Arcade"; // e.g., Front Arcade, Main Entrance

    [Required, MaxLength(100)]
    public string TenantName { get; set; } = string.Empty;
    [MaxLength(20)]
    public string TenantMobile { get; set; } = string.Empty;
    [MaxLength(50)]
    public string TenantAadhaarOrId { get; set; } = string.Empty;
    public string? TenantAddress { get; set; }

    public decimal MonthlyRent { get; set; }
    public decimal? PendingMonthlyRent { get; set; }
    public DateTime? RentApplicableDate { get; set; }

    /// <summary>
    /// Follows the same changeover rule as Room.GetEffectiveRate, and the pending amount is not
    /// moved into MonthlyRent here.
    /// </summary>
    public decimal GetEffectiveRent(DateTime? asOfDate = null)
    {
        var target = asOfDate?.Date ?? DateTime.Today;
        if (PendingMonthlyRent.HasValue && RentApplicableDate.HasValue &&
            target >= RentApplicableDate.Value.Date)
        {
            return PendingMonthlyRent.Value;
        }
        return MonthlyRent;
    }
    public decimal SecurityDeposit { get; set; }
    public DateTime AgreementStartDate { get; set; }
    public DateTime AgreementEndDate { get; set; }

    public bool IsActive { get; set; } = true;
    public bool IsOccupied { get; set; } = true;
    /// <summary>
    /// Stored, not computed from invoices, so it has to be adjusted as bills are raised and paid.
    /// </summary>
    public decimal CurrentOutstandingBalance { get; set; } // Tracks accrued unpaid rent bills

    /// <summary>
    /// True if shop is physically occupied AND assigned to an actual tenant (not a vacant placeholder)
    /// </summary>
    public bool HasActiveTenant =>
        IsOccupied && !string.IsNullOrWhiteSpace(TenantName) &&
        TenantName.Trim() != "[Vacant / खाली]";

    public string? Remarks { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
