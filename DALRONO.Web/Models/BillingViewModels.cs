/*
 * Defines the receipt list filter and the receipt entry form. One payer, a primary billing head
 * and a payment mode sit above a list of line items, and model binding validates each item on its
 * own.
 */
using DALRONO.Core.Entities;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

public class ReceiptListViewModel
{
    public BillingHeadType? SelectedHead { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string? SearchTerm { get; set; }

    public decimal TotalCollections { get; set; }
    public int TotalReceiptsCount { get; set; }

    public List<OfficialReceipt> Receipts { get; set; } = new();
}

public class CreateReceiptViewModel
{
    [Required(ErrorMessage = "Payer / Guest / Party Name is required")]
    [MaxLength(150)]
    public string PayerName { get; set; } = string.Empty;

    [MaxLength(20)]
    public string? PayerMobile { get; set; }

    public string? PayerAddress { get; set; }

    [Required]
    public BillingHeadType PrimaryHeadType { get; set; } = BillingHeadType.MiscellaneousIncome;

    [Required]
    public PaymentMode PaymentMode { get; set; } = PaymentMode.Cash;

    public string? TransactionRef { get; set; }
    public string? Narration { get; set; }

    // Line Items
    public List<ReceiptLineItemInput> LineItems { get; set; } = new();
}

public class ReceiptLineItemInput
{
    [Required(ErrorMessage = "Particulars description is required")]
    public string Particulars { get; set; } = string.Empty;

    /// <summary>
    /// Inclusive bounds of 1 to 10,000,000 apply to each item, so an item of 0.75 fails. No cap on
    /// the receipt total is set here.
    /// </summary>
    [Range(1, 10000000, ErrorMessage = "Amount must be greater than 0")]
    public decimal Amount { get; set; }

    public string? TallyLedgerOverride { get; set; }
}
