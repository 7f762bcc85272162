/*
 * Lists financial years along with the active one, and lets the user create, activate or close
 * them. Every POST ends with a redirect to Index and passes its outcome as a success or error
 * query-string value, which Index places into the view model.
 */
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Web.Models;

namespace DALRONO.Web.Controllers;

public class FinancialYearController : Controller
{
    private readonly IFinancialYearService _fyService;
    private readonly ILocalizationService _loc;

    public FinancialYearController(IFinancialYearService fyService, ILocalizationService loc)
    {
        _fyService = fyService;
        _loc = loc;
    }

    public async Task<IActionResult> Index(string? success = null, string? error = null)
    {
        var allFys = await _fyService.GetAllAsync();
        // The active year is fetched separately from the full list so the view can show it without
        // searching the list.
        var active = await _fyService.GetActiveAsync();

        var viewModel = new FinancialYearListViewModel
        {
            FinancialYears = allFys,
            ActiveYear = active,
            SuccessMessage = success,
            ErrorMessage = error
        };

        return View(viewModel);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateFinancialYearViewModel model)
    {
        if (!ModelState.IsValid)
        {
            // Invalid input is reported through the redirect's error parameter, not by showing the
            // form again, so the entered values are not kept.
            return RedirectToAction(nameof(Index), new { error = "Please provide valid financial year dates and code." });
        }

        // Equal dates are rejected as well, so the end must come strictly after the start.
        if (model.EndDate <= model.StartDate)
        {
            return RedirectToAction(nameof(Index), new { error = "End Date must be greater than Start Date." });
        }

        var fy = new FinancialYear
        {
            YearCode = model.YearCode.Trim(),
            StartDate = model.StartDate,
            EndDate = model.EndDate,
            IsActive = model.SetAsActive
        };

        await _fyService.CreateAsync(fy);
        return RedirectToAction(nameof(Index), new { success = $"Financial Year '{fy.YearCode}' successfully created with sequence numbers starting from 1." });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetActive(int id)
    {
        // The service reports only true or false, so any failure reaches the user as the same
        // generic error.
        var success = await _fyService.SetActiveAsync(id);
        if (success)
        {
            return RedirectToAction(nameof(Index), new { success = "Active Financial Year changed successfully." });
        }
        return RedirectToAction(nameof(Index), new { error = "Could not activate selected Financial Year." });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Close(int id)
    {
        var success = await _fyService.CloseFinancialYearAsync(id);
        if (success)
        {
            return RedirectToAction(nameof(Index), new { success = "Financial Year marked as Closed." });
        }
        return RedirectToAction(nameof(Index), new { error = "Could not close Financial Year." });
    }
}
