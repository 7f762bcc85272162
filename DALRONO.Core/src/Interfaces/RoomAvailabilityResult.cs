/*
 * Pairs a room with whether it is free and any conflicting booking.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces;

public class RoomAvailabilityResult
{
    public Room Room { get; set; } = null!;
    public bool IsAvailable { get; set; }
    public string? ConflictingBookingDetails { get; set; }
}
