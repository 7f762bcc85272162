/*
 * Handles extending an in-house room stay and collecting advance and security deposits against it.
 * The GET action loads every active in-house stay, builds the selector list, picks one stay and
 * then shows a selector, redirects with an error, or prefills the extension form. The POST action
 * rounds the posted amounts, reloads the stay and the list, and recomputes the amenity figures
 * from stored data. It then checks the minimum advance, calls ExtendStayAndCollectDepositAsync and
 * redirects to a receipt or an index page. Both actions repeat the same daily-charge codes and
 * filters, so the list and the form show matching figures.
 */
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Web.Models;

namespace DALRONO.Web.Controllers
{
    public partial class RoomStayController : Controller
    {
        /// <summary>
        /// A missing stayId, or one of zero or less, selects the first in-house stay rather than a
        /// specific one.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ExtendStay(long? stayId = null, string source = "RoomStay")
        {
            var inHouseStays = await _roomStayService.GetActiveInHouseStaysAsync();

            // Charges with these codes count as per-day amenities, matched case-insensitively so
            // "ac" equals "AC"; the filters below also count any charge whose Quantity equals the
            // days stayed, even if its code is not listed.
            var dailyCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "EXTBED",
                "PARK_2W",
                "PARK_4W",
                "AC",
                "COOLER",
                "GEYSER",
                "WATER"
            };

            // DailyAmenitiesRate sums UnitRate over the daily charges, e.g. AC at 300 plus an
            // unlisted charge of quantity 3 on a 3-day stay at 50 gives 350; ActiveAmenities drops
            // zero-rate charges from the text list.
            var dtos = inHouseStays.Select(s => new InHouseStayItemDto
            {
                StayId = s.Id,
                RoomId = s.RoomId,
                RoomNumber = s.Room?.RoomNumber ?? "",
                RoomTypeName = s.Room?.RoomType?.Name ?? "Standard",
                GuestName = s.GuestRegistration?.GuestProfile?.FullName ?? "Guest",
                Mobile = s.GuestRegistration?.GuestProfile?.MobileNumber,
                RegNumber = s.GuestRegistration?.RegistrationNumberFormatted ?? "",
                GuestPhotoBase64 = s.GuestRegistration?.GuestProfile?.PhotoBase64,
                CheckInTime = s.ActualCheckInTime,
                ExpectedCheckOutTime = s.ExpectedCheckOutTime,
                DaysStayed = s.NumberOfDaysStayed,
                DailyRate = s.AgreedDailyRate,
                DailyAmenitiesRate = s.ExtraCharges?.Where(c => dailyCodes.Contains(c.ChargeCode) || c.Quantity == s.NumberOfDaysStayed).Sum(c => c.UnitRate) ?? 0m,
                AdvancePaid = s.AdvancePaid,
                SecurityDeposit = s.SecurityDepositAmount,
                ActiveAmenities = s.ExtraCharges?
                    .Where(c => (dailyCodes.Contains(c.ChargeCode) || c.Quantity == s.NumberOfDaysStayed) && c.UnitRate > 0)
                    .Select(c => $"{c.ChargeName} (₹{c.UnitRate:N0}/day)")
                    .ToList() ?? new List<string>()
            }).ToList();

            RoomStay? stay = null;
            if (stayId.HasValue && stayId.Value > 0)
            {
                // The in-memory list is searched first; a fetch by id can return a stay that is no
                // longer in house, and the status check below then rejects it.
                stay = inHouseStays.FirstOrDefault(s => s.Id == stayId.Value)
                    ?? await _roomStayService.GetStayByIdAsync(stayId.Value);
            }
            else
            {
                // Evaluates to null when nothing is in house, which the next check handles.
                stay = inHouseStays.FirstOrDefault();
            }

            if (stay == null || stay.Status != StayBillingStatus.InHouse)
            {
                // Callers from billing, and any caller when nobody is in house, get a
                // selector-only view instead of the error redirect.
                if (string.Equals(source, "Billing", StringComparison.OrdinalIgnoreCase) || !inHouseStays.Any())
                {
                    // SourceContext falls back to "Billing" only when source is bound as null.
                    var selector = new ExtendStayViewModel
                    {
                        ActiveInHouseStays = dtos,
                        SourceContext = source ?? "Billing"
                    };
                    return View(selector);
                }

                // TempData keeps the message across the redirect to Index.
                TempData["ErrorMessage"] = "Active in-house room stay record not found.";
                return RedirectToAction(nameof(Index));
            }

            // Same formula as the list entries, recomputed for the chosen stay so the form's
            // figures match its row.
            var dailyAmenitiesRate = stay.ExtraCharges?.Where(c => dailyCodes.Contains(c.ChargeCode) || c.Quantity == stay.NumberOfDaysStayed).Sum(c => c.UnitRate) ?? 0m;
            var activeAmenitiesSummary = stay.ExtraCharges?
                .Where(c => (dailyCodes.Contains(c.ChargeCode) || c.Quantity == stay.NumberOfDaysStayed) && c.UnitRate > 0)
                .Select(c => $"{c.ChargeName} (₹{c.UnitRate:N0}/day)")
                .ToList() ?? new List<string>();

            // The form starts with no extra days, the new checkout equal to the current one, all
            // deposit fields at zero, Cash as the payment mode and collection switched on.
            var vmGet = new ExtendStayViewModel
            {
                StayId = stay.Id,
                RoomId = stay.RoomId,
                RoomNumber = stay.Room?.RoomNumber ?? "",
                RoomTypeName = stay.Room?.RoomType?.Name ?? "Standard",
                AgreedDailyRate = stay.AgreedDailyRate,
                DailyAmenitiesRate = dailyAmenitiesRate,
                ActiveAmenitiesSummary = activeAmenitiesSummary,
                GuestName = stay.GuestRegistration?.GuestProfile?.FullName ?? "Guest",
                GuestMobile = stay.GuestRegistration?.GuestProfile?.MobileNumber,
                RegNumber = stay.GuestRegistration?.RegistrationNumberFormatted ?? string.Empty,
                GuestPhotoBase64 = stay.GuestRegistration?.GuestProfile?.PhotoBase64,
                ActualCheckInTime = stay.ActualCheckInTime,
                CurrentExpectedCheckOutTime = stay.ExpectedCheckOutTime,
                CurrentDaysStayed = stay.NumberOfDaysStayed,
                CurrentAdvancePaid = stay.AdvancePaid,
                CurrentSecurityDeposit = stay.SecurityDepositAmount,
                AdditionalDays = 0,
                NewExpectedCheckOutTime = stay.ExpectedCheckOutTime,
                CollectDepositNow = true,
                RoomAdvanceDeposit = 0m,
                SecurityDepositAmount = 0.00m,
                DepositAmount = 0m,
                PaymentMode = "Cash",
                SourceContext = source,
                ActiveInHouseStays = dtos
            };

            return View(vmGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ExtendStay(ExtendStayViewModel model)
        {
            // Enforce fractional rounding: rupee decimals (.50, .60...) are strictly rounded to whole rupees
            model.RoomAdvanceDeposit = Math.Round(model.RoomAdvanceDeposit, 0, MidpointRounding.AwayFromZero);
            // AwayFromZero sends 98.5 to 99, where the default banker's rounding would give 98.
            model.SecurityDepositAmount = Math.Round(model.SecurityDepositAmount, 0, MidpointRounding.AwayFromZero);
            model.DepositAmount = Math.Round(model.DepositAmount, 0, MidpointRounding.AwayFromZero);

            // The selector list is not posted back, so it is reloaded here for any redisplay of
            // the form.
            var stay = await _roomStayService.GetStayByIdAsync(model.StayId);
            var inHouseStays = await _roomStayService.GetActiveInHouseStaysAsync();

            var dailyCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "EXTBED",
                "PARK_2W",
                "PARK_4W",
                "AC",
                "COOLER",
                "GEYSER",
                "WATER"
            };

            // Rebuilt before any validation so that every error path below returns a view with a
            // populated selector.
            model.ActiveInHouseStays = inHouseStays.Select(s => new InHouseStayItemDto
            {
                StayId = s.Id,
                RoomId = s.RoomId,
                RoomNumber = s.Room?.RoomNumber ?? "",
                RoomTypeName = s.Room?.RoomType?.Name ?? "Standard",
                GuestName = s.GuestRegistration?.GuestProfile?.FullName ?? "Guest",
                Mobile = s.GuestRegistration?.GuestProfile?.MobileNumber,
                RegNumber = s.GuestRegistration?.RegistrationNumberFormatted ?? "",
                GuestPhotoBase64 = s.GuestRegistration?.GuestProfile?.PhotoBase64,
                CheckInTime = s.ActualCheckInTime,
                ExpectedCheckOutTime = s.ExpectedCheckOutTime,
                DaysStayed = s.NumberOfDaysStayed,
                DailyRate = s.AgreedDailyRate,
                DailyAmenitiesRate = s.ExtraCharges?.Where(c => dailyCodes.Contains(c.ChargeCode) || c.Quantity == s.NumberOfDaysStayed).Sum(c => c.UnitRate) ?? 0m,
                AdvancePaid = s.AdvancePaid,
                SecurityDeposit = s.SecurityDepositAmount,
                ActiveAmenities = s.ExtraCharges?
                    .Where(c => (dailyCodes.Contains(c.ChargeCode) || c.Quantity == s.NumberOfDaysStayed) && c.UnitRate > 0)
                    .Select(c => $"{c.ChargeName} (₹{c.UnitRate:N0}/day)")
                    .ToList() ?? new List<string>()
            }).ToList();

            // On this path the display fields below stay as posted, because there is no stored
            // stay to read them from.
            if (stay == null || stay.Status != StayBillingStatus.InHouse)
            {
                ModelState.AddModelError("", "Active in-house room stay record not found.");
                return View(model);
            }

            // Recalculate daily amenities sum for post processing display
            var dailyAmenitiesRate = stay.ExtraCharges?.Where(c => dailyCodes.Contains(c.ChargeCode) || c.Quantity == stay.NumberOfDaysStayed).Sum(c => c.UnitRate) ?? 0m;
            // Stored values replace whatever the form posted for these display fields.
            model.DailyAmenitiesRate = dailyAmenitiesRate;
            model.AgreedDailyRate = stay.AgreedDailyRate;
            model.GuestPhotoBase64 = stay.GuestRegistration?.GuestProfile?.PhotoBase64;
            model.ActiveAmenitiesSummary = stay.ExtraCharges?
                .Where(c => (dailyCodes.Contains(c.ChargeCode) || c.Quantity == stay.NumberOfDaysStayed) && c.UnitRate > 0)
                .Select(c => $"{c.ChargeName} (₹{c.UnitRate:N0}/day)")
                .ToList() ?? new List<string>();

            // Perform Advance Validation on Post using model state directly bound from form
            decimal minRequiredAdvance = model.AdditionalDays > 0
                ? Math.Round((stay.AgreedDailyRate + dailyAmenitiesRate) * model.AdditionalDays, 0, MidpointRounding.AwayFromZero)
                : 0m;
            // The minimum advance above covers room rate plus daily amenities for the extra days,
            // e.g. (1500 + 350) × 2 = 3700. Negative entries count as zero in totalToCollect.
            decimal totalToCollect = Math.Max(0m, model.RoomAdvanceDeposit) + Math.Max(0m, model.SecurityDepositAmount);

            // Validation continues after this error, so more messages can be added in the same
            // pass.
            if (model.AdditionalDays < 0)
            {
                ModelState.AddModelError("AdditionalDays", "Additional days cannot be negative.");
            }

            // Only RoomAdvanceDeposit is compared with the minimum; a security deposit does not
            // count toward it, so 3000 advance plus 1000 security still fails against 3700.
            if (model.AdditionalDays > 0)
            {
                // Strictly enforce advance collection against posted payment form fields
                if (model.RoomAdvanceDeposit < minRequiredAdvance)
                {
                    ModelState.AddModelError("RoomAdvanceDeposit", $"Minimum Room Advance must be equal to room rent + amenities for extended days (₹{minRequiredAdvance:N0}). Current entered: ₹{model.RoomAdvanceDeposit:N0}.");
                }
            }
            else if (totalToCollect <= 0m)
            {
                // With zero or negative extra days, at least one positive deposit is required, or
                // the request has nothing to do.
                ModelState.AddModelError("", "Please enter either additional days to extend or a deposit amount in Room Advance or Security Deposit.");
            }

            // Redisplays the form with the recalculated rates and amenity summary already set.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            try
            {
                var sessionUserId = HttpContext.Session.GetInt32("UserId");
                // Falls back to user id 1 when the session has no UserId.
                var receivedById = sessionUserId.GetValueOrDefault(1);
                var sessionShiftId = HttpContext.Session.GetInt32("ActiveShiftId");
                // The shift id is passed as null when no shift is stored in the session.
                var activeShiftId = sessionShiftId.HasValue ? (long?)sessionShiftId.Value : null;
                string? transRefCombined = null;
                // For non-cash modes, the non-blank reference, bank/app and remarks are trimmed
                // and joined with " | ", e.g. "TX9 | app | note". The result is null if all are
                // blank, and it is always null for Cash.
                if (!string.Equals(model.PaymentMode, "Cash", StringComparison.OrdinalIgnoreCase))
                {
                    var refParts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(model.TransactionReferenceNo)) refParts.Add(model.TransactionReferenceNo.Trim());
                    if (!string.IsNullOrWhiteSpace(model.TransactionBankOrApp)) refParts.Add(model.TransactionBankOrApp.Trim());
                    if (!string.IsNullOrWhiteSpace(model.TransactionRemarks)) refParts.Add(model.TransactionRemarks.Trim());
                    transRefCombined = refParts.Count > 0 ? string.Join(" | ", refParts) : null;
                }

                // With CollectDepositNow off, zero is sent for both deposits even when the entered
                // amounts passed validation.
                decimal advToCollect = model.CollectDepositNow ? Math.Max(0m, model.RoomAdvanceDeposit) : 0m;
                decimal secToCollect = model.CollectDepositNow ? Math.Max(0m, model.SecurityDepositAmount) : 0m;
                decimal totalColl = advToCollect + secToCollect;

                // Returns the updated stay and a receipt; a null receipt leads to a plain redirect
                // below.
                var (updatedStay, receipt) = await _roomStayService.ExtendStayAndCollectDepositAsync(
                    model.StayId,
                    model.AdditionalDays,
                    model.NewExpectedCheckOutTime,
                    advToCollect,
                    secToCollect,
                    model.PaymentMode ?? "Cash",
                    transRefCombined,
                    userId: receivedById,
                    shiftId: activeShiftId,
                    remarks: model.ReasonOrRemarks);

                // Room and guest come from the posted model, the checkout date from the updated
                // stay. Each optional part is added only when days were added or money was
                // collected.
                string successMsg = $"Stay for Room {model.RoomNumber} (Guest: {model.GuestName}) successfully updated! " +
                                    (model.AdditionalDays > 0 ? $"Extended by {model.AdditionalDays} day(s) until {updatedStay.ExpectedCheckOutTime:dd-MMM-yyyy hh:mm tt}. " : "") +
                                    (totalColl > 0 ? $"Deposits collected: ₹{totalColl:N2} (Advance: ₹{advToCollect:N2}, Security: ₹{secToCollect:N2} via {model.PaymentMode})." : "");

                TempData["SuccessMessage"] = successMsg;
                // Decides whether the user returns to the billing index or the room-stay index.
                bool isFromBillingPage = string.Equals(model.SourceContext, "Billing", StringComparison.OrdinalIgnoreCase);

                if (receipt != null)
                {
                    string returnUrl = isFromBillingPage ? Url.Action("Index", "Billing")! : Url.Action("Index", "RoomStay")!;
                    // The receipt page gets a returnUrl so it can send the user back to the page
                    // they started from.
                    return RedirectToAction("ReceiptPrint", "Billing", new { id = receipt.Id, returnUrl = returnUrl });
                }

                return isFromBillingPage ? RedirectToAction("Index", "Billing") : RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                // Any failure from the service shows its message on the form, with the user's
                // entries kept.
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }
        }

        // Sort key built from the first number found in a room number
        private static (int Prefix, string Full) GetRoomSortKey(string roomNo)
        {
            // Blank room numbers get int.MaxValue so they order after every numbered room.
            if (string.IsNullOrWhiteSpace(roomNo)) return (int.MaxValue, string.Empty);
            // Only the first digit run counts: "B12-3" gives 12.
            var match = System.Text.RegularExpressions.Regex.Match(roomNo, @"\d+");
            // TryParse fails for a digit run too large for int, e.g. "99999999999", which then
            // falls through to int.MaxValue.
            if (match.Success && int.TryParse(match.Value, out int num))
            {
                return (num, roomNo);
            }
            // Rooms with no digits, such as "Suite", share int.MaxValue and are ordered only by
            // the full string.
            return (int.MaxValue, roomNo);
        }
    }
}
