/*
 * Carries a check-out settlement: the stay header, rent and extra charges, damage penalties,
 * adjustments, payments already made, concession details, and payment and transaction details. It
 * ends in the NetPayable total. The three small input types make up its lists.
 * CalculatedDamageTotal and CalculatedAdjustmentTotal are set values, not sums computed here from
 * DamageItems and AdjustmentItems.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

/// <summary>
/// One extra charge billed during a stay.
/// </summary>
public class StayExtraChargeItemDto
{
    public string ChargeCode { get; set; } = string.Empty;
    public string ChargeName { get; set; } = string.Empty;
    public decimal UnitRate { get; set; }
    public int Quantity { get; set; }
    public bool IsPerDay { get; set; }
    /// <summary>
    /// Only UnitRate times Quantity; IsPerDay does not change it. For example, 50 at quantity 3
    /// gives 150.
    /// </summary>
    public decimal TotalAmount => UnitRate * Quantity;
}

/// <summary>
/// One damage penalty line entered at inspection, with an optional remark.
/// </summary>
public class DamageAssessmentItemInput
{
    public string ItemName { get; set; } = string.Empty;
    public decimal PenaltyAmount { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// One adjustment line with a reason, an amount and an optional remark.
/// </summary>
public class SettlementAdjustmentItemInput
{
    public string Reason { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Remarks { get; set; }
}

public class CheckOutViewModel
{
    // Stay Header Info
    public long StayId { get; set; }
    public int RoomId { get; set; }
    public string RoomNumber { get; set; } = string.Empty;
    public string RoomTypeName { get; set; } = string.Empty;
    public string GuestName { get; set; } = string.Empty;
    public string GuestMobile { get; set; } = string.Empty;
    public string RegNumber { get; set; } = string.Empty;
    public DateTime CheckInTime { get; set; }
    /// <summary>
    /// Defaults to the moment the model is built.
    /// </summary>
    public DateTime CheckOutTime { get; set; } = DateTime.Now;
    public int DaysStayed { get; set; }
    public decimal DailyRate { get; set; }

    // Computed amounts
    public decimal RoomRentTotal { get; set; }
    public List<StayExtraChargeItemDto> ExtraChargeDetails { get; set; } = new();
    public decimal AdditionalChargesTotal { get; set; }
    
    // Dynamic Damage Assessment & Adjustments
    public List<DamageAssessmentItemInput> DamageItems { get; set; } = new();
    /// <summary>
    /// [Required] rejects empty and whitespace-only strings, so the empty defaults of both
    /// inspection fields fail until text is entered.
    /// </summary>
    [Required(ErrorMessage = "General Inspection Remarks (निरीक्षण टिप्पणी) is required.")]
    [Display(Name = "General Inspection Remarks (निरीक्षण टिप्पणी)")]
    public string DamageRemarks { get; set; } = string.Empty;
    [Required(ErrorMessage = "Room Checked By (कमरा जांच / निरीक्षण कर्ता का नाम) is required.")]
    [Display(Name = "Room Checked By (कमरा जांच / निरीक्षण कर्ता का नाम)")]
    public string RoomCheckedBy { get; set; } = string.Empty;

    public List<SettlementAdjustmentItemInput> AdjustmentItems { get; set; } = new();
    public string? AdjustmentRemarks { get; set; }

    public decimal AdvancePaid { get; set; }
    public decimal SecurityDepositPaid { get; set; }

    // Calculated totals
    public decimal CalculatedDamageTotal { get; set; }
    public decimal CalculatedAdjustmentTotal { get; set; }

    // Final Tally
    public decimal NetPayable => RoomRentTotal + AdditionalChargesTotal + CalculatedDamageTotal - CalculatedAdjustmentTotal - AdvancePaid - SecurityDepositPaid;
    public string PaymentMode { get; set; } = "Cash";

    // Transaction Details / UTR
    [Display(Name = "Transaction ID / UTR / Reference No.")]
    public string? TransactionReferenceNo { get; set; }

    [Display(Name = "Payment App / Bank Name")]
    public string? TransactionBankOrApp { get; set; }

    [Display(Name = "Transaction Remarks / Notes")]
    public string? TransactionRemarks { get; set; }

    // Concession & Waivers
    public bool HasSpecialConcession { get; set; }
    public string? ConcessionType { get; set; }
    public bool IsFreeOfCost { get; set; }
    /// <summary>
    /// Carried for display; NetPayable does not read it.
    /// </summary>
    public decimal CheckInDiscountAmount { get; set; }
    public string? SanctioningOfficialName { get; set; }
    public string? SanctionOrderNumber { get; set; }
    public string? SanctionLetterImageBase64 { get; set; }
    public string? ConcessionRemarks { get; set; }
}
