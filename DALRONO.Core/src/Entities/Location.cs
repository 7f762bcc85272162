/*
 * A node in the building tree, linked to its containing floor through ParentId and the loadable
 * Parent; AmenitiesJson holds a JSON string array.
 */
namespace DALRONO.Core.Entities;

public class Location
{
    public int Id { get; set; }
    public string NameEn { get; set; } = null!;
    public string NameHi { get; set; } = null!;
    public string Type { get; set; } = "Room"; // Floor, Hall, Room
    public int? ParentId { get; set; }
    public string? AmenitiesJson { get; set; }
    
    public Location? Parent { get; set; }
}
