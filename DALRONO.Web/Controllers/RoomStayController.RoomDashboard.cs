/*
 * Builds the room dashboard view model for one GET request. It loads every room with its type and
 * derives the price slider bounds, the category list and the floor list from that data. When a
 * date range is given, it marks each room available or not by checking reservation allocations and
 * active stays that overlap the range. It then narrows a copy of the room list with in-memory
 * filters and settles each card's shown status and guest details from active stays. Finally it
 * sorts the cards and fills the view model, whose counts come from the full room list.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Web.Models;
using DALRONO.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace DALRONO.Web.Controllers
{
    public partial class RoomStayController : Controller
    {
        /// <summary>
        /// Every filter parameter is optional and is applied only when set. A filter that is
        /// missing, zero, empty or "All" leaves the list untouched. Several filters chain as an
        /// AND, because each one wraps the previous Where.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> RoomDashboard(
            int? roomTypeId,
            int? beds,
            string? floor,
            string? status,
            string? searchRoomNo,
            DateTime? fromDate,
            DateTime? toDate,
            decimal? minRate,
            decimal? maxRate,
            bool onlyAvailableInDates = false,
            string? amenity = null,
            string? sortBy = "IndexAsc")
        {
            // 1. Fetch ALL active rooms first
            var allRooms = await _dbContext.Rooms
                .Include(r => r.RoomType)
                .OrderBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999)
                .ThenBy(r => r.RoomNumber)
                .ToListAsync();

            // Calculate Dynamic Price Range
            decimal dynamicMinRate = allRooms.Any() ? allRooms.Min(r => r.CurrentRatePerDay) : 0m;
            // With no rooms at all, the slider range falls back to 0 through 3000; otherwise it
            // spans the cheapest to the dearest current daily rate.
            decimal dynamicMaxRate = allRooms.Any() ? allRooms.Max(r => r.CurrentRatePerDay) : 3000m;
            // Keeps the slider's maximum strictly above its minimum. For example, if every room
            // costs 1500, min is 1500 and max becomes 2500.
            if (dynamicMaxRate <= dynamicMinRate) dynamicMaxRate = dynamicMinRate + 1000;

            // 2. Fetch ALL Active Room Types dynamically from DB
            var availableCategories = (await _dbContext.RoomTypes
                .Where(rt => rt.IsActive)
                .ToListAsync())
                .OrderBy(rt => rt.BaseRatePerDay).ThenBy(rt => rt.Name)
                .ToList();

            // 3. Fetch Available Floors dynamically
            var availableFloors = allRooms
                .Select(r => r.Floor)
                .Where(f => !string.IsNullOrEmpty(f))
                .Distinct()
                .OrderBy(f => f)
                .ToList();

            // 4. FETCH ACTIVE RESERVATIONS (Today & Future seamlessly) & ALLOCATIONS
            var todayReservations = await _reservationService.GetActiveReservationsForDateAsync(DateTime.Today);
            
            // Extract room-specific allocations for Today (Pre-Allocated)
            var todayPreAllocatedMap = new Dictionary<int, ReservationBooking>(); 
            var unallocDemand = new Dictionary<int, int>(); // RoomTypeId -> NumRooms
            // Projects today's active reservations, as returned by the reservation service, into
            // lightweight DTOs for the dashboard's reservation panel.
            var todayReservationDtos = todayReservations.Select(r => new TodayReservationDto
            {
                BookingId = r.Id,
                BookingNumber = r.BookingNumberFormatted,
                OrganizerName = r.OrganizerName,
                ContactNumber = r.ContactNumber,
                PreferredRoomTypeName = r.PreferredRoomType?.Name,
                ReservedRoomsCount = r.ReservedRoomsCount,
                CheckInDate = r.CheckInDate,
                CheckOutDate = r.CheckOutDate,
                Purpose = r.EventOrPurposeName
            }).ToList();

            // Calculate Room Availability Logic for the requested Date Range
            var roomAvailabilityMap = new Dictionary<int, (bool IsAvailable, string? Reason)>();
            // A range counts as requested if either end is given; the missing end is filled in
            // below.
            bool hasDateRange = fromDate.HasValue || toDate.HasValue;
            if (hasDateRange)
            {
                // Only the date part is kept. With no fromDate, the range starts today.
                DateTime rangeStart = (fromDate ?? DateTime.Today).Date;
                // With only fromDate set to day D, the range becomes D to D+1, which is a single
                // night.
                DateTime rangeEnd = (toDate ?? rangeStart.AddDays(1)).Date;
                // An inverted or zero-length range is widened to one night. For example, fromDate
                // D with toDate D-2 becomes D to D+1.
                if (rangeEnd <= rangeStart) rangeEnd = rangeStart.AddDays(1);

                // Find occupied/pre-allocated rooms overlapping this range
                var conflictingAllocations = await _dbContext.ReservationRoomAllocations
                    .Include(a => a.ReservationBooking)
                    .Where(a => a.ReservationBooking != null &&
                                a.ReservationBooking.Status != ReservationStatus.Cancelled && // Exclude Cancelled
                                a.ReservationBooking.Status != ReservationStatus.Completed && // Exclude Completed
                                a.FromDate < rangeEnd && a.ToDate > rangeStart)
                    .ToListAsync();

                // The overlap test above is half-open, so an allocation ending exactly on
                // rangeStart does not conflict. If a room has several conflicting allocations,
                // only the first one is kept for the reason text.
                var allocationMap = conflictingAllocations.GroupBy(a => a.RoomId).ToDictionary(g => g.Key, g => g.First());

                // Only stays with Active status count. Overlap is judged against the expected
                // checkout time, not an actual one, using the same half-open rule as allocations.
                var conflictingStays = await _dbContext.RoomStays
                    .Include(s => s.GuestRegistration).ThenInclude(g => g.GuestProfile)
                    .Where(s => s.Status == StayBillingStatus.Active && // Active/Running
                                s.ActualCheckInTime < rangeEnd && s.ExpectedCheckOutTime > rangeStart)
                    .ToListAsync();

                // One stay per room is kept; any further active stays for the same room are
                // dropped from the map.
                var stayMap = conflictingStays.GroupBy(s => s.RoomId).ToDictionary(g => g.Key, g => g.First());

                // Every room gets an entry, checked in order of precedence: a reservation
                // allocation wins over an active stay, which wins over Maintenance status. Only a
                // room that matches none of these is marked available.
                foreach (var r in allRooms)
                {
                    if (allocationMap.TryGetValue(r.Id, out var a))
                    {
                        var res = a.ReservationBooking;
                        // If the allocation has no loaded booking, the null-conditional parts
                        // render as empty text inside the message.
                        string reason = $"Reserved: {res?.BookingNumberFormatted} ({res?.OrganizerName} - {res?.EventOrPurposeName})";
                        roomAvailabilityMap[r.Id] = (false, reason);
                    }
                    else if (stayMap.TryGetValue(r.Id, out var s))
                    {
                        string guest = s.GuestRegistration?.GuestProfile?.FullName ?? "Guest";
                        // The month abbreviation follows the current thread culture.
                        string outDate = s.ExpectedCheckOutTime.ToString("dd-MMM");
                        string reason = $"Occupied by {guest} (Exp. Out: {outDate})";
                        roomAvailabilityMap[r.Id] = (false, reason);
                    }
                    else if (r.Status == RoomStatus.Maintenance)
                    {
                        roomAvailabilityMap[r.Id] = (false, "Under Maintenance");
                    }
                    else
                    {
                        roomAvailabilityMap[r.Id] = (true, null);
                    }
                }
            }

            // 5. Apply Filters in-memory soft (preserves N/A rooms in the grid)
            var filteredRooms = allRooms.AsEnumerable();

            // Filter by Search Room No or Category/Name
            if (!string.IsNullOrWhiteSpace(searchRoomNo))
            {
                // Trimming means a search of " 101 " still matches room 101.
                var term = searchRoomNo.Trim();
                // Case-insensitive substring match across the room number, remarks, both type
                // names and the room's stored current guest name. A room matching any one of these
                // is kept.
                filteredRooms = filteredRooms.Where(r =>
                    r.RoomNumber.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    (r.Remarks != null && r.Remarks.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
                    (r.RoomType != null && (r.RoomType.Name.Contains(term, StringComparison.OrdinalIgnoreCase) || r.RoomType.NameHindi.Contains(term, StringComparison.OrdinalIgnoreCase))) ||
                    (r.CurrentGuestName != null && r.CurrentGuestName.Contains(term, StringComparison.OrdinalIgnoreCase))
                );
            }

            // Filter by Category
            if (roomTypeId.HasValue && roomTypeId.Value > 0)
            {
                // Matches on the foreign key, so a room whose type was not loaded can still match.
                filteredRooms = filteredRooms.Where(r => r.RoomTypeId == roomTypeId.Value);
            }

            // Filter by Beds (soft inclusive)
            if (beds.HasValue && beds.Value > 0)
            {
                // Five or more beds is treated as one "5+" bucket. It also accepts rooms whose own
                // capacity is lower but whose type default is at least 5.
                if (beds.Value >= 5)
                {
                    filteredRooms = filteredRooms.Where(r => r.BedCapacity >= 5 || (r.RoomType != null && r.RoomType.DefaultBedCapacity >= 5));
                }
                else
                {
                    // Below five, only an exact BedCapacity match passes, with no fallback to the
                    // type default. For example, beds=2 keeps only rooms whose BedCapacity is 2.
                    filteredRooms = filteredRooms.Where(r => r.BedCapacity == beds.Value);
                }
            }

            // Filter by Amenity Preset
            if (!string.IsNullOrEmpty(amenity) && amenity != "All")
            {
                // Amenities are inferred only from substrings of the room type name; rooms with no
                // loaded type are always excluded here. An unrecognised amenity value matches no
                // case, so the list stays unfiltered.
                switch (amenity)
                {
                    case "AC":
                        // Because "Non-AC" itself contains "AC", names containing "Non-AC" must be
                        // excluded explicitly. For example, "Deluxe AC" passes and "Non-AC Double"
                        // does not.
                        filteredRooms = filteredRooms.Where(r => r.RoomType != null && r.RoomType.Name.Contains("AC", StringComparison.OrdinalIgnoreCase) && !r.RoomType.Name.Contains("Non-AC", StringComparison.OrdinalIgnoreCase));
                        break;
                    case "NonAC":
                        // "Fan" in a name is also treated as non-AC.
                        filteredRooms = filteredRooms.Where(r => r.RoomType != null && (r.RoomType.Name.Contains("Non-AC", StringComparison.OrdinalIgnoreCase) || r.RoomType.Name.Contains("Fan", StringComparison.OrdinalIgnoreCase)));
                        break;
                    case "TV":
                        // This is a negative test: any type not marked "Non-TV" or "Fan Only"
                        // counts as having a TV, including names that never mention TV.
                        filteredRooms = filteredRooms.Where(r => r.RoomType != null && !r.RoomType.Name.Contains("Non-TV", StringComparison.OrdinalIgnoreCase) && !r.RoomType.Name.Contains("Fan Only", StringComparison.OrdinalIgnoreCase));
                        break;
                    case "NonTV":
                        // This is the complement of the TV case for rooms with a loaded type.
                        filteredRooms = filteredRooms.Where(r => r.RoomType != null && (r.RoomType.Name.Contains("Non-TV", StringComparison.OrdinalIgnoreCase) || r.RoomType.Name.Contains("Fan Only", StringComparison.OrdinalIgnoreCase)));
                        break;
                    case "FanOnly":
                        filteredRooms = filteredRooms.Where(r => r.RoomType != null && r.RoomType.Name.Contains("Fan Only", StringComparison.OrdinalIgnoreCase));
                        break;
                    case "Dormitory":
                        // Hall types are grouped with dormitories.
                        filteredRooms = filteredRooms.Where(r => r.RoomType != null && (r.RoomType.Name.Contains("Dormitory", StringComparison.OrdinalIgnoreCase) || r.RoomType.Name.Contains("Hall", StringComparison.OrdinalIgnoreCase)));
                        break;
                    case "Family":
                        // A room qualifies by its own capacity of 3 or more, by a type default of
                        // 3 or more, or by "Family" in its type name.
                        filteredRooms = filteredRooms.Where(r => r.BedCapacity >= 3 || (r.RoomType != null && (r.RoomType.Name.Contains("Family", StringComparison.OrdinalIgnoreCase) || r.RoomType.DefaultBedCapacity >= 3)));
                        break;
                }
            }

            // Filter by Floor
            if (!string.IsNullOrEmpty(floor) && floor != "All")
            {
                // Exact, case-sensitive comparison against the stored floor string, matching the
                // values offered in availableFloors.
                filteredRooms = filteredRooms.Where(r => r.Floor == floor);
            }

            // Filter by Status
            if (!string.IsNullOrEmpty(status) && status != "All" && Enum.TryParse<DALRONO.Core.Entities.RoomStatus>(status, out var parsedStatus))
            {
                // The status string must parse to a RoomStatus member, so a name or a numeric
                // string works. An unparseable value silently skips this filter.
                filteredRooms = filteredRooms.Where(r => r.Status == parsedStatus);
            }

            // Filter by date range available-only
            if (hasDateRange && onlyAvailableInDates)
            {
                // Only has an effect when a date range was given, since the map is built only
                // then. It keeps rooms marked available, so reserved, occupied and maintenance
                // rooms drop out.
                filteredRooms = filteredRooms.Where(r => roomAvailabilityMap.TryGetValue(r.Id, out var info) && info.IsAvailable);
            }

            // Filter by Price Range
            if (minRate.HasValue && minRate.Value > dynamicMinRate)
            {
                // The minimum is applied only when it is above the cheapest room's rate. For
                // example, with a dynamic minimum of 500, minRate=500 is a no-op and minRate=800
                // filters.
                filteredRooms = filteredRooms.Where(r => r.CurrentRatePerDay >= minRate.Value);
            }
            // A maximum of zero or less is treated as unset. A maximum at or above the dearest
            // rate is also skipped, since it would exclude nothing.
            if (maxRate.HasValue && maxRate.Value > 0m && maxRate.Value < dynamicMaxRate)
            {
                filteredRooms = filteredRooms.Where(r => r.CurrentRatePerDay <= maxRate.Value);
            }

            // --- "Digitally Locked" Physical Vacancy Calculation ---
            // A room is only counted vacant if it is BOTH flagged Vacant AND has no Active session in the database
            var occupiedRoomIds = allRooms.Where(r => r.Status == RoomStatus.Occupied).Select(r => r.Id).ToList();
            // Active stays are loaded only for rooms flagged Occupied. Contains becomes an IN list
            // in the SQL query.
            var activeStays = await _dbContext.RoomStays
                .Include(s => s.GuestRegistration).ThenInclude(g => g.GuestProfile)
                .Where(s => occupiedRoomIds.Contains(s.RoomId) && s.Status == StayBillingStatus.Active)
                .ToListAsync();
            // Keyed by room id, keeping the first active stay per room. It drives both the status
            // override and the guest details on each card.
            var activeStaysMap = activeStays.GroupBy(s => s.RoomId).ToDictionary(g => g.Key, g => g.First());

            // --- Cross-Tab Fallback: Safely resolve guest names for Occupied rooms even if RoomStay was closed early ---
            var orphanRegIds = allRooms
                .Where(r => r.Status == RoomStatus.Occupied && r.CurrentRegistrationId.HasValue && !activeStaysMap.ContainsKey(r.Id))
                .Select(r => r.CurrentRegistrationId!.Value)
                .ToList();
            var orphanRegs = new Dictionary<long, GuestRegistration>();
            if (orphanRegIds.Any())
            {
                orphanRegs = await _dbContext.GuestRegistrations
                    .Include(g => g.GuestProfile)
                    .Where(g => orphanRegIds.Contains(g.Id))
                    .ToDictionaryAsync(g => g.Id, g => g);
            }
            // Today CheckOuts Query & Undo Permission
            var userId = GetCurrentUserId();
            // Decides whether the view may offer undoing today's checkouts, based on the current
            // user's "CheckOut"/"Delete" permission.
            var canUndoCheckOutPermission = await _userService.HasPermissionAsync(userId, "CheckOut", "Delete");

            // Today's completed checkouts feed a separate panel and are independent of the room
            // filters.
            var todayCheckOuts = await _roomStayService.GetTodayCheckedOutStaysAsync();
            // A stay with no recorded checkout time shows the current time instead.
            var todayCheckOutDtos = todayCheckOuts.Select(s => new TodayCheckOutItemDto
            {
                RoomId = s.RoomId,
                RoomNumber = s.Room?.RoomNumber ?? "-",
                GuestName = s.GuestRegistration?.GuestProfile?.FullName ?? "Guest",
                Mobile = s.GuestRegistration?.GuestProfile?.MobileNumber,
                CheckInTime = s.ActualCheckInTime,
                CheckOutTime = s.ActualCheckOutTime ?? DateTime.Now,
                DaysStayed = s.NumberOfDaysStayed,
                TotalBill = s.NetTotalAmount,
                RegNumber = s.GuestRegistration?.RegistrationNumberFormatted ?? "",
                StayId = s.Id
            }).ToList();

            // Map to Card Items
            var roomCards = filteredRooms.Select(r =>
            {
                var res = todayPreAllocatedMap.GetValueOrDefault(r.Id);
                // Without a date range, every card defaults to available with no conflict reason.
                var availInfo = roomAvailabilityMap.TryGetValue(r.Id, out var info) ? info : (IsAvailable: true, Reason: (string?)null);


                // 100% Physical Vacancy Locking: Overrule an outdated Occupied status if no session is running
                var resolvedStatus = r.Status;
                // A room flagged Occupied with no active stay in the database is shown as Vacant.
                // The stored status alone never makes a card show as occupied.
                if (r.Status == RoomStatus.Occupied && !activeStaysMap.ContainsKey(r.Id))
                {
                    resolvedStatus = RoomStatus.Vacant;
                }
                else if (r.Status != RoomStatus.Occupied)
                {
                    resolvedStatus = r.Status;
                }

                // Resolve guest details robustly
                string? resolvedGuestName = r.CurrentGuestName;
                // Card fields start from the values stored on the room row and are overwritten
                // below when live stay data exists. The mobile number has no room-level source, so
                // it starts empty.
                string? resolvedGuestMobile = null;
                long? resolvedRegId = r.CurrentRegistrationId;
                DateTime? resolvedChkIn = r.CurrentCheckInTime;
                DateTime? resolvedChkOut = r.ExpectedCheckOutTime;
                string? resolvedRemarks = r.Remarks;

                if (resolvedStatus == RoomStatus.Occupied)
                {
                    // Live stay data takes priority over the room's stored values. The name and
                    // mobile keep their earlier values only when the profile is missing.
                    if (activeStaysMap.TryGetValue(r.Id, out var activeStay))
                    {
                        resolvedGuestName = activeStay.GuestRegistration?.GuestProfile?.FullName ?? resolvedGuestName;
                        resolvedGuestMobile = activeStay.GuestRegistration?.GuestProfile?.MobileNumber ?? resolvedGuestMobile;
                        // Registration and times are taken from the stay unconditionally,
                        // replacing the room's stored values.
                        resolvedRegId = activeStay.GuestRegistrationId;
                        resolvedChkIn = activeStay.ActualCheckInTime;
                        resolvedChkOut = activeStay.ExpectedCheckOutTime;
                    }
                    else if (orphanRegs.TryGetValue(r.CurrentRegistrationId ?? 0, out var orphan))
                    {
                        resolvedGuestName = orphan.GuestProfile?.FullName ?? resolvedGuestName;
                        resolvedGuestMobile = orphan.GuestProfile?.MobileNumber ?? resolvedGuestMobile;
                        resolvedRegId = orphan.Id;
                        resolvedChkIn = orphan.CheckInDateTime;
                        resolvedChkOut = orphan.ExpectedCheckOutDateTime;
                    }
                    // Fallback for Legacy Migrated Tenants in Remarks
                    else if (!string.IsNullOrWhiteSpace(resolvedRemarks) && resolvedRemarks.Contains("Guest: "))
                    {
                        var parts = resolvedRemarks.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries);
                        var cleanedParts = parts.Where(p => !p.StartsWith("Guest: ") && !p.StartsWith("Phone: ")).ToArray();
                        resolvedRemarks = cleanedParts.Length > 0 ? string.Join(" | ", cleanedParts) : null;
                    }
                }

                // BedCapacity falls back to the type default, then to 1, when the room's own value
                // is zero or less. IsSpecialRoom is true when the type name contains "VIP",
                // "Deluxe" or "Suite" in any case.
                return new RoomCardItem
                {
                    RoomId = r.Id,
                    RoomNumber = r.RoomNumber,
                    Floor = r.Floor,
                    RoomTypeName = r.RoomType?.Name ?? "Standard",
                    RoomTypeNameHindi = r.RoomType?.NameHindi ?? "मानक कमरा",
                    Status = resolvedStatus,
                    GuestName = resolvedGuestName,
                    GuestMobile = resolvedGuestMobile,
                    RegistrationId = resolvedRegId,
                    CheckInTime = resolvedChkIn,
                    ExpectedCheckOut = resolvedChkOut,
                    Remarks = resolvedRemarks,
                    TodayAllocationInfo = res != null ? $"{res.OrganizerName} ({res.EventOrPurposeName})" : null,
                    TodayReservationId = res?.Id,
                    BaseDailyRate = r.CurrentRatePerDay,
                    BedCapacity = r.BedCapacity > 0 ? r.BedCapacity : (r.RoomType?.DefaultBedCapacity ?? 1),
                    IsSpecialRoom = r.RoomType?.Name?.Contains("VIP", StringComparison.OrdinalIgnoreCase) == true ||
                                    r.RoomType?.Name?.Contains("Deluxe", StringComparison.OrdinalIgnoreCase) == true ||
                                    r.RoomType?.Name?.Contains("Suite", StringComparison.OrdinalIgnoreCase) == true,
                    IsAvailableForDateRange = availInfo.IsAvailable,
                    DateRangeConflictDetails = availInfo.Reason,
                    DisplayOrder = r.DisplayOrder
                };
            }).ToList();

            // --- Optional UI Sorting ---
            sortBy = string.IsNullOrWhiteSpace(sortBy) ? "IndexAsc" : sortBy;
            // Unknown or blank sortBy values fall to the default branch, which orders by
            // DisplayOrder and then the GetRoomSortKey prefix. Rooms with a DisplayOrder of zero
            // or less are pushed after all ordered rooms by using 999999 in place of their order.
            // The RoomNo sorts order by the Prefix key and then the Full key from GetRoomSortKey,
            // with both keys reversed for descending. The Status options only move rooms of that
            // status to the front and keep display order within each group.
            roomCards = sortBy switch
            {
                "RoomNoAsc" => roomCards.OrderBy(r => GetRoomSortKey(r.RoomNumber).Prefix).ThenBy(r => GetRoomSortKey(r.RoomNumber).Full).ToList(),
                "RoomNoDesc" => roomCards.OrderByDescending(r => GetRoomSortKey(r.RoomNumber).Prefix).ThenByDescending(r => GetRoomSortKey(r.RoomNumber).Full).ToList(),
                "RateAsc" => roomCards.OrderBy(r => r.BaseDailyRate).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "RateDesc" => roomCards.OrderByDescending(r => r.BaseDailyRate).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "BedsDesc" => roomCards.OrderByDescending(r => r.BedCapacity).ThenByDescending(r => r.BaseDailyRate).ToList(),
                "BedsAsc" => roomCards.OrderBy(r => r.BedCapacity).ThenBy(r => r.BaseDailyRate).ToList(),
                "TypeAsc" => roomCards.OrderBy(r => r.RoomTypeName).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "StatusVacant" => roomCards.OrderBy(r => r.Status == RoomStatus.Vacant ? 0 : 1).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "StatusOccupied" => roomCards.OrderBy(r => r.Status == RoomStatus.Occupied ? 0 : 1).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "StatusCleaning" => roomCards.OrderBy(r => r.Status == RoomStatus.Cleaning ? 0 : 1).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "StatusMaintenance" => roomCards.OrderBy(r => r.Status == RoomStatus.Maintenance ? 0 : 1).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "StatusReserved" => roomCards.OrderBy(r => r.Status == RoomStatus.Reserved ? 0 : 1).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "AmenityAcFirst" => roomCards.OrderByDescending(r => r.HasAC).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                "FloorAsc" => roomCards.OrderBy(r => r.Floor).ThenBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ToList(),
                _ => roomCards.OrderBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ThenBy(r => GetRoomSortKey(r.RoomNumber).Prefix).ToList()
            };

            // Calculate Dashboard Counts based ON THE UNFILTERED LIST to keep KPI metrics stable
            var viewModel = new RoomDashboardViewModel
            {
                Rooms = roomCards,
                TodayReservations = todayReservationDtos,
                UnallocatedDemandPerRoomType = unallocDemand,
                
                // IN-MEMORY COUNT ENHANCEMENTS (Preserves N/A rooms)
                VacantCount = Math.Max(0, allRooms.Count(r => r.Status == RoomStatus.Vacant && !activeStaysMap.ContainsKey(r.Id)) - unallocDemand.Values.Sum()),
                OccupiedCount = allRooms.Count(r => r.Status == RoomStatus.Occupied),
                ReservedCount = allRooms.Count(r => r.Status == RoomStatus.Reserved) + unallocDemand.Values.Sum(),
                CleaningCount = allRooms.Count(r => r.Status == RoomStatus.Cleaning),
                MaintenanceCount = allRooms.Count(r => r.Status == RoomStatus.Maintenance),

                SelectedFloor = floor ?? "All",
                SelectedStatus = status ?? "All",
                AvailableFloors = availableFloors,
                SearchRoomNo = searchRoomNo,
                SelectedRoomTypeId = roomTypeId,
                AvailableCategories = availableCategories,
                SelectedBeds = beds,
                SelectedAmenity = amenity ?? "All",
                MinRate = dynamicMinRate,
                MaxRate = dynamicMaxRate,
                SelectedMinRate = minRate,
                SelectedMaxRate = maxRate,
                
                FromDate = fromDate,
                ToDate = toDate,
                OnlyAvailableInDates = onlyAvailableInDates,
                SelectedSortBy = sortBy,
                CanUndoCheckOut = canUndoCheckOutPermission,
                TodayCheckOuts = todayCheckOutDtos
            };

            // The view receives filtered, sorted cards together with the filter selections, so the
            // form can redisplay the current choices.
            return View(viewModel);
        }
    }
}
