/*
 * Builds the front-desk room grid for one date. Today's arriving reservations become two lookups:
 * rooms already allocated, and per-type demand from bookings with no rooms yet. Rooms are loaded,
 * narrowed by the query filters and an optional date-range availability check, and joined to their
 * active stay, a fallback registration and any stay checked out that day. The lookups set each
 * card's shown status, notices and undo flag. The cards are then sorted and counted into a
 * TodayViewModel, so the lookups must exist before the cards are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Infrastructure.Data;
using DALRONO.Web.Helpers;
using DALRONO.Web.Models;

namespace DALRONO.Web.Controllers
{
    public partial class RoomStayController : Controller
    {

        /// <summary>
        /// Every parameter is optional; with none, the grid shows the current date, unfiltered, in
        /// display order. rangeStart and rangeEnd act only as a pair: with just one, availability
        /// uses the single target date and no rooms are dropped for it.
        /// </summary>
        public async Task<IActionResult> Today(DateTime? date = null, string? searchTerm = null, int? roomTypeId = null, decimal? minRate = null, decimal? maxRate = null, int? beds = null, string? floor = null, string? status = null, string? sortBy = null, bool? onlyOccupied = false, DateTime? rangeStart = null, DateTime? rangeEnd = null)
        {
            var targetDate = date ?? DateTime.Today;

            // 1. Fetch Today's New Arrivals (Pre-Rooming)
            var pending = await _dbContext.Reservations
                .Include(r => r.RoomAllocations).ThenInclude(ra => ra.Room)
                .Include(r => r.PreferredRoomType)
                .Where(r => r.CheckInDate.Date == targetDate.Date && 
                           (r.Status == ReservationStatus.Confirmed || r.Status == ReservationStatus.Pending))
                .OrderBy(r => r.Id)
                .ToListAsync();

            // Maps a room id to the reservation allocated to it today. Reservations are processed
            // in Id order, so when two hold the same room the higher Id overwrites the lower.
            var todayPreAllocatedMap = new Dictionary<int, ReservationBooking>();
            // Sums, per preferred room type id, the rooms asked for by today's reservations that
            // have no allocations yet; unallocated reservations without a preferred type add
            // nothing.
            var unallocDemand = new Dictionary<int, int>();

            // The Select also fills the two dictionaries above as a side effect, so they are
            // complete only once this ToList has run.
            var todayArrivals = pending.Select(r => {
                var isUnallocated = !r.RoomAllocations.Any();
                // Room count falls back in steps: ReservedRoomsCount 3 gives 3; 0 with two
                // allocations gives 2; 0 with none gives 1.
                var resCount = r.ReservedRoomsCount > 0 ? r.ReservedRoomsCount : (r.RoomAllocations.Any() ? r.RoomAllocations.Count : 1);

                if (!isUnallocated)
                {
                    foreach (var ra in r.RoomAllocations)
                    {
                        todayPreAllocatedMap[ra.RoomId] = r;
                    }
                }
                else
                {
                    if (r.PreferredRoomTypeId.HasValue)
                    {
                        int typeId = r.PreferredRoomTypeId.Value;
                        // Two unallocated reservations preferring type 4 with counts 2 and 1 leave
                        // unallocDemand[4] at 3.
                        unallocDemand[typeId] = (unallocDemand.ContainsKey(typeId) ? unallocDemand[typeId] : 0) + resCount;
                    }
                }

                return new TodayReservationDto
                {
                    BookingId = r.Id,
                    BookingNumber = r.BookingNumberFormatted,
                    Category = r.Category,
                    OrganizerName = r.OrganizerName,
                    ContactNumber = r.ContactNumber,
                    Purpose = r.EventOrPurposeName,
                    CheckInDate = r.CheckInDate,
                    CheckOutDate = r.CheckOutDate,
                    TotalDays = r.TotalDays,
                    IsUnallocated = isUnallocated,
                    ReservedRoomsCount = resCount,
                    PreferredRoomTypeId = r.PreferredRoomTypeId,
                    PreferredRoomTypeName = r.PreferredRoomType?.Name,
                    AllocatedRoomNumbers = r.RoomAllocations.Select(a => a.Room?.RoomNumber ?? "").Where(s => !string.IsNullOrEmpty(s)).ToList(),
                    AllocatedRoomIds = r.RoomAllocations.Select(a => a.RoomId).ToList(),
                    TotalAgreedTariff = r.TotalAgreedTariff,
                    AdvanceDepositPaid = r.AdvanceDepositPaid,
                    BalanceDue = r.BalanceDue
                };
            }).ToList();

            // 2. Query Rooms
            var roomsQuery = (await _dbContext.Rooms.Include(r => r.RoomType).ToListAsync()).AsEnumerable();
            // Enum.TryParse takes a member name or a numeric string and fails on null, so a
            // missing or unparsable status means no status filter.
            var hasStatusFilter = Enum.TryParse<RoomStatus>(status, out var parsedStatus);

            // All rooms are already in memory, so each filter narrows the previous result as LINQ
            // over objects.
            if (roomTypeId.HasValue) roomsQuery = roomsQuery.Where(r => r.RoomTypeId == roomTypeId.Value);
            // Either value may match: a room with BedCapacity 3 whose type defaults to 2 appears
            // for beds=3 and for beds=2.
            if (beds.HasValue) roomsQuery = roomsQuery.Where(r => r.BedCapacity == beds.Value || (r.RoomType != null && r.RoomType.DefaultBedCapacity == beds.Value));
            if (!string.IsNullOrWhiteSpace(floor)) roomsQuery = roomsQuery.Where(r => string.Equals(r.Floor, floor, StringComparison.OrdinalIgnoreCase));
            if (hasStatusFilter) roomsQuery = roomsQuery.Where(r => r.Status == parsedStatus);

            // occupiedRoomIds below comes from this list, so it reflects the type, beds, floor and
            // status filters but not the later range, rate or search filters.
            var allRooms = roomsQuery.ToList();

            // Fetch physical occupancy
            var occupiedRoomIds = allRooms.Where(r => r.Status == RoomStatus.Occupied).Select(r => r.Id).ToList();
            // Availability is looked up for the range when both its dates are given, else for
            // targetDate alone.
            var roomsForAvailabilityList = rangeStart.HasValue && rangeEnd.HasValue
                ? await _reservationService.CheckRoomsAvailabilityAsync(rangeStart.Value, rangeEnd.Value)
                : await _reservationService.CheckRoomsAvailabilityAsync(targetDate, targetDate.AddDays(1));
            // Keeps one availability entry per room id and drops ids of 0 or less; Item1 is
            // IsAvailable and Item2 the conflict details, both read again for each card.
            var roomAvailabilityMap = roomsForAvailabilityList.Where(r => r.Room.Id > 0)
                                                             .GroupBy(r => r.Room.Id)
                                                             .Select(g => g.First())
                                                             .ToDictionary(r => r.Room.Id, r => (r.IsAvailable, r.ConflictingBookingDetails));

            // Only with a full range are rooms removed, when they have no entry or IsAvailable is
            // false; without a range the map only feeds each card's availability fields.
            if (rangeStart.HasValue && rangeEnd.HasValue)
            {
                // Filter rooms by subsequent future returning bookings in exact check-in to check-out range
                allRooms = allRooms.Where(r => 
                    roomAvailabilityMap.ContainsKey(r.Id) && 
                    roomAvailabilityMap[r.Id].Item1 == true
                ).ToList();
            }

            if (minRate.HasValue) allRooms = allRooms.Where(r => r.CurrentRatePerDay >= minRate.Value).ToList();
            if (maxRate.HasValue) allRooms = allRooms.Where(r => r.CurrentRatePerDay <= maxRate.Value).ToList();

            // Stays are fetched only for rooms counted as Occupied, and grouped so each room id
            // maps to a single stay.
            var activeStays = (await _dbContext.RoomStays.Include(rs => rs.Room).Include(rs => rs.GuestRegistration).ThenInclude(gr => gr.GuestProfile)
                                            .Where(rs => rs.Status == StayBillingStatus.Active && occupiedRoomIds.Contains(rs.RoomId)).ToListAsync())
                                            .GroupBy(s => s.RoomId).ToDictionary(g => g.Key, g => g.First());

            // Rooms marked Occupied with no active stay but with a CurrentRegistrationId get that
            // registration loaded, so the card can still show the guest; with none, the query is
            // skipped.
            var orphanRegIds = allRooms.Where(r => r.Status == RoomStatus.Occupied && !activeStays.ContainsKey(r.Id) && r.CurrentRegistrationId.HasValue).Select(r => r.CurrentRegistrationId!.Value).ToList();
            var orphanRegs = orphanRegIds.Any() ? await _dbContext.GuestRegistrations.Include(g => g.GuestProfile).Where(g => orphanRegIds.Contains(g.Id)).ToDictionaryAsync(g => g.Id, g => g) : new Dictionary<long, GuestRegistration>();

            // Permission check
            var canUndoCheckOutPermission = await _userService.HasPermissionAsync(GetCurrentUserId(), "CheckOut", "Delete");

            // Fetch today's checked-out rooms (RoomStays checked out today in targetDate's calendar date)
            var todayCheckOuts = await _dbContext.RoomStays.Include(rs => rs.Room).ThenInclude(r => r.RoomType)
                                            .Include(rs => rs.GuestRegistration).ThenInclude(gr => gr.GuestProfile)
                                            .Where(rs => rs.Status == StayBillingStatus.CheckedOut &&
                                                         rs.ActualCheckOutTime.HasValue &&
                                                         rs.ActualCheckOutTime.Value.Date == targetDate.Date)
                                            .OrderBy(rs => rs.ActualCheckOutTime)
                                            .ToListAsync();

            // A row is undoable only with the CheckOut/Delete permission and when its room is
            // absent, not Occupied, or Occupied by the same registration; the reason names the
            // missing permission first.
            var todayCheckedOut = todayCheckOuts.Select(s => {
                var canUndoRow = s.Room == null || s.Room.Status != RoomStatus.Occupied || s.Room.CurrentRegistrationId == s.GuestRegistrationId;
                var isUndoable = canUndoCheckOutPermission && canUndoRow;
                var cannotUndoReason = !canUndoCheckOutPermission ? "Permission Denied: Role permission matrix does not permit undoing check-outs." : 
                                       !canUndoRow ? $"Room {s.Room?.RoomNumber} is currently occupied by another guest." : null;

                return new TodayCheckOutItemDto
                {
                    StayId = s.Id,
                    RoomId = s.RoomId,
                    RoomNumber = s.Room?.RoomNumber ?? "",
                    RoomTypeName = s.Room?.RoomType?.Name ?? "Standard",
                    GuestName = s.GuestRegistration?.GuestProfile?.FullName ?? "Guest",
                    Mobile = s.GuestRegistration?.GuestProfile?.MobileNumber,
                    RegNumber = s.GuestRegistration?.RegistrationNumberFormatted ?? "",
                    CheckInTime = s.ActualCheckInTime,
                    CheckOutTime = s.ActualCheckOutTime ?? DateTime.Now,
                    DaysStayed = s.NumberOfDaysStayed,
                    TotalBill = s.NetTotalAmount,
                    NetSettlement = s.BalanceDueAtCheckout,
                    PaymentMode = s.CheckInPaymentMode ?? "Cash",
                    CanUndo = isUndoable,
                    CannotUndoReason = cannotUndoReason
                };
            }).ToList();

            // Search runs after the range and rate filters and before cards and counts, so totals
            // and dropdown lists cover only matching rooms.
            if (!string.IsNullOrWhiteSpace(searchTerm)) {
                var term = searchTerm.Trim();
                // The trimmed term matches case-insensitively on room number, remarks, type name,
                // Hindi type name or stored guest name.
                allRooms = allRooms.Where(r => r.RoomNumber.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    (r.Remarks != null && r.Remarks.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
                    (r.RoomType != null && (r.RoomType.Name.Contains(term, StringComparison.OrdinalIgnoreCase) || (r.RoomType.NameHindi != null && r.RoomType.NameHindi.Contains(term, StringComparison.OrdinalIgnoreCase)))) ||
                    (r.CurrentGuestName != null && r.CurrentGuestName.Contains(term, StringComparison.OrdinalIgnoreCase))).ToList();
            }

            // BedCapacity falls back from the room's value to its type default, then to 2. The
            // card's CanUndoCheckOut needs the room Occupied by the registration that checked out,
            // unlike the list row above.
            var roomCards = allRooms.Select(r => {
                var activeStay = activeStays.ContainsKey(r.Id) ? activeStays[r.Id] : null;
                // todayCheckOuts is ordered by check-out time, so a room checked out twice that
                // day shows its earliest check-out.
                var checkedOutTodayStay = todayCheckOuts.FirstOrDefault(co => co.RoomId == r.Id);
                var guestProfile = activeStay?.GuestRegistration?.GuestProfile;
                if (guestProfile == null && r.CurrentRegistrationId.HasValue && orphanRegs.ContainsKey(r.CurrentRegistrationId.Value)) {
                    guestProfile = orphanRegs[r.CurrentRegistrationId.Value].GuestProfile;
                }

                // Features come from the type name: "Deluxe AC" gives HasAC true, "Non-AC Deluxe"
                // false. HasTV is true unless the name holds "Non-TV" or "Fan Only"; with no type
                // both are false.
                var hasAC_check = r.RoomType != null && r.RoomType.Name.Contains("AC", StringComparison.OrdinalIgnoreCase) && !r.RoomType.Name.Contains("Non-AC", StringComparison.OrdinalIgnoreCase);
                var hasTV_check = r.RoomType != null && !r.RoomType.Name.Contains("Non-TV", StringComparison.OrdinalIgnoreCase) && !r.RoomType.Name.Contains("Fan Only", StringComparison.OrdinalIgnoreCase);
                // Null when the room has no availability entry, so the view can tell unchecked
                // from unavailable.
                var rangeCheckResult = roomAvailabilityMap.ContainsKey(r.Id) ? roomAvailabilityMap[r.Id].Item1 : (bool?)null;
                var conflictDetails = roomAvailabilityMap.ContainsKey(r.Id) ? roomAvailabilityMap[r.Id].Item2 : null;

                var cardStatus = r.Status;
                // A room allocated today shows as Reserved only if stored as Available, but its
                // conflict details become the reservation summary whatever its status.
                if (todayPreAllocatedMap.TryGetValue(r.Id, out var reservedRes)) {
                    if (cardStatus == RoomStatus.Available) cardStatus = RoomStatus.Reserved;
                    conflictDetails = $"Reserved: {reservedRes.BookingNumberFormatted} ({reservedRes.OrganizerName} - {reservedRes.EventOrPurposeName})";
                }

                // Every room of a type with unallocated demand carries the same count: with 3
                // Deluxe rooms booked but not allocated, each Deluxe card shows 3.
                var unallocCount = r.RoomTypeId > 0 && unallocDemand.ContainsKey(r.RoomTypeId) ? unallocDemand[r.RoomTypeId] : 0;
                var catNotice = unallocCount > 0 ? $"Advance Booking: {unallocCount} {r.RoomType?.Name} room(s) reserved for today. Keep vacant!" : null;

                return new RoomCardItem {
                    RoomId = r.Id,
                    RoomNumber = r.RoomNumber,
                    DisplayOrder = r.DisplayOrder,
                    Floor = r.Floor,
                    RoomTypeId = r.RoomTypeId,
                    RoomTypeName = r.RoomType?.Name ?? "Standard",
                    RoomTypeNameHindi = r.RoomType?.NameHindi,
                    BaseDailyRate = r.CurrentRatePerDay,
                    BedCapacity = r.BedCapacity > 0 ? r.BedCapacity : (r.RoomType?.DefaultBedCapacity ?? 2),
                    HasAC = hasAC_check,
                    HasTV = hasTV_check,
                    Status = cardStatus,
                    Remarks = r.Remarks,
                    RemarksHindi = HindiTranslationHelper.TranslateRemark(r.Remarks),
                    IsAvailableForDateRange = rangeCheckResult,
                    DateRangeConflictDetails = conflictDetails,
                    UnallocatedCategoryReservedCount = unallocCount,
                    CategoryReservationNotice = catNotice,
                    GuestName = guestProfile?.FullName ?? r.CurrentGuestName,
                    GuestNameHindi = guestProfile?.FullNameHindi,
                    GuestMobile = guestProfile?.MobileNumber,
                    GuestPhotoBase64 = guestProfile?.PhotoBase64,
                    GuestMembers = r.CurrentGuestCount ?? activeStay?.GuestRegistration?.TotalMembers,
                    CheckInTime = r.CurrentCheckInTime ?? activeStay?.ActualCheckInTime,
                    ExpectedCheckOut = r.ExpectedCheckOutTime ?? activeStay?.ExpectedCheckOutTime,
                    RegistrationId = r.CurrentRegistrationId ?? activeStay?.GuestRegistrationId,
                    ActiveStayId = activeStay?.Id,
                    TodayCheckedOutStayId = checkedOutTodayStay?.Id,
                    TodayCheckedOutGuestName = checkedOutTodayStay?.GuestRegistration?.GuestProfile?.FullName,
                    TodayCheckedOutTime = checkedOutTodayStay?.ActualCheckOutTime,
                    CanUndoCheckOut = canUndoCheckOutPermission && checkedOutTodayStay != null && r.Status == RoomStatus.Occupied && r.CurrentRegistrationId == checkedOutTodayStay.GuestRegistrationId
                };
            }).ToList();

            // Without sortBy the value "roomNumber" matches no case and falls to the default
            // order.
            string resolvedSortBy = sortBy ?? "roomNumber";

            // DisplayOrder 0 or below sorts as 999999, so orders 5, 0, 2 come out 2, 5, 0.
            // Room-number sorts use GetRoomSortKey's Prefix then Full; roomNumberDesc reverses
            // only Prefix.
            var sorted = resolvedSortBy switch
            {
                "rateAsc" => roomCards.OrderBy(r => r.BaseDailyRate).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "rateDesc" => roomCards.OrderByDescending(r => r.BaseDailyRate).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "bedsAsc" => roomCards.OrderBy(r => r.BedCapacity).ThenBy(r => r.BaseDailyRate).ToList(),
                "bedsDesc" => roomCards.OrderByDescending(r => r.BedCapacity).ThenBy(r => r.BaseDailyRate).ToList(),
                "typeAsc" => roomCards.OrderBy(r => r.RoomTypeName).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "availableStatus" => roomCards.OrderBy(r => r.Status == RoomStatus.Available ? 0 : 1).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "occupiedStatus" => roomCards.OrderBy(r => r.Status == RoomStatus.Occupied ? 0 : 1).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "cleaningStatus" => roomCards.OrderBy(r => r.Status == RoomStatus.Cleaning ? 0 : 1).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "maintenanceStatus" => roomCards.OrderBy(r => r.Status == RoomStatus.Maintenance ? 0 : 1).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "reservedStatus" => roomCards.OrderBy(r => r.Status == RoomStatus.Reserved ? 0 : 1).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "acFirst" => roomCards.OrderByDescending(r => r.HasAC).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "floorAsc" => roomCards.OrderBy(r => r.Floor).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "roomNumberAsc" => roomCards.OrderBy(r => GetRoomSortKey(r.RoomNumber).Prefix).ThenBy(r => GetRoomSortKey(r.RoomNumber).Full).ToList(),
                "roomNumberDesc" => roomCards.OrderByDescending(r => GetRoomSortKey(r.RoomNumber).Prefix).ThenBy(r => GetRoomSortKey(r.RoomNumber).Full).ToList(),
                _ => roomCards.OrderBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ThenBy(r => GetRoomSortKey(r.RoomNumber).Prefix).ToList()
            };

            // Counts use the filtered rooms and stored status, except that a room allocated today
            // leaves the available count and joins the reserved one.
            var availableCount = allRooms.Count(r => r.Status == RoomStatus.Available && !todayPreAllocatedMap.ContainsKey(r.Id));
            var occupiedCount = allRooms.Count(r => r.Status == RoomStatus.Occupied);
            var cleaningCount = allRooms.Count(r => r.Status == RoomStatus.Cleaning);
            var maintenanceCount = allRooms.Count(r => r.Status == RoomStatus.Maintenance);
            var reservedCount = allRooms.Count(r => r.Status == RoomStatus.Reserved || todayPreAllocatedMap.ContainsKey(r.Id));

            // A missing user gives an empty manager name and no admin flag; admin needs the role
            // name "Admin" or "SuperAdmin".
            var currentUser = await _userService.GetUserByIdAsync(GetCurrentUserId());
            var currentUserName = currentUser?.FullName ?? "";
            bool isAdminUser =
                currentUser?.Role?.Name is "Admin" or "SuperAdmin";

            // Filters are echoed back for the form. Type and floor options come from the filtered
            // rooms, floors distinct and sorted; range dates are sent as yyyy-MM-dd strings.
            var vm = new TodayViewModel
            {
                SearchTerm = searchTerm,
                SortBy = resolvedSortBy,
                OnlyOccupied = onlyOccupied,
                RoomTypeIdFilter = roomTypeId,
                MinRateFilter = minRate,
                MaxRateFilter = maxRate,
                BedsFilter = beds,
                FloorFilter = floor,
                StatusFilter = hasStatusFilter ? (int)parsedStatus : null,
                Today = DateTime.Today,
                CurrentDate = targetDate,
                Rooms = sorted,
                TotalRooms = allRooms.Count,
                AvailableCount = availableCount,
                OccupiedCount = occupiedCount,
                CleaningCount = cleaningCount,
                MaintenanceCount = maintenanceCount,
                ReservedCount = reservedCount,
                IsAdmin = isAdminUser,
                CurrentManagerName = currentUserName,
                RoomTypesFilterList = allRooms.Where(r => r.RoomType != null).Select(r => r.RoomType!).DistinctBy(t => t.Id).Select(t => new SelectListItem(t.Name, t.Id.ToString())).ToList(),
                FloorsFilterList = allRooms.Where(r => !string.IsNullOrWhiteSpace(r.Floor))
                                           .Select(r => r.Floor!)
                                           .Distinct()
                                           .OrderBy(f => f)
                                           .Select((f, index) => new SelectListItem { Text = f, Value = f })
                                           .ToList(),
                TodayCheckOuts = todayCheckedOut,
                TodayArrivals = todayArrivals,
                RangeStart = rangeStart?.ToString("yyyy-MM-dd"),
                RangeEnd = rangeEnd?.ToString("yyyy-MM-dd")
            };

            return View(vm);
        }
    }
}
