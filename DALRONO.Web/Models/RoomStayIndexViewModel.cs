/*
 * Holds three lists that start empty rather than null, so a view can loop over them even when they
 * are left unset. It also holds the filter fields and integer counts that the class only stores
 * and never computes.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Web.Models;

/// <summary>
/// The room board (RoomStay/Index): the filtered rooms, the filter values sent back to the form,
/// and the counts by status.
/// </summary>
public class RoomStayIndexViewModel
{
    public List<Room> Rooms { get; set; } = new();
    public List<RoomType> RoomTypes { get; set; } = new();
    public List<AdditionalChargeMaster> Amenities { get; set; } = new();

    public string? SearchRoomNo { get; set; }
    public int? SelectedRoomTypeId { get; set; }
    public int? Beds { get; set; }
    /// <summary>
    /// The amenity, floor and status filters are strings that start as "All", while the other
    /// filters start as null or false.
    /// </summary>
    public string SelectedAmenity { get; set; } = "All";
    public string SelectedFloor { get; set; } = "All";
    public string SelectedStatus { get; set; } = "All";
    public decimal? MinRate { get; set; }
    public decimal? MaxRate { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public bool OnlyAvailableInDates { get; set; }
    public string? SortBy { get; set; }

    /// <summary>
    /// Nothing here checks these counts against Rooms; each one is whatever the code filling the
    /// model sets.
    /// </summary>
    public int TotalRooms { get; set; }
    public int VacantRooms { get; set; }
    public int OccupiedRooms { get; set; }
    public int ReservedRooms { get; set; }
    public int CleaningRooms { get; set; }
    public int MaintenanceRooms { get; set; }
    public int OutOfServiceRooms { get; set; }
    public int TotalHotelRooms { get; set; }
}
