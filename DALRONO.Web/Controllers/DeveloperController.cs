/*
 * Serves a developer-only area: a password form sets a session flag, and every other action except
 * Login and Logout checks that flag before doing anything. The dashboard combines the stored
 * configuration, this machine's fingerprint and hardware summary, and an operational data summary
 * into one view model. Saving checks the master password again, writes the settings, and then may
 * change the password. Destructive resets need both a typed confirmation phrase and a password,
 * which is passed on to the config service. Telemetry sync, profile sync and hardware rebinding
 * report their outcome through TempData and redirect back to the dashboard.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Services.Licensing;
using DALRONO.Web.Models;

namespace DALRONO.Web.Controllers;

public class DeveloperController : Controller
{
    /// <summary>
    /// Session key whose value is the string "true" only after a successful login;
    /// IsDeveloperAuthenticated compares against that exact string and Logout removes the key.
    /// </summary>
    private const string DevSessionKey = "DALRONO_Dev_Authenticated";

    /// <summary>
    /// Every password check and every read, save or reset of configuration and data in this
    /// controller goes through this service.
    /// </summary>
    private readonly IDeveloperConfigService _devConfigService;
    private readonly IMachineFingerprintService _fingerprintService;
    private readonly IMachineLicensingService _licensingService;
    private readonly IAntiPiracyAndTelemetryService _telemetryService;
    private readonly ILocalizationService _loc;

    public DeveloperController(
        IDeveloperConfigService devConfigService,
        IMachineFingerprintService fingerprintService,
        IMachineLicensingService licensingService,
        IAntiPiracyAndTelemetryService telemetryService,
        ILocalizationService loc)
    {
        _devConfigService = devConfigService;
        _fingerprintService = fingerprintService;
        _licensingService = licensingService;
        _telemetryService = telemetryService;
        _loc = loc;
    }

    // LOGIN VIEW

    [HttpGet]
    public IActionResult Login(string? returnUrl = null)
    {
        // Carries the caller's return address through the login form so the POST can send the user
        // back after signing in.
        var model = new DeveloperLoginViewModel { ReturnUrl = returnUrl };
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Login(DeveloperLoginViewModel model)
    {
        if (!ModelState.IsValid) return View(model);

        bool isValid = await _devConfigService.VerifyDeveloperPasswordAsync(model.Password);
        if (isValid)
        {
            // The flag lives only in the session, so access lasts as long as the session or until
            // Logout removes it.
            HttpContext.Session.SetString(DevSessionKey, "true");
            // Only local URLs are followed; an absolute address on another host, or an empty
            // value, falls through to the dashboard instead.
            if (!string.IsNullOrEmpty(model.ReturnUrl) && Url.IsLocalUrl(model.ReturnUrl))
            {
                return Redirect(model.ReturnUrl);
            }
            return RedirectToAction(nameof(Index));
        }

        // A wrong password renders the form again with the same model, so ReturnUrl is kept for
        // the next attempt.
        model.ErrorMessage = "Invalid Developer Master Password. Access restricted to authorized software developer.";
        return View(model);
    }

    // DEVELOPER DASHBOARD / CONFIG EDIT SCREEN

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        // Unauthenticated visitors are sent to Login without a returnUrl, so after signing in they
        // land on the dashboard.
        if (!IsDeveloperAuthenticated()) return RedirectToAction(nameof(Login));

        var config = await _devConfigService.GetConfigAsync();
        // Copies each stored setting into the view model one field at a time; a new setting
        // appears here only if it is also mapped in this list and in the POST action.
        var viewModel = new DeveloperConfigViewModel
        {
            AadhaarVerificationApiUrl = config.AadhaarVerificationApiUrl,
            AadhaarApiKey = config.AadhaarApiKey,
            IdVerificationProvider = config.IdVerificationProvider,
            DeveloperServerUrl = config.DeveloperServerUrl,
            LicenseCloudServerUrl = config.LicenseCloudServerUrl,
            TelemetryCloudServerUrl = config.TelemetryCloudServerUrl,
            GroupDetailsRemoteUrl = config.GroupDetailsRemoteUrl,
            GroupCode = config.GroupCode,
            GroupName = config.GroupName,
            GroupNameHindi = config.GroupNameHindi,
            GroupAddress = config.GroupAddress,
            GroupAddressHindi = config.GroupAddressHindi,
            ContactNumber = config.ContactNumber,
            RegistrationNumber = config.RegistrationNumber,
            GstNumber = config.GstNumber,
            IsRemoteControlEnabled = config.IsRemoteControlEnabled,
            IsErrorTelemetryAutoReport = config.IsErrorTelemetryAutoReport,
            IsAadhaarVerificationActive = config.IsAadhaarVerificationActive,
            MachineFingerprint = _fingerprintService.GetMachineFingerprint(),
            HardwareSummaryJson = _fingerprintService.GetHardwareSummaryJson()
        };

        // The data summary is loaded after the settings and is not part of the stored
        // configuration, so every render of the view has to fetch it again.
        viewModel.DataSummary = await _devConfigService.GetOperationalDataSummaryAsync();
        return View(viewModel);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Index(DeveloperConfigViewModel model)
    {
        // A save needs the session flag and also the current password typed into the form, which
        // is checked below.
        if (!IsDeveloperAuthenticated()) return RedirectToAction(nameof(Login));

        // Verify current devPassword before accepting modifications!
        if (string.IsNullOrWhiteSpace(model.CurrentDeveloperPassword))
        {
            model.ErrorMessage = "Current Developer Master Password is required to authorize modifications.";
            // Fingerprint, hardware summary and data summary are not posted back, so every error
            // and success path fills them in again before rendering the view.
            model.MachineFingerprint = _fingerprintService.GetMachineFingerprint();
            model.HardwareSummaryJson = _fingerprintService.GetHardwareSummaryJson();
            model.DataSummary = await _devConfigService.GetOperationalDataSummaryAsync();
            return View(model);
        }

        // The typed password is checked here, and an incorrect one returns before any setting is
        // built or saved.
        bool isValid = await _devConfigService.VerifyDeveloperPasswordAsync(model.CurrentDeveloperPassword);
        if (!isValid)
        {
            model.ErrorMessage = "Authentication failed: Current Developer Master Password is incorrect.";
            model.MachineFingerprint = _fingerprintService.GetMachineFingerprint();
            model.HardwareSummaryJson = _fingerprintService.GetHardwareSummaryJson();
            model.DataSummary = await _devConfigService.GetOperationalDataSummaryAsync();
            return View(model);
        }

        // Builds a new entity from the posted fields; this mapping is the GET action's mapping in
        // reverse, so the two lists must be kept in step.
        var updatedConfig = new DeveloperConfig
        {
            AadhaarVerificationApiUrl = model.AadhaarVerificationApiUrl,
            AadhaarApiKey = model.AadhaarApiKey,
            IdVerificationProvider = model.IdVerificationProvider,
            DeveloperServerUrl = model.DeveloperServerUrl,
            LicenseCloudServerUrl = model.LicenseCloudServerUrl,
            TelemetryCloudServerUrl = model.TelemetryCloudServerUrl,
            GroupDetailsRemoteUrl = model.GroupDetailsRemoteUrl,
            GroupCode = model.GroupCode,
            GroupName = model.GroupName,
            GroupNameHindi = model.GroupNameHindi,
            GroupAddress = model.GroupAddress,
            GroupAddressHindi = model.GroupAddressHindi,
            ContactNumber = model.ContactNumber,
            RegistrationNumber = model.RegistrationNumber,
            GstNumber = model.GstNumber,
            IsRemoteControlEnabled = model.IsRemoteControlEnabled,
            IsErrorTelemetryAutoReport = model.IsErrorTelemetryAutoReport,
            IsAadhaarVerificationActive = model.IsAadhaarVerificationActive
        };

        // The current password is passed to the service again along with the new settings; if the
        // service returns false, the method returns before the password-change step is reached.
        bool updated = await _devConfigService.UpdateDeveloperSettingsAsync(updatedConfig, model.CurrentDeveloperPassword);
        if (!updated)
        {
            model.ErrorMessage = "Developer configuration could not be saved. No changes were applied.";
            model.MachineFingerprint = _fingerprintService.GetMachineFingerprint();
            model.HardwareSummaryJson = _fingerprintService.GetHardwareSummaryJson();
            model.DataSummary = await _devConfigService.GetOperationalDataSummaryAsync();
            return View(model);
        }

        // Change Developer Password if new password is present
        if (!string.IsNullOrWhiteSpace(model.NewDeveloperPassword))
        {
            // By this point the settings are already saved, so a mismatch only skips the password
            // change, as the error message says.
            if (model.NewDeveloperPassword != model.ConfirmNewDeveloperPassword)
            {
                model.ErrorMessage = "Settings updated, but new password could not be changed: Passwords do not match.";
                model.MachineFingerprint = _fingerprintService.GetMachineFingerprint();
                model.HardwareSummaryJson = _fingerprintService.GetHardwareSummaryJson();
                model.DataSummary = await _devConfigService.GetOperationalDataSummaryAsync();
                return View(model);
            }

            // The current password authorizes setting the new one.
            await _devConfigService.SetDeveloperPasswordAsync(model.CurrentDeveloperPassword, model.NewDeveloperPassword);
            model.SuccessMessage = "Developer configuration and Master Password updated successfully!";
        }
        else
        {
            // Reached when the new-password field is blank or whitespace, so leaving it empty
            // changes only the settings.
            model.SuccessMessage = "Developer configuration successfully saved into encrypted database.";
        }

        model.MachineFingerprint = _fingerprintService.GetMachineFingerprint();
        model.HardwareSummaryJson = _fingerprintService.GetHardwareSummaryJson();
        model.DataSummary = await _devConfigService.GetOperationalDataSummaryAsync();
        return View(model);
    }

    // SURGICAL OPERATIONAL RESET POST ACTION

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ResetOperationalData(string devPassword, string confirmPhrase)
    {
        if (!IsDeveloperAuthenticated()) return RedirectToAction(nameof(Login));

        // The phrase is trimmed and upper-cased before the comparison, so " clear-all-data " is
        // accepted, while a blank or any other text stops here without calling the service.
        if (string.IsNullOrWhiteSpace(confirmPhrase) || confirmPhrase.Trim().ToUpperInvariant() != "CLEAR-ALL-DATA")
        {
            TempData["Error"] = "Confirmation failed: You must type 'CLEAR-ALL-DATA' in the confirmation box to authorize data reset.";
            return RedirectToAction(nameof(Index));
        }

        // The password is not checked in this action; the service receives it and returns both the
        // outcome and the message shown to the user.
        var (success, message) = await _devConfigService.ResetOperationalDataAsync(devPassword);
        if (success)
            TempData["Success"] = message;
        else
            TempData["Error"] = message;

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> FactoryResetAllMasters(string devPassword, string confirmPhrase)
    {
        if (!IsDeveloperAuthenticated()) return RedirectToAction(nameof(Login));

        // Same phrase handling as the operational reset, but with a different phrase, so a phrase
        // typed for one reset cannot trigger the other.
        if (string.IsNullOrWhiteSpace(confirmPhrase) || confirmPhrase.Trim().ToUpperInvariant() != "FACTORY-RESET")
        {
            TempData["Error"] = "Confirmation failed: You must type 'FACTORY-RESET' in the confirmation box to authorize full factory reset.";
            return RedirectToAction(nameof(Index));
        }

        // As with the operational reset, the service checks the password and supplies the message.
        var (success, message) = await _devConfigService.ResetAllMastersToDefaultsAsync(devPassword);
        if (success)
            TempData["Success"] = message;
        else
            TempData["Error"] = message;

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> TriggerTelemetrySync()
    {
        if (!IsDeveloperAuthenticated()) return RedirectToAction(nameof(Login));

        // Both branches show the server status and message; only the TempData key differs, which
        // decides whether the dashboard shows it as success or error.
        var result = await _telemetryService.SyncWithCentralServerAsync();
        if (result.IsSuccess)
        {
            TempData["Success"] = $"Central server sync successful! Status: {result.ServerStatus}. {result.Message}";
        }
        else
        {
            TempData["Error"] = $"Central server sync response: {result.ServerStatus}. {result.Message}";
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SyncProfile()
    {
        if (!IsDeveloperAuthenticated()) return RedirectToAction(nameof(Login));

        // The service reports only true or false, so the failure message lists likely causes
        // instead of the actual reason.
        bool success = await _telemetryService.SyncGroupProfileFromServerAsync();
        if (success)
        {
            TempData["Success"] = "Group/Trust organization profile synchronized successfully from remote cloud!";
        }
        else
        {
            TempData["Error"] = "Could not sync organization profile. Ensure URL and group code are configured or check network connection.";
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RebindHardware(string devPassword)
    {
        if (!IsDeveloperAuthenticated()) return RedirectToAction(nameof(Login));

        // A blank password is rejected before the verifier is called because of the short-circuit.
        if (string.IsNullOrWhiteSpace(devPassword) || !(await _devConfigService.VerifyDeveloperPasswordAsync(devPassword)))
        {
            TempData["Error"] = "Authentication failed: Valid Developer Master Password required for hardware re-binding.";
            return RedirectToAction(nameof(Index));
        }

        string fp = _fingerprintService.GetMachineFingerprint();
        // The key is the prefix "DALRONO-PRO-" plus the first 16 characters of the fingerprint, so
        // the fingerprint must be at least 16 characters long or Substring throws; for example,
        // "0123456789ABCDEF99" gives "DALRONO-PRO-0123456789ABCDEF".
        bool success = await _licensingService.ApplyLicenseKeyAsync("DALRONO-PRO-" + fp.Substring(0, 16), "Sample Pilgrim Lodge Foundation");
        if (success)
        {
            TempData["Success"] = "Hardware binding successfully reset to current workstation: " + fp.Substring(0, 16) + "...";
        }
        else
        {
            TempData["Error"] = "Failed to reset hardware license binding.";
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public IActionResult Logout()
    {
        // Removes only the developer flag; other values in the session stay.
        HttpContext.Session.Remove(DevSessionKey);
        return RedirectToAction("Index", "Home");
    }

    private bool IsDeveloperAuthenticated()
    {
        // GetString returns null for a missing key, so a new or expired session fails the
        // comparison and counts as not authenticated.
        return HttpContext.Session.GetString(DevSessionKey) == "true";
    }
}
