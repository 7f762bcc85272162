/*
 * Carries a bulk rate change: the target and adjustment type, the value and the date it applies
 * from, and an optional room type. It also carries success or error messages for the page.
 */
using DALRONO.Core.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

public class GlobalRateUpdateViewModel
{
    [Required]
    public string TargetType { get; set; } = "Rooms";

    [Required]
    public string AdjustmentType { get; set; } = "Percentage";

    [Required]
    public decimal AdjustmentValue { get; set; }

    [DataType(DataType.Date)]
    public DateTime ApplicableDate { get; set; } = DateTime.Today;

    public List<RoomType> AvailableRoomTypes { get; set; } = new();
    public int? SpecificRoomTypeId { get; set; }

    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }
}
