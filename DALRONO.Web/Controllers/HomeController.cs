/*
 * Builds a single status dashboard page. Index first applies the language cookie to the shared
 * localization service, then reads the database file details, active financial year, group
 * settings, machine licence result, error-log counts and the day's hotel figures, and packs them
 * into one SystemStatusViewModel. SetLanguage reduces the choice to "hi" or "en", stores it in the
 * same cookie Index reads, and redirects back to Index. Error returns a view that is never cached.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DALRONO.Web.Models;
using DALRONO.Infrastructure.Data;
using System;
using System.Threading.Tasks;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace DALRONO.Web.Controllers;

public class HomeController : Controller
{
    private readonly DALRONODbContext _dbContext;
    private readonly ILocalizationService _loc;
    private readonly DALRONO.Services.Licensing.IMachineLicensingService _licensingService;
    private readonly IMachineFingerprintService _fingerprintService;

    public HomeController(DALRONODbContext dbContext, ILocalizationService loc, 
        DALRONO.Services.Licensing.IMachineLicensingService licensingService, 
        IMachineFingerprintService fingerprintService)
    {
        _dbContext = dbContext;
        _loc = loc;
        _licensingService = licensingService;
        _fingerprintService = fingerprintService;
    }

    public async Task<IActionResult> Index()
    {
        // Retrieve language cookie on GET Home load safely
        var langCookie = Request.Cookies["DALRONO_Language"];
        // A missing or empty cookie leaves the service's current language unchanged, and that
        // language is then used for AppTitle and CurrentLanguage below.
        if (!string.IsNullOrEmpty(langCookie))
        {
            _loc.CurrentLanguage = langCookie;
        }

        // Database status check
        var dbFilePath = DatabaseConfig.GetDatabaseFilePath();
        // FileInfo can be created for a path that does not exist, so Exists is checked before
        // Length is read, since reading Length on a missing file throws.
        var fileInfo = new System.IO.FileInfo(dbFilePath);

        // Financial Year
        var activeFy = await _dbContext.FinancialYears.FirstOrDefaultAsync(f => f.IsActive);

        // Developer / Group Config
        var devConfig = await _dbContext.DeveloperConfigs.FirstOrDefaultAsync();

        // License validation
        var (_, licenseStatusMessage, machineLicense) = await _licensingService.ValidateMachineLicenseAsync();

        // Error Log Telemetry Queue
        var totalErrors = await _dbContext.SystemErrorLogs.CountAsync();
        // Counts only the errors not yet flagged as reported, as a separate query from the total.
        var pendingTelemetry = await _dbContext.SystemErrorLogs.CountAsync(e => !e.IsReportedToTelemetry);

        // Statistics Dashboard
        var rooms = await _dbContext.Rooms.Where(r => r.IsActive).ToListAsync();
        // DateTime.Today is local midnight, so today and tomorrow form a half-open range: a
        // check-in at 23:59 today counts, but one at 00:00 tomorrow does not.
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);

        var todayCheckIns = await _dbContext.RoomStays
            .CountAsync(s => s.ActualCheckInTime >= today && s.ActualCheckInTime < tomorrow);

        // Stays that are still open have a null checkout time and are excluded.
        var todayCheckOuts = await _dbContext.RoomStays
            .CountAsync(s => s.ActualCheckOutTime != null && 
                             s.ActualCheckOutTime.Value >= today && 
                             s.ActualCheckOutTime.Value < tomorrow);

        // Receipts for today that are not cancelled are loaded into memory and summed there; an
        // empty list sums to 0.
        var todayReceipts = await _dbContext.Receipts
            .Where(r => r.ReceiptDate >= today && r.ReceiptDate < tomorrow && !r.IsCancelled)
            .ToListAsync();
        decimal todayCollection = todayReceipts.Sum(r => r.TotalAmount);

        var cashLedger = await _dbContext.AccountLedgers
            .FirstOrDefaultAsync(l => l.LedgerCode == "CASH_IN_HAND");

        // Every ledger whose code starts with "BANK_" is added into BankBalance, and no matches
        // gives 0.
        var bankLedgers = await _dbContext.AccountLedgers
            .Where(l => l.LedgerCode.StartsWith("BANK_"))
            .ToListAsync();

        var activeShops = await _dbContext.Shops.CountAsync(s => s.IsActive);
        // Counts confirmed reservations from today onward, with no upper date limit.
        var upcomingBookings = await _dbContext.Reservations
            .CountAsync(b => b.CheckInDate >= today && b.Status == ReservationStatus.Confirmed);

        // An item whose stock equals its minimum alert quantity already counts as low.
        var lowStockCount = await _dbContext.StockItems
            .CountAsync(i => i.CurrentStockQuantity <= i.MinimumAlertQuantity);

        // If records are missing, the model uses fallbacks: no active year gives "Not Configured"
        // with MinValue dates, no licence record gives Expired with expiry set to now, and no cash
        // ledger gives 0. The room counts cover only rooms marked active.
        var viewModel = new SystemStatusViewModel
        {
            ApplicationTitle = _loc["AppTitle"],
            DatabaseEngine = "SQLite (SQLCipher AES-256 Encrypted)",
            DatabasePath = dbFilePath,
            DatabaseExists = fileInfo.Exists,
            DatabaseSizeBytes = fileInfo.Exists ? fileInfo.Length : 0,

            ActiveFinancialYear = activeFy?.YearCode ?? "Not Configured",
            FyStartDate = activeFy?.StartDate ?? DateTime.MinValue,
            FyEndDate = activeFy?.EndDate ?? DateTime.MinValue,

            MachineFingerprint = _fingerprintService.GetMachineFingerprint(),
            MachineName = Environment.MachineName,
            LicenseStatus = machineLicense?.Status ?? LicenseStatus.Expired,
            LicenseStatusText = licenseStatusMessage,
            LicenseExpiry = machineLicense?.ExpiryDate ?? DateTime.Now,

            GroupName = devConfig?.GroupName ?? "Sample Guest House, Springfield",
            GroupNameHindi = devConfig?.GroupNameHindi ?? "नमूना अतिथि गृह, नगर",
            CurrentLanguage = _loc.CurrentLanguage,

            TotalErrorsLogged = totalErrors,
            PendingTelemetryErrors = pendingTelemetry,

            TotalRooms = rooms.Count,
            VacantRooms = rooms.Count(r => r.Status == RoomStatus.Vacant),
            OccupiedRooms = rooms.Count(r => r.Status == RoomStatus.Occupied),
            CleaningRooms = rooms.Count(r => r.Status == RoomStatus.Cleaning),
            MaintenanceRooms = rooms.Count(r => r.Status == RoomStatus.Maintenance),

            TodayCheckIns = todayCheckIns,
            TodayCheckOuts = todayCheckOuts,
            TodayCollection = todayCollection,

            CashInHand = cashLedger?.CurrentBalance ?? 0,
            BankBalance = bankLedgers.Sum(b => b.CurrentBalance),

            ActiveShops = activeShops,
            UpcomingBookings = upcomingBookings,
            LowStockItemCount = lowStockCount
        };

        return View(viewModel);
    }

    [HttpPost]
    public IActionResult SetLanguage(string lang)
    {
        // Any value other than "hi" in any letter case, including null, falls through to "en".
        if (string.Equals(lang, "hi", StringComparison.OrdinalIgnoreCase))
        {
            _loc.CurrentLanguage = "hi";
        }
        else
        {
            _loc.CurrentLanguage = "en";
        }

        // Store cookie for preference
        Response.Cookies.Append("DALRONO_Language", _loc.CurrentLanguage, new CookieOptions
        {
            Expires = DateTimeOffset.Now.AddYears(1)
        });

        // Redirecting makes Index rebuild the page with the newly set language.
        return RedirectToAction("Index");
    }

    /// <summary>
    /// Zero duration, no cache location and NoStore keep the error page out of browser and proxy
    /// caches.
    /// </summary>
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error()
    {
        return View();
    }
}
