/*
 * Defines the guest screens: a list model with recent registrations, profile search results and
 * status messages, and a registration form for both new entries and edits. The form gathers
 * personal details, address, one ID proof, three mandatory base64 images, travel itinerary, group
 * head-counts with an optional list of accompanying members, and booking times. Validation
 * attributes run at model binding. Flow fields such as IsEditMode, RegistrationId and ReturnUrl
 * carry no rules and pass straight through.
 */
using Microsoft.AspNetCore.Http;
using DALRONO.Core.Entities;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

public class GuestListViewModel
{
    public List<GuestRegistration> RecentRegistrations { get; set; } = new();
    public List<GuestProfile> SearchResults { get; set; } = new();
    public string? SearchQuery { get; set; }
    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }
}

public class GuestRegistrationViewModel
{
    // Identity
    public long ProfileId { get; set; }

    // Guest Personal Particulars
    [Required(ErrorMessage = "Guest Full Name is required.")]
    [Display(Name = "Full Name (English)")]
    public string FullName { get; set; } = string.Empty;

    [Display(Name = "Full Name (हिंदी)")]
    public string? FullNameHindi { get; set; }

    [Required(ErrorMessage = "Father's / Husband's Name is required (पिता या पति का नाम अनिवार्य है).")]
    [Display(Name = "Father / Husband Name")]
    public string FatherOrHusbandName { get; set; } = string.Empty;

    /// <summary>
    /// Inclusive range of 1 to 120. The default of 35 means an untouched field passes validation.
    /// </summary>
    [Range(1, 120)]
    public int Age { get; set; } = 35;

    [Required]
    public string Gender { get; set; } = "Male";

    /// <summary>
    /// Requires exactly ten ASCII digits and nothing else, so a number with a +91 prefix, spaces or
    /// dashes fails.
    /// </summary>
    [Required(ErrorMessage = "Mobile Number is required.")]
    [RegularExpression("^[0-9]{10}$", ErrorMessage = "Please enter a valid 10-digit mobile number.")]
    public string MobileNumber { get; set; } = string.Empty;

    public string? Email { get; set; }

    // Permanent Address Details
    [Required(ErrorMessage = "Permanent Address is required as per Govt Norms.")]
    public string PermanentAddress { get; set; } = string.Empty;

    public string? City { get; set; }
    /// <summary>
    /// State and Nationality start as Rajasthan and Indian and carry no rules, so they bind even
    /// when left unchanged.
    /// </summary>
    public string State { get; set; } = "Rajasthan";
    public string? PinCode { get; set; }
    public string Nationality { get; set; } = "Indian";

    // ID Proof Details
    public IdProofType IdType { get; set; } = IdProofType.AadhaarCard;

    /// <summary>
    /// Required whatever IdType is chosen. The type defaults to AadhaarCard, and no format check
    /// applies to the number here.
    /// </summary>
    [Required(ErrorMessage = "ID Proof Number is mandatory.")]
    public string IdNumber { get; set; } = string.Empty;

    public bool IsIdVerified { get; set; }
    public string? IdVerificationRemarks { get; set; }
    public bool IsIdVerificationApiConfigured { get; set; }

    // Mandatory Guest Live Photo & ID Scans
    [Required(ErrorMessage = "Guest Live Photo is mandatory. Please capture webcam photo or upload an image.")]
    public string? PhotoBase64 { get; set; }

    /// <summary>
    /// These image strings are nullable in type, but Required still rejects null, empty or
    /// whitespace-only values, so all three images must be posted. Nothing here checks that the
    /// text is valid base64.
    /// </summary>
    [Required(ErrorMessage = "ID Proof Front Scan is mandatory. Please capture or upload the front side.")]
    public string? IdFrontScanBase64 { get; set; }

    [Required(ErrorMessage = "ID Proof Back Scan is mandatory. Please capture or upload the back side (address side).")]
    public string? IdBackScanBase64 { get; set; }

    // Mandatory Police Tracking & Itinerary Fields
    [Required(ErrorMessage = "Coming From (Origin) is required as per Police Norms.")]
    public string ComingFrom { get; set; } = string.Empty;

    [Required(ErrorMessage = "Going To (Destination) is required as per Police Norms.")]
    public string GoingTo { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to a pilgrimage value, so Required is met unless the form clears it.
    /// </summary>
    [Required]
    public string PurposeOfVisit { get; set; } = "Pilgrimage / दर्शन";

    /// <summary>
    /// VehicleType defaults to "None" and VehicleNumber is optional, with no rule tying the two
    /// together.
    /// </summary>
    public string VehicleType { get; set; } = "None";
    public string? VehicleNumber { get; set; }
    public int LuggageCount { get; set; }

    // Accompanying Group Metrics
    public int MaleCount { get; set; } = 1;
    /// <summary>
    /// Head-counts are plain integers with no range rules, and this class does not derive them from
    /// AccompanyingMembers. MaleCount starts at 1.
    /// </summary>
    public int FemaleCount { get; set; }
    public int ChildrenCount { get; set; }
    public List<AccompanyingMemberInput> AccompanyingMembers { get; set; } = new();

    public string? LocalReferenceOrContact { get; set; }

    // Reservation Status / Flow Mode Metadata
    public bool IsEditMode { get; set; }
    public long? RegistrationId { get; set; }
    public string? RegistrationNumber { get; set; }
    public string? ReturnUrl { get; set; }
    public string? PreviousRegReference { get; set; }

    // Booking Details
    public DateTime? CheckInDateTime { get; set; }
    /// <summary>
    /// Both booking times are nullable, so a form may post neither.
    /// </summary>
    public DateTime? ExpectedCheckOutDateTime { get; set; }
}

/// <summary>
/// Every member field is optional. Name, ID type and ID number may be null, and age, gender and
/// relation fall back to 25, Female and Family.
/// </summary>
public class AccompanyingMemberInput
{
    public string? MemberName { get; set; }
    public int Age { get; set; } = 25;
    public string Gender { get; set; } = "Female";
    public string Relation { get; set; } = "Family";
    public IdProofType? IdType { get; set; }
    public string? IdNumber { get; set; }
}
