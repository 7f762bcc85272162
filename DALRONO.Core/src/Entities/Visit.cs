/*
 * Records one person's stay at one location; PersonId and LocationId are the foreign keys behind
 * the Person and Location navigations.
 */
namespace DALRONO.Core.Entities;

public class Visit
{
    public int Id { get; set; }
    public int PersonId { get; set; }
    public int LocationId { get; set; }
    
    public DateTime CheckInTime { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Stays null while the visit is open.
    /// </summary>
    public DateTime? CheckOutTime { get; set; }
    public string Status { get; set; } = "Checked In"; // Checked In, Checked Out, Overstay
    public string? Comments { get; set; }
    
    public Person Person { get; set; } = null!;
    public Location Location { get; set; } = null!;
}
