/*
 * Serves the guest-registration screens and their AJAX helpers. It lists and searches guest
 * profiles, creates and edits a registration together with its profile and accompanying members,
 * checks ID numbers online, drives an attached document scanner and changes the kiosk admin PIN.
 * Register and Edit share one pattern: the GET builds a GuestRegistrationViewModel from a stored
 * profile and registration. The POST drops blank member rows, adds mandatory checks, maps the
 * model back to entities for IGuestService, then redirects to a local ReturnUrl, Details or Index.
 * Every form and the verify endpoint re-read developer config to decide whether online ID
 * verification is offered.
 */
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Web.Models;

namespace DALRONO.Web.Controllers;

/// <summary>
/// Guest Registration and Identity Verification Controller.
/// Contains zero business rules; connects secure participant input to GuestService.
/// </summary>
public class GuestController : Controller
{
    /// <summary>
    /// Every guest read and write in this controller goes through this service; the controller
    /// itself only maps between view models and entities.
    /// </summary>
    private readonly IGuestService _guestService;
    private readonly IFinancialYearService _fyService;
    private readonly IUserService _userService;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// Read afresh on every request that needs to know whether online ID verification is available;
    /// nothing from it is cached in the controller.
    /// </summary>
    private readonly DALRONO.Core.Interfaces.IDeveloperConfigService _devConfigService;

    public GuestController(
        IGuestService guestService, 
        IFinancialYearService fyService, 
        IUserService userService, 
        ILocalizationService loc,
        DALRONO.Core.Interfaces.IDeveloperConfigService devConfigService)
    {
        _guestService = guestService;
        _fyService = fyService;
        _userService = userService;
        _loc = loc;
        _devConfigService = devConfigService;
    }

    /// <summary>
    /// Displays recent guest registration history and allows searching past guest profiles.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Index(string? query = null, string? success = null, string? error = null)
    {
        // The recent list is always loaded, even when a search is run, and the argument caps it at
        // 50 rows.
        var recent = await _guestService.GetRecentRegistrationsAsync(50);
        // Starts as an empty list so the view always gets a non-null SearchResults when there is
        // no query.
        var results = new List<GuestProfile>();

        // A null, empty or whitespace-only query skips the search entirely rather than matching
        // everything.
        if (!string.IsNullOrWhiteSpace(query))
        {
            var search = await _guestService.SearchGuestsAsync(query);
            results = search;
        }

        var model = new GuestListViewModel
        {
            RecentRegistrations = recent,
            SearchQuery = query,
            SearchResults = results,
            SuccessMessage = success,
            ErrorMessage = error
        };

        return View(model);
    }

    /// <summary>
    /// Registration form for new guests or returning guests (pre-fills details if profileId is passed).
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Register(long? profileId = null)
    {
        var vm = new GuestRegistrationViewModel();

        // Dynamically determine if the Developer Settings API is active and configured
        var dev = await _devConfigService.GetConfigAsync();
        // All three conditions must hold: the active flag, a non-blank key and a non-blank URL. An
        // active setting with an empty key still yields false. The same expression appears in
        // every action that needs the flag, so the copies must be changed together.
        vm.IsIdVerificationApiConfigured = dev.IsAadhaarVerificationActive && !string.IsNullOrWhiteSpace(dev.AadhaarApiKey) && !string.IsNullOrWhiteSpace(dev.AadhaarVerificationApiUrl);

        // A missing, zero or negative profileId gives a blank form for a new guest, and so does an
        // id that no profile matches.
        if (profileId.HasValue && profileId.Value > 0)
        {
            var profile = await _guestService.GetGuestProfileByIdAsync(profileId.Value);
            if (profile is not null)
            {
                // ProfileId is posted back with the form and copied into GuestProfile.Id, so a
                // returning guest's submission names the existing profile.
                vm.ProfileId = profile.Id;
                vm.FullName = profile.FullName;
                vm.FullNameHindi = profile.FullNameHindi;
                // A stored null is shown as an empty string; the POST rejects it again unless the
                // user fills it in.
                vm.FatherOrHusbandName = profile.FatherOrHusbandName ?? string.Empty;
                vm.Age = profile.Age;
                vm.Gender = profile.Gender;
                vm.MobileNumber = profile.MobileNumber;
                vm.Email = profile.Email;
                vm.PermanentAddress = profile.PermanentAddress;
                vm.City = profile.City;
                vm.State = profile.State;
                vm.PinCode = profile.PinCode;
                vm.Nationality = profile.Nationality;
                vm.IdType = profile.IdType;
                vm.IdNumber = profile.IdNumber;
                vm.IsIdVerified = profile.IsIdVerified;
                vm.IdVerificationRemarks = profile.IdVerificationRemarks;
                vm.PhotoBase64 = profile.PhotoBase64;
                vm.IdFrontScanBase64 = profile.IdFrontScanBase64;
                vm.IdBackScanBase64 = profile.IdBackScanBase64;

                // Pre-fill latest registration logbook details (trip itinerary, vehicle)
                var lastReg = await _guestService.GetLatestRegistrationForProfileAsync(profile.Id);
                // Only the itinerary, vehicle and local contact are carried over from the last
                // visit. Head counts, luggage and accompanying members start empty, unlike in the
                // Edit GET.
                if (lastReg is not null)
                {
                    vm.ComingFrom = lastReg.ComingFrom;
                    vm.GoingTo = lastReg.GoingTo;
                    vm.PurposeOfVisit = lastReg.PurposeOfVisit;
                    // A registration saved without a vehicle type is shown as "None".
                    vm.VehicleType = lastReg.VehicleType ?? "None";
                    vm.VehicleNumber = lastReg.VehicleNumber;
                    vm.LocalReferenceOrContact = lastReg.LocalReferenceOrContact;
                }

                // Profile 42 with 3 visits gives "Existing Guest Profile #42 (3 previous visits)".
                // The POST stores this text as PreviousRegistrationReference.
                vm.PreviousRegReference = $"Existing Guest Profile #{profile.Id} ({profile.TotalVisitsCount} previous visits)";
            }
        }

        return View(vm);
    }

    /// <summary>
    /// Processes guest registration booking creation with CSRF AntiForgery verification.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Register(GuestRegistrationViewModel model)
    {
        // Trimming Cleanup: Strip any accompanying members where MemberName was left completely blank.
        // This prevents empty-row ModelState validation errors from blocking form submission.
        if (model.AccompanyingMembers != null)
        {
            // Walks backwards so that RemoveAt does not shift the indices of rows still to be
            // checked.
            for (int i = model.AccompanyingMembers.Count - 1; i >= 0; i--)
            {
                if (string.IsNullOrWhiteSpace(model.AccompanyingMembers[i]?.MemberName))
                {
                    // The closing bracket in the prefix keeps row 1's prefix
                    // "AccompanyingMembers[1]" from also matching keys of row 10, such as
                    // "AccompanyingMembers[10].Age".
                    string prefix = $"AccompanyingMembers[{i}]";
                    var keysToRemove = ModelState.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                    foreach (var k in keysToRemove)
                    {
                        ModelState.Remove(k);
                    }
                    // The row is removed from the model as well as from ModelState, so it is
                    // neither redisplayed nor saved.
                    model.AccompanyingMembers.RemoveAt(i);
                }
            }
        }

        // Dynamically determine if the Developer Settings API is active and configured
        var dev = await _devConfigService.GetConfigAsync();
        // Recomputed from current config rather than taken from the posted form, so a redisplayed
        // form reflects the present settings.
        model.IsIdVerificationApiConfigured = dev.IsAadhaarVerificationActive && !string.IsNullOrWhiteSpace(dev.AadhaarApiKey) && !string.IsNullOrWhiteSpace(dev.AadhaarVerificationApiUrl);

        // Strict Mandatory Server-Side Verification for Guest Identity and Scan Documents
        if (string.IsNullOrWhiteSpace(model.FatherOrHusbandName))
        {
            ModelState.AddModelError("FatherOrHusbandName", "Father's / Husband's Name is mandatory (पिता या पति का नाम अनिवार्य है).");
        }

        if (string.IsNullOrWhiteSpace(model.PhotoBase64))
        {
            ModelState.AddModelError("PhotoBase64", "Guest Live Photo is mandatory. Please capture photo via webcam or upload an image.");
        }
        if (string.IsNullOrWhiteSpace(model.IdFrontScanBase64))
        {
            ModelState.AddModelError("IdFrontScanBase64", "ID Proof Front Scan is mandatory. Please capture or upload front side of the ID.");
        }
        if (string.IsNullOrWhiteSpace(model.IdBackScanBase64))
        {
            ModelState.AddModelError("IdBackScanBase64", "ID Proof Back Scan is mandatory. Please capture or upload back side of the ID (address side).");
        }

        // The form is redisplayed with the submitted model, including any captured base64 images,
        // so the user does not have to capture them again.
        if (!ModelState.IsValid)
        {
            return View(model);
        }

        // Required text fields are trimmed without null checks. Optional ones are trimmed when
        // present and fall back to fixed defaults: State becomes "Rajasthan" and Nationality
        // "Indian" when null. A whitespace-only City trims to an empty string.
        var profile = new GuestProfile
        {
            Id = model.ProfileId,
            FullName = model.FullName.Trim(),
            FullNameHindi = model.FullNameHindi?.Trim(),
            FatherOrHusbandName = model.FatherOrHusbandName?.Trim(),
            Age = model.Age,
            Gender = model.Gender,
            MobileNumber = model.MobileNumber.Trim(),
            Email = model.Email?.Trim(),
            PermanentAddress = model.PermanentAddress.Trim(),
            City = model.City?.Trim() ?? string.Empty,
            State = model.State?.Trim() ?? "Rajasthan",
            PinCode = model.PinCode?.Trim() ?? string.Empty,
            Nationality = model.Nationality?.Trim() ?? "Indian",
            IdType = model.IdType,
            IdNumber = model.IdNumber.Trim(),
            IsIdVerified = model.IsIdVerified,
            IdVerificationRemarks = model.IdVerificationRemarks,
            PhotoBase64 = model.PhotoBase64,
            IdFrontScanBase64 = model.IdFrontScanBase64,
            IdBackScanBase64 = model.IdBackScanBase64
        };

        // Check-in and expected check-out stay null here; when the return URL points at a CheckIn
        // page, the new registration id is passed on to it below.
        var reg = new GuestRegistration
        {
            ComingFrom = model.ComingFrom.Trim(),
            GoingTo = model.GoingTo.Trim(),
            PurposeOfVisit = model.PurposeOfVisit.Trim(),
            VehicleType = model.VehicleType,
            VehicleNumber = model.VehicleNumber?.Trim(),
            LuggageCount = model.LuggageCount,
            LocalReferenceOrContact = model.LocalReferenceOrContact?.Trim(),
            MaleCount = model.MaleCount,
            FemaleCount = model.FemaleCount,
            ChildrenCount = model.ChildrenCount,
            CheckInDateTime = null,
            ExpectedCheckOutDateTime = null,
            PreviousRegistrationReference = model.PreviousRegReference
        };

        // Accompanying Members parsing
        if (model.AccompanyingMembers != null)
        {
            // Gender defaults to "Female" and relation to "Family" when not supplied. Blank-named
            // rows are skipped.
            foreach (var m in model.AccompanyingMembers.Where(m => !string.IsNullOrWhiteSpace(m.MemberName)))
            {
                reg.AccompanyingMembers.Add(new AccompanyingMember
                {
                    MemberName = m.MemberName.Trim(),
                    Age = m.Age,
                    Gender = m.Gender ?? "Female",
                    RelationToMainGuest = m.Relation?.Trim() ?? "Family",
                    IdType = m.IdType,
                    IdNumber = m.IdNumber?.Trim()
                });
            }
        }

        try
        {
            // The registration and profile are saved in one service call, and the returned
            // registration's Id drives both redirects below.
            var savedReg = await _guestService.RegisterGuestAsync(reg, profile);
            
            // If return URL is provided and is local, redirect back to it (e.g. Front Desk)
            if (!string.IsNullOrWhiteSpace(model.ReturnUrl) && Url.IsLocalUrl(model.ReturnUrl))
            {
                string finalUrl = model.ReturnUrl;
                // With id 123, "/FrontDesk/CheckIn?roomId=5" becomes
                // "/FrontDesk/CheckIn?roomId=5&guestRegistrationId=123" and "/FrontDesk/CheckIn"
                // gets "?guestRegistrationId=123". A URL that already has guestRegistrationId is
                // left unchanged.
                if (finalUrl.Contains("CheckIn", StringComparison.OrdinalIgnoreCase) && !finalUrl.Contains("guestRegistrationId", StringComparison.OrdinalIgnoreCase))
                {
                    string separator = finalUrl.Contains("?") ? "&" : "?";
                    finalUrl += $"{separator}guestRegistrationId={savedReg.Id}";
                }
                return Redirect(finalUrl);
            }

            return RedirectToAction(nameof(Details), new { id = savedReg.Id });
        }
        catch (Exception ex)
        {
            // Appends one level of inner-exception text and shows it under the empty key, i.e. in
            // the validation summary, while keeping the user's input.
            string message = ex.InnerException != null ? $"{ex.Message} ({ex.InnerException.Message})" : ex.Message;
            ModelState.AddModelError("", $"Registration failed: {message}");
            return View(model);
        }
    }

    /// <summary>
    /// Displays the printed/digital guest registration slip details.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Details(long id)
    {
        var reg = await _guestService.GetRegistrationByIdAsync(id);
        if (reg is null)
        {
            // The error text travels as a query-string value and Index puts it into ErrorMessage.
            return RedirectToAction(nameof(Index), new { error = "Registration record not found." });
        }

        return View(reg);
    }

    /// <summary>
    /// Edit Guest Registration & Profile Form load (pre-fills details if profileId or registrationId is passed).
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Edit(long? profileId = null, long? registrationId = null, string? returnUrl = null)
    {
        // ReturnUrl is kept in the view model so the Edit POST can send the user back to the page
        // that opened the editor.
        var vm = new GuestRegistrationViewModel { IsEditMode = true, ReturnUrl = returnUrl };

        // Dynamically determine if the Developer Settings API is active and configured
        var dev = await _devConfigService.GetConfigAsync();
        vm.IsIdVerificationApiConfigured = dev.IsAadhaarVerificationActive && !string.IsNullOrWhiteSpace(dev.AadhaarApiKey) && !string.IsNullOrWhiteSpace(dev.AadhaarVerificationApiUrl);

        GuestProfile? profile = null;
        GuestRegistration? registration = null;

        // A positive registrationId takes precedence, and profileId is used only when it is
        // absent. If the given registration is not found, profileId is not tried and the request
        // ends in the not-found redirect.
        if (registrationId.HasValue && registrationId.Value > 0)
        {
            registration = await _guestService.GetRegistrationByIdAsync(registrationId.Value);
            if (registration is not null)
            {
                // The profile is taken from the registration's GuestProfile; a null there also
                // leads to the not-found redirect below.
                profile = registration.GuestProfile;
                vm.RegistrationId = registration.Id;
                vm.RegistrationNumber = registration.RegistrationNumberFormatted;
            }
        }
        else if (profileId.HasValue && profileId.Value > 0)
        {
            profile = await _guestService.GetGuestProfileByIdAsync(profileId.Value);
            if (profile is not null)
            {
                registration = await _guestService.GetLatestRegistrationForProfileAsync(profile.Id);
                if (registration is not null)
                {
                    vm.RegistrationId = registration.Id;
                    vm.RegistrationNumber = registration.RegistrationNumberFormatted;
                }
            }
        }

        // Any path that yields no profile, including a call with neither id, returns to Index with
        // an error instead of showing an empty editor.
        if (profile is null)
        {
            return RedirectToAction(nameof(Index), new { error = "Guest record not found to edit." });
        }

        vm.ProfileId = profile.Id;
        vm.FullName = profile.FullName;
        vm.FullNameHindi = profile.FullNameHindi;
        vm.FatherOrHusbandName = profile.FatherOrHusbandName ?? string.Empty;
        vm.Age = profile.Age;
        vm.Gender = profile.Gender;
        vm.MobileNumber = profile.MobileNumber;
        vm.Email = profile.Email;
        vm.PermanentAddress = profile.PermanentAddress;
        vm.City = profile.City;
        vm.State = profile.State;
        vm.PinCode = profile.PinCode;
        vm.Nationality = profile.Nationality;
        vm.IdType = profile.IdType;
        vm.IdNumber = profile.IdNumber;
        vm.IsIdVerified = profile.IsIdVerified;
        vm.IdVerificationRemarks = profile.IdVerificationRemarks;
        vm.PhotoBase64 = profile.PhotoBase64;
        vm.IdFrontScanBase64 = profile.IdFrontScanBase64;
        vm.IdBackScanBase64 = profile.IdBackScanBase64;

        // Unlike the Register GET, editing restores luggage, head counts and accompanying members,
        // because the posted values overwrite this same registration.
        if (registration is not null)
        {
            vm.ComingFrom = registration.ComingFrom;
            vm.GoingTo = registration.GoingTo;
            vm.PurposeOfVisit = registration.PurposeOfVisit;
            vm.VehicleType = registration.VehicleType ?? "None";
            vm.VehicleNumber = registration.VehicleNumber;
            vm.LuggageCount = registration.LuggageCount;
            vm.LocalReferenceOrContact = registration.LocalReferenceOrContact;
            vm.MaleCount = registration.MaleCount;
            vm.FemaleCount = registration.FemaleCount;
            vm.ChildrenCount = registration.ChildrenCount;

            // For an existing registration the reference shows its formatted number rather than
            // the visit count.
            vm.PreviousRegReference = $"Existing Guest Profile #{profile.Id} ({registration.RegistrationNumberFormatted})";

            // Pre-fill Accompanying Members
            if (registration!.AccompanyingMembers is not null && registration.AccompanyingMembers.Any())
            {
                vm.AccompanyingMembers = registration.AccompanyingMembers.Select(m => new AccompanyingMemberInput
                {
                    MemberName = m.MemberName,
                    Age = m.Age,
                    Gender = m.Gender,
                    Relation = m.RelationToMainGuest,
                    IdType = m.IdType,
                    IdNumber = m.IdNumber
                }).ToList();
            }
        }
        else
        {
            // A profile with no registration at all still opens in the editor, labelled with its
            // visit count.
            vm.PreviousRegReference = $"Existing Guest Profile #{profile.Id} ({profile.TotalVisitsCount} previous visits)";
        }

        // Edit reuses the Register view; IsEditMode tells the view which mode to render.
        return View("Register", vm);
    }

    /// <summary>
    /// Process Edit Guest Record POST submission.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(GuestRegistrationViewModel model)
    {
        // Set again on the server so a redisplayed form stays in edit mode whatever value was
        // posted.
        model.IsEditMode = true;

        // Trimming Cleanup: Strip any accompanying members where MemberName was left completely blank.
        if (model.AccompanyingMembers != null)
        {
            // Same cleanup as in the Register POST: backwards removal, and ModelState keys are
            // cleared by row prefix.
            for (int i = model.AccompanyingMembers.Count - 1; i >= 0; i--)
            {
                if (string.IsNullOrWhiteSpace(model.AccompanyingMembers[i]?.MemberName))
                {
                    string prefix = $"AccompanyingMembers[{i}]";
                    var keysToRemove = ModelState.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                    foreach (var k in keysToRemove)
                    {
                        ModelState.Remove(k);
                    }
                    model.AccompanyingMembers.RemoveAt(i);
                }
            }
        }

        // Dynamically determine if the Developer Settings API is active and configured
        var dev = await _devConfigService.GetConfigAsync();
        // Recomputed for the redisplayed form, as in the Register POST.
        model.IsIdVerificationApiConfigured = dev.IsAadhaarVerificationActive && !string.IsNullOrWhiteSpace(dev.AadhaarApiKey) && !string.IsNullOrWhiteSpace(dev.AadhaarVerificationApiUrl);

        // The same mandatory checks as in the Register POST; an edit cannot clear the photo or ID
        // scans.
        if (string.IsNullOrWhiteSpace(model.FatherOrHusbandName))
        {
            ModelState.AddModelError("FatherOrHusbandName", "Father's / Husband's Name is mandatory (पिता या पति का नाम अनिवार्य है).");
        }

        if (string.IsNullOrWhiteSpace(model.PhotoBase64))
        {
            ModelState.AddModelError("PhotoBase64", "Guest Live Photo is mandatory. Please capture photo via webcam or upload an image.");
        }
        if (string.IsNullOrWhiteSpace(model.IdFrontScanBase64))
        {
            ModelState.AddModelError("IdFrontScanBase64", "ID Proof Front Scan is mandatory. Please capture or upload front side of the ID.");
        }
        if (string.IsNullOrWhiteSpace(model.IdBackScanBase64))
        {
            ModelState.AddModelError("IdBackScanBase64", "ID Proof Back Scan is mandatory. Please capture or upload back side of the ID (address side).");
        }

        // The view name must be given because View(model) would look for a view named after the
        // Edit action.
        if (!ModelState.IsValid)
        {
            return View("Register", model);
        }

        var profile = new GuestProfile
        {
            Id = model.ProfileId,
            FullName = model.FullName.Trim(),
            FullNameHindi = model.FullNameHindi?.Trim(),
            FatherOrHusbandName = model.FatherOrHusbandName?.Trim(),
            Age = model.Age,
            Gender = model.Gender,
            MobileNumber = model.MobileNumber.Trim(),
            Email = model.Email?.Trim(),
            PermanentAddress = model.PermanentAddress.Trim(),
            City = model.City?.Trim() ?? string.Empty,
            State = model.State?.Trim() ?? "Rajasthan",
            PinCode = model.PinCode?.Trim() ?? string.Empty,
            Nationality = model.Nationality?.Trim() ?? "Indian",
            IdType = model.IdType,
            IdNumber = model.IdNumber.Trim(),
            IsIdVerified = model.IsIdVerified,
            IdVerificationRemarks = model.IdVerificationRemarks,
            PhotoBase64 = model.PhotoBase64,
            IdFrontScanBase64 = model.IdFrontScanBase64,
            IdBackScanBase64 = model.IdBackScanBase64
        };

        // Without a positive RegistrationId, reg stays null and only the profile and member list
        // are handed to the service.
        GuestRegistration? reg = null;
        if (model.RegistrationId.HasValue && model.RegistrationId.Value > 0)
        {
            reg = new GuestRegistration
            {
                Id = model.RegistrationId.Value,
                ComingFrom = model.ComingFrom.Trim(),
                GoingTo = model.GoingTo.Trim(),
                PurposeOfVisit = model.PurposeOfVisit.Trim(),
                VehicleType = model.VehicleType,
                VehicleNumber = model.VehicleNumber?.Trim(),
                LuggageCount = model.LuggageCount,
                LocalReferenceOrContact = model.LocalReferenceOrContact?.Trim(),
                MaleCount = model.MaleCount,
                FemaleCount = model.FemaleCount,
                ChildrenCount = model.ChildrenCount
            };
        }

        // The result is null when no member list was posted and an empty list when every row was
        // blank, so the service can tell the two cases apart.
        var accompanyingMembers = model.AccompanyingMembers?.Where(m => !string.IsNullOrWhiteSpace(m.MemberName))
            .Select(m => new AccompanyingMember
            {
                MemberName = m.MemberName.Trim(),
                Age = m.Age,
                Gender = m.Gender ?? "Female",
                RelationToMainGuest = m.Relation?.Trim() ?? "Family",
                IdType = m.IdType,
                IdNumber = m.IdNumber?.Trim()
            }).ToList();

        try
        {
            await _guestService.UpdateGuestDetailsAsync(profile, reg, accompanyingMembers);
            // TempData survives the redirect that follows, so the success message reaches the next
            // page.
            TempData["SuccessMessage"] = $"Guest details for '{model.FullName}' updated successfully (अतिथि विवरण सफलतापूर्वक संशोधित किया गया)!";
            
            if (!string.IsNullOrWhiteSpace(model.ReturnUrl) && Url.IsLocalUrl(model.ReturnUrl))
            {
                string finalUrl = model.ReturnUrl;
                if (finalUrl.Contains("CheckIn", StringComparison.OrdinalIgnoreCase) && !finalUrl.Contains("guestRegistrationId", StringComparison.OrdinalIgnoreCase))
                {
                    // Here only HasValue is tested, not a positive id; without a registration id
                    // the CheckIn URL is used unchanged.
                    if (model.RegistrationId.HasValue)
                    {
                        string separator = finalUrl.Contains("?") ? "&" : "?";
                        finalUrl += $"{separator}guestRegistrationId={model.RegistrationId.Value}";
                    }
                }
                return Redirect(finalUrl);
            }

            // Goes to the registration slip when one was edited. Otherwise Index searches by the
            // guest's mobile number so the edited profile shows up in the results.
            if (model.RegistrationId.HasValue && model.RegistrationId.Value > 0)
            {
                return RedirectToAction(nameof(Details), new { id = model.RegistrationId.Value });
            }
            return RedirectToAction(nameof(Index), new { query = model.MobileNumber });
        }
        catch (Exception ex)
        {
            // Same error handling as the Register POST, redisplaying the shared Register view.
            string message = ex.InnerException != null ? $"{ex.Message} ({ex.InnerException.Message})" : ex.Message;
            ModelState.AddModelError("", $"Update failed: {message}");
            return View("Register", model);
        }
    }

    /// <summary>
    /// Verifies an Aadhaar/ID number through the configured online verification API.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> QuickVerifyId(string idNumber, IdProofType idType)
    {
        var dev = await _devConfigService.GetConfigAsync();
        // Uses the same three-part condition as the forms, so the button and the endpoint agree on
        // whether verification is available.
        bool isApiConfigured = dev.IsAadhaarVerificationActive && !string.IsNullOrWhiteSpace(dev.AadhaarApiKey) && !string.IsNullOrWhiteSpace(dev.AadhaarVerificationApiUrl);
        
        // Returns a JSON failure titled "Locked" without calling the service when verification is
        // not configured.
        if (!isApiConfigured)
        {
            return Json(new { success = false, title = "Locked", message = "Online ID verification API is not configured or activated in Developer Settings." });
        }

        // The service returns a tuple that is deconstructed and passed straight through; idNumber
        // is forwarded exactly as received, untrimmed.
        var (isValid, title, message) = await _guestService.VerifyAadhaarOrIdAsync(idNumber, idType);
        return Json(new { success = isValid, title = title, message = message });
    }

    /// <summary>
    /// Searches guests by name, mobile, or ID number (AJAX).
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> SearchGuestsAjax(string query)
    {
        // A blank query is answered as a success with an empty list rather than as an error.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Json(new { success = true, results = new List<object>() });
        }

        var profiles = await _guestService.SearchGuestsAsync(query);
        var results = new List<object>();

        foreach (var p in profiles)
        {
            // One further awaited lookup runs per matching profile, one after another, to fetch
            // its latest registration number.
            var lastReg = await _guestService.GetLatestRegistrationForProfileAsync(p.Id);
            // idType is sent as the enum name here but as an integer in
            // GetGuestProfileDetailsAjax. lastVisitedAt is formatted as dd-MMM-yyyy, and the full
            // photo string is included with each result.
            results.Add(new
            {
                id = p.Id,
                fullName = p.FullName,
                fullNameHindi = p.FullNameHindi,
                fatherOrHusbandName = p.FatherOrHusbandName,
                age = p.Age,
                gender = p.Gender,
                mobileNumber = p.MobileNumber,
                idType = p.IdType.ToString(),
                idNumber = p.IdNumber,
                city = p.City,
                state = p.State,
                totalVisits = p.TotalVisitsCount,
                lastVisitedAt = p.LastVisitedAt.ToString("dd-MMM-yyyy"),
                lastRegNumber = lastReg?.RegistrationNumberFormatted ?? "N/A",
                hasPhoto = !string.IsNullOrEmpty(p.PhotoBase64),
                hasIdFront = !string.IsNullOrEmpty(p.IdFrontScanBase64),
                hasIdBack = !string.IsNullOrEmpty(p.IdBackScanBase64),
                photoBase64 = p.PhotoBase64
            });
        }

        return Json(new { success = true, results });
    }

    /// <summary>
    /// Returns one profile plus its last trip's details as JSON, for filling in the registration
    /// form on the client.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetGuestProfileDetailsAjax(long profileId)
    {
        var profile = await _guestService.GetGuestProfileByIdAsync(profileId);
        // An unknown id yields success false with a message rather than an HTTP error status.
        if (profile == null)
        {
            return Json(new { success = false, message = "Guest profile not found." });
        }

        var lastRegistration = await _guestService.GetLatestRegistrationForProfileAsync(profile.Id);

        // When the guest has no registration, defaults are used: comingFrom falls back to the
        // profile's city, goingTo to "Alwar", the vehicle to "None", and the reference says "Last
        // Reg: Initial".
        return Json(new
        {
            success = true,
            profile = new
            {
                id = profile.Id,
                fullName = profile.FullName,
                fullNameHindi = profile.FullNameHindi,
                fatherOrHusbandName = profile.FatherOrHusbandName,
                age = profile.Age,
                gender = profile.Gender,
                mobileNumber = profile.MobileNumber,
                email = profile.Email,
                permanentAddress = profile.PermanentAddress,
                city = profile.City,
                state = profile.State,
                pinCode = profile.PinCode,
                nationality = profile.Nationality,
                idType = (int)profile.IdType,
                idNumber = profile.IdNumber,
                isIdVerified = profile.IsIdVerified,
                idVerificationRemarks = profile.IdVerificationRemarks,
                photoBase64 = profile.PhotoBase64,
                idFrontScanBase64 = profile.IdFrontScanBase64,
                idBackScanBase64 = profile.IdBackScanBase64,
                totalVisits = profile.TotalVisitsCount,
                previousReference = $"Existing Guest Profile #{profile.Id} (Last Reg: {lastRegistration?.RegistrationNumberFormatted ?? "Initial"}, Total Visits: {profile.TotalVisitsCount})",
                comingFrom = lastRegistration?.ComingFrom ?? profile.City,
                goingTo = lastRegistration?.GoingTo ?? "Alwar",
                purposeOfVisit = lastRegistration?.PurposeOfVisit ?? "Pilgrimage / दर्शन",
                vehicleType = lastRegistration?.VehicleType ?? "None",
                vehicleNumber = lastRegistration?.VehicleNumber ?? "",
                localReference = lastRegistration?.LocalReferenceOrContact ?? ""
            }
        });
    }

    /// <summary>
    /// Triggers physical scanning of the document using the attached scanner.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ScanDocument([FromServices] DALRONO.Core.Interfaces.IScannerService scannerService, string target = "front")
    {
        // Scanner exceptions are turned into a JSON failure so the page script always receives the
        // same response shape.
        try
        {
            var result = await scannerService.ScanDocumentAsync(true);
            // Success needs both the success flag and non-empty image data; a successful result
            // with no image is reported as a failure.
            if (result.Success && !string.IsNullOrEmpty(result.ImageBase64))
            {
                // target is echoed back unvalidated so the client knows whether the image belongs
                // to the front or the back slot.
                return Json(new { success = true, target = target, imageBase64 = result.ImageBase64, message = "Document scanned successfully from attached scanner." });
            }

            // The cancelled flag is passed through so the client can tell a user cancellation from
            // an error.
            return Json(new { success = false, cancelled = result.Cancelled, target = target, message = result.ErrorMessage ?? "Scanning failed or was cancelled." });
        }
        catch (Exception ex)
        {
            return Json(new { success = false, target = target, message = "Scanner error: " + ex.Message });
        }
    }

    /// <summary>
    /// Retrieves a physically attached scanner status.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> CheckAttachedScanners([FromServices] DALRONO.Core.Interfaces.IScannerService scannerService)
    {
        var scanners = await scannerService.GetConnectedScannersAsync();
        // success is true only when at least one scanner is listed; the list is returned either
        // way.
        return Json(new { success = scanners.Count > 0, scanners = scanners });
    }

    /// <summary>
    /// Obtains diagnostics on scanner devices (and any error reason).
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetScannerDiagnostics([FromServices] DALRONO.Core.Interfaces.IScannerService scannerService)
    {
        var diagnostics = await scannerService.GetDiagnosticsAsync();
        // The diagnostics object is serialised as returned, with no reshaping.
        return Json(diagnostics);
    }

    /// <summary>
    /// Launches the device's own desktop scan application.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult LaunchExternalScanner([FromServices] DALRONO.Core.Interfaces.IScannerService scannerService)
    {
        // The service only reports whether an application was started; no image comes back, so the
        // user must paste or upload the scan.
        bool launched = scannerService.LaunchExternalScannerApp();
        return Json(new
        {
            success = launched,
            message = launched
                ? "Scanner utility launched successfully. Scan your document, then paste (Ctrl+V) or upload the image."
                : "No external scanner application found on this workstation. You can scan using your device's software and paste (Ctrl+V) or pick the file."
        });
    }

    /// <summary>
    /// Changes the kiosk admin PIN from the page's settings panel once the current PIN is verified.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ChangeAdminPin([FromServices] IDatabaseService kioskDatabase, [FromServices] ISecurityService security, string? currentPin, string? newPin)
    {
        // The database is initialised before its settings are read.
        await kioskDatabase.InitializeAsync();
        var settings = await kioskDatabase.GetSystemSettingsAsync();
        // A null current PIN is checked as an empty string. The current PIN is verified before the
        // new one is examined, so a wrong current PIN is reported even when the new PIN is
        // malformed.
        if (!security.VerifyPin(currentPin ?? "", settings["SecuritySalt"], settings["AdminPinHash"]))
            return Json(new { success = false, message = "The current PIN is wrong." });
        // The new PIN must be exactly four ASCII digits: "0123" passes, while "12a4" and "12345"
        // fail. A null newPin makes the length test non-4 and is rejected before All would
        // dereference it.
        if (newPin?.Length != 4 || !newPin.All(char.IsAsciiDigit))
            return Json(new { success = false, message = "The new PIN must be 4 digits." });
        // Only the hash entry is passed in; the existing salt is reused for the new PIN.
        await kioskDatabase.SaveSystemSettingsAsync(new() { ["AdminPinHash"] = security.HashPinWithSalt(newPin, settings["SecuritySalt"]) });
        return Json(new { success = true, message = "Master admin PIN updated." });
    }
}
