/*
 * Holds one registered guest: identity and a ten-digit mobile, address, travel route and purpose,
 * vehicle, companion count, local reference and a photo kept as Base64 text. Id is the database
 * key, while GuestId is a separate readable code.
 */
namespace DALRONO.Core.Entities;

public class Guest
{
    public int Id { get; set; }
    public string GuestId { get; set; } = null!; // GST-XXXXXXXX (unique)
    public string FullName { get; set; } = null!;
    public int Age { get; set; }
    public string Gender { get; set; } = null!; // Male, Female, Other
    public string Mobile { get; set; } = null!; // 10 digits
    public string? Address { get; set; }
    public string? City { get; set; }
    /// <summary>
    /// Defaults apply only to objects built in code; rows loaded by EF Core get their stored
    /// values, which may be null.
    /// </summary>
    public string? State { get; set; } = "Rajasthan";
    public string? Pin { get; set; }

    public string? ComingFrom { get; set; }
    public string? GoingTo { get; set; }
    public string? PurposeOfVisit { get; set; } // Pilgrimage, Medical, Examination, Marriage, Personal, Other

    public string? VehicleType { get; set; } // None, Two-Wheeler, Four-Wheeler
    public string? VehicleNumber { get; set; }

    public int NumberOfCompanions { get; set; } = 0;
    public string? LocalReference { get; set; }

    /// <summary>
    /// Set in UTC when the object is constructed, not when it is saved.
    /// </summary>
    public DateTime RegistrationDate { get; set; } = DateTime.UtcNow;
    public string? PhotoBase64 { get; set; }
}
