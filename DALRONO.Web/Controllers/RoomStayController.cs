using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Web.Models;

namespace DALRONO.Web.Controllers;

public partial class RoomStayController : Controller
{
    private readonly DALRONODbContext _dbContext;
    private readonly IRoomStayService _roomStayService;
    private readonly IMasterDataService _masterDataService;
    private readonly IGuestService _guestService;
    private readonly IUserService _userService;
    private readonly IReservationService _reservationService;

    public RoomStayController(
        DALRONODbContext dbContext,
        IRoomStayService roomStayService,
        IMasterDataService masterDataService,
        IGuestService guestService,
        IUserService userService,
        IReservationService reservationService)
    {
        _dbContext = dbContext;
        _roomStayService = roomStayService;
        _masterDataService = masterDataService;
        _guestService = guestService;
        _userService = userService;
        _reservationService = reservationService;
    }

    private int GetCurrentUserId()
    {
        return HttpContext.Session.GetInt32("UserId") ?? HttpContext.Session.GetInt32("DALRONO_CurrentUserId") ?? 1;
    }

    public async Task<IActionResult> Index(
        string? searchRoomNo = null,
        int? roomTypeId = null,
        int? beds = null,
        string amenity = "All",
        string floor = "All",
        string status = "All",
        decimal? minRate = null,
        decimal? maxRate = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        bool onlyAvailableInDates = false,
        string? sortBy = "IndexAsc")
    {
        var roomTypes = await _masterDataService.GetRoomTypesAsync();
        var amenities = await _masterDataService.GetChargesAsync();

        var query = _dbContext.Rooms
            .Include(r => r.RoomType)
            .Where(r => r.IsActive);

        // 1. Floor Filter
        if (!string.Equals(floor, "All", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(r => r.Floor == floor);
        }

        // 2. Room Type Category Filter
        if (roomTypeId.HasValue && roomTypeId.Value > 0)
        {
            query = query.Where(r => r.RoomTypeId == roomTypeId.Value);
        }

        // 3. Custom Bed Capacity Filter
        if (beds.HasValue && beds.Value > 0)
        {
            query = query.Where(r => r.RoomType != null && r.RoomType.DefaultBedCapacity == beds.Value);
        }

        // 4. Search Room No Filter
        if (!string.IsNullOrWhiteSpace(searchRoomNo))
        {
            var term = searchRoomNo.Trim().ToLowerInvariant();
            query = query.Where(r => r.RoomNumber.ToLower().Contains(term) ||
                                     (r.RoomType != null && r.RoomType.Name.ToLower().Contains(term)) ||
                                     (r.Remarks != null && r.Remarks.ToLower().Contains(term)));
        }

        // 5. Free Text Amenity Filter
        if (!string.Equals(amenity, "All", StringComparison.OrdinalIgnoreCase))
        {
            var amenityTerm = amenity.Trim().ToLowerInvariant();
            query = query.Where(r => (r.Remarks != null && r.Remarks.ToLower().Contains(amenityTerm)) ||
                                     (r.RoomType != null && r.RoomType.Name.Contains("AC") && !r.RoomType.Name.Contains("Non-AC") && amenityTerm == "ac") ||
                                     (r.RoomType != null && r.RoomType.Name.ToLower().Contains("geyser") && amenityTerm == "geyser") ||
                                     (r.RoomType != null && r.RoomType.Name.ToLower().Contains("cooler") && amenityTerm == "cooler"));
        }

        // 6. Custom Room Status Filter
        if (!string.Equals(status, "All", StringComparison.OrdinalIgnoreCase))
        {
            switch (status)
            {
                case "Vacant": query = query.Where(r => r.Status == RoomStatus.Vacant); break;
                case "Occupied": query = query.Where(r => r.Status == RoomStatus.Occupied); break;
                case "Reserved": query = query.Where(r => r.Status == RoomStatus.Reserved); break;
                case "Cleaning": query = query.Where(r => r.Status == RoomStatus.Cleaning); break;
                case "Maintenance": query = query.Where(r => r.Status == RoomStatus.Maintenance); break;
                case "OutOfService": query = query.Where(r => r.Status == RoomStatus.OutOfService); break;
            }
        }

        // 7. Price Range Filter
        if (minRate.HasValue && minRate.Value >= 0)
        {
            query = query.Where(r => r.CurrentRatePerDay >= minRate.Value);
        }
        if (maxRate.HasValue && maxRate.Value > 0)
        {
            query = query.Where(r => r.CurrentRatePerDay <= maxRate.Value);
        }

        // 8. Date Availability Filter (Conflict Check with Stays and Reservations)
        if (fromDate.HasValue && toDate.HasValue && onlyAvailableInDates)
        {
            var startDate = fromDate.Value.Date;
            var endDate = toDate.Value.Date;

            var occupiedRoomIds = await _dbContext.RoomStays
                .Where(st => (st.Status == StayBillingStatus.Active || st.Status == StayBillingStatus.ExtendedOverstay ||
                             ((st.Status == StayBillingStatus.CheckedOut || st.Status == StayBillingStatus.Settled ||
                               st.Status == StayBillingStatus.RefundPending || st.Status == StayBillingStatus.RefundCompleted)
                              && (st.ActualCheckOutTime == null || st.ActualCheckOutTime > DateTime.Now))) &&
                            (startDate < st.ActualCheckInTime.Date.AddDays(Math.Max(1, st.NumberOfDaysStayed)).AddHours(12) &&
                             endDate > st.ActualCheckInTime.Date.AddHours(12)))
                .Select(st => st.RoomId)
                .Distinct()
                .ToListAsync();

            query = query.Where(r => !occupiedRoomIds.Contains(r.Id));
        }

        var filteredRooms = await query.ToListAsync();

        // 9. Sorting
        filteredRooms = sortBy switch
        {
            "IndexDesc" => filteredRooms.OrderByDescending(r => r.DisplayOrder).ToList(),
            "RoomNoAsc" => filteredRooms.OrderBy(r => GetRoomSortKey(r.RoomNumber).Prefix).ThenBy(r => r.RoomNumber).ToList(),
            "RoomNoDesc" => filteredRooms.OrderByDescending(r => GetRoomSortKey(r.RoomNumber).Prefix).ThenByDescending(r => r.RoomNumber).ToList(),
            "RateAsc" => filteredRooms.OrderBy(r => r.CurrentRatePerDay).ToList(),
            "RateDesc" => filteredRooms.OrderByDescending(r => r.CurrentRatePerDay).ToList(),
            "StatusAsc" => filteredRooms.OrderBy(r => r.Status).ThenBy(r => GetRoomSortKey(r.RoomNumber).Prefix).ToList(),
            "StatusDesc" => filteredRooms.OrderByDescending(r => r.Status).ThenBy(r => GetRoomSortKey(r.RoomNumber).Prefix).ToList(),
            "FloorAsc" => filteredRooms.OrderBy(r => r.Floor).ThenBy(r => GetRoomSortKey(r.RoomNumber).Prefix).ToList(),
            "FloorDesc" => filteredRooms.OrderByDescending(r => r.Floor).ThenBy(r => GetRoomSortKey(r.RoomNumber).Prefix).ToList(),
            _ => filteredRooms.OrderBy(r => r.DisplayOrder).ToList() // Default: Index Asc (Room No)
        };

        // Populate Guest Summary Info for occupied/reserved rooms
        var activeStays = await _dbContext.RoomStays
            .Include(st => st.GuestRegistration)
            .ThenInclude(gr => gr!.GuestProfile)
            .Where(st => st.Status == StayBillingStatus.Active || st.Status == StayBillingStatus.ExtendedOverstay)
            .ToListAsync();

        var activeReservations = await _dbContext.Reservations
            .Where(r => r.Status == ReservationStatus.CheckedIn &&
                        r.CheckInDate.Date <= DateTime.Now.Date.AddDays(r.TotalDays > 0 ? r.TotalDays : 1))
            .ToListAsync();

        var todayDateVal = DateTime.Now.Date;
        foreach (var fr in filteredRooms)
        {
            var stay = activeStays.FirstOrDefault(s => s.RoomId == fr.Id);
            if (stay != null && stay.GuestRegistration != null && stay.GuestRegistration.GuestProfile != null)
            {
                fr.CurrentGuestName = stay.GuestRegistration.GuestProfile.FullName;
                fr.ActiveGuestPhoto = stay.GuestRegistration.GuestProfile.PhotoBase64;
                fr.CurrentCheckInTime = stay.ActualCheckInTime;
                fr.ExpectedCheckOutTime = stay.ExpectedCheckOutTime;
                fr.ActiveRegistrationNumber = stay.GuestRegistration.RegistrationNumberFormatted;
                fr.CurrentRegistrationId = stay.GuestRegistrationId;

                // Check Occupancy / Deposit Due Status
                bool hasRegAdvance = stay.AdvancePaid > 0;
                bool hasNotBeenPaidAdvance = false;
                if (!hasRegAdvance)
                {
                    var matchRes = activeReservations.FirstOrDefault(r =>
                        (!string.IsNullOrWhiteSpace(r.IdProofNumber) && r.IdProofNumber == stay.GuestRegistration.GuestProfile.IdNumber) ||
                        (!string.IsNullOrWhiteSpace(r.ContactNumber) && r.ContactNumber == stay.GuestRegistration.GuestProfile.MobileNumber));
                    if (matchRes != null && matchRes.AdvanceDepositPaid <= 0)
                    {
                        hasNotBeenPaidAdvance = true;
                    }
                }
                fr.RecurringAlert = (stay.Status == StayBillingStatus.ExtendedOverstay || hasRegAdvance || hasNotBeenPaidAdvance) ? "DEPOSIT DUE" : "NORMAL";
                continue;
            }

            // Check direct reservation allocation details if room is occupied or reserved
            if (fr.Status == RoomStatus.Occupied || fr.Status == RoomStatus.Reserved)
            {
                var resMatch = activeReservations.FirstOrDefault(r => r.PreferredRoomTypeId == fr.RoomTypeId);
                if (resMatch != null)
                {
                    fr.CurrentGuestName = resMatch.OrganizerName;
                    fr.CurrentCheckInTime = resMatch.CheckInDate;
                    fr.ExpectedCheckOutTime = resMatch.CheckInDate.AddDays(Math.Max(1, resMatch.TotalDays));
                    fr.ActiveRegistrationNumber = resMatch.BookingNumberFormatted;

                    bool isDemoRoom = string.Equals(fr.RoomNumber, "Demo", StringComparison.OrdinalIgnoreCase);
                    bool isOvertime = todayDateVal > resMatch.CheckInDate.AddDays(Math.Max(1, resMatch.TotalDays)).Date;
                    bool needsDeposit = resMatch.AdvanceDepositPaid <= 0;

                    fr.RecurringAlert = (isOvertime || needsDeposit || isDemoRoom) ? "DEPOSIT DUE" : "NORMAL";
                    continue;
                }
            }

            // Fallback: the demo room is always flagged
            if (string.Equals(fr.RoomNumber, "Demo", StringComparison.OrdinalIgnoreCase))
            {
                fr.RecurringAlert = "DEPOSIT DUE";
            }
        }

        var viewModel = new RoomStayIndexViewModel
        {
            Rooms = filteredRooms,
            RoomTypes = roomTypes,
            Amenities = amenities,
            SearchRoomNo = searchRoomNo,
            SelectedRoomTypeId = roomTypeId,
            Beds = beds,
            SelectedAmenity = amenity,
            SelectedFloor = floor,
            SelectedStatus = status,
            MinRate = minRate,
            MaxRate = maxRate,
            FromDate = fromDate,
            ToDate = toDate,
            OnlyAvailableInDates = onlyAvailableInDates,
            SortBy = sortBy,
            TotalRooms = filteredRooms.Count,
            VacantRooms = filteredRooms.Count(r => r.Status == RoomStatus.Vacant),
            OccupiedRooms = filteredRooms.Count(r => r.Status == RoomStatus.Occupied),
            ReservedRooms = filteredRooms.Count(r => r.Status == RoomStatus.Reserved),
            CleaningRooms = filteredRooms.Count(r => r.Status == RoomStatus.Cleaning),
            MaintenanceRooms = filteredRooms.Count(r => r.Status == RoomStatus.Maintenance),
            OutOfServiceRooms = filteredRooms.Count(r => r.Status == RoomStatus.OutOfService),
            TotalHotelRooms = await _dbContext.Rooms.CountAsync(r => r.IsActive)
        };

        return View(viewModel);
    }

    // GET: /RoomStay/CheckIn?roomId=5
    [HttpGet]
    public async Task<IActionResult> CheckIn(int roomId, long? guestRegistrationId = null, [FromQuery(Name = "bookingId")] long? reservationId = null)
    {
        var room = await _dbContext.Rooms
            .Include(r => r.RoomType)
            .FirstOrDefaultAsync(r => r.Id == roomId);

        if (room == null)
        {
            TempData["ErrorMessage"] = "Room not found.";
            return RedirectToAction(nameof(Index));
        }

        if (room.Status == RoomStatus.Occupied)
        {
            TempData["ErrorMessage"] = $"Room {room.RoomNumber} is already occupied.";
            return RedirectToAction(nameof(Index));
        }

        // Load additional charges from master
        var extraBedCharge = await _dbContext.AdditionalCharges
            .FirstOrDefaultAsync(c => c.ChargeCode == "EXTBED" && c.IsActive);
        decimal extraBedRate = extraBedCharge?.DefaultRate ?? 100m;

        var parking2W = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "PARK_2W");
        var parking4W = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "PARK_4W");
        decimal rate2W = parking2W?.DefaultRate ?? 30m;
        decimal rate4W = parking4W?.DefaultRate ?? 80m;

        var secDeposit = await _dbContext.AdditionalCharges
            .FirstOrDefaultAsync(c => c.ChargeCode == "SEC_DEP" && c.IsActive);
        decimal stdSecDeposit = room.RoomType != null && room.RoomType.DefaultSecurityDeposit > 0 ? room.RoomType.DefaultSecurityDeposit : (secDeposit?.DefaultRate ?? 500m);

        var vm = new CheckInViewModel
        {
            RoomId = room.Id,
            RoomNumber = room.RoomNumber,
            RoomTypeName = room.RoomType?.Name ?? "Standard",
            StandardDailyRate = room.CurrentRatePerDay,
            AgreedDailyRate = room.CurrentRatePerDay,
            EstimatedDays = 1,
            AdvanceDeposit = room.CurrentRatePerDay,
            StandardSecurityDeposit = stdSecDeposit,
            RefundableSecurityDeposit = stdSecDeposit,
            GuestRegistrationId = guestRegistrationId ?? 0,
            ReservationId = reservationId,
            ExtraBedDailyRate = extraBedRate,
            RateTwoWheeler = rate2W,
            RateFourWheeler = rate4W,
            AvailableCharges = new List<ChargeOptionItem>
            {
                new ChargeOptionItem { Code = "EXTBED", Name = extraBedCharge?.ChargeName ?? "Extra Bed / Mattress", Amount = extraBedRate, IsSelected = false }
            }
        };

        // 🔗 Pre-fill from Reservation if came from Advance Reservation
        if (reservationId.HasValue && reservationId.Value > 0)
        {
            var res = await _dbContext.Reservations
                .Include(r => r.PreferredRoomType)
                .Include(r => r.RoomAllocations)
                .FirstOrDefaultAsync(r => r.Id == reservationId.Value);

            if (res != null)
            {
                vm.ReservationId = res.Id;
                if (res.TotalDays > 0)
                {
                    vm.EstimatedDays = res.TotalDays;
                }
                if (res.AdvanceDepositPaid > 0)
                {
                    vm.AdvanceDeposit = res.AdvanceDepositPaid;
                }
                if (res.SecurityDepositPaid > 0)
                {
                    vm.RefundableSecurityDeposit = res.SecurityDepositPaid;
                }

                // If guest is not linked, try to find linked registration via ContactNumber or auto-register
                if (vm.GuestRegistrationId <= 0)
                {
                    GuestRegistration? linkedReg = null;
                    if (!string.IsNullOrWhiteSpace(res.ContactNumber))
                    {
                        linkedReg = await _dbContext.GuestRegistrations
                            .Include(gr => gr.GuestProfile)
                            .Where(gr => gr.GuestProfile != null && gr.GuestProfile.MobileNumber == res.ContactNumber)
                            .OrderByDescending(gr => gr.Id)
                            .FirstOrDefaultAsync();
                    }

                    if (linkedReg == null && !string.IsNullOrWhiteSpace(res.OrganizerName))
                    {
                        try
                        {
                            var autoProfile = new GuestProfile
                            {
                                FullName = res.OrganizerName,
                                FatherOrHusbandName = "N/A",
                                MobileNumber = !string.IsNullOrWhiteSpace(res.ContactNumber) ? res.ContactNumber! : "0000000000",
                                City = !string.IsNullOrWhiteSpace(res.City) ? res.City : "Alwar",
                                PermanentAddress = !string.IsNullOrWhiteSpace(res.FullAddress) ? res.FullAddress : "Local Address",
                                IdNumber = !string.IsNullOrWhiteSpace(res.IdProofNumber) ? res.IdProofNumber : "N/A",
                                IdType = IdProofType.AadhaarCard
                            };

                            var autoReg = new GuestRegistration
                            {
                                MaleCount = Math.Max(1, res.ApproximateAttendees),
                                FemaleCount = 0,
                                ChildrenCount = 0,
                                PurposeOfVisit = !string.IsNullOrWhiteSpace(res.EventOrPurposeName) ? res.EventOrPurposeName : "Advance Room Booking",
                                ComingFrom = !string.IsNullOrWhiteSpace(res.City) ? res.City : "Local",
                                GoingTo = "Alwar",
                                VehicleType = "None",
                                RegisteredByUserId = GetCurrentUserId()
                            };

                            linkedReg = await _guestService.RegisterGuestAsync(autoReg, autoProfile);
                        }
                        catch
                        {
                            // Failsafe
                        }
                    }

                    if (linkedReg != null)
                    {
                        vm.GuestRegistrationId = linkedReg.Id;
                        vm.SelectedGuestSummary = $"{linkedReg.RegistrationNumberFormatted} - {linkedReg.GuestProfile?.FullName} (Ph: {linkedReg.GuestProfile?.MobileNumber})";
                        vm.SelectedGuestName = linkedReg.GuestProfile?.FullName ?? "Unknown";
                        vm.SelectedGuestMobile = linkedReg.GuestProfile?.MobileNumber ?? "-";
                        vm.VehicleType = "None";
                        vm.VehicleNumber = "";
                        vm.ParkingDailyRate = 0m;
                    }
                    else
                    {
                        vm.SelectedGuestSummary = $"Reservation #{res.BookingNumberFormatted} - {res.OrganizerName} (Ph: {res.ContactNumber})";
                    }
                }
            }
        }

        // 🔗 Pre-fill Guest directly from Registration Counter
        if (guestRegistrationId.HasValue && guestRegistrationId.Value > 0)
        {
            var reg = await _dbContext.GuestRegistrations
                .Include(r => r.GuestProfile)
                .Include(r => r.AccompanyingMembers)
                .FirstOrDefaultAsync(r => r.Id == guestRegistrationId.Value);

            if (reg != null)
            {
                vm.GuestRegistrationId = reg.Id;
                vm.SelectedGuestRegNo = reg.RegistrationNumberFormatted;
                vm.SelectedGuestName = reg.GuestProfile?.FullName ?? "Unknown";
                vm.SelectedGuestMobile = reg.GuestProfile?.MobileNumber ?? "-";
                vm.SelectedGuestPhotoBase64 = reg.GuestProfile?.PhotoBase64;
                vm.SelectedGuestTotalMembers = reg.TotalMembers;
                vm.SelectedGuestTravelDetails = $"{reg.ComingFrom} → {reg.GoingTo} ({reg.PurposeOfVisit})";
                vm.SelectedGuestSummary = $"{reg.RegistrationNumberFormatted} - {reg.GuestProfile?.FullName} (Ph: {reg.GuestProfile?.MobileNumber})";

                // Auto-check parking if the registration had vehicle
                vm.VehicleType = reg.VehicleType ?? "None";
                vm.VehicleNumber = reg.VehicleNumber ?? "";
                vm.ParkingDailyRate = vm.VehicleType.Equals("Four-Wheeler", StringComparison.OrdinalIgnoreCase) ? rate4W :
                                      vm.VehicleType.Equals("Two-Wheeler", StringComparison.OrdinalIgnoreCase) ? rate2W : 0m;
            }
        }

        return View(vm);
    }

#if OLDER_CHECKIN_POST // the built CheckIn POST is the fuller one in RoomStayController.CheckInPost.cs
    // POST: /RoomStay/CheckIn
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CheckIn(CheckInViewModel model)
    {
        if (!ModelState.IsValid)
        {
            // Repopulate lists if validation fails
            var extraBedCharge = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "EXTBED" && c.IsActive);
            var parking2W = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "PARK_2W");
            var parking4W = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "PARK_4W");
            model.ExtraBedDailyRate = extraBedCharge?.DefaultRate ?? 100m;
            model.RateTwoWheeler = parking2W?.DefaultRate ?? 30m;
            model.RateFourWheeler = parking4W?.DefaultRate ?? 80m;
            model.AvailableCharges = new List<ChargeOptionItem>
            {
                new ChargeOptionItem { Code = "EXTBED", Name = extraBedCharge?.ChargeName ?? "Extra Bed / Mattress", Amount = model.ExtraBedDailyRate, IsSelected = false }
            };
            return View(model);
        }

        try
        {
            int activeUserId = HttpContext.Session.GetInt32("UserId") ?? 1;
            long? currentShiftId = HttpContext.Session.GetInt32("ActiveShiftId");

            var checkedOutStays = await _dbContext.RoomStays
                .Where(st => st.RoomId == model.RoomId && (st.Status == StayBillingStatus.CheckedOut || st.Status == StayBillingStatus.Settled))
                .ToListAsync();
            foreach (var os in checkedOutStays)
            {
                os.Status = StayBillingStatus.Settled;
            }
            await _dbContext.SaveChangesAsync();

            var stay = await _roomStayService.CheckInRoomAsync(
                roomId: model.RoomId,
                guestRegistrationId: model.GuestRegistrationId,
                reservationId: model.ReservationId,
                agreedDailyRate: model.AgreedDailyRate,
                estimatedDays: model.EstimatedDays,
                refundableSecurityDeposit: model.RefundableSecurityDeposit,
                advanceDeposit: model.AdvanceDeposit,
                officeRemarks: model.OfficeRemarks,
                extraChargeBedding: model.BeddingSheetCharge,
                paymentMode: "Cash",
                currentUserId: activeUserId,
                currentShiftId: currentShiftId,
                tokensReturned: 0);

            TempData["SuccessMessage"] = $"Check-In Successful! Room {model.RoomNumber} is now Occupied.";
            return RedirectToAction(nameof(RegigedGuests), "RoomStay");
        }
        catch (Exception ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            var extraBedCharge = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "EXTBED" && c.IsActive);
            var parking2W = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "PARK_2W");
            var parking4W = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "PARK_4W");
            model.ExtraBedDailyRate = extraBedCharge?.DefaultRate ?? 100m;
            model.RateTwoWheeler = parking2W?.DefaultRate ?? 30m;
            model.RateFourWheeler = parking4W?.DefaultRate ?? 80m;
            model.AvailableCharges = new List<ChargeOptionItem>
            {
                new ChargeOptionItem { Code = "EXTBED", Name = extraBedCharge?.ChargeName ?? "Extra Bed / Mattress", Amount = model.ExtraBedDailyRate, IsSelected = false }
            };
            return View(model);
        }
    }
#endif

    // GET: /RoomStay/CheckOut?stayId=123
    [HttpGet]
    public async Task<IActionResult> CheckOut(long stayId)
    {
        var stay = await _roomStayService.GetStayByIdAsync(stayId);
        if (stay == null)
        {
            TempData["ErrorMessage"] = "Stay record not found.";
            return RedirectToAction(nameof(Index));
        }

        if (stay.Status != StayBillingStatus.Active)
        {
            TempData["ErrorMessage"] = "Stay has already been checked out.";
            return RedirectToAction(nameof(Index));
        }

        var now = DateTime.Now;
        var totalStayDuration = now - stay.ActualCheckInTime;
        int days = (int)Math.Ceiling(totalStayDuration.TotalHours / 24.0);
        days = Math.Max(1, days);

        // Fetch all daily additional charge codes from DB
        var dailyChargeCodes = await _dbContext.AdditionalCharges
            .Where(c => c.BillingCycle == ChargeBillingCycle.DailyCycle)
            .Select(c => c.ChargeCode)
            .ToListAsync();

        var dailyCodes = new HashSet<string>(dailyChargeCodes, StringComparer.OrdinalIgnoreCase)
        {
            "EXTBED", "PARK_2W", "PARK_4W", "AC", "COOLER", "GEYSER"
        };

        var extraChargeDetails = new List<StayExtraChargeItemDto>();
        if (stay.ExtraCharges != null && stay.ExtraCharges.Any())
        {
            foreach (var charge in stay.ExtraCharges)
            {
                bool isPerDay = dailyCodes.Contains(charge.ChargeCode);
                int calcQuantity = isPerDay ? days : charge.Quantity;
                
                extraChargeDetails.Add(new StayExtraChargeItemDto
                {
                    ChargeCode = charge.ChargeCode,
                    ChargeName = charge.ChargeName,
                    UnitRate = charge.UnitRate,
                    Quantity = calcQuantity,
                    IsPerDay = isPerDay
                });
            }
        }

        decimal calcAdditionalChargesTotal = extraChargeDetails.Sum(c => c.TotalAmount);

        var vm = new CheckOutViewModel
        {
            StayId = stay.Id,
            RoomId = stay.RoomId,
            RoomNumber = stay.Room?.RoomNumber ?? string.Empty,
            RoomTypeName = stay.Room?.RoomType?.Name ?? "Standard",
            GuestName = stay.GuestRegistration?.GuestProfile?.FullName ?? "Unknown",
            GuestMobile = stay.GuestRegistration?.GuestProfile?.MobileNumber ?? "-",
            RegNumber = stay.GuestRegistration?.RegistrationNumberFormatted ?? "-",
            CheckInTime = stay.ActualCheckInTime,
            CheckOutTime = now,
            DaysStayed = days,
            DailyRate = stay.AgreedDailyRate,
            RoomRentTotal = stay.AgreedDailyRate * days,
            AdditionalChargesTotal = calcAdditionalChargesTotal,
            AdvancePaid = stay.AdvancePaid,
            SecurityDepositPaid = stay.SecurityDepositAmount,
            ExtraChargeDetails = extraChargeDetails,
            HasSpecialConcession = stay.HasSpecialConcession,
            ConcessionType = stay.ConcessionType,
            IsFreeOfCost = stay.IsFreeOfCost,
            CheckInDiscountAmount = stay.CheckInDiscountAmount,
            SanctioningOfficialName = stay.SanctioningOfficialName,
            SanctionOrderNumber = stay.SanctionOrderNumber,
            SanctionLetterImageBase64 = stay.SanctionLetterImageBase64,
            ConcessionRemarks = stay.ConcessionRemarks,
            RoomCheckedBy = stay.RoomCheckedBy ?? stay.DamageInspectedBy ?? string.Empty,
            DamageItems = new List<DamageAssessmentItemInput>
            {
                new DamageAssessmentItemInput { ItemName = "Broken Water Tap / Sanitary", PenaltyAmount = 0, Remarks = "" },
                new DamageAssessmentItemInput { ItemName = "Torn Bed Sheet / Blanket", PenaltyAmount = 0, Remarks = "" },
                new DamageAssessmentItemInput { ItemName = "Lost Room Key / Remote", PenaltyAmount = 0, Remarks = "" },
                new DamageAssessmentItemInput { ItemName = "Wall Stains / Furniture Damage", PenaltyAmount = 0, Remarks = "" },
                new DamageAssessmentItemInput { ItemName = "Others / अन्य नुकसान", PenaltyAmount = 0, Remarks = "" }
            },
            AdjustmentItems = new List<SettlementAdjustmentItemInput>
            {
                new SettlementAdjustmentItemInput { Reason = "Management Concession / प्रबंधन छूट", Amount = 0, Remarks = "" },
                new SettlementAdjustmentItemInput { Reason = "Pilgrim / Sadhu Discount / साधु संत छूट", Amount = 0, Remarks = "" },
                new SettlementAdjustmentItemInput { Reason = "Facility / Power Outage Waiver / असुविधा क्षतिपूर्ति", Amount = 0, Remarks = "" },
                new SettlementAdjustmentItemInput { Reason = "Special Trust Waiver / ट्रस्टी विशेष छूट", Amount = 0, Remarks = "" }
            }
        };

        return View(vm);
    }

    // POST: /RoomStay/CheckOut
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CheckOut(CheckOutViewModel model)
    {
        if (string.IsNullOrWhiteSpace(model.RoomCheckedBy))
        {
            ModelState.AddModelError(nameof(model.RoomCheckedBy), "Room Checked By (कमरा जांच / निरीक्षण कर्ता का नाम) is required.");
        }

        if (string.IsNullOrWhiteSpace(model.DamageRemarks))
        {
            ModelState.AddModelError(nameof(model.DamageRemarks), "General Inspection Remarks (निरीक्षण टिप्पणी) is required.");
        }

        if (!ModelState.IsValid)
        {
            await RepopulateCheckOutViewModelAsync(model);
            return View(model);
        }

        try
        {
            int activeUserId = HttpContext.Session.GetInt32("UserId") ?? 1;
            long? currentShiftId = HttpContext.Session.GetInt32("ActiveShiftId");

            var damageItems = model.DamageItems?.Where(d => d.PenaltyAmount > 0 && !string.IsNullOrWhiteSpace(d.ItemName))
                .Select(d => new StayDamageItem
                {
                    ItemDamaged = d.ItemName.Trim(),
                    PenaltyAmount = d.PenaltyAmount,
                    Remarks = d.Remarks
                })
                .ToList();

            var adjustmentItems = model.AdjustmentItems?.Where(a => a.Amount > 0 && !string.IsNullOrWhiteSpace(a.Reason))
                .Select(a => new StayAdjustmentItem
                {
                    Reason = a.Reason.Trim(),
                    Amount = a.Amount,
                    Remarks = a.Remarks
                })
                .ToList();

            var stay = await _roomStayService.CheckOutAndSettleAsync(
                stayId: model.StayId,
                damageItems: damageItems,
                damageRemarks: model.DamageRemarks?.Trim(),
                checkOutUserId: activeUserId,
                shiftId: currentShiftId,
                adjustmentItems: adjustmentItems,
                adjustmentRemarks: model.AdjustmentRemarks,
                paymentMode: model.PaymentMode,
                roomCheckedBy: model.RoomCheckedBy?.Trim()
            );

            TempData["SuccessMessage"] = $"Room {model.RoomNumber} successfully checked out and settled! Room marked for Housekeeping/Cleaning.";
            return RedirectToAction(nameof(BillReceipt), new { stayId = stay.Id });
        }
        catch (Exception ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            await RepopulateCheckOutViewModelAsync(model);
            return View(model);
        }
    }
}
