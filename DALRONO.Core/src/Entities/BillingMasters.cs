/*
 * Entity types for the receipt book: a master list of receipt heads, an issued official receipt,
 * and its itemized particulars. A receipt can link to a room stay, a reservation or a shop. It
 * owns line items that point back to it by id, and each line can refer to a head from the master
 * list. Each receipt keeps a numeric sequence within its financial year beside its formatted
 * number. Cancellation is recorded on the receipt itself by a flag, a reason and a time.
 */
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities;

/// <summary>
/// Standard Receipt Head (अभिलेखीय शीर्षक / प्राप्ति शीर्षक) Master
/// </summary>
public class ReceiptHeadMaster
{
    public int Id { get; set; }

    [Required, MaxLength(100)]
    public string HeadName { get; set; } = string.Empty;
    
    [MaxLength(100)]
    public string HeadNameHindi { get; set; } = string.Empty;

    [Required, MaxLength(50)]
    public string HeadCode { get; set; } = string.Empty;

    public BillingHeadType HeadType { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Ledger name used for this head, and new heads start with the general revenue name. Line
    /// items have their own optional ledger text field.
    /// </summary>
    [MaxLength(100)]
    public string TallyLedgerName { get; set; } = "General Revenue";

    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Main Official Receipt / Rasid Bahi Record (रसीद बही)
/// </summary>
public class OfficialReceipt
{
    public long Id { get; set; }
    public int FinancialYearId { get; set; }
    public FinancialYear? FinancialYear { get; set; }

    /// <summary>
    /// Standard formatted receipt number e.g., PRW/26-27/REC-000245
    /// </summary>
    [Required, MaxLength(50)]
    public string ReceiptNumberFormatted { get; set; } = string.Empty;
    /// <summary>
    /// Numeric position of this receipt within its financial year. Unlike the formatted string, it
    /// can be compared and sorted as a number.
    /// </summary>
    public int FySequenceNumber { get; set; }

    public DateTime ReceiptDate { get; set; } = DateTime.Now;

    [Required, MaxLength(150)]
    public string PayerName { get; set; } = string.Empty;

    [MaxLength(20)]
    public string? PayerMobile { get; set; }
    
    [MaxLength(150)]
    public string? PayerAddress { get; set; }

    public BillingHeadType PrimaryHeadType { get; set; } = BillingHeadType.RoomRentSettlement;

    public PaymentMode ModeOfPayment { get; set; } = PaymentMode.Cash;

    [MaxLength(100)]
    public string? TransactionReferenceNo { get; set; } // UPI RRN, Cheque No, Bank Txn ID

    /// <summary>
    /// Stored, not computed from LineItems here, so the total and the line amounts are set
    /// separately.
    /// </summary>
    public decimal TotalAmount { get; set; }

    public long? RoomStayId { get; set; }
    public RoomStay? RoomStay { get; set; }

    public long? ReservationBookingId { get; set; }
    public ReservationBooking? ReservationBooking { get; set; }

    public int? ShopId { get; set; }
    public ShopMaster? Shop { get; set; }

    public int IssuedByUserId { get; set; }

    public long? ShiftId { get; set; }
    public string? Narration { get; set; }

    public List<ReceiptLineItem> LineItems { get; set; } = new();

    public bool IsCancelled { get; set; }
    public string? CancellationReason { get; set; }
    public DateTime? CancelledAt { get; set; }
}

/// <summary>
/// Particulars of Receipt Entry (विवरण)
/// </summary>
public class ReceiptLineItem
{
    public long Id { get; set; }
    public long OfficialReceiptId { get; set; }
    public OfficialReceipt? OfficialReceipt { get; set; }

    /// <summary>
    /// Optional, so a line can carry free-text particulars without pointing to any receipt head.
    /// </summary>
    public int? ReceiptHeadMasterId { get; set; }
    public ReceiptHeadMaster? ReceiptHeadMaster { get; set; }

    [Required, MaxLength(150)]
    public string Particulars { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public string? TallyLedgerOverride { get; set; }
}
