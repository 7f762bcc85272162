using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using DALRONO.Core.Entities;

namespace DALRONO.Web.Models;

public class CheckInViewModel
{
    /// <summary>
    /// Required treats an empty string as missing, so this default fails validation until a
    /// category is posted.
    /// </summary>
    [Required(ErrorMessage = "Please select a room category.")]
    [Display(Name = "Category")]
    public string RoomCategory { get; set; } = string.Empty;

    [Display(Name = "No. of Rooms")]
    [Range(1, 99, ErrorMessage = "Number of rooms must be between 1 and 99.")]
    public int RoomCount { get; set; } = 1;

    [Required(ErrorMessage = "Guest name is required.")]
    [Display(Name = "Guest Name")]
    public string GuestName { get; set; } = string.Empty;

    /// <summary>
    /// Both date defaults are read from the clock when the model is built. By default, check-out is
    /// one day after check-in.
    /// </summary>
    [Display(Name = "Expected Check In")]
    public DateTime ExpectedCheckInDate { get; set; } = DateTime.Now;

    [Display(Name = "Expected Check Out")]
    public DateTime ExpectedCheckOutDate { get; set; } = DateTime.Now.AddDays(1);

    /// <summary>
    /// Server-side validation accepts only 1 to 30 days, whatever limits the page's own input sets.
    /// </summary>
    [Required(ErrorMessage = "Estimated days of stay is required.")]
    [Range(1, 30, ErrorMessage = "Estimated days must be between 1 and 30.")]
    [Display(Name = "Estimated Days")]
    public int EstimatedDays { get; set; } = 1;

    [Display(Name = "Mobile Number")]
    public string? MobileNumber { get; set; }

    [Display(Name = "Address")]
    public string? Address { get; set; }

    [Display(Name = "Advance Deposit (₹)")]
    public decimal AdvanceDeposit { get; set; }

    [Display(Name = "Refundable Security Deposit (₹)")]
    public decimal RefundableSecurityDeposit { get; set; }

    // Compliance & Audit Ledger
    [Display(Name = "Authorised By / Protocol Desk (स्वीकृति प्रदानकर्ता अधिकारी/ट्रस्टी)")]
    public string? AuthorisedBy { get; set; }

    [Display(Name = "Exemption Purpose / Remarks (विशेष छूट का कारण/अधिसूचना)")]
    public string? BillingRemarks { get; set; }

    [Display(Name = "Payment Mode")]
    public string? PaymentMode { get; set; }

    [Display(Name = "Sanction Order / Letter No. (आदेश / पत्र क्रमांक)")]
    public string? SanctionNumber { get; set; }

    [Display(Name = "Zero-Cost VIP / Officer Billing?")]
    public bool IsFreeOfCost { get; set; }

    /// <summary>
    /// The page writes only this slot. It never writes SanctionLetterBase64_2.
    /// </summary>
    [Display(Name = "Sanction Letter Base64 (Recent Upload)")]
    public string? SanctionLetterBase64 { get; set; }

    [Display(Name = "Sanction Letter Base64 (Previous Upload)")]
    public string? SanctionLetterBase64_2 { get; set; }

    [Display(Name = "Concession Type")]
    public string? ConcessionType { get; set; }

    /// <summary>
    /// Negative discounts fail validation, and the upper bound is 99,999,999.
    /// </summary>
    [Display(Name = "Discount Amount (₹)")]
    [Range(0, 99999999)]
    public decimal DiscountAmount { get; set; }

    [Display(Name = "Waive Parking Charges")]
    public bool WaiveParking { get; set; }

    [Display(Name = "Waive Extra Bed Charges")]
    public bool WaiveExtraBed { get; set; }

    [Display(Name = "Waived Amenities Discount Amount (₹)")]
    [Range(0, 99999999)]
    public decimal AmenityDiscountAmount { get; set; }

    [Display(Name = "Transaction Reference / UTR / Voucher No.")]
    public string? TransactionReference { get; set; }

    [Display(Name = "Digital Payment Application / Bank")]
    public string? DigitalPaymentApp { get; set; }

    [Display(Name = "Payment Remarks / Notes")]
    public string? PaymentRemarks { get; set; }

    // Dropdown lists for UI
    public IEnumerable<string> RoomCategories { get; set; } = new List<string>();
    public IEnumerable<Room> Rooms { get; set; } = new List<Room>();
    /// <summary>
    /// The view binds its daily-rate input as ExistingTotals.Rate, so the posted rate arrives here.
    /// This stays null when no totals are supplied.
    /// </summary>
    public CalculateTotalModel? ExistingTotals { get; set; }
}

public class CalculateTotalModel
{
    public decimal Rate { get; set; }
    public string Comment { get; set; } = string.Empty;
}
