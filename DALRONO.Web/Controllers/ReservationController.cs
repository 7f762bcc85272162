/*
 * Serves the reservation screens: a booking list with category totals and vacant rooms, room and
 * hall availability for a date range, creating advance, hall and government bookings,
 * confirmation, cancellation, starting check-in, and hall master maintenance. Booking reads and
 * writes go through the reservation service, and the vacant-room lists are queried directly from
 * the database context. Several actions fill in dates the same way. A missing start becomes
 * tomorrow, a missing end becomes the day after. An end that is not after the start is moved to
 * one day past it. When a create fails, the hall, room and room-type lists are filled again before
 * the form is shown.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Web.Models;
using DALRONO.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace DALRONO.Web.Controllers;

public class ReservationController : Controller
{
    private readonly IReservationService _reservationService;
    private readonly IMasterDataService _masterDataService;
    private readonly IFinancialYearService _fyService;
    /// <summary>
    /// Used directly only for the vacant-room queries in Index and MarkCheckedIn.
    /// </summary>
    private readonly DALRONODbContext _dbContext;

    public ReservationController(
        IReservationService reservationService,
        IMasterDataService masterDataService,
        IFinancialYearService fyService,
        DALRONODbContext dbContext)
    {
        _reservationService = reservationService;
        _masterDataService = masterDataService;
        _fyService = fyService;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Calls the service twice. The filtered result fills the grid, and the unfiltered result feeds
    /// the three category totals, so those totals do not change when filters are applied.
    /// </summary>
    public async Task<IActionResult> Index(BookingCategory? category = null, ReservationStatus? status = null, DateTime? fromDate = null, DateTime? toDate = null)
    {
        var bookings = await _reservationService.GetReservationsAsync(category, status, fromDate, toDate);
        var allBookings = await _reservationService.GetReservationsAsync(); // Unfiltered total dashboard stats counts

        // Lists vacant, active rooms ordered by DisplayOrder. A DisplayOrder of zero or less is
        // treated as 999999, so those rooms come after every ordered room, and room number breaks
        // ties. For example, display orders 2, 0, 1 come out as 1, 2, then the 0 room.
        var vacantRooms = await _dbContext.Rooms
            .Include(r => r.RoomType)
            .Where(r => r.Status == RoomStatus.Vacant && r.IsActive)
            .OrderBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999)
            .ThenBy(r => r.RoomNumber)
            .ToListAsync();

        var model = new ReservationListViewModel
        {
            Bookings = bookings,
            SelectedCategory = category,
            SelectedStatus = status,
            FromDate = fromDate,
            ToDate = toDate,
            TotalAdvanceBookings = allBookings.Count(b => b.Category == BookingCategory.AdvanceBooking),
            TotalHallBookings = allBookings.Count(b => b.Category == BookingCategory.HallBooking),
            TotalGovtBookings = allBookings.Count(b => b.Category == BookingCategory.GovernmentBooking),
            VacantRooms = vacantRooms
        };

        return View(model);
    }

    [HttpGet]
    public async Task<IActionResult> CheckAvailability(DateTime? fromDate = null, DateTime? toDate = null, int? roomTypeId = null)
    {
        // If today is day D, the defaults give the range D+1 to D+2.
        var start = fromDate ?? DateTime.Today.AddDays(1);
        var end = toDate ?? DateTime.Today.AddDays(2);
        // An equal or earlier end date becomes one day after the start, so the range always covers
        // at least one day.
        if (end <= start) end = start.AddDays(1);

        // The room-type filter applies only to rooms. Halls are checked for the date range alone.
        var rooms = await _reservationService.CheckRoomsAvailabilityAsync(start, end, roomTypeId);
        var halls = await _reservationService.CheckHallsAvailabilityAsync(start, end);
        var roomTypes = await _masterDataService.GetRoomTypesAsync();

        var model = new CheckAvailabilityQueryViewModel
        {
            FromDate = start,
            ToDate = end,
            RoomTypeId = roomTypeId,
            Rooms = rooms,
            Halls = halls,
            RoomTypes = roomTypes
        };

        return View(model);
    }

    [HttpGet]
    public async Task<IActionResult> Create(BookingCategory category = BookingCategory.AdvanceBooking, DateTime? fromDate = null, DateTime? toDate = null, int? preselectedHallId = null)
    {
        var start = fromDate ?? DateTime.Today.AddDays(1);
        var end = toDate ?? DateTime.Today.AddDays(2);
        if (end <= start) end = start.AddDays(1);

        // Only halls that are both available for the range and active are offered. Rooms are not
        // filtered by type here.
        var allHalls = await _reservationService.CheckHallsAvailabilityAsync(start, end);
        var halls = allHalls.Where(h => h.IsAvailable && h.Hall.IsActive).Select(h => h.Hall).ToList();
        var availableRooms = await _reservationService.CheckRoomsAvailabilityAsync(start, end);
        var roomTypes = await _masterDataService.GetRoomTypesAsync();

        var model = new ReservationCreateViewModel
        {
            Category = category,
            CheckInDate = start,
            CheckOutDate = end,
            HallId = preselectedHallId,
            AvailableHalls = halls,
            AvailableRooms = availableRooms,
            AvailableRoomTypes = roomTypes,
            IsUnallocatedMode = false,
            ReservedRoomsCount = 1,
            TotalAgreedTariff = 0
        };

        // Auto-fill hall rent if preselected
        if (category == BookingCategory.HallBooking && preselectedHallId.HasValue)
        {
            var hall = halls.FirstOrDefault(x => x.Id == preselectedHallId.Value);
            if (hall != null)
            {
                // Hall rent is the daily rate times the length of the range in days. For example,
                // 5000 per day over a two-day range gives 10000. A range that includes a time of
                // day gives a fractional day count.
                model.TotalAgreedTariff = hall.StandardRatePerDay * (decimal)(end - start).TotalDays;
                model.SecurityDepositPaid = hall.SecurityDepositRequired;
            }
        }

        return View(model);
    }

    /// <summary>
    /// Returns the same available, active halls as the Create form, as a JSON array of anonymous
    /// objects with the listed property names. Dates are not nullable, so a missing value binds to
    /// the default DateTime.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAvailableHallsAjax(DateTime fromDate, DateTime toDate)
    {
        // Same widening rule as the other actions: an equal or reversed range becomes one day from
        // fromDate.
        if (toDate <= fromDate) toDate = fromDate.AddDays(1);
        var allHalls = await _reservationService.CheckHallsAvailabilityAsync(fromDate, toDate);
        var halls = allHalls.Where(h => h.IsAvailable && h.Hall.IsActive)
                            .Select(h => new
                            {
                                id = h.Hall.Id,
                                hallName = h.Hall.HallName,
                                hallNameHindi = h.Hall.HallNameHindi,
                                seatingCapacity = h.Hall.SeatingCapacity,
                                standardRatePerDay = h.Hall.StandardRatePerDay,
                                securityDepositRequired = h.Hall.SecurityDepositRequired
                            }).ToList();
        return Json(halls);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(ReservationCreateViewModel model)
    {
        // Round monetary values to whole rupees (avoid artificial paise accumulation / round-off discrepancies)
        model.AdvanceDepositPaid = Math.Round(model.AdvanceDepositPaid, 0, MidpointRounding.AwayFromZero);
        // AwayFromZero rounds 2500.5 up to 2501. The default banker's rounding would give 2500.
        model.SecurityDepositPaid = Math.Round(model.SecurityDepositPaid, 0, MidpointRounding.AwayFromZero);

        if (model.CheckOutDate <= model.CheckInDate)
        {
            ModelState.AddModelError("CheckOutDate", "Check-out date must be after Check-in date.");
        }

        // A hall is required only for hall bookings. For other categories the HallId is dropped
        // later, when the entity is built.
        if (model.Category == BookingCategory.HallBooking && (model.HallId == null || model.HallId <= 0))
        {
            ModelState.AddModelError("HallId", "Please select a Function Hall for this booking.");
        }

        // Handle Unallocated mode: ignore room selections and record booking without specific rooms
        if (model.IsUnallocatedMode)
        {
            // Clears any room selections so an unallocated booking sends no room IDs. The count is
            // raised to at least 1.
            model.SelectedRoomIds.Clear();
            if (model.ReservedRoomsCount < 1) model.ReservedRoomsCount = 1;
        }

        // Any error, including the ones added above, shows the form again. The lists are filled
        // again first because the view needs them.
        if (!ModelState.IsValid)
        {
            var allHalls = await _reservationService.CheckHallsAvailabilityAsync(model.CheckInDate, model.CheckOutDate);
            model.AvailableHalls = allHalls.Where(h => h.IsAvailable && h.Hall.IsActive).Select(h => h.Hall).ToList();
            model.AvailableRooms = await _reservationService.CheckRoomsAvailabilityAsync(model.CheckInDate, model.CheckOutDate);
            model.AvailableRoomTypes = await _masterDataService.GetRoomTypesAsync();
            return View(model);
        }

        try
        {
            // With no UserId in session the booking is recorded against user 1. ActiveShiftId
            // stays null when no shift is in session.
            int userId = HttpContext.Session.GetInt32("UserId") ?? 1;
            long? activeShiftId = HttpContext.Session.GetInt32("ActiveShiftId");

            // Compute total reserved rooms count
            int reservedCount = model.IsUnallocatedMode 
                ? Math.Max(1, model.ReservedRoomsCount) 
                : (model.SelectedRoomIds.Any() ? model.SelectedRoomIds.Count : Math.Max(1, model.ReservedRoomsCount));

            // The reserved count works like this. In unallocated mode it is ReservedRoomsCount, at
            // least 1. Otherwise it is the number of selected rooms, so 3 selected rooms give 3
            // whatever count was typed. With nothing selected it falls back to the typed count, at
            // least 1.
            var booking = new ReservationBooking
            {
                Category = model.Category,
                OrganizerName = model.OrganizerName.Trim(),
                OrganizerNameHindi = model.OrganizerNameHindi,
                ContactNumber = model.ContactNumber.Trim(),
                Email = model.Email,
                FullAddress = model.FullAddress,
                City = model.City,
                IdProofType = model.IdProofType,
                IdProofNumber = model.IdProofNumber,
                EventOrPurposeName = model.EventOrPurposeName.Trim(),
                ApproximateAttendees = model.ApproximateAttendees,
                CheckInDate = model.CheckInDate,
                CheckOutDate = model.CheckOutDate,
                HallId = model.Category == BookingCategory.HallBooking ? model.HallId : null,
                ReservedRoomsCount = reservedCount,
                PreferredRoomTypeId = model.PreferredRoomTypeId,
                TotalAgreedTariff = model.TotalAgreedTariff,
                AdvanceDepositPaid = model.AdvanceDepositPaid,
                SecurityDepositPaid = model.SecurityDepositPaid,
                GovtDepartmentName = model.GovtDepartmentName,
                GovtAuthorityOrderNumber = model.GovtAuthorityOrderNumber,
                GovtOrderDate = model.GovtOrderDate,
                DesignatedVipName = model.DesignatedVipName,
                IsTariffExemptedByGovt = model.IsTariffExemptedByGovt,
                BookedByUserId = userId,
                ShiftId = activeShiftId,
                Remarks = model.Remarks
            };

            // Passing null instead of the room list tells the service that no specific rooms are
            // allocated. Any exception thrown here goes to the catch below.
            var savedBooking = await _reservationService.CreateReservationAsync(booking, model.IsUnallocatedMode ? null : model.SelectedRoomIds);

            // TempData keeps the message across the redirect to Confirmation.
            TempData["SuccessMessage"] = $"Reservation {savedBooking.BookingNumberFormatted} created successfully!";
            return RedirectToAction(nameof(Confirmation), new { id = savedBooking.Id });
        }
        catch (Exception ex)
        {
            // The exception text is shown as a form-wide error, not tied to any field.
            ModelState.AddModelError(string.Empty, ex.Message);
            var allHalls = await _reservationService.CheckHallsAvailabilityAsync(model.CheckInDate, model.CheckOutDate);
            model.AvailableHalls = allHalls.Where(h => h.IsAvailable && h.Hall.IsActive).Select(h => h.Hall).ToList();
            model.AvailableRooms = await _reservationService.CheckRoomsAvailabilityAsync(model.CheckInDate, model.CheckOutDate);
            model.AvailableRoomTypes = await _masterDataService.GetRoomTypesAsync();
            return View(model);
        }
    }

    [HttpGet]
    public async Task<IActionResult> Confirmation(long id)
    {
        var booking = await _reservationService.GetReservationByIdAsync(id);
        // A missing booking sends the user back to the list with an error instead of showing an
        // empty page.
        if (booking == null)
        {
            TempData["ErrorMessage"] = "Reservation record not found.";
            return RedirectToAction(nameof(Index));
        }

        return View(booking);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(long id, string reason)
    {
        int userId = HttpContext.Session.GetInt32("UserId") ?? 1;
        // A null reason is replaced with a default text. The service's boolean result decides
        // which message is shown.
        bool success = await _reservationService.CancelReservationAsync(id, reason ?? "Cancelled by Guest/Authority", userId);
        if (success)
        {
            TempData["SuccessMessage"] = "Reservation cancelled successfully.";
        }
        else
        {
            TempData["ErrorMessage"] = "Failed to cancel reservation.";
        }

        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Responds to both GET and POST, so a plain link can trigger it.
    /// </summary>
    [HttpGet, HttpPost]
    public async Task<IActionResult> MarkCheckedIn(long id)
    {
        var booking = await _reservationService.GetReservationByIdAsync(id);
        if (booking == null)
        {
            TempData["ErrorMessage"] = "Reservation record not found.";
            return RedirectToAction(nameof(Index));
        }

        // If allocated room(s) exist, proceed to check-in directly
        if (booking.RoomAllocations != null && booking.RoomAllocations.Any())
        {
            // When rooms are allocated, the first allocation's room is used even if there are
            // several.
            var firstRoomId = booking.RoomAllocations.First().RoomId;
            return RedirectToAction("CheckIn", "RoomStay", new { roomId = firstRoomId, bookingId = booking.Id });
        }

        // If unallocated/no room allocated, redirect to room selection stay page with booking Id parameter
        // Let's find the first vacant room matching roomtype to return
        var vacantRoom = await _dbContext.Rooms
            .Include(r => r.RoomType)
            .Where(r => r.Status == RoomStatus.Vacant && r.IsActive)
            .OrderBy(r => booking.PreferredRoomTypeId.HasValue && r.RoomTypeId == booking.PreferredRoomTypeId.Value ? 0 : 1)
            .ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999)
            .ThenBy(r => r.RoomNumber)
            .FirstOrDefaultAsync();

        // The query above puts rooms of the booking's preferred type first (rank 0 against 1). It
        // then applies Index's DisplayOrder rule, then room number. With no preferred type every
        // room ranks 1, so only the display order applies.
        if (vacantRoom != null)
        {
            return RedirectToAction("CheckIn", "RoomStay", new { roomId = vacantRoom.Id, bookingId = booking.Id });
        }

        // Reached only when no active room is vacant at all.
        TempData["ErrorMessage"] = "No vacant room available to complete check-in. Please free up a room first.";
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Halls()
    {
        var halls = await _reservationService.GetHallsAsync();
        return View(halls);
    }

    [HttpGet]
    public async Task<IActionResult> EditHall(int id = 0)
    {
        // An id of 0, which is also the default when none is given, opens a blank hall form.
        if (id == 0) return View(new HallMaster());
        var hall = await _reservationService.GetHallByIdAsync(id);
        if (hall == null) return NotFound();
        return View(hall);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EditHall(HallMaster model)
    {
        // The same save call handles a new hall (id 0 from the GET) and an existing one.
        if (!ModelState.IsValid) return View(model);
        await _reservationService.SaveHallAsync(model);
        TempData["SuccessMessage"] = $"Hall '{model.HallName}' saved successfully.";
        return RedirectToAction(nameof(Halls));
    }
}
