namespace DALRONO.Core.Entities;

public class Person
{
    public int Id { get; set; }
    public string PersonId { get; set; } = null!; // e.g., TEMP-XXXXXX, VOL-XXXXXX, ID-XXXXXXXX
    public string NameEn { get; set; } = null!;
    public string NameHi { get; set; } = null!;
    /// <summary>
    /// Seeding also writes the types Admin and Guard, beyond those listed.
    /// </summary>
    public string Type { get; set; } = "Temple"; // Temple, Temporary, Volunteer
    public int Age { get; set; }
    public string Gender { get; set; } = "Male";
    public string? VillageCity { get; set; }
    public string? IdType { get; set; }
    public string? IdNumber { get; set; }
    
    /// <summary>
    /// New rows start Pending unless the caller sets Status. Seeded admin and guard rows are stored
    /// Active.
    /// </summary>
    public string Status { get; set; } = "Pending"; // Pending, Active, Rejected
    public bool IsProfileUpdated { get; set; } = false;
    public string? UpdateLog { get; set; } // e.g. "Age corrected by Admin"
}
