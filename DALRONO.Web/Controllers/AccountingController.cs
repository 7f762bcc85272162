/*
 * Runs the accounting area of the web app. It lists vouchers, takes payment, receipt and
 * cash-to-bank deposit vouchers, builds financial reports and ledger statements, maintains ledger
 * masters with their Tally mapping fields, handles XML export and Excel voucher import, and
 * cancels vouchers. Data is read and written through IAccountingService. IFinancialYearService
 * gives the default start for ledger statements, and IMasterDataService gives shop lists. The
 * controller itself works out default date ranges, filters ledgers for dropdowns, checks input,
 * and saves uploaded scans under wwwroot/uploads/vouchers before passing their web path to the
 * service. Successful posts set TempData messages and redirect to Index or Ledgers; the three
 * voucher forms re-render with ModelState errors on failure.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Web.Models;

namespace DALRONO.Web.Controllers
{
    public class AccountingController : Controller
    {
        private readonly IAccountingService _accountingService;
        private readonly IFinancialYearService _fyService;
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Can be null, because the constructor lets this service default to null;
        /// AccountLedgerDetail checks for null before using it, and any new use needs the same
        /// check.
        /// </summary>
        private readonly IMasterDataService _masterDataService;

        /// <summary>
        /// The first three services are required, while the master-data service is optional and is
        /// stored even when it is absent, so the controller can still be built without it.
        /// </summary>
        public AccountingController(IAccountingService accountingService, IFinancialYearService fyService, IWebHostEnvironment env, IMasterDataService masterDataService = null!)
        {
            _accountingService = accountingService;
            _fyService = fyService;
            _env = env;
            _masterDataService = masterDataService!;
        }

        /// <summary>
        /// Allows an upload only by the file name's extension, compared without regard to case. For
        /// example, "scan.PDF" passes, while "scan" (empty extension) and "scan.docx" fail. The
        /// file's contents are not inspected here.
        /// </summary>
        private static bool IsAllowedUploadExtension(string fileName)
        {
            var ext = Path.GetExtension(fileName) ?? string.Empty;
            return new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".pdf" }.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists vouchers, optionally filtered by type and date range. With no dates given, it
        /// shows the current calendar month.
        /// </summary>
        public async Task<IActionResult> Index(VoucherType? type = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            var today = DateTime.Today;
            var defaultFrom = new DateTime(today.Year, today.Month, 1);
            var defaultTo = defaultFrom.AddMonths(1).AddDays(-1);

            // If both dates are missing, both default to the current month's first and last day.
            // If only one is given, the other end stays null, which leaves that side of the range
            // open. For example, fromDate alone gives effectiveTo = null and no month default.
            var effectiveFrom = fromDate?.Date ?? (toDate == null ? defaultFrom : null);
            var effectiveTo = toDate?.Date ?? (fromDate == null ? defaultTo : null);

            var vouchers = await _accountingService.GetVouchersAsync(type, effectiveFrom, effectiveTo);

            // TotalCount counts every voucher returned, cancelled ones included. TotalDebit adds
            // TotalAmount only for vouchers that are not cancelled, so the two figures can
            // describe different sets.
            var vm = new VoucherListViewModel
            {
                Vouchers = vouchers,
                SelectedType = type,
                FromDate = effectiveFrom,
                ToDate = effectiveTo,
                TotalCount = vouchers.Count,
                TotalDebit = vouchers.Where(v => !v.IsCancelled).Sum(v => v.TotalAmount)
            };

            return View(vm);
        }

        [HttpGet]
        public async Task<IActionResult> CreatePayment()
        {
            // Builds the payment form's two dropdowns from the full ledger list. The POST action
            // repeats the same filters when it has to redisplay the form, so any change here must
            // be made in both places.
            var allLedgers = await _accountingService.GetLedgersAsync();
            // Payments can be booked against direct or indirect expense ledgers or capital
            // ledgers.
            var expensesIncomeLedgers = allLedgers.Where(l => l.GroupType == AccountGroupType.DirectExpense || l.GroupType == AccountGroupType.IndirectExpense || l.GroupType == AccountGroupType.Capital).ToList();
            // A cash or bank ledger is an asset ledger whose code is exactly CASH_IN_HAND or
            // starts with BANK_.
            var availableCashBanks = allLedgers.Where(l => l.GroupType == AccountGroupType.Assets && (l.LedgerCode == "CASH_IN_HAND" || l.LedgerCode.StartsWith("BANK_"))).ToList();

            // Preselects cash in hand as the payment mode. Without such a ledger the id is 0,
            // which leaves no valid choice selected.
            var defaultCash = availableCashBanks.FirstOrDefault(c => c.LedgerCode == "CASH_IN_HAND");

            var model = new SimpleVoucherInputViewModel
            {
                VoucherType = VoucherType.Payment,
                AvailableExpenseIncomeLedgers = expensesIncomeLedgers,
                AvailableCashBankLedgers = availableCashBanks,
                PaymentModeLedgerId = defaultCash?.Id ?? 0
            };

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreatePayment(SimpleVoucherInputViewModel model)
        {
            // These manual checks add to any binding or annotation errors already in ModelState.
            // The file-type check runs only when a non-empty file was sent, so omitting a scan is
            // allowed.
            if (model.Amount <= 0)
            {
                ModelState.AddModelError("Amount", "Amount must be greater than zero.");
            }

            if (model.ScannedBillUpload != null && model.ScannedBillUpload.Length > 0 && !IsAllowedUploadExtension(model.ScannedBillUpload.FileName))
            {
                ModelState.AddModelError("ScannedBillUpload", "Only image or PDF files can be uploaded.");
            }

            // On any error the ledger lists are rebuilt, because they are not posted back with the
            // form and the view needs them to render the dropdowns again.
            if (!ModelState.IsValid)
            {
                var allLedgers = await _accountingService.GetLedgersAsync();
                model.AvailableExpenseIncomeLedgers = allLedgers.Where(l => l.GroupType == AccountGroupType.DirectExpense || l.GroupType == AccountGroupType.IndirectExpense || l.GroupType == AccountGroupType.Capital).ToList();
                model.AvailableCashBankLedgers = allLedgers.Where(l => l.GroupType == AccountGroupType.Assets && (l.LedgerCode == "CASH_IN_HAND" || l.LedgerCode.StartsWith("BANK_"))).ToList();
                return View(model);
            }

            try
            {
                // With no "UserId" in session the voucher is recorded for user 1. The shift id is
                // null when no active shift is stored, and the int value is widened to long? for
                // the service call.
                var userId = HttpContext.Session.GetInt32("UserId") ?? 1;
                var shiftId = HttpContext.Session.GetInt32("ActiveShiftId") is int aId ? (long?)aId : null;

                string? billUrl = null;
                if (model.ScannedBillUpload != null && model.ScannedBillUpload.Length > 0)
                {
                    // Directory.CreateDirectory returns without error if the folder already
                    // exists, so every upload can call it.
                    var uploadsFolder = Path.Combine(_env.WebRootPath, "uploads", "vouchers");
                    Directory.CreateDirectory(uploadsFolder);
                    // The stored name is a 32-hex-digit GUID (the "N" format), an underscore, and
                    // the client's file name. Path.GetFileName drops any directory part the
                    // browser sent, and the GUID keeps two uploads with the same name from
                    // overwriting each other.
                    var fileName = $"{Guid.NewGuid():N}_{Path.GetFileName(model.ScannedBillUpload.FileName)}";
                    var filePath = Path.Combine(uploadsFolder, fileName);
                    using (var fs = new FileStream(filePath, FileMode.Create))
                    {
                        await model.ScannedBillUpload.CopyToAsync(fs);
                    }
                    // Only this site-relative URL is passed to the service, not the disk path. It
                    // matches the folder under WebRootPath.
                    billUrl = "/uploads/vouchers/" + fileName;
                }

                // The service creates and posts the voucher and returns it. Its formatted number
                // is used in the success message. Any exception it throws is turned into a form
                // error below.
                var v = await _accountingService.CreateSimplePaymentVoucherAsync(
                    model.PartyName,
                    model.PrimaryLedgerId,
                    model.Amount,
                    model.PaymentModeLedgerId,
                    model.ReferenceDocNo,
                    billUrl,
                    model.Narration,
                    userId,
                    shiftId);

                TempData["SuccessMessage"] = $"Payment Voucher {v.VoucherNumberFormatted} recorded successfully!";
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                // ex.Message is shown to the user as a page-level error, not attached to any
                // single field.
                ModelState.AddModelError(string.Empty, ex.Message);
                return await CreatePayment(model); // the model error sends it back with the lists refilled
            }
        }

        [HttpGet]
        public async Task<IActionResult> CreateReceipt()
        {
            var allLedgers = await _accountingService.GetLedgersAsync();
            // Receipts use income (direct or indirect) and liability ledgers, the counterpart of
            // the payment form's expense and capital ledgers. The cash/bank filter and default are
            // the same as for payments.
            var expensesIncomeLedgers = allLedgers.Where(l => l.GroupType == AccountGroupType.DirectIncome || l.GroupType == AccountGroupType.IndirectIncome || l.GroupType == AccountGroupType.Liabilities).ToList();
            var availableCashBanks = allLedgers.Where(l => l.GroupType == AccountGroupType.Assets && (l.LedgerCode == "CASH_IN_HAND" || l.LedgerCode.StartsWith("BANK_"))).ToList();

            var defaultCash = availableCashBanks.FirstOrDefault(c => c.LedgerCode == "CASH_IN_HAND");

            var model = new SimpleVoucherInputViewModel
            {
                VoucherType = VoucherType.Receipt,
                AvailableExpenseIncomeLedgers = expensesIncomeLedgers,
                AvailableCashBankLedgers = availableCashBanks,
                PaymentModeLedgerId = defaultCash?.Id ?? 0
            };

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateReceipt(SimpleVoucherInputViewModel model)
        {
            // Checks the input and saves the upload in the same way as CreatePayment. Only the
            // ledger groups refilled on error and the service method called are different.
            if (model.Amount <= 0)
            {
                ModelState.AddModelError("Amount", "Amount must be greater than zero.");
            }

            if (model.ScannedBillUpload != null && model.ScannedBillUpload.Length > 0 && !IsAllowedUploadExtension(model.ScannedBillUpload.FileName))
            {
                ModelState.AddModelError("ScannedBillUpload", "Only image or PDF files can be uploaded.");
            }

            if (!ModelState.IsValid)
            {
                var allLedgers = await _accountingService.GetLedgersAsync();
                model.AvailableExpenseIncomeLedgers = allLedgers.Where(l => l.GroupType == AccountGroupType.DirectIncome || l.GroupType == AccountGroupType.IndirectIncome || l.GroupType == AccountGroupType.Liabilities).ToList();
                // Rebuilt for the same reason as in the payment form; keep these filters in step
                // with the GET action.
                model.AvailableCashBankLedgers = allLedgers.Where(l => l.GroupType == AccountGroupType.Assets && (l.LedgerCode == "CASH_IN_HAND" || l.LedgerCode.StartsWith("BANK_"))).ToList();
                return View(model);
            }

            try
            {
                var userId = HttpContext.Session.GetInt32("UserId") ?? 1;
                var shiftId = HttpContext.Session.GetInt32("ActiveShiftId") is int aId ? (long?)aId : null;

                string? billUrl = null;
                if (model.ScannedBillUpload != null && model.ScannedBillUpload.Length > 0)
                {
                    var uploadsFolder = Path.Combine(_env.WebRootPath, "uploads", "vouchers");
                    Directory.CreateDirectory(uploadsFolder);
                    var fileName = $"{Guid.NewGuid():N}_{Path.GetFileName(model.ScannedBillUpload.FileName)}";
                    var filePath = Path.Combine(uploadsFolder, fileName);
                    using (var fs = new FileStream(filePath, FileMode.Create))
                    {
                        await model.ScannedBillUpload.CopyToAsync(fs);
                    }
                    billUrl = "/uploads/vouchers/" + fileName;
                }

                // The arguments are passed in the same order as the payment call, so
                // PaymentModeLedgerId is the cash or bank ledger that receives the money.
                var v = await _accountingService.CreateSimpleReceiptVoucherAsync(
                    model.PartyName,
                    model.PrimaryLedgerId,
                    model.Amount,
                    model.PaymentModeLedgerId,
                    model.ReferenceDocNo,
                    billUrl,
                    model.Narration,
                    userId,
                    shiftId);

                TempData["SuccessMessage"] = $"Receipt Voucher {v.VoucherNumberFormatted} recorded successfully!";
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
                return await CreateReceipt(model); // the model error sends it back with the lists refilled
            }
        }

        [HttpGet]
        public async Task<IActionResult> BankDeposit()
        {
            var allLedgers = await _accountingService.GetLedgersAsync();
            // The deposit always draws from the CASH_IN_HAND ledger. Its current balance is shown
            // so the user can see the most that can be deposited.
            var cashInHand = allLedgers.FirstOrDefault(l => l.LedgerCode == "CASH_IN_HAND");
            // Unlike the payment and receipt forms, only BANK_-coded asset ledgers are offered
            // here. The first one is preselected, or 0 if there are none.
            var availableBankAccounts = allLedgers.Where(l => l.GroupType == AccountGroupType.Assets && l.LedgerCode.StartsWith("BANK_")).ToList();

            var model = new BankDepositInputViewModel
            {
                SourceCashLedgerId = cashInHand?.Id ?? 0,
                AvailableCashInHand = cashInHand?.CurrentBalance ?? 0m,
                AvailableBankAccounts = availableBankAccounts,
                TargetBankLedgerId = availableBankAccounts.FirstOrDefault()?.Id ?? 0
            };

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> BankDeposit(BankDepositInputViewModel model)
        {
            // The amount is rounded to whole units before any check, halves away from zero. So
            // 1500.5 becomes 1501, and 0.4 becomes 0 and fails the check below.
            model.Amount = Math.Round(model.Amount, 0, MidpointRounding.AwayFromZero);
            if (model.Amount <= 0)
            {
                ModelState.AddModelError("Amount", "Deposit amount must be greater than zero.");
            }

            if (model.DepositSlipUpload != null && model.DepositSlipUpload.Length > 0 && !IsAllowedUploadExtension(model.DepositSlipUpload.FileName))
            {
                ModelState.AddModelError("DepositSlipUpload", "Only image or PDF files can be uploaded.");
            }

            // Cash balance, bank list and source ledger are reloaded from the service, not taken
            // from the post. The cash-limit check and a re-rendered form therefore use current
            // figures, and SourceCashLedgerId always points at CASH_IN_HAND.
            var allLedgers = await _accountingService.GetLedgersAsync();
            var cashInHand = allLedgers.FirstOrDefault(l => l.LedgerCode == "CASH_IN_HAND");
            var availableBankAccounts = allLedgers.Where(l => l.GroupType == AccountGroupType.Assets && l.LedgerCode.StartsWith("BANK_")).ToList();

            model.AvailableCashInHand = cashInHand?.CurrentBalance ?? 0m;
            model.AvailableBankAccounts = availableBankAccounts;
            model.SourceCashLedgerId = cashInHand?.Id ?? 0;

            // The limit applies only when the cash balance is positive. With 800 in hand, a
            // deposit of 1000 is rejected; with a zero or negative balance, no limit is checked
            // here.
            if (model.Amount > model.AvailableCashInHand && model.AvailableCashInHand > 0)
            {
                ModelState.AddModelError("Amount", $"Deposit amount (₹{model.Amount:N2}) exceeds available cash in hand (₹{model.AvailableCashInHand:N2}).");
            }

            if (!ModelState.IsValid)
            {
                // The lists were already refilled above, so the view can be returned as it is.
                return View(model);
            }

            try
            {
                var userId = HttpContext.Session.GetInt32("UserId") ?? 1;
                var shiftId = HttpContext.Session.GetInt32("ActiveShiftId") is int aId ? (long?)aId : null;

                string? slipUrl = null;
                if (model.DepositSlipUpload != null && model.DepositSlipUpload.Length > 0)
                {
                    var uploadsFolder = Path.Combine(_env.WebRootPath, "uploads", "vouchers");
                    Directory.CreateDirectory(uploadsFolder);
                    var fileName = $"{Guid.NewGuid():N}_{Path.GetFileName(model.DepositSlipUpload.FileName)}";
                    var filePath = Path.Combine(uploadsFolder, fileName);
                    using (var fs = new FileStream(filePath, FileMode.Create))
                    {
                        await model.DepositSlipUpload.CopyToAsync(fs);
                    }
                    slipUrl = "/uploads/vouchers/" + fileName;
                }

                // Creates a contra voucher that moves the rounded amount from the cash ledger to
                // the chosen bank ledger, with the deposit slip number and the optional saved scan
                // URL.
                var v = await _accountingService.CreateBankDepositContraVoucherAsync(
                    model.TargetBankLedgerId,
                    model.SourceCashLedgerId,
                    model.Amount,
                    model.BankDepositSlipNo,
                    slipUrl,
                    model.Narration,
                    userId,
                    shiftId);

                TempData["SuccessMessage"] = $"Bank Cash Deposit Contra Voucher {v.VoucherNumberFormatted} recorded successfully! ₹{model.Amount:N2} transferred from Cash in Hand to Bank.";
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
                // Because the model was refilled before the try block, a failed save can re-render
                // the form directly without reloading.
                return View(model);
            }
        }

        public async Task<IActionResult> FinancialStatements(string type = "Dashboard", DateTime? fromDate = null, DateTime? toDate = null)
        {
            var today = DateTime.Today;
            
            // For Day Book & Cash Book, set calendar default to start of current month
            bool isLedgerBasedReport = string.Equals(type, "DayBook", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "CashBook", StringComparison.OrdinalIgnoreCase);

            DateTime start;
            DateTime end;

            // Day Book and Cash Book default to the current calendar month; explicit dates from
            // the query replace either end.
            if (isLedgerBasedReport)
            {
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                start = fromDate?.Date ?? monthStart;
                end = toDate?.Date ?? monthEnd;
            }
            else
            {
                // For annual financial statements, default to FY start date
                var fyYear = today.Month >= 4 ? today.Year : today.Year - 1;
                // The financial year is taken to start on 1 April. In February of year Y the
                // default start is 1 April of Y−1; in May of year Y it is 1 April of Y. The
                // default end is today.
                var defaultFyStart = new DateTime(fyYear, 4, 1);
                start = fromDate?.Date ?? defaultFyStart;
                end = toDate?.Date ?? today;
            }

            var vm = new FinancialStatementsReportViewModel
            {
                ReportType = type,
                FromDate = start,
                ToDate = end
            };

            // Always load the dashboard balances
            vm.Dashboard = await _accountingService.GetFinancialDashboardAsync(today);

            // The case labels compare exactly. Any other value, including the same name in
            // different letter case, loads only the dashboard, though such a DayBook or CashBook
            // request still gets the month-range defaults above.
            switch (type)
            {
                case "PnL":
                    vm.ProfitAndLoss = await _accountingService.GetProfitAndLossStatementAsync(start, end);
                    break;
                case "BalanceSheet":
                    // A balance sheet is a snapshot, so only the end date is passed and the start
                    // date is not used.
                    vm.BalanceSheet = await _accountingService.GetBalanceSheetStatementAsync(end);
                    break;
                case "DayBook":
                    vm.DayBook = await _accountingService.GetDayBookAsync(start, end);
                    break;
                case "CashBook":
                    vm.CashBook = await _accountingService.GetCashBookStatementAsync(start, end);
                    break;
                case "ReceiptsPayments":
                    vm.ReceiptsAndPayments = await _accountingService.GetReceiptsAndPaymentsStatementAsync(start, end);
                    break;
                default:
                    // Dashboard default loaded above
                    break;
            }

            return View(vm);
        }

        [HttpGet]
        public async Task<IActionResult> ExportTallyXml(DateTime? fromDate = null, DateTime? toDate = null)
        {
            var today = DateTime.Today;
            // Uses the same 1 April financial-year default as the annual statements, with no
            // lookup of the active financial year.
            var fyYear = today.Month >= 4 ? today.Year : today.Year - 1;
            var start = fromDate?.Date ?? new DateTime(fyYear, 4, 1);
            var end = toDate?.Date ?? today;

            var xml = await _accountingService.GenerateTallyXmlExportAsync(start, end);
            var fileBytes = System.Text.Encoding.UTF8.GetBytes(xml);

            // The download name carries the range in yyyyMMdd form. The octet-stream type makes
            // the browser save the file rather than display it.
            return File(fileBytes, "application/octet-stream", $"DALRONO_Tally_Export_{start:yyyyMMdd}_to_{end:yyyyMMdd}.xml");
        }

        public async Task<IActionResult> Ledgers(AccountGroupType? group = null, string? search = null)
        {
            // Loads ledgers with a second argument of true, unlike the other GetLedgersAsync calls
            // in this controller, then filters them in memory.
            var ledgers = await _accountingService.GetLedgersAsync(null, true);
            var filtered = ledgers.AsEnumerable();

            if (group.HasValue)
            {
                filtered = filtered.Where(l => l.GroupType == group.Value);
            }

            // Blank or whitespace-only search text applies no filter. Otherwise the trimmed text
            // is matched as a substring, without regard to case, against code, name, Hindi name
            // and the two Tally names. The optional names are checked for empty first.
            if (!string.IsNullOrWhiteSpace(search))
            {
                var term = search.Trim();
                filtered = filtered.Where(l =>
                    l.LedgerCode.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    l.LedgerName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(l.LedgerNameHindi) && l.LedgerNameHindi.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(l.TallyLedgerName) && l.TallyLedgerName.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(l.TallyGroupName) && l.TallyGroupName.Contains(term, StringComparison.OrdinalIgnoreCase)));
            }

            var vm = new AccountMasterListViewModel
            {
                Ledgers = filtered.ToList(),
                SelectedGroup = group,
                SearchTerm = search
            };

            return View(vm);
        }

        [HttpGet]
        public async Task<IActionResult> GetLedger(int id)
        {
            var ledger = await _accountingService.GetLedgerByIdAsync(id);
            if (ledger == null)
            {
                return NotFound(new { Message = "Account ledger not found" });
            }

            // Returns the ledger as JSON for an edit form. The group is sent both as its numeric
            // enum value and its name. When no Tally ledger name is set, the plain ledger name is
            // sent in its place.
            return Json(new
            {
                ledger.Id,
                ledger.LedgerCode,
                ledger.LedgerName,
                ledger.LedgerNameHindi,
                GroupType = (int)ledger.GroupType,
                GroupTypeName = ledger.GroupType.ToString(),
                ledger.TallyGroupName,
                TallyLedgerName = !string.IsNullOrWhiteSpace(ledger.TallyLedgerName) ? ledger.TallyLedgerName : ledger.LedgerName,
                ledger.OpeningBalance,
                ledger.IsDebitOpening,
                ledger.CurrentBalance,
                ledger.IsSystemLedger,
                ledger.IsActive,
                ledger.Remarks
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SaveLedger(AccountLedgerEditViewModel model)
        {
            // Validation errors are joined into one TempData message and the user is sent back to
            // the ledger list, not to a re-rendered form.
            if (!ModelState.IsValid)
            {
                var errors = string.Join("; ", ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage));
                TempData["ErrorMessage"] = "Validation failed: " + errors;
                return RedirectToAction(nameof(Ledgers));
            }

            try
            {
                // A new entity is built from the form on every save. Only the fields listed here
                // come from the user, and an Id of 0 marks a new ledger. A missing Hindi name is
                // stored as an empty string.
                var ledger = new AccountLedger
                {
                    Id = model.Id,
                    LedgerCode = model.LedgerCode,
                    LedgerName = model.LedgerName,
                    LedgerNameHindi = model.LedgerNameHindi ?? string.Empty,
                    GroupType = model.GroupType,
                    TallyGroupName = model.TallyGroupName,
                    TallyLedgerName = model.TallyLedgerName,
                    OpeningBalance = model.OpeningBalance,
                    IsDebitOpening = model.IsDebitOpening,
                    IsActive = model.IsActive,
                    Remarks = model.Remarks
                };

                await _accountingService.SaveLedgerAsync(ledger);
                // The success text depends on the Id sent in, not on anything the service returns.
                TempData["SuccessMessage"] = model.Id == 0
                    ? $"New account '{ledger.LedgerName}' (Code: {ledger.LedgerCode}) created successfully!"
                    : $"Account '{ledger.LedgerName}' (Code: {ledger.LedgerCode}) and Tally mapping updated successfully!";
            }
            catch (Exception ex)
            {
                TempData["ErrorMessage"] = ex.Message;
            }

            return RedirectToAction(nameof(Ledgers));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateTallyMapping([FromBody] TallyQuickMappingInputModel model)
        {
            // This endpoint takes a JSON body and answers in JSON, for in-page edits of a ledger's
            // Tally fields. A missing body or an Id of 0 or less is rejected before any lookup.
            if (model == null || model.Id <= 0)
            {
                return BadRequest(new { Success = false, Message = "Invalid ledger ID." });
            }

            var ledger = await _accountingService.GetLedgerByIdAsync(model.Id);
            if (ledger == null)
            {
                return NotFound(new { Success = false, Message = "Ledger not found." });
            }

            // A null ledger name clears the stored Tally ledger name. A null group name keeps the
            // existing group, so the two fields treat an omitted value differently.
            ledger.TallyLedgerName = model.TallyLedgerName?.Trim();
            ledger.TallyGroupName = model.TallyGroupName?.Trim() ?? ledger.TallyGroupName;

            await _accountingService.SaveLedgerAsync(ledger);

            return Json(new
            {
                Success = true,
                Message = $"Tally mapping updated for '{ledger.LedgerName}'.",
                TallyLedgerName = ledger.TallyLedgerName,
                TallyGroupName = ledger.TallyGroupName
            });
        }

        [HttpGet]
        public async Task<IActionResult> ExportTallyMastersXml()
        {
            var xml = await _accountingService.GenerateTallyMastersXmlExportAsync();
            var fileBytes = System.Text.Encoding.UTF8.GetBytes(xml);
            // Exports the whole ledger master set with no date range. The file name carries
            // today's date in yyyyMMdd form.
            return File(fileBytes, "application/octet-stream", $"DALRONO_Tally_Chart_Of_Accounts_{DateTime.Today:yyyyMMdd}.xml");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteLedger(int id)
        {
            // The service returns a success flag and a message; the message goes to the success or
            // error slot according to the flag.
            var (success, message) = await _accountingService.DeleteLedgerAsync(id);
            if (success)
            {
                TempData["SuccessMessage"] = message;
            }
            else
            {
                TempData["ErrorMessage"] = message;
            }

            return RedirectToAction(nameof(Ledgers));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SyncTallyAccounts()
        {
            try
            {
                // Runs the service-side Tally chart sync with the flag set to false and reports
                // its three counts.
                var (created, updated, duplicatesRemoved) = await _accountingService.SyncTallyChartOfAccountsAsync(false);
                TempData["SuccessMessage"] = $"Tally Chart of Accounts & Balances synced successfully! (Groups and ledgers created: {created}, Ledgers updated: {updated}, Duplicates removed: {duplicatesRemoved})";
            }
            catch (Exception ex)
            {
                TempData["ErrorMessage"] = "Error synchronizing Tally accounts: " + ex.Message;
            }

            return RedirectToAction(nameof(Ledgers));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ImportVouchersExcel(IFormFile excelFile)
        {
            if (excelFile == null || excelFile.Length == 0)
            {
                TempData["ErrorMessage"] = "Please select a valid Excel file (.xlsx) to upload.";
                return RedirectToAction(nameof(Index));
            }

            // Only .xlsx and .xlsm are accepted, checked by lowercased extension; the contents are
            // not checked here.
            var ext = Path.GetExtension(excelFile.FileName)?.ToLowerInvariant();
            if (ext != ".xlsx" && ext != ".xlsm")
            {
                TempData["ErrorMessage"] = "Only Excel files (.xlsx / .xlsm) are supported for voucher import.";
                return RedirectToAction(nameof(Index));
            }

            try
            {
                var userId = HttpContext.Session.GetInt32("UserId") ?? 1;
                var shiftId = HttpContext.Session.GetInt32("ActiveShiftId") is int aId ? (long?)aId : null;

                using var stream = excelFile.OpenReadStream();
                // The service reads the uploaded stream and returns counts of imported, failed and
                // skipped rows plus a list of error texts. The stream is disposed when the try
                // block ends.
                var (imported, failed, skipped, errors) = await _accountingService.ImportVouchersFromExcelAsync(stream, userId, shiftId);

                // An import with nothing posted and at least one error counts as a failure. Only
                // the first five errors are shown, to keep the TempData message short.
                if (imported == 0 && errors.Any())
                {
                    TempData["ErrorMessage"] = string.Join("; ", errors.Take(5));
                    return RedirectToAction(nameof(Index));
                }

                // Rows processed is the sum of the three counts; for example, 8 imported, 2
                // skipped and 1 failed gives 11. Any errors are added as warnings, again capped at
                // five.
                var successMsg = $"Excel voucher import completed! Processed {imported + failed + skipped} rows: {imported} vouchers posted, {skipped} duplicates skipped, {failed} failed.";
                if (errors.Any())
                {
                    successMsg += $" Warnings ({errors.Count}): {string.Join("; ", errors.Take(5))}";
                }
                TempData["SuccessMessage"] = successMsg;
            }
            catch (Exception ex)
            {
                TempData["ErrorMessage"] = "Error importing Excel vouchers: " + ex.Message;
            }

            return RedirectToAction(nameof(Index));
        }
        [HttpGet]
        public async Task<IActionResult> AccountLedgers(string mode = "all", List<int>? ledgerIds = null, string? backIds = null, int? ledgerId = null, DateTime? fromDate = null, DateTime? toDate = null, bool includeZero = false)
        {
            var fy = await _fyService.GetActiveAsync();
            // The default start is the active financial year's start date. With no active year, it
            // falls back to 1 April of the current financial year, as in the other reports. The
            // end defaults to today.
            var start = fy?.StartDate.Date ?? (DateTime.Today.Month >= 4 ? new DateTime(DateTime.Today.Year, 4, 1) : new DateTime(DateTime.Today.Year - 1, 4, 1));

            var from = fromDate?.Date ?? start;
            var to = toDate?.Date ?? DateTime.Today;

            var allLedgers = await _accountingService.GetLedgersAsync();

            // Collects the requested ledgers from three sources: the ledgerIds list, the
            // comma-separated backIds, and a single ledgerId. Non-positive values and duplicates
            // are dropped. For example, ledgerIds empty, backIds "3, 7,x,3" and ledgerId 9 give
            // [3, 7, 9].
            var ids = ledgerIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
            if (!string.IsNullOrWhiteSpace(backIds))
            {
                foreach (var s in backIds.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(s.Trim(), out var id) && id > 0 && !ids.Contains(id))
                    {
                        ids.Add(id);
                    }
                }
            }

            if (ledgerId.HasValue && ledgerId.Value > 0 && !ids.Contains(ledgerId.Value))
            {
                ids.Add(ledgerId.Value);
            }

            // A single ledgerId always means "selected". Other ids switch to "selected" only when
            // the mode was not "all". Anything else is normalised to exactly "selected" or "all",
            // so later comparisons can use plain string equality.
            if (ledgerId.HasValue || (ids.Count > 0 && !string.Equals(mode, "all", StringComparison.OrdinalIgnoreCase)))
            {
                mode = "selected";
            }
            else
            {
                mode = string.Equals(mode, "selected", StringComparison.OrdinalIgnoreCase) ? "selected" : "all";
            }

            List<AccountLedgerStatement> statements;

            if (mode == "selected")
            {
                // A "selected" request with no ids shows cash in hand, or the first ledger if
                // there is no cash ledger, so the page is never empty while ledgers exist.
                if (ids.Count == 0 && allLedgers.Count > 0)
                {
                    var primary = allLedgers.FirstOrDefault(l => l.LedgerCode == "CASH_IN_HAND") ?? allLedgers.First();
                    ids.Add(primary.Id);
                }

                if (ids.Count > 0)
                {
                    // Selected ledgers are passed with the final flag false. The "all" mode passes
                    // the negation of includeZero instead, so the zero-account option only affects
                    // the "all" view.
                    statements = await _accountingService.GetAccountLedgerStatementsAsync(from, to, ids, false);
                }
                else
                {
                    statements = new List<AccountLedgerStatement>();
                }
            }
            else
            {
                // fetch all ledgers
                statements = await _accountingService.GetAccountLedgerStatementsAsync(from, to, null, !includeZero);
            }

            // The ids are kept in the view model even in "all" mode, so the chosen ledgers survive
            // a switch back to "selected".
            var vm = new AccountLedgersReportViewModel
            {
                Mode = mode,
                SelectedLedgerIds = ids,
                FromDate = from,
                ToDate = to,
                IncludeZeroAccounts = includeZero,
                AllAvailableLedgers = allLedgers,
                Statements = statements
            };

            return View(vm);
        }

        [HttpGet]
        public async Task<IActionResult> AccountLedgerDetail(int id, DateTime? fromDate = null, DateTime? toDate = null, string backMode = "all", string? backIds = null, bool backIncludeZero = false, string? backTo = null, int? shopId = null)
        {
            var fy = await _fyService.GetActiveAsync();
            var start = fy?.StartDate.Date ?? (DateTime.Today.Month >= 4 ? new DateTime(DateTime.Today.Year, 4, 1) : new DateTime(DateTime.Today.Year - 1, 4, 1));

            var from = fromDate?.Date ?? start;
            var to = toDate?.Date ?? DateTime.Today;

            // Reuses the multi-ledger statement call with a single id. An empty result means the
            // ledger does not exist, and the user is sent back to the list.
            var statements = await _accountingService.GetAccountLedgerStatementsAsync(from, to, new List<int> { id }, false);
            var statement = statements.FirstOrDefault();

            if (statement == null)
            {
                TempData["ErrorMessage"] = "Account ledger not found.";
                return RedirectToAction(nameof(AccountLedgers));
            }

            var availableShops = new List<ShopMaster>();
            ShopMaster? selectedShop = null;
            
            // Shop filtering applies only to the INC_SHOP_RENT ledger, and only when the
            // master-data service is present. The shop list is loaded for that ledger even when no
            // shop is chosen.
            if (statement.LedgerCode.Equals("INC_SHOP_RENT", StringComparison.OrdinalIgnoreCase) && _masterDataService != null)
            {
                availableShops = await _masterDataService.GetShopsAsync();
                if (shopId.HasValue && shopId.Value > 0)
                {
                    selectedShop = availableShops.FirstOrDefault(s => s.Id == shopId.Value);
                    if (selectedShop != null)
                    {
                        // Keeps only the entries whose particulars and narration, joined with a
                        // space, the service matches to the shop's number. A shopId not found in
                        // the list leaves the statement unfiltered and SelectedShopId null.
                        var filteredEntries = statement.Entries.Where(e => 
                            _accountingService.DoesTextMatchShop(e.PartyOrParticulars + " " + e.Narration, selectedShop.ShopNumber)).ToList();

                        // Running balances are recomputed over just the kept entries, starting
                        // from zero, as debit minus credit. For example, a debit of 500 and then a
                        // credit of 200 give running balances of 500 and 300. These values are
                        // written onto the entry objects themselves.
                        decimal running = 0m;
                        foreach (var e in filteredEntries)
                        {
                            running += (e.DebitAmount - e.CreditAmount);
                            e.RunningSignedBalance = running;
                        }

                        // The opening balance is set to zero and the totals recomputed, so the
                        // filtered statement shows only that shop's own movements within the
                        // range.
                        statement.OpeningSignedBalance = 0m;
                        statement.Entries = filteredEntries;
                        statement.TotalDebit = filteredEntries.Sum(e => e.DebitAmount);
                        statement.TotalCredit = filteredEntries.Sum(e => e.CreditAmount);
                    }
                }
            }

            var vm = new AccountLedgerDetailViewModel
            {
                Statement = statement,
                FromDate = from,
                ToDate = to,
                BackMode = string.Equals(backMode, "selected", StringComparison.OrdinalIgnoreCase) ? "selected" : "all",
                BackLedgerIdsCsv = backIds ?? string.Empty,
                BackIncludeZero = backIncludeZero,
                BackTo = backTo,
                SelectedShopId = selectedShop?.Id,
                SelectedShop = selectedShop,
                AvailableShops = availableShops
            };
            return View(vm);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CancelVoucher(long id, string cancellationReason, string? returnUrl = null)
        {
            // A blank reason stops the cancellation with an error, but the request still goes on
            // to the redirect below.
            if (string.IsNullOrWhiteSpace(cancellationReason))
            {
                TempData["ErrorMessage"] = "Cancellation reason is required (रद्दीकरण का कारण अनिवार्य है).";
            }
            else
            {
                int userId = HttpContext.Session.GetInt32("UserId") ?? 1;
                // The service cancels the voucher by posting a reverse entry. The reason is
                // trimmed and the session user (default 1) is recorded.
                var result = await _accountingService.CancelVoucherWithReverseEntryAsync(id, cancellationReason.Trim(), userId);
                if (result.Success)
                {
                    TempData["SuccessMessage"] = result.Message;
                }
                else
                {
                    TempData["ErrorMessage"] = result.Message;
                }
            }

            // Url.IsLocalUrl only lets through URLs that point within this site. Any other
            // returnUrl, or none, falls back to the voucher list.
            if (!string.IsNullOrWhiteSpace(returnUrl) && Url.IsLocalUrl(returnUrl))
            {
                return Redirect(returnUrl);
            }

            return RedirectToAction(nameof(Index));
        }
    }
}
