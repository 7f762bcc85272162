/*
 * Defines the shop rent screens. The invoice list is filtered by shop and pending status and
 * carries invoice totals plus the accounting entries for the chosen shop. The entry form has four
 * charge heads, namely rent, electricity, water and maintenance, each with an include flag, a
 * period text and an amount. It adds previous arrears, remarks, and an option to collect payment
 * at once with a mode and reference.
 */
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

public class ShopInvoiceListViewModel
{
    public List<ShopRentInvoice> Invoices { get; set; } = new();
    public List<ShopMaster> Shops { get; set; } = new();
    public int? SelectedShopId { get; set; }
    public ShopMaster? SelectedShop { get; set; }
    public bool PendingOnly { get; set; }

    public decimal TotalInvoiced { get; set; }
    public decimal TotalOutstanding { get; set; }

    // Dynamic actual ledger records from Accounting module for the selected shop
    public List<ShopRentAccountingDetailItem> SelectedShopLedgerDetails { get; set; } = new();
    /// <summary>
    /// Summed on each read from the detail rows, so an empty list gives 0, and rows of 1,500 and
    /// 200 give 1,700.
    /// </summary>
    public decimal SelectedShopLedgerTotal => SelectedShopLedgerDetails.Sum(x => x.Amount);
}

public class CreateShopInvoiceViewModel
{
    [Required(ErrorMessage = "Please select a commercial shop.")]
    [Display(Name = "Select Shop")]
    public int ShopId { get; set; }

    [Display(Name = "Billing Month & Year (माह व वर्ष)")]
    public string? BillingMonthYear { get; set; }

    /// <summary>
    /// Required, and defaults to today. The Date data type makes the editor render a date-only
    /// input.
    /// </summary>
    [Display(Name = "Received Date (प्राप्ति दिनांक)")]
    [DataType(DataType.Date)]
    [Required(ErrorMessage = "Received Date (रसीद / बिल प्राप्ति तिथि) is required.")]
    public DateTime ReceivedDate { get; set; } = DateTime.Today;

    [Display(Name = "Rent Billing Month")]
    public string? RentBillingMonth { get; set; }

    /// <summary>
    /// Rent is included by default while the other three heads start off. Each amount is a separate
    /// decimal with no range rule here.
    /// </summary>
    [Display(Name = "Include Monthly Rent (मासिक किराया)")]
    public bool IncludeRent { get; set; } = true;

    [Display(Name = "Base Monthly Rent (₹)")]
    public decimal MonthlyRent { get; set; }

    [Display(Name = "Include Electricity (बिजली खर्च)")]
    public bool IncludeElectricity { get; set; }

    [Display(Name = "Electricity Month / Period")]
    public string? ElectricityBillingMonth { get; set; }

    [Display(Name = "Electricity Charges (₹)")]
    public decimal ElectricityCharges { get; set; }

    [Display(Name = "Include Water Utility (जल शुल्क)")]
    public bool IncludeWater { get; set; }

    [Display(Name = "Water Month / Period")]
    public string? WaterBillingMonth { get; set; }

    [Display(Name = "Water Charges (₹)")]
    public decimal WaterCharges { get; set; }

    [Display(Name = "Include Maintenance (रखरखाव शुल्क)")]
    public bool IncludeMaintenance { get; set; }

    [Display(Name = "Maintenance Month / Period")]
    public string? MaintenanceBillingMonth { get; set; }

    [Display(Name = "Maintenance Charges (₹)")]
    public decimal MaintenanceCharges { get; set; }

    /// <summary>
    /// Arrears has no include flag of its own.
    /// </summary>
    [Display(Name = "Previous Arrears (₹)")]
    public decimal PreviousArrears { get; set; }
    public string? Remarks { get; set; }

    /// <summary>
    /// When false, the payment mode and reference below still bind, with defaults of Cash and null.
    /// </summary>
    [Display(Name = "Collect Payment Immediately (भुगतान अभी प्राप्त करें)")]
    public bool CollectPaymentNow { get; set; }

    [Display(Name = "Payment Mode")]
    public PaymentMode PaymentMode { get; set; } = PaymentMode.Cash;

    [Display(Name = "Txn / Cheque Ref No.")]
    public string? TransactionReference { get; set; }

    // Dropdown population list
    public List<ShopMaster> AvailableShops { get; set; } = new();
}
