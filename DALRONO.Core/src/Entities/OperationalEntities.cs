/*
 * Entity types for the guest register. A financial year holds running counters for registrations,
 * receipts, payment vouchers and bookings. A guest profile holds one person's identity, address
 * and scanned images. Each guest registration is one visit: it belongs to a financial year and a
 * profile, and records travel details and head counts. It also lists accompanying members and room
 * stays, and keeps its own numeric and formatted register numbers.
 */
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities;

/// <summary>
/// Financial Year / Session Ledger (राजस्व/लेखा वर्ष) governing continuous register numbering cycles
/// </summary>
public class FinancialYear
{
    public int Id { get; set; }
    public string YearCode { get; set; } = string.Empty; // e.g., "2026-2027"
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsActive { get; set; }
    public bool IsClosed { get; set; }

    // Per financial year continuing sequence counters
    public long CurrentRegistrationNumber { get; set; }
    /// <summary>
    /// These counters sit on the year row, so each financial year has its own sequence. They are
    /// long, while OfficialReceipt stores its sequence number as int.
    /// </summary>
    public long CurrentReceiptNumber { get; set; }
    public long CurrentPaymentVoucherNumber { get; set; }
    public long CurrentBookingNumber { get; set; }

    public DateTime? ClosedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class GuestProfile
{
    public long Id { get; set; }

    [Required, MaxLength(100)]
    public string FullName { get; set; } = string.Empty;
    [MaxLength(100)]
    public string? FullNameHindi { get; set; }
    [MaxLength(100)]
    public string? FatherOrHusbandName { get; set; }
    /// <summary>
    /// Defaults to 30 when nothing is entered, so a stored 30 may be the default rather than a
    /// given age.
    /// </summary>
    public int Age { get; set; } = 30;
    [Required, MaxLength(20)]
    public string Gender { get; set; } = "Male"; // Male, Female, Transgender, Other

    [Required, MaxLength(20)]
    public string MobileNumber { get; set; } = string.Empty;
    [MaxLength(100)]
    public string? Email { get; set; }

    [Required]
    public string PermanentAddress { get; set; } = string.Empty;
    [MaxLength(100)]
    public string City { get; set; } = string.Empty;
    [MaxLength(100)]
    public string State { get; set; } = "Rajasthan";
    [MaxLength(20)]
    public string PinCode { get; set; } = string.Empty;
    [MaxLength(100)]
    public string Nationality { get; set; } = "Indian";
    public IdProofType IdType { get; set; } = IdProofType.AadhaarCard;

    [Required, MaxLength(50)]
    public string IdNumber { get; set; } = string.Empty;

    public bool IsIdVerified { get; set; }
    public string? IdVerificationRemarks { get; set; }

    /// <summary>
    /// The photo and both sides of the ID are stored inline as Base64 text in the profile row, not
    /// as file paths.
    /// </summary>
    public string? PhotoBase64 { get; set; }
    public string? IdFrontScanBase64 { get; set; }
    public string? IdBackScanBase64 { get; set; }

    public string? Remarks { get; set; }

    public DateTime FirstRegisteredAt { get; set; } = DateTime.Now;
    public DateTime LastVisitedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Starts at 1 on creation, counting the first visit, just as LastVisitedAt starts at creation
    /// time.
    /// </summary>
    public int TotalVisitsCount { get; set; } = 1;
}

public class GuestRegistration
{
    public long Id { get; set; }
    public int FinancialYearId { get; set; }
    public FinancialYear? FinancialYear { get; set; }

    [Required, MaxLength(50)]
    public string RegistrationNumberFormatted { get; set; } = string.Empty;

    public long FySequenceNumber { get; set; }

    public long GuestProfileId { get; set; }
    /// <summary>
    /// A required navigation. The null! only silences the nullable warning, so the property holds
    /// null until a profile is loaded or assigned.
    /// </summary>
    public GuestProfile GuestProfile { get; set; } = null!;

    [MaxLength(50)]
    public string? PreviousRegistrationReference { get; set; }

    [MaxLength(50)]
    public string? VehicleNumber { get; set; }
    [MaxLength(20)]
    public string? VehicleType { get; set; } // Car, Bike, Bus, Tempo, None

    [Required, MaxLength(150)]
    public string ComingFrom { get; set; } = string.Empty;
    [Required, MaxLength(150)]
    public string GoingTo { get; set; } = string.Empty;
    [Required, MaxLength(100)]
    public string PurposeOfVisit { get; set; } = "Pilgrimage / दर्शन";

    public int LuggageCount { get; set; }

    [MaxLength(150)]
    public string? LocalReferenceOrContact { get; set; }

    /// <summary>
    /// Defaults to one male, so a new registration already counts one member before any counts are
    /// entered.
    /// </summary>
    public int MaleCount { get; set; } = 1;
    public int FemaleCount { get; set; }
    public int ChildrenCount { get; set; }
    public List<AccompanyingMember> AccompanyingMembers { get; set; } = new();
    /// <summary>
    /// Computed from the three counts only, and AccompanyingMembers is not counted, so the list
    /// size and this total can differ. Example: 2 male, 1 female and 1 child give 4.
    /// </summary>
    public int TotalMembers => MaleCount + FemaleCount + ChildrenCount;

    public DateTime? CheckInDateTime { get; set; }
    public DateTime? ExpectedCheckOutDateTime { get; set; }

    public int? RegisteredByUserId { get; set; }
    public User? RegisteredByUser { get; set; }
    public long? ShiftId { get; set; }

    public List<RoomStay> RoomStays { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class AccompanyingMember
{
    public long Id { get; set; }
    /// <summary>
    /// Refers to the owning registration by id only; this class has no navigation property back to
    /// it.
    /// </summary>
    public long GuestRegistrationId { get; set; }

    [Required, MaxLength(100)]
    public string MemberName { get; set; } = string.Empty;
    public int Age { get; set; } = 25;
    [Required, MaxLength(20)]
    public string Gender { get; set; } = "Female";
    [MaxLength(50)]
    public string RelationToMainGuest { get; set; } = "Spouse";

    public IdProofType? IdType { get; set; }
    [MaxLength(50)]
    public string? IdNumber { get; set; }

    public string? PhotoBase64 { get; set; }
    public string? IdScanBase64 { get; set; } // Independent scan retention
}
