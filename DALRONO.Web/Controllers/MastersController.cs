/*
 * Serves the admin screens for rooms, room types, additional charges, shops with their tenants,
 * and bulk rate changes, and hands every data read and write to the injected master-data service.
 * Each POST action ends in a redirect to Index, or to GlobalRates for the rate update, and carries
 * its outcome as a success or error query-string value. The matching GET action copies that value
 * into its view model. Actions that add or remove rooms then call the reservation service's hall
 * sync, always after the room write has finished. GetShopTenantHistory is the one action that
 * answers with JSON instead of a view or redirect.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;

namespace DALRONO.Web.Controllers;

using DALRONO.Web.Models;

public class MastersController : Controller
{
    /// <summary>
    /// Supplies the room, room type, charge, shop, tenant-history and rate data used by every
    /// action below.
    /// </summary>
    private readonly IMasterDataService _masterService;
    /// <summary>
    /// Used here only to resync lodging halls after the room list changes.
    /// </summary>
    private readonly IReservationService _reservationService;
    private readonly ILocalizationService _loc;

    public MastersController(
        IMasterDataService masterService,
        IReservationService reservationService,
        ILocalizationService loc)
    {
        _masterService = masterService;
        _reservationService = reservationService;
        _loc = loc;
    }

    /// <summary>
    /// Loads the five master lists one after another and builds the dashboard from them, so each
    /// count always matches the list shown beside it. success and error arrive from the redirects
    /// issued by the POST actions and are passed through unchanged; either may be null.
    /// </summary>
    public async Task<IActionResult> Index(string? success = null, string? error = null)
    {
        var rooms = await _masterService.GetRoomsAsync();
        var roomTypes = await _masterService.GetRoomTypesAsync();
        var charges = await _masterService.GetChargesAsync();
        var shops = await _masterService.GetShopsAsync();
        var rateHistories = await _masterService.GetGlobalRateHistoryAsync();

        var vm = new MasterDashboardViewModel
        {
            TotalRooms = rooms.Count,
            TotalRoomTypes = roomTypes.Count,
            TotalCharges = charges.Count,
            TotalShops = shops.Count,
            Rooms = rooms,
            RoomTypes = roomTypes,
            Charges = charges,
            Shops = shops,
            RecentRateHistories = rateHistories,
            SuccessMessage = success,
            ErrorMessage = error
        };

        return View(vm);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveRoomType(RoomType roomType)
    {
        if (!ModelState.IsValid)
        {
            return RedirectToAction(nameof(Index), new { error = "Invalid Room Type details." });
        }

        await _masterService.SaveRoomTypeAsync(roomType);
        return RedirectToAction(nameof(Index), new { success = $"Room Type '{roomType.Name}' saved successfully." });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteRoomType(int id)
    {
        // Any false result from the service is shown with the mapped-rooms message.
        bool success = await _masterService.DeleteRoomTypeAsync(id);
        if (success)
        {
            return RedirectToAction(nameof(Index), new { success = "Room Type removed successfully." });
        }

        return RedirectToAction(nameof(Index), new { error = "Cannot delete Room Type because rooms are currently mapped to it." });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveRoom(Room room)
    {
        if (!ModelState.IsValid)
        {
            return RedirectToAction(nameof(Index), new { error = "Please provide room number and type." });
        }

        // Find base rate to assign current rate if not specified
        if (room.CurrentRatePerDay <= 0)
        {
            // A zero or negative posted rate triggers this fallback. For example, a room posted
            // with rate 0 under a type whose base rate is 1500 is saved at 1500. If the type id
            // matches no room type, the posted rate is kept as it was.
            var roomType = await _masterService.GetRoomTypeByIdAsync(room.RoomTypeId);
            if (roomType != null)
            {
                room.CurrentRatePerDay = roomType.BaseRatePerDay;
            }
        }

        // The save is awaited before the hall sync starts, so the sync never runs alongside it.
        await _masterService.SaveRoomAsync(room);

        // Automatically sync rooms down to lodging halls configured in Reservations Module
        await _reservationService.SyncHallsFromRoomMasterAsync();

        return RedirectToAction(nameof(Index), new { success = $"Room '{room.RoomNumber}' saved successfully." });
    }

    [HttpGet]
    public async Task<IActionResult> DownloadRoomTemplate()
    {
        // The service returns the whole workbook as a byte array. It is sent with the spreadsheet
        // MIME type and a fixed download name.
        byte[] templateBytes = await _masterService.GenerateRoomImportTemplateAsync();
        return File(templateBytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Rooms_Master_Sample_Template.xlsx");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UploadRoomsExcel(IFormFile excelFile)
    {
        // A missing or zero-length upload is turned away before any parsing.
        if (excelFile == null || excelFile.Length == 0)
        {
            return RedirectToAction(nameof(Index), new { error = "Please select a valid Excel file (.xlsx) to upload." });
        }

        // The extension is taken from the client-supplied file name and lower-cased, so
        // "Rooms.XLSX" passes. A name with no extension yields an empty string and is rejected.
        var extension = Path.GetExtension(excelFile.FileName)?.ToLowerInvariant();
        if (extension != ".xlsx" && extension != ".xls")
        {
            return RedirectToAction(nameof(Index), new { error = "Only Excel files (.xlsx / .xls) are supported for room import." });
        }

        try
        {
            // The stream is disposed at the end of the try block, after both the import and the
            // sync have finished.
            using var stream = excelFile.OpenReadStream();
            var (total, added, updated, errors) = await _masterService.ImportRoomsFromExcelAsync(stream);

            // The outcome is read from the returned tuple. Zero processed rows together with
            // errors counts as a failed import and skips the sync. Zero rows with no errors still
            // takes the success path. For example, total 5, added 3, updated 2 with one error
            // syncs and reports success, with the error appended as a note.
            if (total == 0 && errors.Any())
            {
                return RedirectToAction(nameof(Index), new { error = string.Join("; ", errors) });
            }

            // Automatically sync all updated rooms down to the Lodging module
            await _reservationService.SyncHallsFromRoomMasterAsync();

            string successMessage = $"Excel import completed! Processed {total} rooms ({added} new rooms added, {updated} rooms updated).";
            if (errors.Any())
            {
                successMessage += " Note: " + string.Join("; ", errors);
            }

            return RedirectToAction(nameof(Index), new { success = successMessage });
        }
        catch (Exception ex)
        {
            // An exception from opening the stream, importing or syncing lands here, and its
            // message becomes the error text.
            return RedirectToAction(nameof(Index), new { error = $"Error reading Excel file: {ex.Message}" });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteRoom(int id)
    {
        // The sync runs only when the delete succeeded; a refused delete leaves the halls
        // untouched.
        bool success = await _masterService.DeleteRoomAsync(id);
        if (success)
        {
            // Automatically sync updated room list down to the Lodging module
            await _reservationService.SyncHallsFromRoomMasterAsync();
            return RedirectToAction(nameof(Index), new { success = "Room removed successfully." });
        }

        return RedirectToAction(nameof(Index), new { error = "Cannot delete room while it is marked occupied or has active check-in." });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteSelectedRooms(List<int> roomIds)
    {
        if (roomIds == null || !roomIds.Any())
        {
            return RedirectToAction(nameof(Index), new { error = "No rooms were selected for deletion." });
        }

        // Unlike the single delete, this action syncs whatever the outcome. The result is then
        // classed by the counts. For example, three ids giving deleted 0 and skipped 3 produce an
        // error built from the service's messages. Deleted 2 and skipped 1 produce a success that
        // notes one preserved room.
        var (deleted, skipped, errors) = await _masterService.DeleteSelectedRoomsAsync(roomIds);
        await _reservationService.SyncHallsFromRoomMasterAsync();

        if (deleted == 0 && skipped > 0)
        {
            return RedirectToAction(nameof(Index), new { error = $"Could not delete selected room(s): {string.Join(" ", errors)}" });
        }

        string successMessage = $"Successfully deleted {deleted} room(s).";
        if (skipped > 0)
        {
            successMessage += $" {skipped} room(s) were preserved because they are currently occupied.";
        }
        return RedirectToAction(nameof(Index), new { success = successMessage });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteAllRooms()
    {
        // Uses the same count rules as the selected delete, except that deleted 0 with skipped 0
        // means there was nothing to delete and is reported as an error.
        var (deleted, skipped, errors) = await _masterService.DeleteAllRoomsAsync();
        await _reservationService.SyncHallsFromRoomMasterAsync();

        if (deleted == 0 && skipped == 0)
        {
            return RedirectToAction(nameof(Index), new { error = "No rooms found to delete." });
        }

        string successMessage = $"Deleted {deleted} room(s).";
        if (skipped > 0)
        {
            successMessage += $" {skipped} room(s) were preserved because they are currently occupied.";
        }

        return RedirectToAction(nameof(Index), new { success = successMessage });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveCharge(AdditionalChargeMaster charge)
    {
        if (!ModelState.IsValid)
        {
            return RedirectToAction(nameof(Index), new { error = "Please provide charge code and name." });
        }

        // The code is upper-cased and then trimmed before saving, so " ab1 " is stored as "AB1".
        charge.ChargeCode = charge.ChargeCode.ToUpperInvariant().Trim();
        await _masterService.SaveChargeAsync(charge);
        return RedirectToAction(nameof(Index), new { success = $"Charge '{charge.ChargeName}' saved successfully." });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteCharge(int id)
    {
        bool success = await _masterService.DeleteChargeAsync(id);
        if (success)
        {
            return RedirectToAction(nameof(Index), new { success = "Charge removed successfully." });
        }

        return RedirectToAction(nameof(Index), new { error = "Could not delete charge." });
    }

    // Shop & Tenant Management
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveShop(ShopMaster shop)
    {
        if (!ModelState.IsValid)
        {
            return RedirectToAction(nameof(Index), new { error = "Please provide shop number, name, and tenant details." });
        }

        await _masterService.SaveShopAsync(shop);
        return RedirectToAction(nameof(Index), new { success = $"Shop '{shop.ShopNumber}' saved successfully." });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteShop(int id)
    {
        bool success = await _masterService.DeleteShopAsync(id);
        if (success)
        {
            return RedirectToAction(nameof(Index), new { success = "Shop removed successfully." });
        }

        return RedirectToAction(nameof(Index), new { error = "Could not delete shop." });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CheckOutShopTenant(int shopId, DateTime checkOutDate, decimal securityDepositRefunded, string remarks)
    {
        try
        {
            // Remarks are checked inside the try, so a blank value returns before the service is
            // called. The trimmed text is what gets passed on.
            if (string.IsNullOrWhiteSpace(remarks))
            {
                return RedirectToAction(nameof(Index), new { error = "Check-out remarks are required." });
            }

            // The acting user name comes from the session key UserName, with a fixed fallback
            // label when the session has none, and is handed to the service with the check-out.
            string currentUser = HttpContext.Session.GetString("UserName") ?? "System Administrator";
            var history = await _masterService.CheckOutShopTenantAsync(
                shopId, checkOutDate, securityDepositRefunded, remarks.Trim(), currentUser);

            // The returned history record supplies the tenant name for the message. Any exception
            // the service throws instead becomes the error text in the catch below.
            return RedirectToAction(nameof(Index), new { success = $"Tenant '{history.TenantName}' marked as checked-out successfully. Shop is now vacant." });
        }
        catch (Exception ex)
        {
            return RedirectToAction(nameof(Index), new { error = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ReassignShopTenant(
        int shopId,
        string newTenantName,
        string? newTenantMobile,
        string? newTenantAadhaar,
        string? newTenantAddress,
        decimal monthlyRent,
        decimal securityDeposit,
        DateTime agreementStartDate,
        DateTime? agreementEndDate,
        string? remarks,
        bool checkOutOldTenant,
        DateTime? checkOutDate,
        decimal oldDepositRefunded,
        string? checkOutRemarks)
    {
        try
        {
            // Only the new tenant name is checked here. All fifteen values go to the service in
            // one call, including the checkOutOldTenant flag with its check-out date, refund and
            // remarks.
            if (string.IsNullOrWhiteSpace(newTenantName))
            {
                return RedirectToAction(nameof(Index), new { error = "New Tenant Name is required." });
            }

            string currentUser = HttpContext.Session.GetString("UserName") ?? "System Administrator";
            var updatedShop = await _masterService.ReassignShopTenantAsync(
                shopId, newTenantName, newTenantMobile, newTenantAadhaar, newTenantAddress,
                monthlyRent, securityDeposit, agreementStartDate, agreementEndDate, remarks,
                checkOutOldTenant, checkOutDate, oldDepositRefunded, checkOutRemarks, currentUser);

            return RedirectToAction(nameof(Index), new { success = $"Shop '{updatedShop.ShopNumber}' successfully given on rent to new tenant '{newTenantName}'!" });
        }
        catch (Exception ex)
        {
            return RedirectToAction(nameof(Index), new { error = ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> GetShopTenantHistory(int shopId)
    {
        // The history is projected for client-side display. Amounts use N2 and dates use
        // dd-MMM-yyyy, both under the server's current culture, so 12500 becomes "12,500.00" under
        // en-US. A missing agreement end date is shown as "-".
        var history = await _masterService.GetShopTenantHistoryAsync(shopId);
        var result = history.Select(h => new
        {
            id = h.Id,
            tenantName = h.TenantName,
            tenantMobile = h.TenantMobile,
            tenantAadhaar = h.TenantAadhaarOrId,
            monthlyRent = h.MonthlyRent.ToString("N2"),
            securityDeposit = h.SecurityDeposit.ToString("N2"),
            agreementStartDate = h.AgreementStartDate.ToString("dd-MMM-yyyy"),
            agreementEndDate = h.AgreementEndDate?.ToString("dd-MMM-yyyy") ?? "-",
            checkOutDate = h.CheckOutDate.ToString("dd-MMM-yyyy"),
            depositRefunded = h.SecurityDepositRefunded.ToString("N2"),
            remarks = h.CheckOutRemarks,
            checkedOutBy = h.CheckOutByUserName
        });
        return Json(result);
    }

    // Global Rate Update
    [HttpGet]
    public async Task<IActionResult> GlobalRates(string? success = null, string? error = null)
    {
        // The history reaches the view through ViewBag.History rather than the view model, so the
        // view must read it from there.
        var roomTypes = await _masterService.GetRoomTypesAsync();
        var history = await _masterService.GetGlobalRateHistoryAsync();

        var vm = new GlobalRateUpdateViewModel
        {
            AvailableRoomTypes = roomTypes,
            SuccessMessage = success,
            ErrorMessage = error
        };

        ViewBag.History = history;
        return View(vm);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ApplyGlobalRateUpdate(GlobalRateUpdateViewModel model)
    {
        // An adjustment of exactly 0 is turned away together with binding errors. Any non-zero
        // value, positive or negative, passes on to the service.
        if (!ModelState.IsValid || model.AdjustmentValue == 0)
        {
            return RedirectToAction(nameof(GlobalRates), new { error = "Please provide a valid non-zero adjustment value (+/- % or +/- amount)." });
        }

        // This action takes the user from the authenticated identity rather than the session key
        // used by the shop actions, and it has its own fallback label.
        string user = User.Identity?.Name ?? "SuperAdmin";
        var result = await _masterService.ApplyGlobalRateUpdateAsync(
            model.TargetType,
            model.AdjustmentType,
            model.AdjustmentValue,
            model.SpecificRoomTypeId,
            user,
            model.ApplicableDate);

        // The Description from the service's result is echoed into the success message.
        return RedirectToAction(nameof(GlobalRates), new { success = "Bulk Rate Update: " + result.Description + "." });
    }

}
