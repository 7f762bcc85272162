/*
 * Handles the check-out, bill-receipt, undo, guest-search and room-shift steps of a room stay by
 * reading stays through _roomStayService and querying _dbContext directly for rooms, charges and
 * registrations. Actions that redirect pass their outcome to the next page through TempData
 * SuccessMessage or ErrorMessage. Undo rights are checked with the same "CheckOut"/"Delete"
 * permission pair in both the receipt page and the undo action. A failed room-shift POST rebuilds
 * the vacant-room list and re-renders the form rather than redirecting.
 */
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using DALRONO.Web.Models;

namespace DALRONO.Web.Controllers;

public partial class RoomStayController : Controller
{
    /// <summary>
    /// Refills a posted check-out model from the stored stay, billing up to the current moment; if
    /// no stay is found, the model is left exactly as posted.
    /// </summary>
    private async Task RepopulateCheckOutViewModelAsync(CheckOutViewModel model)
    {
        var stay = await _roomStayService.GetStayByIdAsync(model.StayId);
        if (stay != null)
        {
            var now = DateTime.Now;
            var hoursStayed = (now - stay.ActualCheckInTime).TotalHours;
            // Partial days round up: a stay of 30 hours gives 1.25, which becomes 2 days, while a
            // stay of 0 hours, or a check-in time in the future, yields 0 or less and is raised to
            // the 1-day minimum below.
            var days = (int)Math.Ceiling(hoursStayed / 24.0);
            if (days < 1) days = 1;

            // Prefers the room loaded with the stay, then the number already on the model, then an
            // empty string.
            model.RoomNumber = stay.Room?.RoomNumber ?? model.RoomNumber ?? string.Empty;
            model.RoomTypeName = stay.Room?.RoomType?.Name ?? "Standard";
            model.GuestName = stay.GuestRegistration?.GuestProfile?.FullName ?? "Unknown";
            model.GuestMobile = stay.GuestRegistration?.GuestProfile?.MobileNumber ?? "-";
            model.RegNumber = stay.GuestRegistration?.RegistrationNumberFormatted ?? "-";
            model.CheckInTime = stay.ActualCheckInTime;
            model.CheckOutTime = now;
            model.DaysStayed = days;
            model.DailyRate = stay.AgreedDailyRate;
            // With a rate of 1200 and 2 days the rent total is 2400.
            model.RoomRentTotal = stay.AgreedDailyRate * days;
            model.AdvancePaid = stay.AdvancePaid;
            model.SecurityDepositPaid = stay.SecurityDepositAmount;

            model.HasSpecialConcession = stay.HasSpecialConcession;
            model.ConcessionType = stay.ConcessionType;
            model.IsFreeOfCost = stay.IsFreeOfCost;
            model.CheckInDiscountAmount = stay.CheckInDiscountAmount;
            model.SanctioningOfficialName = stay.SanctioningOfficialName;
            model.SanctionOrderNumber = stay.SanctionOrderNumber;
            model.SanctionLetterImageBase64 = stay.SanctionLetterImageBase64;
            model.ConcessionRemarks = stay.ConcessionRemarks;

            // Recreate breakdown list
            if (stay.ExtraCharges != null && stay.ExtraCharges.Any())
            {
                // Charge codes marked PerDay in the charge master are billed once per day of the
                // stay.
                var dailyMasterCodesList = await _dbContext.AdditionalCharges
                    .Where(c => c.BillingCycle == ChargeBillingCycle.PerDay)
                    .Select(c => c.ChargeCode)
                    .ToListAsync();

                // Comparison ignores case, and the fixed codes listed here count as daily even if
                // the master table lacks them or marks them otherwise.
                var dailyCodes = new HashSet<string>(dailyMasterCodesList, StringComparer.OrdinalIgnoreCase)
                {
                    "EXTBED", "PARK_2W", "PARK_4W", "AC", "COOLER", "GEYSER"
                };

                model.ExtraChargeDetails = stay.ExtraCharges.Select(c =>
                {
                    // A daily charge's stored quantity is replaced with the day count, so a 3-day
                    // stay bills EXTBED as quantity 3; other charges keep their recorded quantity.
                    var isDaily = dailyCodes.Contains(c.ChargeCode);
                    return new StayExtraChargeItemDto
                    {
                        ChargeCode = c.ChargeCode,
                        ChargeName = c.ChargeName,
                        UnitRate = c.UnitRate,
                        Quantity = isDaily ? days : c.Quantity,
                        IsPerDay = isDaily
                    };
                }).ToList();
            }

            // Sums each item's TotalAmount; when the stay has no extra charges the list is not
            // rebuilt, so whatever list the model already holds is summed, and a null list gives
            // 0.
            model.AdditionalChargesTotal = model.ExtraChargeDetails?.Sum(c => c.TotalAmount) ?? 0;
        }
    }

    public async Task<IActionResult> BillReceipt(long stayId)
    {
        var stay = await _roomStayService.GetStayByIdAsync(stayId);
        if (stay == null)
        {
            TempData["ErrorMessage"] = "Bill record not found.";
            return RedirectToAction(nameof(Index));
        }
        int userId = GetCurrentUserId();
        // The view uses this flag to decide whether to offer undo; UndoCheckOut checks the same
        // permission again on its own.
        ViewBag.CanUndoCheckOut = await _userService.HasPermissionAsync(userId, "CheckOut", "Delete");
        return View(stay);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateRoomStatus(int roomId, RoomStatus newStatus)
    {
        // Any exception from the service propagates, so the success message is only set once the
        // update completes.
        await _roomStayService.UpdateRoomCleaningStatusAsync(roomId, newStatus);
        TempData["SuccessMessage"] = $"Room status updated to {newStatus} successfully.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UndoCheckOut(long stayId, string? reason = null, string? returnUrl = null)
    {
        try
        {
            int userId = GetCurrentUserId();
            // The check is repeated here because the POST can be sent without the receipt page.
            if (!await _userService.HasPermissionAsync(userId, "CheckOut", "Delete"))
            {
                TempData["ErrorMessage"] = "Permission Denied: Your assigned role does not have permission to undo check-outs in the Role Permission Matrix. Please contact your administrator.";
                // Redirects only to local URLs; anything else, or an empty value, falls back to
                // Index.
                if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                    return Redirect(returnUrl);
                return RedirectToAction(nameof(Index));
            }

            // A blank reason is replaced with a default text, and other reasons are trimmed before
            // being stored.
            var stay = await _roomStayService.UndoCheckOutAsync(stayId, userId, string.IsNullOrWhiteSpace(reason) ? "Cashier requested undo" : reason.Trim());
            TempData["SuccessMessage"] = $"Check-Out for Room {stay.Room?.RoomNumber} (Guest: {stay.GuestRegistration?.GuestProfile?.FullName}) undone successfully! Room restored to In-House Occupied status and all checkout settlement vouchers/receipts have been cancelled.";
            
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return RedirectToAction(nameof(Index));
        }
        catch (Exception ex)
        {
            // Any failure from the service is shown to the user with its exception message, using
            // the same redirect rules as the success path.
            TempData["ErrorMessage"] = "Unable to undo check-out: " + ex.Message;
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return RedirectToAction(nameof(Index));
        }
    }


    // JSON API for Guest Autocomplete Search
    [HttpGet]
    public async Task<IActionResult> SearchGuestsJson(string term)
    {
        // A blank term returns an empty JSON array rather than the latest registrations.
        if (string.IsNullOrWhiteSpace(term))
        {
            return Json(new List<object>());
        }

        // The term is lowercased and compared against lowercased registration number, full name
        // and ID number; the Hindi name and mobile number are matched without lowercasing.
        var cleanTerm = term.Trim().ToLower();
        var query = _dbContext.GuestRegistrations
            .Include(r => r.GuestProfile)
            .Where(r => r.RegistrationNumberFormatted.ToLower().Contains(cleanTerm) ||
                        (r.GuestProfile != null && (
                            r.GuestProfile.FullName.ToLower().Contains(cleanTerm) ||
                            (r.GuestProfile.FullNameHindi != null && r.GuestProfile.FullNameHindi.Contains(cleanTerm)) ||
                            r.GuestProfile.MobileNumber.Contains(cleanTerm) ||
                            r.GuestProfile.IdNumber.ToLower().Contains(cleanTerm))))
            .OrderByDescending(r => r.Id)
            .Take(15);

        // At most 15 matches come back, the highest Id first.
        var registrations = await query.ToListAsync();

        // Fetch current parking rate from AdditionalChargeMaster dynamically
        var parking2W = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "PARK_2W");
        // When a parking row is missing from the charge master, the rates fall back to 30 for
        // two-wheelers and 80 for four-wheelers.
        var parking4W = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "PARK_4W");
        decimal rate2W = parking2W?.DefaultRate ?? 30m;
        decimal rate4W = parking4W?.DefaultRate ?? 80m;

        var results = registrations.Select(r =>
        {
            var p = r.GuestProfile;
            var vType = r.VehicleType ?? "None";
            // Matching ignores case, so "four-wheeler" gets the four-wheeler rate, while "None", a
            // null type or any other value gets 0.
            decimal dailyParking = vType.Equals("Four-Wheeler", StringComparison.OrdinalIgnoreCase) ? rate4W :
                                   vType.Equals("Two-Wheeler", StringComparison.OrdinalIgnoreCase) ? rate2W : 0m;
            return new
            {
                registrationId = r.Id,
                guestProfileId = r.GuestProfileId,
                regNumber = r.RegistrationNumberFormatted,
                fullName = p?.FullName ?? "Unknown",
                fullNameHindi = p?.FullNameHindi,
                mobileNumber = p?.MobileNumber ?? "-",
                city = p?.City ?? "",
                idProofDetails = p != null ? $"{p.IdType}: {p.IdNumber}" : "",
                photoBase64 = p?.PhotoBase64 ?? "",
                members = r.TotalMembers,
                male = r.MaleCount,
                female = r.FemaleCount,
                children = r.ChildrenCount,
                comingFrom = r.ComingFrom,
                goingTo = r.GoingTo,
                purpose = r.PurposeOfVisit,
                routeInfo = $"{r.ComingFrom} → {r.GoingTo} ({r.PurposeOfVisit})",
                vehicleType = vType,
                vehicleNumber = r.VehicleNumber ?? "",
                dailyVehicleParkingFee = dailyParking,
                displayText = $"{r.RegistrationNumberFormatted} - {p?.FullName} (Ph: {p?.MobileNumber})"
            };
        }).ToList();

        // Property names are written here in camelCase for the autocomplete script that reads
        // them.
        return Json(results);
    }

    [HttpGet]
    public async Task<IActionResult> ShiftRoom(long stayId)
    {
        var stay = await _roomStayService.GetStayByIdAsync(stayId);
        // Only stays still in Due status can be shifted; a missing or settled stay redirects to
        // Index.
        if (stay == null || stay.Status != StayBillingStatus.Due)
        {
            TempData["ErrorMessage"] = "Active room stay record not found.";
            return RedirectToAction(nameof(Index));
        }

        // Rooms holding any Due stay are excluded below even if their status says Vacant.
        var activeOccupiedRoomIds = await _dbContext.RoomStays
            .Where(s => s.Status == StayBillingStatus.Due)
            .Select(s => s.RoomId)
            .Distinct()
            .ToListAsync();

        // Candidates must be Vacant, have no current registration, hold no Due stay and differ
        // from the current room; rooms with a positive DisplayOrder come first, zero or negative
        // ones sort as 999999, and ties are ordered by room number.
        var availableVacantRooms = await _dbContext.Rooms
            .Include(r => r.RoomType)
            .Where(r => r.Status == RoomStatus.Vacant && r.CurrentRegistrationId == null && !activeOccupiedRoomIds.Contains(r.Id) && r.Id != stay.RoomId)
            .OrderBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999)
            .ThenBy(r => r.RoomNumber)
            .ToListAsync();

        // A target counts as a dormitory when its type name contains "Dormitory" ignoring case, or
        // when it has more than 4 beds.
        var model = new RoomShiftViewModel
        {
            StayId = stay.Id,
            CurrentRoomId = stay.RoomId,
            CurrentRoomNumber = stay.Room?.RoomNumber ?? string.Empty,
            CurrentRoomTypeName = stay.Room?.RoomType?.Name ?? "Standard",
            CurrentDailyRate = stay.AgreedDailyRate,
            CurrentBedLabel = stay.BedLabel,
            GuestName = stay.GuestRegistration?.GuestProfile?.FullName ?? "Guest",
            RegNumber = stay.GuestRegistration?.RegistrationNumberFormatted ?? string.Empty,
            CheckInTime = stay.ActualCheckInTime,
            AvailableVacantRooms = availableVacantRooms.Select(r => new VacantRoomOption
            {
                RoomId = r.Id,
                RoomNumber = r.RoomNumber,
                RoomTypeName = r.RoomType?.Name ?? "Standard",
                Floor = r.Floor,
                DailyRate = r.CurrentRatePerDay,
                BedCapacity = r.BedCapacity,
                IsDormitory = r.RoomType?.Name?.Contains("Dormitory", StringComparison.OrdinalIgnoreCase) == true || r.BedCapacity > 4
            }).ToList()
        };

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ShiftRoom(RoomShiftViewModel model)
    {
        // Both checks run before returning so the form can show every error at once.
        if (model.TargetRoomId <= 0)
        {
            ModelState.AddModelError(nameof(model.TargetRoomId), "Please select a target vacant room.");
        }

        if (string.IsNullOrWhiteSpace(model.ShiftingReason))
        {
            ModelState.AddModelError(nameof(model.ShiftingReason), "Please provide a valid reason for room/bed shifting.");
        }

        if (!ModelState.IsValid)
        {
            // Rebuilds the same vacant-room list as the GET action, excluding the posted
            // CurrentRoomId because the stay is not loaded on this path.
            var activeOccupiedRoomIds = await _dbContext.RoomStays
                .Where(s => s.Status == StayBillingStatus.Due)
                .Select(s => s.RoomId)
                .Distinct()
                .ToListAsync();

            var availableVacantRooms = await _dbContext.Rooms
                .Include(r => r.RoomType)
                .Where(r => r.Status == RoomStatus.Vacant && r.CurrentRegistrationId == null && !activeOccupiedRoomIds.Contains(r.Id) && r.Id != model.CurrentRoomId)
                .OrderBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999)
                .ThenBy(r => r.RoomNumber)
                .ToListAsync();

            model.AvailableVacantRooms = availableVacantRooms.Select(r => new VacantRoomOption
            {
                RoomId = r.Id,
                RoomNumber = r.RoomNumber,
                RoomTypeName = r.RoomType?.Name ?? "Standard",
                Floor = r.Floor,
                DailyRate = r.CurrentRatePerDay,
                BedCapacity = r.BedCapacity,
                IsDormitory = r.RoomType?.Name?.Contains("Dormitory", StringComparison.OrdinalIgnoreCase) == true || r.BedCapacity > 4
            }).ToList();

            return View(model);
        }

        try
        {
            // Uses the session UserId and falls back to 1 when the session holds none.
            var userId = HttpContext.Session.GetInt32("UserId") ?? 1;
            var stay = await _roomStayService.ShiftRoomAsync(
                model.StayId,
                model.TargetRoomId,
                model.TargetBedLabel,
                model.ShiftingReason,
                userId);

            // The source room number comes from the posted model, and the target from the stay
            // returned by the service.
            TempData["SuccessMessage"] = $"Guest successfully shifted from Room {model.CurrentRoomNumber} to Room {stay.Room?.RoomNumber}! Previous room marked for Cleaning.";
            return RedirectToAction(nameof(Index));
        }
        catch (Exception ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            // Calls this same POST overload again; the error just added makes ModelState invalid,
            // so that call rebuilds the room list and re-renders the form with the message instead
            // of retrying the shift.
            return await ShiftRoom(model);
        }
    }
}
