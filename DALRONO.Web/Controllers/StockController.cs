/*
 * Serves the stock register and the guest register. Stock items can be listed with category and
 * low-stock filters, and master items can be created, edited and deleted. Goods can be received or
 * issued, and the movement ledger can be browsed. The police guest register can be viewed by date
 * range and nationality or exported as CSV. All work is passed to one stock-and-audit service.
 * Successful posts redirect to Index and pass their message through TempData. Failed posts show
 * the form again with the item list loaded again, because that list is not posted back.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Web.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DALRONO.Web.Controllers
{
    public class StockController : Controller
    {
        private readonly IStockAndAuditService _stockService;

        public StockController(IStockAndAuditService stockService)
        {
            _stockService = stockService;
        }

        // 1. Central stock register dashboard
        public async Task<IActionResult> Index(StockItemCategory? category = null, bool lowStockOnly = false)
        {
            // A false flag becomes null so the service applies no low-stock filter, instead of
            // asking for items that are not low.
            var items = await _stockService.GetStockItemsAsync(category, lowStockOnly ? true : null);
            var summary = await _stockService.GetStockSummaryAsync();

            var vm = new StockDashboardViewModel
            {
                Items = items,
                Summary = summary,
                SelectedCategory = category,
                LowStockOnly = lowStockOnly
            };

            return View(vm);
        }

        // 2. Edit or create stock master items
        [HttpGet]
        public async Task<IActionResult> EditItem(int id = 0)
        {
            // Id 0 means create: an empty entity is shown, and the same POST action saves both new
            // and existing items.
            if (id == 0)
            {
                return View(new StockItemMaster());
            }

            var item = await _stockService.GetStockItemByIdAsync(id);
            if (item == null) return NotFound();
            return View(item);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EditItem(StockItemMaster model)
        {
            // Invalid input shows the posted values again without calling the service.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            await _stockService.SaveStockItemAsync(model);
            TempData["SuccessMessage"] = "Stock item '" + model.ItemName + "' saved successfully.";
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteItem(int id)
        {
            // The service returns a flag and a message. The flag only decides whether the message
            // appears as a success or an error.
            var success = await _stockService.DeleteStockItemAsync(id);
            if (success.Item1)
            {
                TempData["SuccessMessage"] = success.Item2;
            }
            else
            {
                TempData["ErrorMessage"] = success.Item2;
            }
            return RedirectToAction(nameof(Index));
        }

        // 3. Inward goods received
        [HttpGet]
        public async Task<IActionResult> Inward(int? stockItemId = null)
        {
            var items = await _stockService.GetStockItemsAsync();
            var vm = new StockTransactionCreateViewModel
            {
                TransactionType = StockTransactionType.Inward,
                StockItemId = stockItemId ?? items.FirstOrDefault()?.Id ?? 0,
                AvailableItems = items
            };
            return View(vm);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Inward(StockTransactionCreateViewModel model)
        {
            // The quantity check runs before the ModelState test so that zero or negative
            // quantities are reported alongside any binding errors.
            if (model.Quantity <= 0)
            {
                ModelState.AddModelError("Quantity", "Quantity must be greater than zero.");
            }

            if (!ModelState.IsValid)
            {
                // AvailableItems is not part of the posted form, so without this reload the view
                // would have no item list.
                model.AvailableItems = await _stockService.GetStockItemsAsync();
                return View(model);
            }

            try
            {
                // The recorder id is read from session key "UserId" and falls back to 1 when that
                // key is absent.
                int recordedBy = HttpContext.Session.GetInt32("UserId") ?? 1;
                await _stockService.RecordStockInwardAsync(
                    model.StockItemId,
                    model.Quantity,
                    model.UnitPrice,
                    model.SourceOrVendorName ?? "Local Supplier",
                    model.InvoiceOrRefDocNo,
                    model.Remarks,
                    recordedBy);

                TempData["SuccessMessage"] = "Stock received and updated in central inventory!";
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
                model.AvailableItems = await _stockService.GetStockItemsAsync();
                return View(model);
            }
        }

        // 4. Stock issue / distribution
        [HttpGet]
        public async Task<IActionResult> Issue(int? stockItemId = null)
        {
            var items = await _stockService.GetStockItemsAsync();
            var vm = new StockTransactionCreateViewModel
            {
                TransactionType = StockTransactionType.Issue,
                StockItemId = stockItemId ?? items.FirstOrDefault()?.Id ?? 0,
                AvailableItems = items
            };
            return View(vm);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Issue(StockTransactionCreateViewModel model)
        {
            if (model.Quantity <= 0)
            {
                ModelState.AddModelError("Quantity", "Quantity must be greater than zero.");
            }

            if (!ModelState.IsValid)
            {
                model.AvailableItems = await _stockService.GetStockItemsAsync();
                return View(model);
            }

            try
            {
                int recordedBy = HttpContext.Session.GetInt32("UserId") ?? 1;
                await _stockService.RecordStockOutwardAsync(
                    model.StockItemId,
                    model.Quantity,
                    model.TargetRoomOrDepartment ?? "Rooms / Housekeeping",
                    model.ReceiverOrIssuerName ?? "Counter Staff",
                    model.Remarks,
                    recordedBy);

                TempData["SuccessMessage"] = "Stock successfully issued to floor / room!";
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                // Handled the same way as Inward: the service's exception message becomes a
                // form-level error and the item list is loaded again.
                ModelState.AddModelError(string.Empty, ex.Message);
                model.AvailableItems = await _stockService.GetStockItemsAsync();
                return View(model);
            }
        }

        // 5. Stock movement ledger
        public async Task<IActionResult> History(int? stockItemId = null, StockTransactionType? type = null)
        {
            // Both filters are optional and are passed straight through, so with no arguments the
            // ledger is unfiltered as far as this action is concerned.
            var history = await _stockService.GetStockTransactionsAsync(stockItemId, type);
            return View(history);
        }

        // 6. Police / Regional Guest Register
        public async Task<IActionResult> PoliceRegister(DateTime? fromDate = null, DateTime? toDate = null, string? nationality = null)
        {
            // Missing dates default to today. Giving only fromDate yields a range from that date
            // to today.
            DateTime start = fromDate ?? DateTime.Today;
            DateTime end = toDate ?? DateTime.Today;

            var entries = await _stockService.GetPoliceDateRangeRegisterAsync(start, end, nationality);

            var vm = new PoliceRegisterViewModel
            {
                FromDate = start,
                ToDate = end,
                NationalityFilter = nationality,
                Entries = entries,
                TotalAccompanyingCount = entries.Sum(e => e.AccompanyingMembersSummary.Count)
            };

            return View(vm);
        }

        [HttpGet]
        public async Task<IActionResult> ExportPoliceCsv(DateTime? fromDate = null, DateTime? toDate = null)
        {
            DateTime start = fromDate ?? DateTime.Today;
            DateTime end = toDate ?? DateTime.Today;

            // The export takes only the date range, so a nationality filter shown on screen is not
            // applied to the CSV.
            var csv = await _stockService.ExportPoliceRegisterCsvAsync(start, end);
            // Encoding.UTF8.GetBytes writes no byte-order mark. The file name embeds both dates as
            // yyyyMMdd.
            var bytes = System.Text.Encoding.UTF8.GetBytes(csv);
            return File(bytes, "text/csv", $"Police_Guest_Register_{start:yyyyMMdd}_to_{end:yyyyMMdd}.csv");
        }
    }
}
