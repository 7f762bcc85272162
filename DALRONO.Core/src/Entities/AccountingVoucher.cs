using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities;

/// <summary>
/// One accounting voucher with its debit and credit lines, numbered within a financial year.
/// </summary>
public class AccountingVoucher
{
    public long Id { get; set; }
    public int FinancialYearId { get; set; }
    public FinancialYear? FinancialYear { get; set; }

    [Required, MaxLength(50)]
    public string VoucherNumberFormatted { get; set; } = string.Empty;

    /// <summary>
    /// Position within the financial year's numbering, kept beside the formatted number that is
    /// shown and printed.
    /// </summary>
    public int FySequenceNumber { get; set; }
    public VoucherType VoucherType { get; set; } = VoucherType.Payment;
    public DateTime VoucherDate { get; set; } = DateTime.Now;

    [Required, MaxLength(150)]
    public string PartyOrParticulars { get; set; } = string.Empty; // Supplier, Staff, electricity board

    /// <summary>
    /// Stored rather than computed from Entries, so it has to be updated whenever lines are added,
    /// removed or changed.
    /// </summary>
    public decimal TotalAmount { get; set; } // Sum of debits (= sum of credits)

    [MaxLength(100)]
    public string ReferenceDocumentNo { get; set; } = string.Empty; // Supplier bill no, cheque no

    public string? ScannedDocumentPath { get; set; }
    public string? Narration { get; set; }

    public int CreatedByUserId { get; set; }
    public long? ShiftId { get; set; }

    public List<VoucherEntryLine> Entries { get; set; } = new();

    /// <summary>
    /// Cancelled vouchers stay in the table so that the year's sequence numbers keep no gaps.
    /// </summary>
    public bool IsCancelled { get; set; }
    public string? CancellationReason { get; set; }

    /// <summary>Set on a reverse voucher: the voucher it reverses.</summary>
    public long? ReversalOfVoucherId { get; set; }
    /// <summary>Set on a voucher cancelled with a reverse entry: that reverse voucher.</summary>
    public long? ReversedByVoucherId { get; set; }
}

public class VoucherEntryLine
{
    public long Id { get; set; }
    public long AccountingVoucherId { get; set; }
    public AccountingVoucher? AccountingVoucher { get; set; }

    public int AccountLedgerId { get; set; }
    public AccountLedger? AccountLedger { get; set; }

    /// <summary>
    /// The side is held by this flag, so Amount is entered as a positive figure on either side.
    /// </summary>
    public bool IsDebit { get; set; } // If true → Left (Dr), If false → Right (Cr)
    public decimal Amount { get; set; }

    /// <summary>The ledger's name as it was at posting.</summary>
    [MaxLength(120)]
    public string? LedgerName { get; set; }

    [MaxLength(200)]
    public string? LineNarration { get; set; }
}
