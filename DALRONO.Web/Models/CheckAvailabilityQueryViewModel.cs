/*
 * Carries an availability search. A date range and an optional room type go in, and room, hall and
 * room type lists are filled for display. The dates default, for each new instance, to tomorrow
 * through the day after.
 */
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using System;
using System.Collections.Generic;

namespace DALRONO.Web.Models;

public class CheckAvailabilityQueryViewModel
{
    public DateTime FromDate { get; set; } = DateTime.Today.AddDays(1);
    public DateTime ToDate { get; set; } = DateTime.Today.AddDays(2);
    public int? RoomTypeId { get; set; }

    public List<RoomAvailabilityResult> Rooms { get; set; } = new();
    public List<HallAvailabilityResult> Halls { get; set; } = new();
    public List<RoomType> RoomTypes { get; set; } = new();
}
