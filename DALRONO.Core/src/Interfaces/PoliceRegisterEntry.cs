/*
 * Holds the data for one guest row of the police register as plain settable properties, with no
 * behaviour of its own. Strings that the row always needs start empty instead of null. Optional
 * details are nullable. The list of accompanying members starts as an empty list.
 */
namespace DALRONO.Core.Interfaces;

/// <summary>
/// One guest row of the police (Form C / C-Form style) register, built by StockAndAuditService.
/// </summary>
public class PoliceRegisterEntry
{
    public long RegistrationId { get; set; }
    public string RegistrationNumber { get; set; } = string.Empty;
    public string GuestName { get; set; } = string.Empty;
    public string FatherOrHusbandName { get; set; } = string.Empty;
    public int Age { get; set; }
    public string? Gender { get; set; }
    public string? Nationality { get; set; }
    public string? MobileNumber { get; set; }
    public string? PermanentAddress { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string IdProofType { get; set; } = string.Empty;
    public string? IdProofNumber { get; set; }
    public string? ComingFrom { get; set; }
    public string? GoingTo { get; set; }
    public string? PurposeOfVisit { get; set; }
    public string? VehicleNumber { get; set; }
    /// <summary>
    /// Luggage is kept as text rather than a number, and a row that never sets it shows "0" instead
    /// of an empty cell.
    /// </summary>
    public string LuggageCount { get; set; } = "0";
    public int TotalMembers { get; set; }
    public string? LocalReference { get; set; }
    public DateTime CheckInTime { get; set; }
    /// <summary>
    /// Nullable, so a row can carry no check-out time at all.
    /// </summary>
    public DateTime? CheckOutTime { get; set; }
    public string RoomNumber { get; set; } = string.Empty;
    /// <summary>
    /// The photo travels inside the row as Base64 text, not as a file path.
    /// </summary>
    public string? PhotoBase64 { get; set; }
    /// <summary>
    /// Starts as an empty list, so code that reads the row can enumerate it without a null check
    /// unless a caller assigns null.
    /// </summary>
    public List<string> AccompanyingMembersSummary { get; set; } = new();
}
