/*
 * Runs the cashier shift screens: finding the acting user, showing that user's open shift with
 * recent shifts, starting a shift, closing it with a cash count and handover, showing the closed
 * shift as a receipt, and recording test collections. The session key "ActiveShiftId" is written
 * when the dashboard finds an open shift or a new one starts, and is removed after a handover.
 * Each action hands the business work to the shift service and only maps form values in and
 * redirects out. Result messages travel back to Index as query-string values.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using DALRONO.Core.Interfaces;
using DALRONO.Core.Entities;
using DALRONO.Web.Models;
using System;
using System.Threading.Tasks;

namespace DALRONO.Web.Controllers
{
    public class ShiftController : Controller
    {
        /// <summary>
        /// Session key for the acting user's id; this controller reads it but never writes it.
        /// </summary>
        private const string CurrentUserSessionKey = "DALRONO_CurrentUserId";
        private readonly IShiftService _shiftService;
        private readonly IUserService _userService;
        private readonly ILocalizationService _loc;

        public ShiftController(IShiftService shiftService, IUserService userService, ILocalizationService loc)
        {
            _shiftService = shiftService;
            _userService = userService;
            _loc = loc;
        }

        /// <summary>
        /// Picks the acting user in three steps: the session user if that id still resolves,
        /// otherwise the user named "operator1", otherwise the first entry of the full user list. A
        /// stale session id whose user no longer exists falls through to the later steps. At least
        /// one user must exist for the last step to return anything.
        /// </summary>
        private async Task<User> GetEffectiveUserAsync()
        {
            int? sessionUserId = HttpContext.Session.GetInt32(CurrentUserSessionKey);
            if (sessionUserId.HasValue)
            {
                User? u = await _userService.GetUserByIdAsync(sessionUserId.Value);
                if (u != null)
                {
                    return u;
                }
            }
            // fallback to operator
            User? op = await _userService.GetUserByUsernameAsync("operator1");
            return op ?? (await _userService.GetAllUsersAsync())[0];
        }

        [HttpGet]
        public async Task<IActionResult> Index(string? success = null, string? error = null)
        {
            var currentUser = await GetEffectiveUserAsync();
            var activeShift = await _shiftService.GetActiveShiftForUserAsync(currentUser.Id);
            // Session stores only int, so the id is narrowed here. When no shift is open, this
            // line leaves any earlier key in place.
            if (activeShift != null) HttpContext.Session.SetInt32("ActiveShiftId", (int)activeShift.Id);
            var recentShifts = await _shiftService.GetRecentShiftsAsync();
            var users = await _userService.GetAllUsersAsync();

            // The success and error values arrive from the redirects issued by StartShift,
            // SimulateTransaction and the not-found branches.
            var model = new ShiftDashboardViewModel
            {
                ActiveShift = activeShift,
                RecentShifts = recentShifts,
                AvailableUsers = users,
                CurrentLoggedInUser = currentUser,
                SuccessMessage = success,
                ErrorMessage = error
            };

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> StartShift(StartShiftViewModel model)
        {
            var currentUser = await GetEffectiveUserAsync();
            // The message below uses the returned shift's values, so it shows what the service
            // saved rather than the raw form input.
            var shift = await _shiftService.StartShiftAsync(currentUser.Id, model.CounterName, model.OpeningCashFloat);
            HttpContext.Session.SetInt32("ActiveShiftId", (int)shift.Id);
            // N2 formats with the current culture, so an opening float of 1500 shows as ₹1,500.00
            // under a culture that uses comma grouping.
            return RedirectToAction(nameof(Index), new { success = $"Shift started successfully on {shift.CounterName} with Opening Cash Float of ₹{shift.OpeningCashFloat:N2}." });
        }

        [HttpGet]
        public async Task<IActionResult> Handover(long id)
        {
            var shift = await _shiftService.GetShiftByIdAsync(id);
            if (shift == null)
            {
                return RedirectToAction(nameof(Index), new { error = "Shift record not found." });
            }

            var users = await _userService.GetAllUsersAsync();
            ViewBag.AvailableUsers = users;

            // The counting form starts from the stored opening float and expected cash. The user
            // list goes in ViewBag because the view model has no property for it.
            var model = new CloseShiftViewModel
            {
                ShiftId = shift.Id,
                OpeningFloat = shift.OpeningCashFloat,
                ExpectedCash = shift.ExpectedCashInDrawer
            };

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ProcessHandover(CloseShiftViewModel model)
        {
            // The counts are passed by position in the order 500, 200, 100, 50, 20, 10, coins, so
            // this order must match the service signature.
            var closedShift = await _shiftService.CloseAndHandoverShiftAsync(
                model.ShiftId,
                model.Count500,
                model.Count200,
                model.Count100,
                model.Count50,
                model.Count20,
                model.Count10,
                model.CountCoins,
                model.HandedOverToUserId,
                model.WitnessName,
                model.Remarks);
            // This runs only after the close call returns. If the service throws, the session key
            // stays set.
            HttpContext.Session.Remove("ActiveShiftId");

            // Redirecting to the receipt by id keeps a browser refresh from posting the handover
            // again.
            return RedirectToAction(nameof(HandoverReceipt), new { id = closedShift.Id });
        }

        [HttpGet]
        public async Task<IActionResult> HandoverReceipt(long id)
        {
            var shift = await _shiftService.GetShiftByIdAsync(id);
            if (shift == null)
            {
                return RedirectToAction(nameof(Index), new { error = "Shift not found." });
            }
            return View(shift);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SimulateTransaction(long shiftId, string type, decimal amount)
        {
            // The shift id comes from the form, not the session, so any shift id posted here is
            // recorded against.
            await _shiftService.RecordCollectionAsync(shiftId, type, amount);
            return RedirectToAction(nameof(Index), new { success = $"Simulated transaction of ₹{amount:N2} recorded under '{type}' for active shift reconciliation." });
        }
    }
}
