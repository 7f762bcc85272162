/*
 * Gathers everything the room details modal shows for one room and renders it as the
 * _RoomGuestDetailsModal partial. It loads the room with its type, then the stay to display: the
 * room's active stay, or else the newest stay of the room's current registration. It also finds a
 * reservation covering today, a stay checked out from this room today, and whether the current
 * user holds the CheckOut/Delete permission. These results, plus AC/TV flags taken from the room
 * type name, are combined into one RoomGuestModalViewModel.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Web.Models;
using DALRONO.Web.Services;

namespace DALRONO.Web.Controllers;

public partial class RoomStayController : Controller
{
    [HttpGet]
    public async Task<IActionResult> GuestDetails(int roomId)
    {
        // RoomType is loaded eagerly because its name feeds RoomTypeName and the AC/TV flags, and
        // its DefaultBedCapacity is the fallback bed count.
        var room = await _dbContext.Rooms
            .Include(r => r.RoomType)
            .FirstOrDefaultAsync(r => r.Id == roomId);

        // An unknown room id returns 404 with a ready HTML alert, so the modal body can show the
        // message directly.
        if (room == null)
            return NotFound("<div class='alert alert-danger m-3'>Room not found.</div>");

        // 1. Fetch active stay of the room
        var activeStay = await _dbContext.RoomStays
            .Include(s => s.GuestRegistration)
                .ThenInclude(gr => gr.GuestProfile)
            .Include(s => s.GuestRegistration)
                .ThenInclude(gr => gr.AccompanyingMembers)
            .Include(s => s.ExtraCharges)
            .FirstOrDefaultAsync(s => s.RoomId == roomId && s.Status == StayBillingStatus.Active);

        // If no active stay was found, fetch the latest stay of the room's current registration
        if (activeStay == null && room.CurrentRegistrationId.HasValue)
        {
            // This fallback filters by registration, not by status. Ordering by Id descending
            // picks the stay with the highest Id for that registration.
            activeStay = await _dbContext.RoomStays
                .Include(s => s.GuestRegistration)
                    .ThenInclude(gr => gr.GuestProfile)
                .Include(s => s.GuestRegistration)
                    .ThenInclude(gr => gr.AccompanyingMembers)
                .Include(s => s.ExtraCharges)
                .OrderByDescending(s => s.Id)
                .FirstOrDefaultAsync(s => s.GuestRegistrationId == room.CurrentRegistrationId.Value);
        }

        // 2. Fetch upcoming or same-day check-ins
        var today = DateTime.Today;
        // DateTime.Today is the server's local date at midnight, so "active" is judged against the
        // local calendar day.
        var activeReservations = await _reservationService.GetActiveReservationsForDateAsync(today);
        // A reservation matches when one of its room allocations is this room; only the first
        // match is used.
        var reservationBooking = activeReservations.FirstOrDefault(b => b.RoomAllocations.Any(a => a.RoomId == room.Id));

        // 3. Fetch today's checkouts
        var todaysCheckouts = await _roomStayService.GetTodayCheckedOutStaysAsync();
        // If the service returns several checked-out stays for this room, only the first one in
        // its order is shown.
        var todayCheckout = todaysCheckouts.FirstOrDefault(s => s.RoomId == room.Id);

        // 4. CheckOut delete (undo) permission
        var userId = GetCurrentUserId();
        // This permission gates both undo flags built below; without it neither can be true.
        var hasDeletePermission = await _userService.HasPermissionAsync(userId, "CheckOut", "Delete");

        // 5. Categorize room attributes
        bool hasAC = room.RoomType != null && room.RoomType.Name.Contains("AC", StringComparison.OrdinalIgnoreCase) && !room.RoomType.Name.Contains("Non-AC", StringComparison.OrdinalIgnoreCase);
        // Worked examples: "Deluxe AC" gives AC true and TV true; "Non-AC Fan Only" contains "AC"
        // but also "Non-AC", so AC is false, and "Fan Only" makes TV false. A null RoomType makes
        // both false.
        bool hasTV = room.RoomType != null && !room.RoomType.Name.Contains("Non-TV", StringComparison.OrdinalIgnoreCase) && !room.RoomType.Name.Contains("Fan Only", StringComparison.OrdinalIgnoreCase);

        // Status shows Booked only when the stored status is Available and a reservation matched;
        // otherwise the stored status is kept. Bed capacity uses the room value if it is above
        // zero, else the type default, else 2. Undo is offered only if the room is not Occupied,
        // or is occupied by the same registration as the checked-out stay.
        var model = new RoomGuestModalViewModel
        {
            RoomId = room.Id,
            RoomNumber = room.RoomNumber,
            DisplayOrder = room.DisplayOrder,
            Floor = room.Floor,
            RoomTypeId = room.RoomTypeId,
            RoomTypeName = room.RoomType?.Name ?? "Standard",
            RoomTypeNameHindi = room.RoomType?.NameHindi,
            BaseDailyRate = room.CurrentRatePerDay,
            BedCapacity = room.BedCapacity > 0 ? room.BedCapacity : (room.RoomType?.DefaultBedCapacity ?? 2),
            HasAC = hasAC,
            HasTV = hasTV,
            Status = reservationBooking != null && room.Status == Core.Entities.RoomStatus.Available ? Core.Entities.RoomStatus.Booked : room.Status,
            Remarks = room.Remarks,
            RemarksHindi = Helpers.HindiTranslationHelper.TranslateRemark(room.Remarks),
            ActiveStay = activeStay,
            Reservation = reservationBooking,
            LastCheckedOutToday = todayCheckout != null ? new TodayCheckOutItemDto
            {
                StayId = todayCheckout.Id,
                RoomId = todayCheckout.RoomId,
                RoomNumber = room.RoomNumber,
                RoomTypeName = room.RoomType?.Name ?? "Standard",
                GuestName = todayCheckout.GuestRegistration?.GuestProfile?.FullName ?? "Guest",
                Mobile = todayCheckout.GuestRegistration?.GuestProfile?.MobileNumber,
                RegNumber = todayCheckout.GuestRegistration?.RegistrationNumberFormatted ?? "",
                CheckInTime = todayCheckout.ActualCheckInTime,
                CheckOutTime = todayCheckout.ActualCheckOutTime ?? DateTime.Now,
                DaysStayed = todayCheckout.NumberOfDaysStayed,
                TotalBill = todayCheckout.NetTotalAmount,
                NetSettlement = todayCheckout.BalanceDueAtCheckout,
                PaymentMode = todayCheckout.CheckInPaymentMode ?? "Cash",
                CanUndo = hasDeletePermission && (room.Status != Core.Entities.RoomStatus.Occupied || room.CurrentRegistrationId == todayCheckout.GuestRegistrationId)
            } : null,
            CanUndoCheckOut = hasDeletePermission && todayCheckout != null && (room.Status != Core.Entities.RoomStatus.Occupied || room.CurrentRegistrationId == todayCheckout.GuestRegistrationId)
        };

        // The model always goes to the same partial; whether the stay, reservation and checkout
        // sections are empty is left to the view.
        return PartialView("_RoomGuestDetailsModal", model);
    }
}
