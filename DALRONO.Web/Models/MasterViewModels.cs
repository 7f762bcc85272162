/*
 * Defines the financial-year list and creation forms, and the master-data dashboard. The dashboard
 * holds room, room type, charge, shop and rate-history lists beside separately set totals.
 */
using DALRONO.Core.Entities;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

public class FinancialYearListViewModel
{
    public List<FinancialYear> FinancialYears { get; set; } = new();
    public FinancialYear? ActiveYear { get; set; }
    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateFinancialYearViewModel
{
    [Required]
    [Display(Name = "Year Code (e.g. FY 2026-27)")]
    public string YearCode { get; set; } = string.Empty;

    /// <summary>
    /// StartDate and EndDate default to 1 April of the current calendar year and 31 March of the
    /// next, without stepping back in January to March. In February of year Y they give 1 April Y
    /// to 31 March Y+1.
    /// </summary>
    [Required]
    [DataType(DataType.Date)]
    public DateTime StartDate { get; set; } = new DateTime(DateTime.Now.Year, 4, 1);

    [Required]
    [DataType(DataType.Date)]
    public DateTime EndDate { get; set; } = new DateTime(DateTime.Now.Year + 1, 3, 31);

    public bool SetAsActive { get; set; } = true;
}

public class MasterDashboardViewModel
{
    public List<Room> Rooms { get; set; } = new();
    public List<RoomType> RoomTypes { get; set; } = new();
    public List<AdditionalChargeMaster> Charges { get; set; } = new();
    public List<ShopMaster> Shops { get; set; } = new();
    public List<GlobalRateHistory> RecentRateHistories { get; set; } = new();

    /// <summary>
    /// These totals are separate settable values, not computed from the lists above.
    /// </summary>
    public int TotalRooms { get; set; }
    public int TotalRoomTypes { get; set; }
    public int TotalCharges { get; set; }
    public int TotalShops { get; set; }

    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }
}
