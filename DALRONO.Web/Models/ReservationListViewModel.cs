/*
 * Holds the reservation list page: optional category, status and date filters, the bookings to
 * show, vacant rooms, and per-category booking totals that are set by the caller rather than
 * counted from Bookings.
 */
using DALRONO.Core.Entities;
using System;
using System.Collections.Generic;

namespace DALRONO.Web.Models;

public class ReservationListViewModel
{
    public BookingCategory? SelectedCategory { get; set; }
    public ReservationStatus? SelectedStatus { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public List<ReservationBooking> Bookings { get; set; } = new();
    public List<Room> VacantRooms { get; set; } = new();
    public int TotalAdvanceBookings { get; set; }
    public int TotalHallBookings { get; set; }
    public int TotalGovtBookings { get; set; }
}
