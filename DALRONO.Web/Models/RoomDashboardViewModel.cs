/*
 * Feeds the room dashboard with the cards to show, status counts, filter and sort selections with
 * their option lists, today's check-outs, arriving reservations and unallocated demand. The status
 * counts are set by the caller. TotalRooms, FilteredCount and the two reservation totals read the
 * lists on each access. HasActiveFilters reports whether any filter differs from its neutral
 * value.
 */
using DALRONO.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALRONO.Web.Models;

public class RoomDashboardViewModel
{
    public List<RoomCardItem> Rooms { get; set; } = new();
    
    // Counts
    public int TotalRooms => Rooms.Count;
    public int VacantCount { get; set; }
    public int OccupiedCount { get; set; }
    public int ReservedCount { get; set; }
    public int CleaningCount { get; set; }
    public int MaintenanceCount { get; set; }

    // Filters
    public string SelectedFloor { get; set; } = "All";
    public string SelectedStatus { get; set; } = "All";
    public string? SearchRoomNo { get; set; }
    public List<string> AvailableFloors { get; set; } = new();

    // Flexible Multi-Criteria Filters
    public int? SelectedRoomTypeId { get; set; }
    public List<RoomType> AvailableCategories { get; set; } = new();
    
    public int? SelectedBeds { get; set; }
    
    public string SelectedAmenity { get; set; } = "All";
    
    /// <summary>
    /// Full rate range; HasActiveFilters compares the selected rates against these bounds.
    /// </summary>
    public decimal MinRate { get; set; } = 0;
    public decimal MaxRate { get; set; } = 3000;
    public decimal? SelectedMinRate { get; set; }
    public decimal? SelectedMaxRate { get; set; }
    
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public bool OnlyAvailableInDates { get; set; }
    
    public string SelectedSortBy { get; set; } = "IndexAsc";

    /// <summary>
    /// Each clause tests one filter against its neutral value: blank text, an ID or bed count of 0
    /// or less, "All", or a rate at the full bound. For example, SelectedMinRate 0 with MinRate 0
    /// is inactive, while 500 is active. Any date value or OnlyAvailableInDates alone makes it
    /// true.
    /// </summary>
    public bool HasActiveFilters => 
        !string.IsNullOrWhiteSpace(SearchRoomNo) ||
        (SelectedRoomTypeId.HasValue && SelectedRoomTypeId.Value > 0) ||
        (SelectedBeds.HasValue && SelectedBeds.Value > 0) ||
        (!string.IsNullOrEmpty(SelectedAmenity) && SelectedAmenity != "All") ||
        (!string.IsNullOrEmpty(SelectedFloor) && SelectedFloor != "All") ||
        (!string.IsNullOrEmpty(SelectedStatus) && SelectedStatus != "All") ||
        (SelectedMinRate.HasValue && SelectedMinRate.Value > MinRate) ||
        (SelectedMaxRate.HasValue && SelectedMaxRate.Value < MaxRate) ||
        FromDate.HasValue || ToDate.HasValue || OnlyAvailableInDates;

    public int FilteredCount => Rooms.Count;

    // Undo support flag
    public bool CanUndoCheckOut { get; set; }
    
    // Today's Operational Check-Outs
    public List<TodayCheckOutItemDto> TodayCheckOuts { get; set; } = new();

    // Today's Arriving Check-In Reservations
    public List<TodayReservationDto> TodayReservations { get; set; } = new();
    /// <summary>
    /// Counts bookings, while the next line sums their rooms. Bookings of 1 and 3 rooms give 2 and
    /// 4, and an empty list gives 0 for both.
    /// </summary>
    public int TodayReservationsCount => TodayReservations.Count;
    public int TodayReservedRoomsTotal => TodayReservations.Sum(r => r.ReservedRoomsCount);

    // Unallocated Demand mapping for category card display
    public Dictionary<int, int> UnallocatedDemandPerRoomType { get; set; } = new();
}

/// <summary>
/// One reservation arriving today, as shown on the dashboard.
/// </summary>
public class TodayReservationDto
{
    public long BookingId { get; set; }
    /// <summary>
    /// Id and ReservationNumber are read-only aliases, so only BookingId and BookingNumber can be
    /// assigned.
    /// </summary>
    public long Id => BookingId; // Backward compatibility alias
    public string BookingNumber { get; set; } = string.Empty;
    public string ReservationNumber => BookingNumber; // Backward compatibility alias
    public string OrganizerName { get; set; } = string.Empty;
    public BookingCategory Category { get; set; }
    /// <summary>
    /// Any category not listed falls back to the enum name.
    /// </summary>
    public string CategoryDisplay => Category switch
    {
        BookingCategory.AdvanceRoomBooking => "Advance Room (कमरा)",
        BookingCategory.FunctionHallBooking => "Function Hall (सभागार / हॉल)",
        BookingCategory.GovtProtocolBooking => "Govt Protocol (शासकीय / प्रोटोकॉल)",
        _ => Category.ToString()
    };
    public string? ContactNumber { get; set; }
    /// <summary>
    /// Turns a null ContactNumber into an empty string.
    /// </summary>
    public string OrganizerMobile => ContactNumber ?? string.Empty;
    public string? Purpose { get; set; }
    public DateTime CheckInDate { get; set; }
    public DateTime CheckOutDate { get; set; }
    public int TotalDays { get; set; }
    public bool IsUnallocated { get; set; }
    public int ReservedRoomsCount { get; set; }
    public int? PreferredRoomTypeId { get; set; }
    public string? PreferredRoomTypeName { get; set; }
    public List<string> AllocatedRoomNumbers { get; set; } = new();
    public List<int> AllocatedRoomIds { get; set; } = new(); // IDs of rooms marked reserved

    public decimal TotalAgreedTariff { get; set; }
    public decimal AdvanceDepositPaid { get; set; }
    /// <summary>
    /// Stored as given, not computed here from tariff and advance.
    /// </summary>
    public decimal BalanceDue { get; set; }
}

/// <summary>
/// One check-out done today, with its bill and settlement and whether it can still be undone.
/// </summary>
public class TodayCheckOutItemDto
{
    public long StayId { get; set; }
    public int RoomId { get; set; }
    public string RoomNumber { get; set; } = string.Empty;
    public string RoomTypeName { get; set; } = string.Empty;
    public string GuestName { get; set; } = string.Empty;
    public string? Mobile { get; set; }
    public string RegNumber { get; set; } = string.Empty;
    public DateTime CheckInTime { get; set; }
    public DateTime CheckOutTime { get; set; }
    public int DaysStayed { get; set; }
    public decimal TotalBill { get; set; }
    public decimal NetSettlement { get; set; }
    public string? PaymentMode { get; set; }
    
    // UI state
    public bool CanUndo { get; set; }
    public string? CannotUndoReason { get; set; }
}
