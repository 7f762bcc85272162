/*
 * Manages function halls, room and hall availability, and reservation bookings over an EF Core
 * context, with halls tied to room records through RoomId. Hall listing and hall availability
 * first run a sync from the room master and then query. Room and hall availability, and the checks
 * in booking creation, all treat a non-cancelled, non-completed booking whose window overlaps the
 * requested one as a conflict. Creating a booking takes a number from the active financial year,
 * fixes up the dates, runs those overlap checks and throws before saving, then stores the booking
 * with its room allocations. Check-in and completion also change room status, and advance payments
 * are passed on to the shift service's cash tally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.ReservationManagement
{
    /// <summary>
    /// Each method saves its own changes through the shared context, so a caller never has to call
    /// SaveChanges afterwards.
    /// </summary>
    public class ReservationService : IReservationService
    {
        private readonly DALRONODbContext _dbContext;
        /// <summary>
        /// Supplies the active financial year and the running booking sequence that
        /// CreateReservationAsync uses to number bookings.
        /// </summary>
        private readonly IFinancialYearService _fyService;
        /// <summary>
        /// Used only to add advance deposits to a shift's cash collection. A failure there never
        /// undoes a saved booking.
        /// </summary>
        private readonly IShiftService _shiftService;

        public ReservationService(DALRONODbContext dbContext, IFinancialYearService fyService, IShiftService shiftService)
        {
            _dbContext = dbContext;
            _fyService = fyService;
            _shiftService = shiftService;
        }

        // --- Function Hall Master CRUD ---

        public async Task SyncHallsFromRoomMasterAsync()
        {
            // Awaited by GetHallsAsync and CheckHallsAvailabilityAsync before they read Halls, so
            // both work on hall rows that have just been synced from rooms.
            await DbInitializer.SyncHallsFromRoomsAsync(_dbContext);
        }

        public async Task<List<HallMaster>> GetHallsAsync()
        {
            await SyncHallsFromRoomMasterAsync();
            return await _dbContext.Halls
                .OrderBy(h => h.HallName)
                .ToListAsync();
        }

        public async Task<HallMaster?> GetHallByIdAsync(int id)
        {
            // FindAsync returns an entity already tracked by this context without a database
            // query, and returns null if no hall has this key.
            return await _dbContext.Halls.FindAsync(id);
        }

        public async Task<HallMaster> SaveHallAsync(HallMaster hall)
        {
            // A hall with no linked room first gets a function-hall Room of its own. It is saved
            // at once so the database-generated Id exists before it is copied into hall.RoomId.
            if (!hall.RoomId.HasValue)
            {
                // Picks the first room type whose name contains "Hall" or the Hindi term, and
                // falls back to the first room type of any kind. FirstAsync throws if there are no
                // room types at all.
                var hallRoomType = await _dbContext.RoomTypes.FirstOrDefaultAsync(rt => rt.Name.Contains("Hall") || rt.Name.Contains("हॉल"))
                                  ?? await _dbContext.RoomTypes.FirstAsync();

                var newRoom = new Room
                {
                    RoomNumber = string.IsNullOrWhiteSpace(hall.HallName) ? "Hall-" + Guid.NewGuid().ToString().Substring(0, 4) : hall.HallName,
                    RoomTypeId = hallRoomType.Id,
                    CurrentRatePerDay = hall.StandardRatePerDay,
                    BedCapacity = 2,
                    Floor = hall.Location,
                    BlockWing = "Main Block",
                    Status = RoomStatus.Available,
                    IsFunctionHall = true,
                    IsActive = hall.IsActive,
                    Remarks = hall.HallName
                };
                await _dbContext.Rooms.AddAsync(newRoom);
                await _dbContext.SaveChangesAsync();
                hall.RoomId = newRoom.Id;
            }

            // An Id of 0 means a new hall to insert. Any other Id is treated as an update, and the
            // stored row is looked up so that only the listed fields are copied onto it.
            if (hall.Id == 0)
            {
                await _dbContext.Halls.AddAsync(hall);
            }
            else
            {
                var existing = await _dbContext.Halls.FindAsync(hall.Id);
                if (existing == null) throw new ArgumentException("Hall not found");

                existing.HallName = hall.HallName;
                existing.HallNameHindi = hall.HallNameHindi;
                existing.Location = hall.Location;
                existing.SeatingCapacity = hall.SeatingCapacity;
                existing.StandardRatePerDay = hall.StandardRatePerDay;
                existing.CleaningChargeFixed = hall.CleaningChargeFixed;
                existing.SecurityDepositRequired = hall.SecurityDepositRequired;
                existing.HasAirConditioning = hall.HasAirConditioning;
                existing.HasAudioSystem = hall.HasAudioSystem;
                existing.HasStage = hall.HasStage;
                existing.IsActive = hall.IsActive;
                existing.Remarks = hall.Remarks;
                // Copies RoomId as well, so a room created above for a hall with no link gets tied
                // to the stored row.
                existing.RoomId = hall.RoomId;
            }
            await _dbContext.SaveChangesAsync();
            return hall;
        }

        // --- Availability Checks ---

        public async Task<List<RoomAvailabilityResult>> CheckRoomsAvailabilityAsync(DateTime fromDate, DateTime toDate, int? roomTypeId = null)
        {
            // 1. Fetch matching rooms
            var roomsQuery = _dbContext.Rooms.Include(r => r.RoomType).Where(r => r.IsActive);
            // A room type of null, 0 or below means no filter by type.
            if (roomTypeId.HasValue && roomTypeId.Value > 0)
            {
                roomsQuery = roomsQuery.Where(r => r.RoomTypeId == roomTypeId.Value);
            }
            // Rooms with a DisplayOrder of 0 or less sort after every ordered room, because they
            // get 999999. Ties are broken by room number.
            var allRooms = await roomsQuery.OrderBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999).ThenBy(r => r.RoomNumber).ToListAsync();

            // 2. Fetch conflicting reservation allocations
            var conflictingAllocations = await _dbContext.ReservationRoomAllocations
                .Include(a => a.ReservationBooking)
                .Where(a => a.ReservationBooking != null &&
                            a.ReservationBooking.Status != ReservationStatus.Cancelled && 
                            a.ReservationBooking.Status != ReservationStatus.Completed &&
                            a.FromDate < toDate && a.ToDate > fromDate)
                .ToListAsync();

            // Keeps one allocation per room for the message. The query has no ordering, so this
            // code does not decide which of several clashing bookings gets reported.
            var conflictingRoomIds = conflictingAllocations
                .GroupBy(a => a.RoomId)
                .ToDictionary(g => g.Key, g => g.First());

            // 2.1 Fetch conflicting function hall bookings (where the hall is linked to a room)
            var conflictingHallBookings = await _dbContext.Reservations
                .Include(b => b.Hall)
                .Where(b => b.Category == BookingCategory.FunctionHall &&
                            b.HallId != null &&
                            b.Hall != null && b.Hall.RoomId != null &&
                            b.Status != ReservationStatus.Cancelled &&
                            b.Status != ReservationStatus.Completed &&
                            b.CheckInDate < toDate && b.CheckOutDate > fromDate)
                .ToListAsync();

            var conflictingRoomIdsFromHalls = conflictingHallBookings
                .Where(b => b.Hall?.RoomId != null)
                .GroupBy(b => b.Hall!.RoomId!.Value)
                .ToDictionary(g => g.Key, g => g.First());

            // 3. Compile result
            var results = new List<RoomAvailabilityResult>();
            foreach (var rm in allRooms)
            {
                bool isAvailable = true;
                string? conflictDetails = null;

                // Direct room allocations are checked first. A room clashing in both ways reports
                // only the allocation.
                if (conflictingRoomIds.TryGetValue(rm.Id, out var alloc))
                {
                    isAvailable = false;
                    // Null-conditional access leaves a blank in the message rather than throwing
                    // if the booking navigation did not load.
                    conflictDetails = $"Booked: {alloc.ReservationBooking?.BookingNumberFormatted} ({alloc.ReservationBooking?.OrganizerName} - {alloc.ReservationBooking?.EventOrPurposeName})";
                }
                else if (conflictingRoomIdsFromHalls.TryGetValue(rm.Id, out var hbooking))
                {
                    isAvailable = false;
                    conflictDetails = $"Booked as Function Hall: {hbooking.BookingNumberFormatted} ({hbooking.OrganizerName} - {hbooking.EventOrPurposeName})";
                }

                results.Add(new RoomAvailabilityResult
                {
                    Room = rm,
                    IsAvailable = isAvailable,
                    ConflictingBookingDetails = conflictDetails
                });
            }

            return results;
        }

        /// <summary>
        /// A hall is unavailable if it has an overlapping hall booking, or if its linked room has
        /// an overlapping allocation, or if that room has a checked-in stay that overlaps. The
        /// checks run in that order, and the first one found supplies the message.
        /// </summary>
        public async Task<List<HallAvailabilityResult>> CheckHallsAvailabilityAsync(DateTime fromDate, DateTime toDate)
        {
            await SyncHallsFromRoomMasterAsync();
            // 1. Fetch matching halls
            var halls = await _dbContext.Halls
                .Where(h => h.IsActive)
                .OrderBy(h => h.HallName)
                .ToListAsync();

            // 1.1 Fetch conflicting reservation bookings (aggregate booking-level Hall check)
            var conflictingBookings = await _dbContext.Reservations
                .Where(b => b.Category == BookingCategory.FunctionHall &&
                            b.HallId != null &&
                            b.Status != ReservationStatus.Cancelled &&
                            b.Status != ReservationStatus.Completed &&
                            b.CheckInDate < toDate && b.CheckOutDate > fromDate)
                .ToListAsync();

            // Bookings with no hall are already filtered out in the query. The HallId filter here
            // repeats that so the null-forgiving access below cannot fail.
            var conflictDict = conflictingBookings
                .Where(b => b.HallId != null)
                .GroupBy(b => b.HallId!.Value)
                .ToDictionary(g => g.Key, g => g.First());

            // 1.2 Fetch linked room allocation conflicts
            var hallRoomIds = halls
                .Where(h => h.RoomId != null)
                .Select(h => h.RoomId!.Value)
                .ToList();

            var conflictingAllocations = await _dbContext.ReservationRoomAllocations
                .Include(a => a.ReservationBooking)
                .Where(a => hallRoomIds.Contains(a.RoomId) && a.ReservationBooking != null &&
                            a.ReservationBooking.Status != ReservationStatus.Cancelled &&
                            a.ReservationBooking.Status != ReservationStatus.Completed &&
                            a.FromDate < toDate && a.ToDate > fromDate)
                .ToListAsync();

            var roomConflictDict = conflictingAllocations
                .GroupBy(a => a.RoomId)
                .ToDictionary(g => g.Key, g => g.First());

            // 1.3 Fetch active room stays/check-ins for linked rooms
            var activeStays = await _dbContext.RoomStays
                .Include(s => s.GuestRegistration)
                .ThenInclude(r => r.GuestProfile)
                .Where(s => hallRoomIds.Contains(s.RoomId) && 
                            s.Status == StayBillingStatus.CheckedIn &&
                            s.ActualCheckInTime < toDate && s.ExpectedCheckOutTime > fromDate)
                .ToListAsync();

            var occupiedRoomDict = activeStays
                .GroupBy(s => s.RoomId)
                .ToDictionary(g => g.Key, g => g.First());

            // 2. Compile results
            var results = new List<HallAvailabilityResult>();
            foreach (var hall in halls)
            {
                bool isAvailable = true;
                string? conflictDetails = null;

                if (conflictDict.TryGetValue(hall.Id, out var booking))
                {
                    isAvailable = false;
                    conflictDetails = $"Booked: {booking.BookingNumberFormatted} ({booking.OrganizerName} - {booking.EventOrPurposeName})";
                }
                else
                {
                    // A hall with no linked room can only be blocked by a hall booking.
                    if (hall.RoomId.HasValue)
                    {
                        if (roomConflictDict.TryGetValue(hall.RoomId.Value, out var alloc))
                        {
                            isAvailable = false;
                            conflictDetails = $"Room Allocated: {alloc.ReservationBooking?.BookingNumberFormatted} ({alloc.ReservationBooking?.OrganizerName})";
                        }
                        else if (occupiedRoomDict.TryGetValue(hall.RoomId.Value, out var stay))
                        {
                            isAvailable = false;
                            var guestName = stay.GuestRegistration?.GuestProfile?.FullName;
                            // Shows the guest registration id. The name is blank when the
                            // registration or profile did not load.
                            conflictDetails = $"Room Occupied: Check-In #{stay.GuestRegistrationId} ({guestName})";
                        }
                    }
                }

                results.Add(new HallAvailabilityResult
                {
                    Hall = hall,
                    IsAvailable = isAvailable,
                    ConflictingBookingDetails = conflictDetails
                });
            }

            return results;
        }

        // --- Booking Actions & CRUD ---

        public async Task<ReservationBooking> CreateReservationAsync(ReservationBooking booking, List<int>? roomIdsToAllocate = null)
        {
            // The active year is read before a sequence number is taken. With no active year the
            // call throws, and nothing is numbered or saved.
            var activeFY = await _fyService.GetActiveAsync();
            if (activeFY == null)
            {
                throw new InvalidOperationException("No active Financial Year is configured. Please initialize FY first.");
            }

            // Get FY sequence number
            long fySeq = await _fyService.GetNextBookingNumberAsync();
            
            booking.FinancialYearId = activeFY.Id;
            // The long sequence is narrowed to int for storage. The formatted number below uses
            // the long value.
            booking.FySequenceNumber = (int)fySeq;
            // The year code loses its spaces and any "FY" before being embedded, and the sequence
            // is zero-padded to four digits: a code of "FY 2024-25" with sequence 7 gives
            // "DALRONO-RES-2024-25-0007".
            booking.BookingNumberFormatted = $"DALRONO-RES-{activeFY.YearCode.Replace(" ", "").Replace("FY", "")}-{fySeq:D4}";
            // Uses local server time, like the other timestamps in this service.
            booking.BookingTimestamp = DateTime.Now;

            // Compute days
            if (booking.CheckOutDate <= booking.CheckInDate)
                booking.CheckOutDate = booking.CheckInDate.AddDays(1);
            // Partial days round up: check-in at 10:00 and check-out at 14:00 two days later is
            // 2.17 days, which gives TotalDays = 3. The Max keeps the result at least 1.
            booking.TotalDays = Math.Max(1, (int)Math.Ceiling((booking.CheckOutDate - booking.CheckInDate).TotalDays));

            // If it is a hall booking, verify hall availability
            if (booking.Category == BookingCategory.FunctionHall && booking.HallId.HasValue)
            {
                // Uses the same half-open overlap and status exclusions as
                // CheckHallsAvailabilityAsync, so a booking that screen shows as free passes here
                // unless another booking is made in between.
                var hallConflict = await _dbContext.Reservations.AnyAsync(b =>
                    b.Category == BookingCategory.FunctionHall &&
                    b.HallId == booking.HallId &&
                    b.Status != ReservationStatus.Cancelled && b.Status != ReservationStatus.Completed &&
                    b.CheckInDate < booking.CheckOutDate && b.CheckOutDate > booking.CheckInDate);

                if (hallConflict)
                {
                    throw new InvalidOperationException("Selected Hall is already reserved for the chosen date range.");
                }

                // AUTO-CREATE ROOM ALLOCATION IF HALL IS LINKED TO A ROOM IN ROOMMASTER
                var selectedHall = await _dbContext.Halls.FindAsync(booking.HallId.Value);
                // When the hall is linked to a room, the booking also reserves that room at the
                // hall's standard daily rate. It is rejected if another live booking already holds
                // the room.
                if (selectedHall != null && selectedHall.RoomId.HasValue)
                {
                    var hallRoomId = selectedHall.RoomId.Value;
                    var isRoomAlreadyAllocated = await _dbContext.ReservationRoomAllocations.AnyAsync(a =>
                        a.RoomId == hallRoomId &&
                        a.ReservationBooking != null &&
                        a.ReservationBooking.Status != ReservationStatus.Cancelled && 
                        a.ReservationBooking.Status != ReservationStatus.Completed &&
                        a.FromDate < booking.CheckOutDate && a.ToDate > booking.CheckInDate);

                    if (isRoomAlreadyAllocated)
                    {
                        throw new InvalidOperationException("The room associated with this function hall is already booked for the selected dates.");
                    }

                    if (!booking.RoomAllocations.Any(a => a.RoomId == hallRoomId))
                    {
                        booking.RoomAllocations.Add(new ReservationRoomAllocation
                        {
                            RoomId = hallRoomId,
                            AgreedDailyRent = selectedHall.StandardRatePerDay,
                            FromDate = booking.CheckInDate,
                            ToDate = booking.CheckOutDate
                        });
                        // Raises the reserved count to cover the allocations so far and never
                        // lowers a larger count the caller set.
                        booking.ReservedRoomsCount = Math.Max(booking.ReservedRoomsCount, booking.RoomAllocations.Count);
                    }
                }
            }

            // Check and assign specific rooms if requested
            if (roomIdsToAllocate != null && roomIdsToAllocate.Any())
            {
                // The count comes from the requested list, not from the rooms found. A requested
                // id with no matching room is skipped by the query below yet still counted.
                booking.ReservedRoomsCount = roomIdsToAllocate.Count;
                var chosenRooms = await _dbContext.Rooms.Where(r => roomIdsToAllocate.Contains(r.Id)).ToListAsync();
                // Each room costs one query. The first clash throws before SaveChanges, so none of
                // this booking's allocations or its row reach the database.
                foreach (var rm in chosenRooms)
                {
                    // Check if this specific room is already booked
                    var isBooked = await _dbContext.ReservationRoomAllocations.AnyAsync(a =>
                        a.RoomId == rm.Id &&
                        a.ReservationBooking != null &&
                        a.ReservationBooking.Status != ReservationStatus.Cancelled && a.ReservationBooking.Status != ReservationStatus.Completed &&
                        a.FromDate < booking.CheckOutDate && a.ToDate > booking.CheckInDate);

                    if (isBooked)
                        throw new InvalidOperationException($"Room {rm.RoomNumber} is already booked for the selected date window.");

                    // The agreed rent is the room's current daily rate at booking time, so later
                    // rate changes do not alter this allocation.
                    booking.RoomAllocations.Add(new ReservationRoomAllocation
                    {
                        RoomId = rm.Id,
                        AgreedDailyRent = rm.CurrentRatePerDay,
                        FromDate = booking.CheckInDate,
                        ToDate = booking.CheckOutDate
                    });
                }
            }
            else if (booking.ReservedRoomsCount <= 0 && booking.Category == BookingCategory.Guest)
            {
                // Default to 1 room for guest lodgings
                booking.ReservedRoomsCount = 1;
            }

            await _dbContext.Reservations.AddAsync(booking);
            // The booking and its allocations are saved in one SaveChanges call before any cash is
            // recorded, so a cash failure below cannot stop the booking being stored.
            await _dbContext.SaveChangesAsync();

            // Record advance to cash tally
            if (booking.AdvanceDepositPaid > 0 && booking.ShiftId.HasValue)
            {
                try
                {
                    await _shiftService.RecordCollectionAsync(booking.ShiftId.Value, "ReservationAdvance", booking.AdvanceDepositPaid);
                }
                catch
                {
                    // Cash tally recording might fail if shift is closed, safe to continue
                }
            }

            return booking;
        }

        public async Task<List<ReservationBooking>> GetReservationsAsync(
            BookingCategory? category = null,
            ReservationStatus? status = null,
            DateTime? fromDate = null,
            DateTime? toDate = null)
        {
            var query = _dbContext.Reservations
                .Include(r => r.FinancialYear)
                .Include(r => r.Hall)
                .Include(r => r.PreferredRoomType)
                .Include(r => r.RoomAllocations)
                .ThenInclude(a => a.Room)
                .AsQueryable();

            if (category.HasValue)
                query = query.Where(r => r.Category == category.Value);

            if (status.HasValue)
                query = query.Where(r => r.Status == status.Value);

            // Both date filters look at check-in date only, so a stay that started before fromDate
            // and is still running is not included.
            if (fromDate.HasValue)
                query = query.Where(r => r.CheckInDate >= fromDate.Value.Date);

            if (toDate.HasValue)
                query = query.Where(r => r.CheckInDate <= toDate.Value.Date.AddDays(1).AddTicks(-1));

            // Results are newest first by booking time, not by stay date.
            return await query.OrderByDescending(r => r.BookingTimestamp).ToListAsync();
        }

        /// <summary>
        /// Returns only Confirmed bookings, so bookings already marked checked in are left out.
        /// Whole dates are compared: a stay from day 1 to day 3 is listed on days 1 and 2 but not
        /// day 3.
        /// </summary>
        public async Task<List<ReservationBooking>> GetActiveReservationsForDateAsync(DateTime date)
        {
            var targetDate = date.Date;
            return await _dbContext.Reservations
                .Include(r => r.FinancialYear)
                .Include(r => r.Hall)
                .Include(r => r.PreferredRoomType)
                .Include(r => r.RoomAllocations)
                .ThenInclude(a => a.Room)
                .ThenInclude(rm => rm.RoomType)
                .Where(r => r.Status == ReservationStatus.Confirmed &&
                            r.CheckInDate.Date <= targetDate && r.CheckOutDate.Date > targetDate)
                .OrderBy(r => r.CheckInDate)
                .ThenBy(r => r.BookingNumberFormatted)
                .ToListAsync();
        }

        /// <summary>
        /// Loads each allocated room's RoomType as well. GetReservationByNumberAsync stops at the
        /// room.
        /// </summary>
        public async Task<ReservationBooking?> GetReservationByIdAsync(long id)
        {
            return await _dbContext.Reservations
                .Include(r => r.FinancialYear)
                .Include(r => r.Hall)
                .Include(r => r.PreferredRoomType)
                .Include(r => r.RoomAllocations)
                .ThenInclude(a => a.Room)
                .ThenInclude(rm => rm.RoomType)
                .FirstOrDefaultAsync(r => r.Id == id);
        }

        public async Task<ReservationBooking?> GetReservationByNumberAsync(string bookingNumber)
        {
            // Needs an exact match on the full formatted number.
            return await _dbContext.Reservations
                .Include(r => r.FinancialYear)
                .Include(r => r.Hall)
                .Include(r => r.PreferredRoomType)
                .Include(r => r.RoomAllocations)
                .ThenInclude(a => a.Room)
                .FirstOrDefaultAsync(r => r.BookingNumberFormatted == bookingNumber);
        }

        /// <summary>
        /// Changes only the booking's own fields and leaves room records alone. Because every
        /// conflict query excludes Cancelled, the booking's rooms and hall become free for new
        /// bookings at once.
        /// </summary>
        public async Task<bool> CancelReservationAsync(long id, string reason, int cancelledByUserId)
        {
            var b = await _dbContext.Reservations.FindAsync(id);
            if (b == null) return false;

            b.Status = ReservationStatus.Cancelled;
            b.CancellationReason = reason;
            b.CancelledAt = DateTime.Now;

            await _dbContext.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// With no room given, every allocated room is marked occupied. With a room given, only
        /// that room is marked, and it is added as an allocation first if the booking does not have
        /// it.
        /// </summary>
        public async Task<bool> MarkCheckedInAsync(long id, int? allocatedRoomId = null)
        {
            var res = await _dbContext.Reservations
                .Include(r => r.RoomAllocations)
                .ThenInclude(a => a.Room)
                .FirstOrDefaultAsync(r => r.Id == id);
            if (res == null) return false;

            res.Status = ReservationStatus.CheckedIn;

            // Support specific walk-in room allocation if none found
            if (allocatedRoomId.HasValue && !res.RoomAllocations.Any(a => a.RoomId == allocatedRoomId.Value))
            {
                // The agreed tariff is split evenly over the reserved rooms: 3000 over 2 rooms
                // gives 1500 a day. A zero tariff or zero count gives 0, which also avoids
                // dividing by zero.
                decimal rent = res.TotalAgreedTariff > 0 && res.ReservedRoomsCount > 0 ? res.TotalAgreedTariff / res.ReservedRoomsCount : 0m;
                var room = await _dbContext.Rooms.FindAsync(allocatedRoomId.Value);
                res.RoomAllocations.Add(new ReservationRoomAllocation
                {
                    ReservationBookingId = res.Id,
                    RoomId = allocatedRoomId.Value,
                    Room = room,
                    AgreedDailyRent = rent,
                    FromDate = res.CheckInDate,
                    ToDate = res.CheckOutDate
                });
            }

            // Update associated rooms state
            foreach (var alloc in res.RoomAllocations.Where(a => !allocatedRoomId.HasValue || a.RoomId == allocatedRoomId.Value))
            {
                // Rooms loaded through the Include are used directly. The lookup covers a room
                // that did not load.
                var rm = alloc.Room ?? await _dbContext.Rooms.FindAsync(alloc.RoomId);
                if (rm != null)
                {
                    rm.Status = RoomStatus.Occupied;
                    rm.CurrentGuestName = res.OrganizerName;
                    // Check-in time is the moment of this call, while the expected check-out is
                    // the booking's planned date.
                    rm.CurrentCheckInTime = DateTime.Now;
                    rm.ExpectedCheckOutTime = res.CheckOutDate;
                    rm.UpdatedAt = DateTime.Now;
                }
            }

            await _dbContext.SaveChangesAsync();
            return true;
        }

        public async Task<bool> CompleteReservationAsync(long id)
        {
            var res = await _dbContext.Reservations
                .Include(r => r.RoomAllocations)
                .ThenInclude(a => a.Room)
                .FirstOrDefaultAsync(r => r.Id == id);
            if (res == null) return false;

            // Once Completed, the booking drops out of every conflict query in this service.
            res.Status = ReservationStatus.Completed;

            // Release associated rooms
            foreach (var alloc in res.RoomAllocations)
            {
                // Only rooms still Occupied move to UnderCleaning, so a room already set to
                // another status is left as it is. This depends on the Room navigation loaded by
                // the Include.
                if (alloc.Room != null && alloc.Room.Status == RoomStatus.Occupied)
                {
                    alloc.Room.Status = RoomStatus.UnderCleaning;
                    alloc.Room.CurrentGuestName = null;
                    alloc.Room.CurrentCheckInTime = null;
                    alloc.Room.ExpectedCheckOutTime = null;
                    alloc.Room.UpdatedAt = DateTime.Now;
                }
            }

            await _dbContext.SaveChangesAsync();
            return true;
        }

        public async Task<bool> RecordAdditionalAdvanceAsync(long reservationId, decimal additionalAmount, long? shiftId)
        {
            // Zero or negative amounts are rejected, as are missing or cancelled bookings.
            // Completed bookings still accept an advance.
            if (additionalAmount <= 0) return false;

            var b = await _dbContext.Reservations.FindAsync(reservationId);
            if (b == null || b.Status == ReservationStatus.Cancelled)
                return false;

            b.AdvanceDepositPaid += additionalAmount;
            // The new total is saved before the shift call, so the booking keeps the higher
            // advance even if the tally call fails. Only the added amount, not the total, goes to
            // the shift.
            await _dbContext.SaveChangesAsync();

            // Record cumulative advance to shift tally
            if (shiftId.HasValue)
            {
                try
                {
                    // Any exception here is discarded, and the method still reports success.
                    await _shiftService.RecordCollectionAsync(shiftId.Value, "ReservationAdvance", additionalAmount);
                }
                catch
                {
                    // Cash tally recording might fail if shift is closed, safe to continue
                }
            }

            return true;
        }
    }
}
