/*
 * Carries a room shift: the current stay, room, rate and bed, and the chosen target room, reason
 * and optional bed label. It also carries the vacant rooms offered as targets, each with rate,
 * capacity and dormitory flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

/// <summary>
/// One vacant room offered as a shift target.
/// </summary>
public class VacantRoomOption
{
    public int RoomId { get; set; }
    public string RoomNumber { get; set; } = string.Empty;
    public string RoomTypeName { get; set; } = string.Empty;
    public string Floor { get; set; } = string.Empty;
    public decimal DailyRate { get; set; }
    public int BedCapacity { get; set; }
    public bool IsDormitory { get; set; }
}

public class RoomShiftViewModel
{
    // Current Stay Details
    public long StayId { get; set; }
    public int CurrentRoomId { get; set; }
    public string CurrentRoomNumber { get; set; } = string.Empty;
    public string CurrentRoomTypeName { get; set; } = string.Empty;
    public string GuestName { get; set; } = string.Empty;
    public string RegNumber { get; set; } = string.Empty;
    public decimal CurrentDailyRate { get; set; }
    public string? CurrentBedLabel { get; set; }

    public DateTime CheckInTime { get; set; }
    
    // Shift Form Inputs
    [Required(ErrorMessage = "Please select a target vacant room")]
    public int TargetRoomId { get; set; }

    /// <summary>
    /// [Required] rejects empty and whitespace-only strings, so the empty default fails until a
    /// reason is entered.
    /// </summary>
    [Required(ErrorMessage = "Please specify a reason for shifting")]
    public string ShiftingReason { get; set; } = string.Empty;
    
    public string? TargetBedLabel { get; set; }

    // Available vacant rooms list
    public List<VacantRoomOption> AvailableVacantRooms { get; set; } = new();
}
