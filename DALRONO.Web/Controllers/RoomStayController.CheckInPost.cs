/*
 * Handles the posted check-in form for a room stay. It rounds the deposits, checks the input,
 * reads the parking and extra-bed rates from the AdditionalCharges catalog (with fixed fallbacks)
 * and cleans up the vehicle choice. It then builds the extra-charge lines and the nightly room
 * rate and passes everything to _roomStayService.CheckInGuestAsync. After that call succeeds, it
 * tries to copy the vehicle details to the guest registration and mark any linked reservation as
 * checked in, and neither of these can undo the stay. If validation or the service call fails, the
 * form is shown again with the extra-bed option rebuilt from the same catalog values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DALRONO.Web.Models;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;

namespace DALRONO.Web.Controllers
{
    public partial class RoomStayController : Controller
    {
        // ==================== CHECK IN GUEST ====================

        // POST: /RoomStay/CheckIn
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CheckIn(CheckInViewModel model)
        {
            // Prevent fractional rupee decimal currency drift (e.g. 4192.669999 -> 4193)
            model.AdvanceDeposit = Math.Round(model.AdvanceDeposit, 0, MidpointRounding.AwayFromZero);
            // Rounds to whole rupees, with halves going up in size, so 4192.5 becomes 4193 and
            // 4192.4 becomes 4192. The deposit check further down therefore sees the rounded
            // value, and an entry of 0.4 counts as zero.
            model.RefundableSecurityDeposit = Math.Round(model.RefundableSecurityDeposit, 0, MidpointRounding.AwayFromZero);

            // An id of zero or less means no guest was chosen; the guest lookup further down is
            // skipped for such ids.
            if (model.GuestRegistrationId <= 0)
            {
                ModelState.AddModelError("GuestRegistrationId", "Please select a registered guest.");
            }

            // Resolve dynamic parking rates from the master catalog
            var p2wCatalog = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "PARK_2W");
            var p4wCatalog = await _dbContext.AdditionalCharges.FirstOrDefaultAsync(c => c.ChargeCode == "PARK_4W");
            // The parking catalog lookups do not filter on IsActive, unlike the extra-bed lookup,
            // so an inactive parking row still sets the rate; only a missing row gives the 30 or
            // 80 fallback.
            decimal dynamicTwoWheeler = p2wCatalog?.DefaultRate ?? 30m;
            decimal dynamicFourWheeler = p4wCatalog?.DefaultRate ?? 80m;

            // Pre-fetch the selected guest registration
            GuestRegistration? existingGuest = null;
            // existingGuest is used later both as a fallback source for the vehicle number and as
            // the record that gets the vehicle sync after check-in.
            if (model.GuestRegistrationId > 0)
            {
                existingGuest = await _dbContext.GuestRegistrations
                    .Include(r => r.GuestProfile)
                    .FirstOrDefaultAsync(r => r.Id == model.GuestRegistrationId);
            }

            // The resolved rates are written back to the model so that a redisplayed form shows
            // the rates that were actually used.
            model.RateTwoWheeler = dynamicTwoWheeler;
            model.RateFourWheeler = dynamicFourWheeler;

            // Turns the vehicle type into one of three exact strings, ignoring case. Later
            // branches compare against these strings, and any other value, null included, falls
            // through to "None".
            if (string.Equals(model.VehicleType, "Four-Wheeler", StringComparison.OrdinalIgnoreCase))
            {
                model.VehicleType = "Four-Wheeler";
                model.ParkingDailyRate = dynamicFourWheeler;
            }
            else if (string.Equals(model.VehicleType, "Two-Wheeler", StringComparison.OrdinalIgnoreCase))
            {
                model.VehicleType = "Two-Wheeler";
                model.ParkingDailyRate = dynamicTwoWheeler;
            }
            else
            {
                // With no vehicle, the number is cleared, so the sync after check-in stores null
                // on the guest registration.
                model.VehicleType = "None";
                model.VehicleNumber = null;
                model.ParkingDailyRate = 0m;
            }

            // Resolve dynamic extra bed cost from catalog
            var extraBedCatalog = await _dbContext.AdditionalCharges
                .FirstOrDefaultAsync(c => c.ChargeCode == "EXTBED" && c.IsActive);
            // A missing or inactive EXTBED catalog row falls back to 100 per day.
            decimal dynamicExtraBed = extraBedCatalog?.DefaultRate ?? 100m;
            model.ExtraBedDailyRate = dynamicExtraBed;

            // Advance deposit is mandatory unless the stay is free of cost
            bool hasZeroPayConcession = model.HasSpecialConcession && model.IsFreeOfCost;
            // Only a concession that is also free of cost removes the deposit requirement; a
            // concession with only a discount still needs a positive deposit.
            if (!hasZeroPayConcession && model.AdvanceDeposit <= 0)
            {
                ModelState.AddModelError("AdvanceDeposit", "Room Advance Deposit (कमरा अग्रिम) is mandatory. Please enter a valid deposit amount.");
            }

            // Mandate sanctioning official name / designation if a concession is active
            if (model.HasSpecialConcession && string.IsNullOrWhiteSpace(model.SanctioningOfficialName))
            {
                ModelState.AddModelError("SanctioningOfficialName", "Please enter the name of the official who sanctioned the discount / free room.");
            }

            // Both the view-model checks and the errors added above are collected here before any
            // database write happens.
            if (!ModelState.IsValid)
            {
                // Rebuild charges view options if returning with errors
                model.AvailableCharges = new List<ChargeOptionItem>
                {
                    new ChargeOptionItem { Code = "EXTBED", Name = extraBedCatalog?.ChargeName ?? "Extra Bed / Mattress", Amount = dynamicExtraBed, IsSelected = model.HasExtraBed || (model.SelectedChargeCodes != null && model.SelectedChargeCodes.Contains("EXTBED")) }
                };
                // The form only needs the extra-bed option to be rebuilt, and it stays ticked if
                // the guest asked for it either through the checkbox or through the selected
                // charge codes.
                return View(model);
            }

            try
            {
                // When the session has no UserId, the check-in is recorded against user id 1. The
                // shift id can stay null.
                var staffUserId = HttpContext.Session.GetInt32("UserId") ?? 1;
                var activeShiftId = HttpContext.Session.GetInt32("ActiveShiftId");

                // Prepare optional extra charges (add-ons align with active duration span)
                var extraCharges = new List<StayExtraCharge>();

                // An extra bed is added if either the checkbox or the EXTBED charge code was sent.
                if ((model.HasExtraBed) || (model.SelectedChargeCodes != null && model.SelectedChargeCodes.Contains("EXTBED")))
                {
                    decimal bedRate = dynamicExtraBed;
                    // The waiver counts only under an active concession; a line is still added at
                    // a rate of 0 with a marked name, so the waived bed stays on the record.
                    bool waiveBed = model.HasSpecialConcession && model.WaiveExtraBed;
                    if (waiveBed) bedRate = 0m;
                    string bedDesc = extraBedCatalog?.ChargeName ?? "Extra Bed / Mattress";
                    if (waiveBed) bedDesc += " (Waived / निःशुल्क)";

                    // Quantity is the estimated number of days, with a minimum of one, so 0 or a
                    // negative estimate still bills one day.
                    extraCharges.Add(new StayExtraCharge
                    {
                        ChargeCode = "EXTBED",
                        ChargeName = bedDesc,
                        UnitRate = bedRate,
                        Quantity = Math.Max(1, model.EstimatedDays)
                    });
                }

                // By this point VehicleType is "Four-Wheeler", "Two-Wheeler" or "None", so this
                // block runs for the two vehicle kinds only.
                if (!string.IsNullOrWhiteSpace(model.VehicleType) && !model.VehicleType.Equals("None", StringComparison.OrdinalIgnoreCase))
                {
                    decimal basePark = model.VehicleType.Equals("Four-Wheeler", StringComparison.OrdinalIgnoreCase) ? dynamicFourWheeler : dynamicTwoWheeler;
                    decimal actualParkRate = basePark;
                    bool waivePark = model.HasSpecialConcession && model.WaiveParking;
                    if (waivePark) actualParkRate = 0m;
                    else if (model.HasSpecialConcession && model.AmenityDiscountAmount > 0m)
                    {
                        // The amenity discount is taken off the daily parking rate and the result
                        // is never below zero. For example, 80 - 30 = 50, while 80 - 100 = 0.
                        actualParkRate = Math.Max(0m, basePark - model.AmenityDiscountAmount);
                    }

                    // Resolve tariff code corresponding to the vehicle type selection
                    string tariffCode = model.VehicleType.Equals("Four-Wheeler", StringComparison.OrdinalIgnoreCase) ? "PARK_4W" : "PARK_2W";

                    // Append the actual specified vehicle registration number to the charge description for clear physical audit resolution
                    string registrationNumber = !string.IsNullOrWhiteSpace(model.VehicleNumber)
                        ? model.VehicleNumber.Trim().ToUpper()
                        : existingGuest?.VehicleNumber ?? "";

                    // The registration number shown comes from the form when given, otherwise from
                    // the guest's stored number; with neither, the name has no brackets.
                    string chargeName = model.VehicleType.Equals("Four-Wheeler", StringComparison.OrdinalIgnoreCase)
                        ? (string.IsNullOrWhiteSpace(registrationNumber) ? "Four Wheeler Car Parking" : $"Four Wheeler Car Parking ({registrationNumber})")
                        : (string.IsNullOrWhiteSpace(registrationNumber) ? "Two Wheeler Parking" : $"Two Wheeler Parking ({registrationNumber})");

                    if (waivePark)
                    {
                        chargeName += " (Waived / निःशुल्क)";
                    }
                    else if (actualParkRate < basePark)
                    {
                        // Only a rate that is actually lower gets the discount note, for example
                        // "Four Wheeler Car Parking (…) (Discounted ₹50/day)".
                        chargeName += $" (Discounted ₹{actualParkRate:N0}/day)";
                    }

                    extraCharges.Add(new StayExtraCharge
                    {
                        ChargeCode = tariffCode,
                        ChargeName = chargeName,
                        UnitRate = actualParkRate,
                        Quantity = Math.Max(1, model.EstimatedDays)
                    });
                }

                // Implement Hybrid Slab Pricing Architecture (Inventory Ledger Setting + Concession Override)
                // Fetch current room price from the rooms master table
                var roomEntity = await _dbContext.Rooms.FindAsync(model.RoomId);
                // The room's stored daily rate comes first; the rate posted in the form is used
                // only when the room is not found.
                decimal inventoryBasePrice = roomEntity?.CurrentRatePerDay ?? model.StandardDailyRate;
                decimal computedNightlyRate;

                // Under a concession the choices are checked in this order: free of cost, then a
                // fixed discount, then the agreed rate. A non-negative AgreedDailyRate, zero
                // included, is taken as given, so the base price is kept only when the agreed rate
                // is negative.
                if (model.HasSpecialConcession)
                {
                    if (model.IsFreeOfCost)
                    {
                        computedNightlyRate = 0.00m;
                    }
                    else if (model.DiscountAmount > 0m)
                    {
                        // For example, a base of 1200 with a 200 discount gives 1000, and a 1500
                        // discount gives 0.
                        computedNightlyRate = Math.Max(0m, inventoryBasePrice - model.DiscountAmount);
                    }
                    else if (model.AgreedDailyRate >= 0m)
                    {
                        computedNightlyRate = model.AgreedDailyRate;
                    }
                    else
                    {
                        computedNightlyRate = inventoryBasePrice;
                    }
                }
                else
                {
                    // Standard walk-in: charge exactly the active configured ledger rate
                    computedNightlyRate = inventoryBasePrice;
                }

                // Construct collated payment transaction reference details if digital mode selected
                string? combinedPaymentReference = null;
                // Any mode other than Cash, null included, builds a reference from the non-empty
                // parts, for example "TXN1 | BankX"; if all the parts are empty it stays null.
                if (!string.Equals(model.PaymentMode, "Cash", StringComparison.OrdinalIgnoreCase))
                {
                    var refParts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(model.TransactionReferenceNo)) refParts.Add(model.TransactionReferenceNo.Trim());
                    if (!string.IsNullOrWhiteSpace(model.TransactionBankOrApp)) refParts.Add(model.TransactionBankOrApp.Trim());
                    if (!string.IsNullOrWhiteSpace(model.TransactionRemarks)) refParts.Add(model.TransactionRemarks.Trim());
                    combinedPaymentReference = refParts.Count > 0 ? string.Join(" | ", refParts) : null;
                }

                // Perform database commit
                var stay = await _roomStayService.CheckInGuestAsync(
                    model.RoomId,
                    model.GuestRegistrationId,
                    computedNightlyRate,
                    model.AdvanceDeposit,
                    model.EstimatedDays,
                    staffUserId,
                    activeShiftId,
                    extraCharges,
                    model.HasSpecialConcession,
                    model.ConcessionType,
                    model.IsFreeOfCost,
                    model.DiscountAmount,
                    model.AmenityDiscountAmount,
                    model.SanctioningOfficialName?.Trim(),
                    model.SanctionOrderNumber?.Trim(),
                    model.SanctionLetterImageBase64,
                    model.ConcessionRemarks?.Trim(),
                    model.PaymentMode,
                    model.RefundableSecurityDeposit,
                    combinedPaymentReference);

                // Sync the vehicle details back to the master guest registration ledger
                if (existingGuest != null)
                {
                    // This save runs after the stay has already been created, so a failure here is
                    // swallowed and the check-in still succeeds.
                    try
                    {
                        existingGuest.VehicleType = model.VehicleType;
                        existingGuest.VehicleNumber = !string.IsNullOrWhiteSpace(model.VehicleNumber) ? model.VehicleNumber.Trim().ToUpper() : null;
                        // Uses the shared _dbContext, so any other change it is tracking at this
                        // point is saved too.
                        await _dbContext.SaveChangesAsync();
                    }
                    catch { /* Silently ignore registry sync errors during active check-in */ }
                }

                // Mark corresponding future/pending reservation as CheckedIn if applicable
                if (model.ReservationId.HasValue && model.ReservationId.Value > 0)
                {
                    try
                    {
                        // This runs only after a successful stay; a failure to update the
                        // reservation leaves the stay as it is and still reports success.
                        await _reservationService.MarkCheckedInAsync(model.ReservationId.Value, model.RoomId);
                    }
                    catch (Exception)
                    {
                        /* The stay was still successfully created. */
                    }
                }

                // The message is kept in TempData so it shows after the redirect.
                TempData["SuccessMessage"] = $"Guest checked in successfully into Room {model.RoomNumber}!" +
                    (model.HasSpecialConcession ? $" (Special Concession: {model.ConcessionType})" : "");

                // Redirecting after the post means a browser refresh cannot send the check-in
                // again.
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                // The exception message goes to the model-level errors, so the user sees the text
                // from the service or the database as it is.
                ModelState.AddModelError(string.Empty, ex.Message);

                // Rebuild charges view options if returning with errors
                model.AvailableCharges = new List<ChargeOptionItem>
                {
                    new ChargeOptionItem { Code = "EXTBED", Name = extraBedCatalog?.ChargeName ?? "Extra Bed / Mattress", Amount = dynamicExtraBed, IsSelected = model.HasExtraBed || (model.SelectedChargeCodes != null && model.SelectedChargeCodes.Contains("EXTBED")) }
                };
                // This mirrors the validation-failure path, so the form looks the same whichever
                // way it fails.
                return View(model);
            }
        }
    }
}
