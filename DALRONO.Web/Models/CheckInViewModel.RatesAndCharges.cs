/*
 * Holds the rate, charge, guest-selection, payment and concession inputs of the check-in form as
 * one part of a partial class, with ChargeOptionItem describing each selectable extra charge. Most
 * rates are plain inputs. TotalDailyRate and EstimatedTotalAmount derive the per-day and
 * whole-stay estimate from them on every read.
 */
using DALRONO.Core.Entities;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

public partial class CheckInViewModel
{
    public string RoomNumber { get; set; } = string.Empty;
    public string RoomTypeName { get; set; } = string.Empty;
    public string VehicleType { get; set; } = "None";
    public decimal StandardDailyRate { get; set; }
    /// <summary>
    /// Vehicle rates default to 30 and 80. They are separate from ParkingDailyRate, which is the
    /// value TotalDailyRate adds.
    /// </summary>
    public decimal RateTwoWheeler { get; set; } = 30m;
    public decimal RateFourWheeler { get; set; } = 80m;

    /// <summary>
    /// Validation rejects values outside 1 to 90, so EstimatedTotalAmount is multiplied by at least
    /// 1 on a valid form.
    /// </summary>
    [Range(1, 90, ErrorMessage = "Estimated days must be between 1 and 90")]
    public int EstimatedDays { get; set; } = 1;

    public decimal ExtraBedDailyRate { get; set; } = 100m;

    public List<ChargeOptionItem> AvailableCharges { get; set; } = new();
    /// <summary>
    /// Holds only codes, while the options with their names and amounts sit in AvailableCharges,
    /// each with its own Code.
    /// </summary>
    public List<string> SelectedChargeCodes { get; set; } = new();

    public decimal StandardSecurityDeposit { get; set; } = 500m;

    /// <summary>
    /// The {0:0.00} format also applies in edit fields, so a deposit of 500 renders as 500.00.
    /// </summary>
    [Range(0, 100000, ErrorMessage = "Refundable security deposit cannot be negative")]
    [DisplayFormat(DataFormatString = "{0:0.00}", ApplyFormatInEditMode = true)]
    public decimal RefundableSecurityDeposit { get; set; } = 500m;

    // Main Inputs
    [Required]
    public int RoomId { get; set; }
    public long? ReservationId { get; set; } // If converted from reservation

    [Required(ErrorMessage = "Please select a registered guest")]
    public long GuestRegistrationId { get; set; }
    
    // Guest search autocomplete display data
    public string? SelectedGuestSummary { get; set; }
    public string? SelectedGuestName { get; set; }
    public string? SelectedGuestMobile { get; set; }
    public string? SelectedGuestPhotoBase64 { get; set; }
    public string? SelectedGuestRegNo { get; set; }
    public string? SelectedGuestTravelDetails { get; set; }
    public int SelectedGuestTotalMembers { get; set; }

    public string? VehicleNumber { get; set; }
    public decimal ParkingDailyRate { get; set; }

    [Required]
    [Range(0, 100000, ErrorMessage = "Agreed daily rate must be positive")]
    [DisplayFormat(DataFormatString = "{0:0.00}", ApplyFormatInEditMode = true)]
    public decimal AgreedDailyRate { get; set; }

    public bool HasExtraBed { get; set; } = false;

    /// <summary>
    /// The extra bed rate is added only when HasExtraBed is set. For example, agreed 1000 + parking
    /// 30 + bed 100 gives 1130 per day.
    /// </summary>
    public decimal TotalDailyRate => AgreedDailyRate + ParkingDailyRate + (HasExtraBed ? ExtraBedDailyRate : 0);

    /// <summary>
    /// Whole-stay estimate recomputed on each read. For example, 1130 over 3 days gives 3390.
    /// </summary>
    public decimal EstimatedTotalAmount => TotalDailyRate * EstimatedDays;

    [Required(ErrorMessage = "Room Advance Deposit (कमरा अग्रिम) is mandatory.")]
    [Range(0, 1000000, ErrorMessage = "Advance deposit cannot be negative")]
    [DisplayFormat(DataFormatString = "{0:0.00}", ApplyFormatInEditMode = true)]
    public decimal AdvanceDeposit { get; set; } = 0;

    [Display(Name = "Transaction ID / UTR / Reference No.")]
    public string? TransactionReferenceNo { get; set; }

    [Display(Name = "Payment App / Bank Name")]
    public string? TransactionBankOrApp { get; set; }

    [Display(Name = "Transaction Remarks / Notes")]
    public string? TransactionRemarks { get; set; }

    // Concession & Waivers Settlement
    public bool HasSpecialConcession { get; set; }
    public bool IsFreeOfCost { get; set; }
    public decimal DiscountAmount { get; set; }
    public bool WaiveParking { get; set; }
    public bool WaiveExtraBed { get; set; }
    public decimal AmenityDiscountAmount { get; set; }
    public string? SanctioningOfficialName { get; set; }
    public string? SanctionOrderNumber { get; set; }
    public string? SanctionLetterImageBase64 { get; set; }
    public string? ConcessionRemarks { get; set; }
    /// <summary>
    /// Starts as "Govt Protocol Duty" even while HasSpecialConcession is false.
    /// </summary>
    public string ConcessionType { get; set; } = "Govt Protocol Duty";

    // Payment Mode if direct checking-in advance with settlement
    public string? PaymentMode { get; set; } = "Cash";
}

/// <summary>
/// One selectable extra charge on the check-in form: its code, display name, amount and whether it
/// is ticked.
/// </summary>
public class ChargeOptionItem
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public bool IsSelected { get; set; }
}
