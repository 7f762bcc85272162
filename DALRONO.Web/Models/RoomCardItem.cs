/*
 * Describes one room card on the dashboard: room details and status, the active guest when the
 * room is occupied, the latest same-day check-out for undo, and category reservation notes.
 * StatusClass and StatusBadgeClass turn Status into CSS class strings on each read.
 */
using DALRONO.Core.Entities;
using System;

namespace DALRONO.Web.Models;

public class RoomCardItem
{
    public int RoomId { get; set; }
    public string RoomNumber { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public int RoomTypeId { get; set; }
    public string RoomTypeName { get; set; } = string.Empty;
    public string? RoomTypeNameHindi { get; set; }
    public string Floor { get; set; } = string.Empty;
    public int BedCapacity { get; set; } = 2;
    public decimal BaseDailyRate { get; set; }
    public bool HasAC { get; set; }
    public bool HasTV { get; set; }
    public RoomStatus Status { get; set; }
    public string? Remarks { get; set; }
    public string? RemarksHindi { get; set; }

    /// <summary>
    /// Nullable, so it has three states; it stays null until a date-range result is assigned.
    /// </summary>
    public bool? IsAvailableForDateRange { get; set; }
    public string? DateRangeConflictDetails { get; set; }

    // Derived display helper
    public string StatusClass => Status switch
    {
        RoomStatus.Vacant => "border-success bg-light-success text-dark",
        RoomStatus.Occupied => "border-danger bg-light-danger text-dark",
        RoomStatus.Reserved => "border-warning bg-light-warning text-dark",
        RoomStatus.Cleaning => "border-info bg-light-info text-dark",
        RoomStatus.Maintenance => "border-secondary bg-light-secondary text-dark",
        _ => "border-secondary"
    };

    /// <summary>
    /// Badge classes. Reserved uses dark text instead of white, and unlisted statuses get the grey
    /// badge.
    /// </summary>
    public string StatusBadgeClass => Status switch
    {
        RoomStatus.Vacant => "bg-success text-white",
        RoomStatus.Occupied => "bg-danger text-white",
        RoomStatus.Reserved => "bg-warning text-dark",
        RoomStatus.Cleaning => "bg-info text-white",
        RoomStatus.Maintenance => "bg-secondary text-white",
        _ => "bg-secondary text-white"
    };

    // Active guest info (if row is occupied)
    public string? GuestName { get; set; }
    public string? GuestNameHindi { get; set; }
    public string? GuestMobile { get; set; }
    public string? GuestPhotoBase64 { get; set; }
    public int? GuestMembers { get; set; }
    public DateTime? CheckInTime { get; set; }
    public DateTime? ExpectedCheckOut { get; set; }
    public long? ActiveStayId { get; set; }
    public long? RegistrationId { get; set; }

    // For Undo Check-Out
    public long? TodayCheckedOutStayId { get; set; }
    public string? TodayCheckedOutGuestName { get; set; }
    public DateTime? TodayCheckedOutTime { get; set; }
    /// <summary>
    /// Per-room undo flag, separate from the dashboard-wide CanUndoCheckOut.
    /// </summary>
    public bool CanUndoCheckOut { get; set; }

    // Category / Unallocated Demand Mapping (Guest Perspective)
    public int UnallocatedCategoryReservedCount { get; set; }
    public string? CategoryReservationNotice { get; set; }
}
