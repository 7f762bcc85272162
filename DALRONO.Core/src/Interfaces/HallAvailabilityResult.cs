/*
 * Pairs a hall with whether it is free and, if not, the conflicting booking.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces;

public class HallAvailabilityResult
{
    public HallMaster Hall { get; set; } = null!;
    public bool IsAvailable { get; set; }
    public string? ConflictingBookingDetails { get; set; }
}
