/*
 * Collects a new reservation of one BookingCategory with contact details, stay dates, a hall or
 * room choice, payments and government order details. Rooms are asked for either as a count with a
 * preferred type when IsUnallocatedMode is set, or as specific room IDs chosen from
 * AvailableRooms. The Available lists supply the form's pickers.
 */
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

public class ReservationCreateViewModel
{
    [Required]
    public BookingCategory Category { get; set; } = BookingCategory.AdvanceRoomBooking;

    [Required(ErrorMessage = "Organizer or Guest name is required")]
    [MaxLength(150)]
    public string OrganizerName { get; set; } = string.Empty;

    [MaxLength(150)]
    public string? OrganizerNameHindi { get; set; }

    [Required(ErrorMessage = "Contact mobile number is required")]
    [Phone]
    public string ContactNumber { get; set; } = string.Empty;

    [EmailAddress]
    public string? Email { get; set; }

    public string? FullAddress { get; set; }
    public string? City { get; set; }

    public string? IdProofType { get; set; }
    public string? IdProofNumber { get; set; }

    [Required(ErrorMessage = "Purpose / Event name is required")]
    public string EventOrPurposeName { get; set; } = string.Empty;

    /// <summary>
    /// Validation takes 1 to 5000; the default of 2 passes.
    /// </summary>
    [Range(1, 5000, ErrorMessage = "Approximate attendees must be at least 1")]
    public int ApproximateAttendees { get; set; } = 2;

    /// <summary>
    /// Computed for each new instance: check-in tomorrow and check-out the day after.
    /// </summary>
    [Required]
    public DateTime CheckInDate { get; set; } = DateTime.Today.AddDays(1);

    [Required]
    public DateTime CheckOutDate { get; set; } = DateTime.Today.AddDays(2);

    // Link to desired hall/room
    public int? HallId { get; set; }
    public List<HallMaster> AvailableHalls { get; set; } = new();

    // For Unallocated Mode
    public bool IsUnallocatedMode { get; set; } = false;

    /// <summary>
    /// Accepts 1 to 100 rooms; the default of 1 passes.
    /// </summary>
    [Range(1, 100, ErrorMessage = "Number of rooms to reserve must be between 1 and 100")]
    public int ReservedRoomsCount { get; set; } = 1;

    public int? PreferredRoomTypeId { get; set; }
    public List<RoomType> AvailableRoomTypes { get; set; } = new();

    // For allocation of individual specific rooms (optional mode)
    public List<int> SelectedRoomIds { get; set; } = new(); // Room IDs linked to booking
    public List<RoomAvailabilityResult> AvailableRooms { get; set; } = new();

    // Financial Reservation Inputs
    [Range(0, 1000000, ErrorMessage = "Agreed Tariff cannot be negative")]
    public decimal TotalAgreedTariff { get; set; }

    [Range(0, 1000000, ErrorMessage = "Advance deposit cannot be negative")]
    public decimal AdvanceDepositPaid { get; set; }

    // Fields for Govt / Protocol Duty Bookings
    [Range(0, 100000, ErrorMessage = "Security deposit cannot be negative")]
    public decimal SecurityDepositPaid { get; set; }

    [MaxLength(150)]
    public string? GovtDepartmentName { get; set; }

    [MaxLength(100)]
    public string? GovtAuthorityOrderNumber { get; set; }

    public DateTime? GovtOrderDate { get; set; }

    [MaxLength(150)]
    public string? DesignatedVipName { get; set; }

    /// <summary>
    /// The exemption flag and remarks carry no validation attributes, so any value or none binds.
    /// </summary>
    public bool IsTariffExemptedByGovt { get; set; }
    public string? Remarks { get; set; }
}
