/*
 * Gates the app behind activation: each action first asks the activation service for the locally
 * stored state and, if that is not authorized, falls back to an online verify-or-register call.
 * Index and VerifyOnline send an authorized user to Home and otherwise render the Index view with
 * the returned status, while PollStatus reports the same outcome as JSON.
 */
using Microsoft.AspNetCore.Mvc;
using DALRONO.Services.Licensing;
using System.Threading.Tasks;

namespace DALRONO.Web.Controllers
{
    public class ActivationController : Controller
    {
        private readonly IOnlineActivationService _activationService;

        public ActivationController(IOnlineActivationService activationService)
        {
            _activationService = activationService;
        }

        [HttpGet]
        public async Task<IActionResult> Index()
        {
            // Checking local state first means no online call is made once this machine is already
            // authorized.
            var localStatus = await _activationService.CheckLocalActivationStateAsync();
            if (localStatus.IsAuthorized)
            {
                return RedirectToAction("Index", "Home");
            }

            // Initial run check to register and verify anonymously
            var verifyStatus = await _activationService.VerifyOrRegisterOnlineAsync(null, null);
            // On a plain GET this null-argument call is the only online attempt; an unauthorized
            // result is handed to the view to show its status.
            if (verifyStatus.IsAuthorized)
            {
                return RedirectToAction("Index", "Home");
            }

            return View(verifyStatus);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> VerifyOnline(string organizationName, string contactInfo)
        {
            var verifyStatus = await _activationService.VerifyOrRegisterOnlineAsync(organizationName, contactInfo);
            if (verifyStatus.IsAuthorized)
            {
                return RedirectToAction("Index", "Home");
            }

            // The view name is given explicitly because this action's own name would otherwise be
            // used to find the view.
            return View("Index", verifyStatus);
        }

        [HttpGet]
        public async Task<IActionResult> PollStatus()
        {
            var localStatus = await _activationService.CheckLocalActivationStateAsync();
            if (localStatus.IsAuthorized)
            {
                return Json(new { isAuthorized = true, status = localStatus.Status });
            }

            var verifyStatus = await _activationService.VerifyOrRegisterOnlineAsync(null, null);
            // Unlike Index, this never redirects; the caller receives isAuthorized and status and
            // decides what to do.
            return Json(new { isAuthorized = verifyStatus.IsAuthorized, status = verifyStatus.Status });
        }
    }
}
