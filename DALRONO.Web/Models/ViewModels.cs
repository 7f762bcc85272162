/*
 * Holds the view models the web pages bind to. TodayViewModel is filled by the room-grid action:
 * it echoes the filters, carries status counts, and holds one RoomCardItem per shown room plus
 * today's check-outs and arrivals. DashboardViewModel groups room counts, the day's activity,
 * money totals and short room lists. Collection properties start as empty lists, so a view can
 * loop over them without a null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Mvc.Rendering;
using DALRONO.Core.Entities;

namespace DALRONO.Web.Models
{
    public class ErrorViewModel
    {
        public string? RequestId { get; set; }
        /// <summary>
        /// True for any non-empty id; null and "" both hide it.
        /// </summary>
        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
    }

    // ============================================================
    // DASHBOARD
    // ============================================================
    public class DashboardViewModel
    {
        public DateTime Today { get; set; }

        // Room Summary
        public int TotalRooms { get; set; }
        public int OccupiedRooms { get; set; }
        public int AvailableRooms { get; set; }
        public int MaintenanceRooms { get; set; }
        public int CleaningRooms { get; set; }
        public int ReservedRooms { get; set; }

        // Today's Activity
        public int TodayCheckInCount { get; set; }
        public int TodayCheckedOutCount { get; set; }

        // Financial
        public decimal TodayRevenue { get; set; }
        public decimal TotalOutstanding { get; set; }

        // Arrivals & Departures
        public List<RoomStayListItem> TodayCheckIns { get; set; }
            = new();
        public List<RoomStayListItem> ExpectedCheckOutsToday { get; set; }
            = new();

        // Quick rooms
        public List<CleaningUnitListItem> CleaningUnits { get; set; }
            = new();
    }

    /// <summary>
    /// One stay row in a dashboard list; RoomNumber and RoomTypeName start as null!, so whoever
    /// builds the row must set them.
    /// </summary>
    public class RoomStayListItem
    {
        public int RoomId { get; set; }
        public int StayId { get; set; }
        public string RoomNumber { get; set; } = null!;
        public string RoomTypeName { get; set; } = null!;
        public string? GuestName { get; set; }
        public string? GuestMobile { get; set; }
        public string? RegistrationNumber { get; set; }
        public DateTime? CheckInTime { get; set; }
        public DateTime? ExpectedCheckOut { get; set; }
        public int GuestMembers { get;set;}
        public bool IsPoliceStay { get; set; }
        public string? PoliceCategory { get; set; }
        public string? PoliceRank { get; set; }
    }

    /// <summary>
    /// Holds the room's status as text rather than as RoomStatus, with the time it last changed.
    /// </summary>
    public class CleaningUnitListItem
    {
        public int RoomId { get; set; }
        public string RoomNumber { get; set; } = null!;
        public string CurrentStatus { get; set; } = null!;
        public DateTime? StatusChangedAt { get; set; }
        public string? Remarks { get; set; }
    }

    // ============================================================
    // ROOM STATUS VIEW (Grid)
    // ============================================================
    public class TodayViewModel
    {
        public string? SearchTerm { get; set; }
        public int? RoomTypeIdFilter { get; set; }
        public decimal? MinRateFilter { get; set; }
        public decimal? MaxRateFilter { get; set; }
        public int? BedsFilter { get; set; }
        public string? FloorFilter { get; set; }
        /// <summary>
        /// The int value of the parsed RoomStatus, or null when no valid status was given.
        /// </summary>
        public int? StatusFilter { get; set; }
        public string? SortBy { get; set; }
        public bool? OnlyOccupied { get; set; }

        /// <summary>
        /// Today is the real current date and CurrentDate the date the grid was built for; they
        /// differ when another date is viewed.
        /// </summary>
        public DateTime Today { get; set; }
        public DateTime CurrentDate { get; set; }
        public bool IsAdmin { get; set; }
        public string? CurrentManagerName { get; set; }
        public int TotalRooms { get; set; }
        public int AvailableCount { get; set; }
        public int OccupiedCount { get; set; }
        public int CleaningCount { get; set; }
        public int MaintenanceCount { get; set; }
        public int ReservedCount { get; set; }
        public int CheckoutDueCount { get; set; }

        /// <summary>
        /// Already in the requested sort order.
        /// </summary>
        public List<RoomCardItem> Rooms { get; set; } = new();

        /// <summary>
        /// Built from the rooms left after filtering, so types or floors filtered out are not
        /// offered.
        /// </summary>
        public List<SelectListItem> RoomTypesFilterList { get; set; } = new();
        public List<SelectListItem> FloorsFilterList { get; set; } = new();

        // Slider & Today's Check-Outs Lists
        public List<TodayCheckOutItemDto> TodayCheckOuts { get; set; } = new();
        public List<TodayReservationDto> TodayArrivals { get; set; } = new();

        // Date Range Calendar Filters
        public string? RangeStart { get; set; }
        /// <summary>
        /// yyyy-MM-dd strings ready for date inputs, null when the range date was not given.
        /// </summary>
        public string? RangeEnd { get; set; }
    }

    public class RoomCardItem
    {
        public string? CurrentUserRole { get; set; }
        public int RoomId { get; set; }
        public string RoomNumber { get; set; } = null!;
        public int DisplayOrder { get; set; }
        public string? Floor { get; set; }
        public string RoomTypeName { get; set; } = null!;
        public decimal BaseDailyRate { get; set; }
        /// <summary>
        /// May read Reserved while the stored room status is Available, when the room is allocated
        /// to an arrival on the viewed date.
        /// </summary>
        public RoomStatus Status { get; set; }
        public string? GuestName { get; set; }
        public string? GuestNameHindi { get; set; }
        public string? GuestMobile { get; set; }
        public string? RegistrationNo { get; set; }
        public DateTime? CheckInTime { get; set; }
        public DateTime? ExpectedCheckOut { get; set; }
        public string? GuestPhotoBase64 { get; set; }
        public int? GuestMembers { get; set; }
        public bool IsPoliceStay { get; set; }
        public string? PoliceCategory { get; set; }
        public string? PoliceRank { get; set; }
        public string? PoliceBadgeNumber { get; set; }
        public string? PoliceArea { get; set; }
        public string? FrontDeskRemarks { get; set; }
        public string? Remarks { get; set; }
        public decimal? InitialCleaningRate { get; set; }
        public string? RoomTypeNameHindi { get; set; }
        /// <summary>
        /// Room's own capacity if positive, else its type's default, else 2.
        /// </summary>
        public int BedCapacity { get; set; }
        /// <summary>
        /// HasAC and HasTV are derived from the room type's name, not from stored flags.
        /// </summary>
        public bool HasAC { get; set; }
        public bool HasTV { get; set; }
        public string? RemarksHindi { get; set; }
        public bool IsReservedForTitle { get; set; }
        /// <summary>
        /// Null when the room had no entry in the availability check, as opposed to false for a
        /// conflict.
        /// </summary>
        public bool? IsAvailableForDateRange { get; set; }
        /// <summary>
        /// For a room allocated to an arrival that day, this holds the reservation summary instead
        /// of the availability check's details.
        /// </summary>
        public string? DateRangeConflictDetails { get; set; }
        /// <summary>
        /// Same value on every room of a type: the rooms asked for by unallocated reservations
        /// preferring that type.
        /// </summary>
        public int UnallocatedCategoryReservedCount { get; set; }
        public string? CategoryReservationNotice { get; set; }
        /// <summary>
        /// Uses long to match GuestRegistration and RoomStay ids; room ids are int.
        /// </summary>
        public long? RegistrationId { get; set; }
        /// <summary>
        /// Set only when an active stay was found for the room.
        /// </summary>
        public long? ActiveStayId { get; set; }
        public int? RoomTypeId { get; set; }
        public long? TodayCheckedOutStayId { get; set; }
        public string? TodayCheckedOutGuestName { get; set; }
        public DateTime? TodayCheckedOutTime { get; set; }
        /// <summary>
        /// True only with undo permission, when the room is Occupied by the registration that
        /// checked out that day.
        /// </summary>
        public bool CanUndoCheckOut { get; set; }
        public string? TodayAllocationInfo { get; set; }
        public long? TodayReservationId { get; set; }
        public bool IsSpecialRoom { get; set; }
    }

    // ============================================================
    // IMPORT PROGRESS MONITORING
    // ============================================================
    public class ImportProgressViewModel
    {
        public int TotalRowsAnalyzed { get; set; }
        public int MatchedRows { get; set; }
        public int UnmatchedRows { get; set; }
        public double MatchConfidencePercentage { get; set; }
        public int SimulatedSpeedRowsPerSec { get; set; }
        /// <summary>
        /// Starts empty, so the progress view can render before any rows are verified.
        /// </summary>
        public List<VerifiedImportDto> VerifiedRows { get; set; } = new();
    }
}
