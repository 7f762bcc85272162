/*
 * An MVC controller for the cashier's billing screens: general receipts, shop rent bills with
 * their payments, cancellations and purge, the damage ledger, receipt heads, and guest deposit
 * collection. Most actions take the user id from session, falling back to 1; those that take money
 * also read the active shift id. They pass these with the form data to the billing or room stay
 * service. On failure they re-render the form with errors or redirect with a TempData message.
 * Successful issuing actions redirect to ReceiptPrint, and list actions work out their summary
 * totals before handing the model to the view.
 */
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Web.Models;

namespace DALRONO.Web.Controllers;

public class BillingController : Controller
{
    private readonly IBillingService _billingService;
    private readonly IMasterDataService _masterDataService;
    private readonly IFinancialYearService _fyService;
    private readonly IRoomStayService _roomStayService;
    private readonly IUserService _userService;
    /// <summary>
    /// Nullable because the constructor defaults it to null. ShopInvoices checks it before asking
    /// for ledger details, so the page still renders without it.
    /// </summary>
    private readonly IAccountingService? _accountingService;

    public BillingController(
        IBillingService billingService,
        IMasterDataService masterDataService,
        IFinancialYearService fyService,
        IRoomStayService roomStayService,
        IUserService userService,
        IAccountingService? accountingService = null)
    {
        _billingService = billingService;
        _masterDataService = masterDataService;
        _fyService = fyService;
        _roomStayService = roomStayService;
        _userService = userService;
        _accountingService = accountingService;
    }

    /// <summary>
    /// Every filter is optional and passed straight to the service. The count includes cancelled
    /// receipts, but the collections total skips them. For example, receipts of 100, 200 and 50
    /// with the 200 cancelled give a count of 3 and a total of 150.
    /// </summary>
    public async Task<IActionResult> Index(BillingHeadType? headType = null, DateTime? fromDate = null, DateTime? toDate = null, string? search = null)
    {
        var receipts = await _billingService.GetReceiptsAsync(headType, fromDate, toDate, search);
        
        // Tries two session keys before falling back to user 1. The id is used here only for the
        // permission check that decides whether the view may offer undoing a check-out.
        var currentUserId = HttpContext.Session.GetInt32("UserId") ?? HttpContext.Session.GetInt32("DALRONO_CurrentUserId") ?? 1;
        ViewBag.CanUndoCheckOut = await _userService.HasPermissionAsync(currentUserId, "CheckOut", "Delete");

        var model = new ReceiptListViewModel
        {
            Receipts = receipts,
            SelectedHead = headType,
            FromDate = fromDate,
            ToDate = toDate,
            SearchTerm = search,
            TotalReceiptsCount = receipts.Count,
            TotalCollections = receipts.Where(r => !r.IsCancelled).Sum(r => r.TotalAmount)
        };

        return View(model);
    }

    [HttpGet]
    public IActionResult CreateReceipt(BillingHeadType headType = BillingHeadType.GarbageScrapSale)
    {
        // Each known head gets a fixed description, and any other head gets the general label. The
        // default head is scrap sale.
        var label = headType switch
        {
            BillingHeadType.GarbageScrapSale => "Sale of Dry Waste / Scrap Paper / Empty Boxes",
            BillingHeadType.DonationPrasad => "Devotee Sahyog / Dharmada Donation",
            BillingHeadType.ElectricityWaterReimbursement => "Electricity & Water Consumption Charges",
            _ => "General Miscellaneous Receipt"
        };

        // The form starts with one prefilled line at amount 0, so the cashier must enter an amount
        // before the POST check will pass.
        var model = new CreateReceiptViewModel
        {
            PrimaryHeadType = headType,
            PaymentMode = PaymentMode.Cash,
            LineItems = new List<ReceiptLineItemInput>
            {
                new ReceiptLineItemInput { Particulars = label, Amount = 0m }
            }
        };
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateReceipt(CreateReceiptViewModel model)
    {
        // A null list and a list whose amounts are all zero or negative are rejected alike. This
        // error is added before ModelState.IsValid is read, so it joins any attribute validation
        // errors.
        if (model.LineItems == null || !model.LineItems.Any(x => x.Amount > 0))
        {
            ModelState.AddModelError(string.Empty, "At least one item with an amount greater than 0 is required.");
        }

        if (!ModelState.IsValid)
        {
            return View(model);
        }

        try
        {
            // Unlike Index, only the "UserId" key is read here. The shift id is null when no shift
            // is stored in session.
            var userId = HttpContext.Session.GetInt32("UserId") ?? 1;
            long? shiftId = HttpContext.Session.GetInt32("ActiveShiftId");

            // Keeps only lines with a positive amount, so entries of 500, 0 and -10 send just the
            // 500 line to the service. Particulars are trimmed before they are stored.
            var validLineItems = (model.LineItems ?? new List<ReceiptLineItemInput>())
                .Where(x => x.Amount > 0)
                .Select(x => new ReceiptLineItem
                {
                    Particulars = x.Particulars.Trim(),
                    Amount = x.Amount,
                    TallyLedgerOverride = x.TallyLedgerOverride
                })
                .ToList();

            var receipt = await _billingService.IssueReceiptAsync(
                payerName: model.PayerName,
                payerMobile: model.PayerMobile,
                payerAddress: model.PayerAddress,
                primaryHeadType: model.PrimaryHeadType,
                paymentMode: model.PaymentMode,
                transactionRef: model.TransactionRef,
                lineItems: validLineItems,
                issuedByUserId: userId,
                shiftId: shiftId,
                narration: model.Narration);

            // The formatted receipt number comes back from the service. The redirect takes the
            // cashier straight to the printable receipt.
            TempData["SuccessMessage"] = $"Receipt {receipt.ReceiptNumberFormatted} generated successfully!";
            return RedirectToAction(nameof(ReceiptPrint), new { id = receipt.Id });
        }
        catch (Exception ex)
        {
            // Any service exception is shown as a form-level error, and the cashier's input is
            // re-rendered unchanged.
            ModelState.AddModelError(string.Empty, ex.Message);
            return View(model);
        }
    }

    [HttpGet]
    public async Task<IActionResult> ReceiptPrint(long id)
    {
        var receipt = await _billingService.GetReceiptByIdAsync(id);
        // An unknown id sends the user back to the receipt list with an error instead of rendering
        // an empty view.
        if (receipt == null)
        {
            TempData["ErrorMessage"] = "Receipt record not found.";
            return RedirectToAction(nameof(Index));
        }
        return View(receipt);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CancelReceipt(long id, string reason)
    {
        var userId = HttpContext.Session.GetInt32("UserId") ?? 1;
        // A missing reason is replaced with a default text. The service reports the outcome as a
        // bool, so no exception message reaches the user here.
        var success = await _billingService.CancelReceiptAsync(id, reason ?? "Cancelled by Cashier", userId);
        if (success)
        {
            TempData["SuccessMessage"] = "Receipt cancelled successfully.";
        }
        else
        {
            TempData["ErrorMessage"] = "Unable to cancel receipt.";
        }
        return RedirectToAction(nameof(Index));
    }

    //=========================================================================
    // SHOP RENT INVOICES
    // =========================================================================

    public async Task<IActionResult> ShopInvoices(int? shopId = null, bool pendingOnly = false)
    {
        // An unticked pending box is sent as null rather than false, so the service gets no value
        // for that filter. Cancelled bills are always requested so they stay visible in the list.
        var invoices = await _billingService.GetShopInvoicesAsync(shopId, pendingOnly ? true : null, includeCancelled: true);
        var shops = await _masterDataService.GetShopsAsync();

        // A null, zero or negative shopId means no shop is selected, and the page covers all
        // shops.
        var selectedShop = shopId.HasValue && shopId.Value > 0
            ? shops.FirstOrDefault(s => s.Id == shopId.Value)
            : null;

        var selectedShopLedgerDetails = new System.Collections.Generic.List<ShopRentAccountingDetailItem>();
        // Ledger details are loaded only for a single selected shop and only when the accounting
        // service is present. Otherwise the list stays empty, not null.
        if (selectedShop != null && _accountingService != null)
        {
            selectedShopLedgerDetails = await _accountingService.GetShopRentDetailsForShopAsync(
                selectedShop.Id, 
                selectedShop.ShopNumber);
        }

        // TotalInvoiced skips cancelled bills. TotalOutstanding is the selected shop's balance, or
        // else the sum over all shops. For example, shops owing 1000 and 2500 show 3500 with no
        // selection and 1000 when the first is selected.
        var model = new ShopInvoiceListViewModel
        {
            Invoices = invoices,
            Shops = shops,
            SelectedShopId = shopId,
            SelectedShop = selectedShop,
            PendingOnly = pendingOnly,
            TotalInvoiced = invoices.Where(i => !i.IsCancelled).Sum(i => i.TotalBillAmount),
            TotalOutstanding = selectedShop?.CurrentOutstandingBalance ?? shops.Sum(s => s.CurrentOutstandingBalance),
            SelectedShopLedgerDetails = selectedShopLedgerDetails
        };

        return View(model);
    }

    [HttpGet]
    public async Task<IActionResult> CreateShopInvoice(int? shopId = null)
    {
        var shops = await _masterDataService.GetShopsAsync();
        // A full month name and four-digit year in the current culture. Every charge's billing
        // month starts at this same value, and the user can change each one.
        var currentMonthYear = DateTime.Today.ToString("MMMM yyyy");

        var model = new CreateShopInvoiceViewModel
        {
            AvailableShops = shops,
            ReceivedDate = DateTime.Today,
            BillingMonthYear = currentMonthYear,
            RentBillingMonth = currentMonthYear,
            ElectricityBillingMonth = currentMonthYear,
            WaterBillingMonth = currentMonthYear,
            MaintenanceBillingMonth = currentMonthYear,

            IncludeRent = true,
            IncludeElectricity = false,
            IncludeWater = false,
            IncludeMaintenance = false
        };

        // When a shop is preselected, rent is filled from its effective rent as of today and
        // arrears from its current outstanding balance. An unknown id leaves these fields at their
        // defaults.
        if (shopId.HasValue && shopId.Value > 0)
        {
            var shop = shops.FirstOrDefault(x => x.Id == shopId.Value);
            if (shop != null)
            {
                model.ShopId = shop.Id;
                model.MonthlyRent = shop.GetEffectiveRent(DateTime.Today);
                model.PreviousArrears = shop.CurrentOutstandingBalance;
            }
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateShopInvoice(CreateShopInvoiceViewModel model)
    {
        // A ShopId of zero or less means nothing was picked in the shop dropdown.
        if (model.ShopId <= 0)
        {
            ModelState.AddModelError("ShopId", "Please select a commercial shop.");
        }

        // A charge counts only if its Include box is ticked, and negative amounts are clamped to
        // zero. For example, ticked electricity of -50 becomes 0, and if every charge ends up at 0
        // the bill is rejected.
        var billedRent = model.IncludeRent ? Math.Max(0m, model.MonthlyRent) : 0m;
        var billedElec = model.IncludeElectricity ? Math.Max(0m, model.ElectricityCharges) : 0m;
        var billedWater = model.IncludeWater ? Math.Max(0m, model.WaterCharges) : 0m;
        var billedMaint = model.IncludeMaintenance ? Math.Max(0m, model.MaintenanceCharges) : 0m;

        if (billedRent <= 0m && billedElec <= 0m && billedWater <= 0m && billedMaint <= 0m)
        {
            ModelState.AddModelError(string.Empty, "Please select at least one charge item (Rent, Electricity, Water, or Maintenance) with an amount greater than zero.");
        }

        // AvailableShops does not come back with the POST, so it must be reloaded before the form
        // is rendered again.
        if (!ModelState.IsValid)
        {
            model.AvailableShops = await _masterDataService.GetShopsAsync();
            return View(model);
        }

        try
        {
            var userId = HttpContext.Session.GetInt32("UserId") ?? 1;
            long? shiftId = HttpContext.Session.GetInt32("ActiveShiftId");

            // Arguments are positional, so their order must match the service method. Rent follows
            // ReceivedDate, and each charge's billing month is sent only when that charge is
            // included, otherwise null.
            var invoice = await _billingService.GenerateMonthlyShopInvoiceAsync(
                model.ShopId,
                model.BillingMonthYear?.Trim(),
                billedElec,
                billedWater,
                billedMaint,
                model.Remarks?.Trim(),
                model.ReceivedDate,
                billedRent,
                model.IncludeRent ? model.RentBillingMonth?.Trim() : null,
                model.IncludeElectricity ? model.ElectricityBillingMonth?.Trim() : null,
                model.IncludeWater ? model.WaterBillingMonth?.Trim() : null,
                model.IncludeMaintenance ? model.MaintenanceBillingMonth?.Trim() : null,
                model.CollectPaymentNow,
                model.PaymentMode,
                model.TransactionReference?.Trim(),
                userId,
                shiftId);

            // Goes to the print view only when immediate payment was asked for and the service
            // produced a settlement receipt. Otherwise it returns to the bill list.
            if (model.CollectPaymentNow && invoice.SettlementReceiptId.HasValue)
            {
                TempData["SuccessMessage"] = $"Shop Rent Bill {invoice.InvoiceNumberFormatted} generated and Payment Receipt issued successfully!";
                return RedirectToAction(nameof(ReceiptPrint), new { id = invoice.SettlementReceiptId.Value });
            }

            TempData["SuccessMessage"] = $"Shop Rent Bill {invoice.InvoiceNumberFormatted} generated successfully!";
            return RedirectToAction(nameof(ShopInvoices));
        }
        catch (Exception ex)
        {
            // The shop list is reloaded here too, so the dropdown is not empty when the error is
            // shown.
            ModelState.AddModelError(string.Empty, ex.Message);
            model.AvailableShops = await _masterDataService.GetShopsAsync();
            return View(model);
        }
    }

    /// <summary>
    /// This action has no form of its own, so failures are reported through TempData on the bill
    /// list. A null paymentDate is passed to the service as is.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CollectShopRent(long invoiceId, decimal amountPaid, PaymentMode mode, string txnRef, DateTime? paymentDate = null)
    {
        try
        {
            var cashierId = HttpContext.Session.GetInt32("UserId") ?? 1;
            long? shiftId = HttpContext.Session.GetInt32("ActiveShiftId");

            var receipt = await _billingService.CollectShopRentPaymentAsync(invoiceId, amountPaid, mode, txnRef, cashierId, shiftId, paymentDate);
            TempData["SuccessMessage"] = $"Payment collected and Receipt {receipt.ReceiptNumberFormatted} issued!";
            return RedirectToAction(nameof(ReceiptPrint), new { id = receipt.Id });
        }
        catch (Exception ex)
        {
            TempData["ErrorMessage"] = ex.Message;
            return RedirectToAction(nameof(ShopInvoices));
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CancelShopInvoice(long invoiceId, string cancellationReason)
    {
        // A blank or whitespace-only reason is rejected before the service is called. A valid
        // reason is trimmed.
        if (string.IsNullOrWhiteSpace(cancellationReason))
        {
            TempData["ErrorMessage"] = "Cancellation reason is required (रद्दीकरण का कारण अनिवार्य है).";
            return RedirectToAction(nameof(ShopInvoices));
        }

        try
        {
            var userId = HttpContext.Session.GetInt32("UserId") ?? 1;
            // The service returns the cancelled invoice, and its formatted number is used in the
            // confirmation message.
            var invoice = await _billingService.CancelShopInvoiceAsync(invoiceId, cancellationReason.Trim(), userId);
            TempData["SuccessMessage"] = $"Shop Rent Bill {invoice.InvoiceNumberFormatted} has been cancelled successfully!";
        }
        catch (Exception ex)
        {
            TempData["ErrorMessage"] = $"Failed to cancel bill: {ex.Message}";
        }

        return RedirectToAction(nameof(ShopInvoices));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> PurgeShopInvoices()
    {
        try
        {
            // The service returns the number of bills removed, which is shown in the message.
            // Failures are reported without rethrowing.
            var purgedCount = await _billingService.PurgeAllShopInvoicesAndVouchersAsync();
            TempData["SuccessMessage"] = $"All shop-related invoices, receipts, and vouchers ({purgedCount} bills) were successfully purged and all shop balances reset to ₹0.00.";
        }
        catch (Exception ex)
        {
            TempData["ErrorMessage"] = $"Failed to purge shop invoices: {ex.Message}";
        }

        return RedirectToAction(nameof(ShopInvoices));
    }

    // =========================================================================
    // COMPLIANCE & DAMAGE LEDGER BILLING
    // =========================================================================

    public async Task<IActionResult> DamageLedger(bool outstandingOnly = false)
    {
        // Uses the same convention as ShopInvoices: false becomes null, so no outstanding filter
        // is sent.
        var entries = await _billingService.GetDamageLedgerEntriesAsync(outstandingOnly ? true : null);

        // Both totals cover every returned entry with no cancellation check. For example,
        // penalties of 300 and 200 with 100 recovered show 500 assessed and 100 recovered.
        var model = new DamageLedgerListViewModel
        {
            Entries = entries,
            OutstandingOnly = outstandingOnly,
            TotalDamagesAssessed = entries.Sum(e => e.AssessedPenaltyAmount),
            TotalRecovered = entries.Sum(e => e.AmountRecovered)
        };

        return View(model);
    }

    public async Task<IActionResult> ReceiptHeads()
    {
        // Heads are handed to the view unchanged, with no summary model.
        var heads = await _billingService.GetReceiptHeadsAsync();
        return View(heads);
    }

    // =========================================================================
    // GUEST ROOM DEPOSIT / ADVANCE PAYMENT COLLECTION
    // =========================================================================

    [HttpGet]
    public IActionResult CollectGuestDeposit(long? stayId = null)
    {
        // Redirect to the in-house guest management screen (RoomStay > ExtendStay)
        return RedirectToAction("ExtendStay", "RoomStay", new { stayId = stayId, source = "Billing" });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CollectGuestDeposit(ExtendStayViewModel model)
    {
        // Amounts are rounded to whole units away from zero before validation, so 150.5 becomes
        // 151 and 0.4 becomes 0. A 0.4 deposit therefore fails the check below unless days are
        // also added.
        model.DepositAmount = Math.Round(model.DepositAmount, 0, MidpointRounding.AwayFromZero);
        model.RoomAdvanceDeposit = Math.Round(model.RoomAdvanceDeposit, 0, MidpointRounding.AwayFromZero);
        model.SecurityDepositAmount = Math.Round(model.SecurityDepositAmount, 0, MidpointRounding.AwayFromZero);

        // Zero or less means no in-house stay was picked.
        if (model.StayId <= 0)
        {
            ModelState.AddModelError("StayId", "Please select an in-house guest / room.");
        }
        // Either a positive deposit or at least one extra day is enough for the request to pass.
        if (model.DepositAmount <= 0m && model.AdditionalDays <= 0)
        {
            ModelState.AddModelError("DepositAmount", "Please enter a valid deposit amount or additional days.");
        }

        if (!ModelState.IsValid)
        {
            // The in-house stay list does not come back with the POST, so it is rebuilt from
            // active stays. Defaults fill in a missing room, room type, guest name or
            // registration.
            var stays = await _roomStayService.GetActiveInHouseStaysAsync();
            model.ActiveInHouseStays = stays.Select(s => new InHouseStayItemDto
            {
                StayId = s.Id,
                RoomId = s.RoomId,
                RoomNumber = s.Room?.RoomNumber ?? "",
                RoomTypeName = s.Room?.RoomType?.Name ?? "Standard",
                GuestName = s.GuestRegistration?.GuestProfile?.FullName ?? "Guest",
                Mobile = s.GuestRegistration?.GuestProfile?.MobileNumber,
                RegNumber = s.GuestRegistration?.RegistrationNumberFormatted ?? "",
                CheckInTime = s.ActualCheckInTime,
                ExpectedCheckOutTime = s.ExpectedCheckOutTime,
                DailyRate = s.AgreedDailyRate,
                AdvancePaid = s.AdvancePaid,
                SecurityDeposit = s.SecurityDepositAmount
            }).ToList();

            return View(model);
        }

        try
        {
            var userId = HttpContext.Session.GetInt32("UserId") ?? 1;
            long? shiftId = HttpContext.Session.GetInt32("ActiveShiftId");

            string? txnInfo = null;
            // For non-cash modes, the reference, bank or app, and remarks that are present are
            // trimmed and joined with " | ", for example "REF1 | Bank". If none are present, or
            // the mode is Cash, null is sent.
            if (!string.Equals(model.PaymentMode, "Cash", StringComparison.OrdinalIgnoreCase))
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(model.TransactionReferenceNo)) parts.Add(model.TransactionReferenceNo.Trim());
                if (!string.IsNullOrWhiteSpace(model.TransactionBankOrApp)) parts.Add(model.TransactionBankOrApp.Trim());
                if (!string.IsNullOrWhiteSpace(model.TransactionRemarks)) parts.Add(model.TransactionRemarks.Trim());
                txnInfo = parts.Count > 0 ? string.Join(" | ", parts) : null;
            }

            // The deposit amount is sent only when CollectDepositNow is set. Otherwise 0 goes to
            // the service even if an amount was entered, which lets an extension without
            // collection through.
            var depositToCollect = model.CollectDepositNow ? Math.Max(0m, model.DepositAmount) : 0m;

            // A missing deposit type defaults to RoomAdvance and a missing payment mode to Cash.
            var result = await _roomStayService.ExtendStayAndCollectDepositAsync(
                model.StayId,
                model.AdditionalDays,
                model.NewExpectedCheckOutTime,
                depositToCollect,
                model.DepositType ?? "RoomAdvance",
                model.PaymentMode ?? "Cash",
                txnInfo,
                userId,
                shiftId,
                model.ReasonOrRemarks);

            // The service returns a pair: the updated stay and a receipt. The receipt may be null.
            var stay = result.Item1;
            var receipt = result.Item2;

            // Reports the amount actually sent to the service, formatted to two decimals, along
            // with the room and guest from the posted form.
            TempData["SuccessMessage"] = $"Deposit of ₹{depositToCollect:N2} ({model.PaymentMode}) collected successfully for Room {model.RoomNumber} (Guest: {model.GuestName})!";
            
            // With a receipt, the cashier goes to print it. Without one, the flow ends on the
            // receipt list.
            if (receipt != null)
            {
                return RedirectToAction(nameof(ReceiptPrint), new { id = receipt.Id });
            }
            
            return RedirectToAction(nameof(Index));
        }
        catch (Exception ex)
        {
            // Errors are handled as in the validation branch: the message is shown and the
            // in-house stay list is rebuilt so the form can be re-rendered.
            ModelState.AddModelError(string.Empty, ex.Message);
            var stays = await _roomStayService.GetActiveInHouseStaysAsync();
            model.ActiveInHouseStays = stays.Select(s => new InHouseStayItemDto
            {
                StayId = s.Id,
                RoomId = s.RoomId,
                RoomNumber = s.Room?.RoomNumber ?? "",
                RoomTypeName = s.Room?.RoomType?.Name ?? "Standard",
                GuestName = s.GuestRegistration?.GuestProfile?.FullName ?? "Guest",
                Mobile = s.GuestRegistration?.GuestProfile?.MobileNumber,
                RegNumber = s.GuestRegistration?.RegistrationNumberFormatted ?? "",
                CheckInTime = s.ActualCheckInTime,
                ExpectedCheckOutTime = s.ExpectedCheckOutTime,
                DailyRate = s.AgreedDailyRate,
                AdvancePaid = s.AdvancePaid,
                SecurityDeposit = s.SecurityDepositAmount
            }).ToList();
            return View(model);
        }
    }
}
