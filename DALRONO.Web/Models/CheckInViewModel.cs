/*
 * Holds the check-in form's booking, contact, authorisation and payment fields, with display
 * labels and a room-count range that model validation checks. The class is partial, so members
 * declared elsewhere join these on one model, and its lists start empty so a view can enumerate
 * them before they are filled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using DALRONO.Core.Entities;

namespace DALRONO.Web.Models;

public partial class CheckInViewModel
{
    /// <summary>
    /// Range bounds are inclusive, so 1 and 99 pass validation while 0 or 100 produce the error
    /// message; the default of 1 starts valid.
    /// </summary>
    [Display(Name = "No. of Rooms")]
    [Range(1, 99, ErrorMessage = "Number of rooms must be between 1 and 99.")]
    public int RoomCount { get; set; } = 1;

    /// <summary>
    /// Both date defaults read the local clock when the model is constructed, so check-out starts
    /// exactly one day after check-in, e.g. 10:00 today and 10:00 tomorrow.
    /// </summary>
    [Display(Name = "Expected Check In")]
    public DateTime ExpectedCheckInDate { get; set; } = DateTime.Now;

    [Display(Name = "Expected Check Out")]
    public DateTime ExpectedCheckOutDate { get; set; } = DateTime.Now.AddDays(1);

    [Display(Name = "Mobile Number")]
    public string? MobileNumber { get; set; }

    [Display(Name = "Address")]
    public string? Address { get; set; }

    // Compliance & Audit Ledger
    [Display(Name = "Authorised By / Protocol Desk (स्वीकृति प्रदानकर्ता अधिकारी/ट्रस्टी)")]
    public string? AuthorisedBy { get; set; }

    [Display(Name = "Exemption Purpose / Remarks (विशेष छूट का कारण/अधिसूचना)")]
    public string? BillingRemarks { get; set; }

    [Display(Name = "Sanction Order / Letter No. (आदेश / पत्र क्रमांक)")]
    public string? SanctionNumber { get; set; }

    /// <summary>
    /// The page writes SanctionLetterImageBase64 (CheckInViewModel.RatesAndCharges.cs), not these two slots.
    /// </summary>
    [Display(Name = "Sanction Letter Base64 (Recent Upload)")]
    public string? SanctionLetterBase64 { get; set; }

    [Display(Name = "Sanction Letter Base64 (Previous Upload)")]
    public string? SanctionLetterBase64_2 { get; set; }

    [Display(Name = "Transaction Reference / UTR / Voucher No.")]
    public string? TransactionReference { get; set; }

    [Display(Name = "Digital Payment Application / Bank")]
    public string? DigitalPaymentApp { get; set; }

    [Display(Name = "Payment Remarks / Notes")]
    public string? PaymentRemarks { get; set; }

    // Dropdown lists for UI
    public IEnumerable<string> RoomCategories { get; set; } = new List<string>();
    public IEnumerable<Room> Rooms { get; set; } = new List<Room>();
    public CalculateTotalModel? ExistingTotals { get; set; }
}

public class CalculateTotalModel
{
    public decimal Rate { get; set; }
    /// <summary>
    /// Starts empty rather than null, so a rate without a comment still yields a usable string.
    /// </summary>
    public string Comment { get; set; } = string.Empty;
}
