/*
 * Room types and rooms. A room belongs to a room type and has its own daily rate, plus an optional
 * pending rate that takes effect from a set date. It keeps a snapshot of its present occupant
 * alongside its status. Three further properties are marked NotMapped, so they are never stored
 * and hold only what is assigned in memory for display.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DALRONO.Core.Entities;

public class RoomType
{
    public int Id { get; set; }
    [Required, MaxLength(100)]
    public string Name { get; set; } = string.Empty;
    [MaxLength(100)]
    public string NameHindi { get; set; } = string.Empty;
    public decimal BaseRatePerDay { get; set; }
    public decimal DefaultSecurityDeposit { get; set; } = 500;
    public int DefaultBedCapacity { get; set; } = 2;
    public int MaxExtraBeds { get; set; } = 2;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
}

public class Room
{
    public int Id { get; set; }
    [Required, MaxLength(50)]
    public string RoomNumber { get; set; } = string.Empty;

    public int RoomTypeId { get; set; }
    public RoomType? RoomType { get; set; }

    [MaxLength(50)]
    public string Floor { get; set; } = "Ground Floor";
    [MaxLength(50)]
    public string BlockWing { get; set; } = "Main Block";
    public int DisplayOrder { get; set; }
    public int BedCapacity { get; set; } = 2;
    public decimal CurrentRatePerDay { get; set; }
    public decimal? PendingRatePerDay { get; set; }
    public DateTime? RateApplicableDate { get; set; }

    /// <summary>
    /// Compares dates only and uses today when no date is passed. The pending rate applies only
    /// when both it and its date are set and the target day falls on or after that date. Example: a
    /// current rate of 800 with 1000 pending from the 10th gives 800 on the 9th and 1000 at any
    /// hour of the 10th.
    /// </summary>
    public decimal GetEffectiveRate(DateTime? asOfDate = null)
    {
        var target = asOfDate?.Date ?? DateTime.Today;
        if (PendingRatePerDay.HasValue && RateApplicableDate.HasValue &&
            target >= RateApplicableDate.Value.Date)
        {
            return PendingRatePerDay.Value;
        }
        return CurrentRatePerDay;
    }
    public RoomStatus Status { get; set; } = RoomStatus.Vacant;
    public bool IsFunctionHall { get; set; }

    public bool IsActive { get; set; } = true;

    // Live Occupant snapshot metadata for instant dashboard grid rendering
    public string? CurrentGuestName { get; set; }
    public int? CurrentGuestCount { get; set; }
    public DateTime? CurrentCheckInTime { get; set; }
    public DateTime? ExpectedCheckOutTime { get; set; }
    public long? CurrentRegistrationId { get; set; }

    public string? Remarks { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    // Filled by the room board (RoomStay/Index) for display; not stored.
    [NotMapped] public string? ActiveGuestPhoto { get; set; }
    [NotMapped] public string? ActiveRegistrationNumber { get; set; }
    [NotMapped] public string? RecurringAlert { get; set; }
}
