using System;
using System.Collections.Generic;

namespace DALRONO.Core.Entities
{
    /// <summary>
    /// Classification of main groups according to Tally ERP9 standard chart of accounts
    /// for non-profit trust/charity (khangi/dharamshala).
    /// </summary>
    public enum AccountGroupType
    {
        /// <summary>
        /// Explicit values starting at 1 keep the default 0 free, so an unset group type never
        /// reads as a valid group.
        /// </summary>
        DirectIncome = 1,          // e.g. Room Rent Income, Hall Rent Income, Shop Rent Income, Visitor Donation
        IndirectIncome = 2,        // e.g. Bank Interest, Miscellaneous Income
        DirectExpense = 3,         // e.g. Room Electricity, Room Cleaning, Maintenance of Facility, Salaries
        IndirectExpense = 4,       // e.g. Telephone Bills, Printing & Stationery, Audit Fees, Depreciation
        CurrentAsset = 5,          // e.g. Cash In Hand, SBI Savings Bank Account, Security Deposits Receivable
        FixedAsset = 6,            // e.g. Building & Land Infrastructure, Furniture, Fixtures & Equipment
        CurrentLiability = 7,      // e.g. Room Advance Deposits (Liability), Security Deposits (Returnable), Tax Payable
        CapitalCorpusFund = 8,     // e.g. Trust Corpus Fund, General Reserve & Surplus

        // Tally-style names the seed file and services use for the same groups.
        Income = IndirectIncome,
        Direct_Expenses = DirectExpense,
        Expense = DirectExpense,
        Indirect_Expenses = IndirectExpense,
        Asset = CurrentAsset,
        Assets = CurrentAsset,
        BankAccounts = CurrentAsset,
        CurrentLiabilities = CurrentLiability,
        Liability = CurrentLiability,
        Liabilities = CurrentLiability,
        Capital = CapitalCorpusFund
    }

    /// <summary>
    /// Tally-equivalent Voucher Types: Receipt, Payment, Journal, and Contra.
    /// Mapping to hospitality POS transactions:
    /// - Receipt: Advance collection, Settlement collection, Function Hall payment, Shop Rent receipt, or Visitor Donation.
    /// - Payment: Room deposit refund, Electricity bill payment, Staff salary, or Maintenance purchase.
    /// - Journal: Non-cash adjustments (e.g. Depreciation, Write-off of bad debts, Petty cash adjustments).
    /// - Contra: Bank deposits, ATM withdrawals, or fund transfers between Cash and Bank Accounts.
    /// </summary>
    public enum VoucherType
    {
        /// <summary>
        /// Values start at 1, so an unset voucher type stored as 0 matches no member.
        /// </summary>
        Receipt = 1,
        Payment = 2,
        Journal = 3,
        Contra = 4
    }

#if ACCOUNTING_MODELS_COPY // the entity copies in AccountGroup.cs, AccountLedger.cs and AccountingVoucher.cs are built
    /// <summary>
    /// Tiered chart of accounts structure definition. Represents static structural parent groupings
    /// strictly matching standard Tally Group hierarchies for clean balance computation and diagnostics.
    /// </summary>
    public class AccountGroup
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty; // e.g. "Direct Income", "Capital Corpus Fund"
        public AccountGroupType GroupType { get; set; }
        public bool IsSuspenseGroup { get; set; } = false;

        // Navigation properties
        public List<AccountLedger> Ledgers { get; set; } = new();
    }

    /// <summary>
    /// Specific general ledger account pegged to an AccountGroup. 
    /// Balances are derived dynamically from VoucherEntryLine records on every query.
    /// </summary>
    public class AccountLedger
    {
        public int Id { get; set; }
        public int AccountGroupId { get; set; }
        public AccountGroup AccountGroup { get; set; } = null!;

        // Ledger identity
        public string Name { get; set; } = string.Empty; // e.g. "Khangi-Cash In Hand"
        /// <summary>
        /// Shop Rent ledgers are matched to a shop by this text, so renaming or renumbering one
        /// side breaks the link.
        /// </summary>
        public string? AccountNumber { get; set; }      // e.g. "101" matches ShopMaster.ShopNumber for Shop Rent ledgers

        // Bank Account specific metadata (only filled for bank ledgers)
        public string? BankName { get; set; }
        public string? AccountHolderName { get; set; }
        public string? BankAccountNumber { get; set; }
        public string? BankIfscCode { get; set; }
        public string? BankBranchName { get; set; }

        public decimal OpeningBalance { get; set; } = 0;
        /// <summary>
        /// Side of the opening balance: an opening of 500 with this false counts as a 500 credit.
        /// </summary>
        public bool IsOpeningBalanceDebit { get; set; } = true; // Debit for Cash/Bank/Receivables/Assets, Credit for Income/Liabilities/Capital
        public bool IsActive { get; set; } = true;              // System flag (created by default Tally sync)
        /// <summary>
        /// Only decides whether removal is allowed; IsActive decides visibility.
        /// </summary>
        public bool CanBeDeleted { get; set; } = true;          // Protects default tally heads from management deletion
    }

    /// <summary>
    /// A single complete, immutable double-entry transaction record solidified into financial books.
    /// Stores the voucher header along with scanned copy of source documents.
    /// </summary>
    public class AccountingVoucher
    {
        public long Id { get; set; }

        public VoucherType VoucherType { get; set; } = VoucherType.Receipt;
        /// <summary>
        /// Text only, so uniqueness and sequence are not enforced by this type.
        /// </summary>
        public string VoucherNumber { get; set; } = string.Empty; // e.g. "RCPT-2026-0011"
        public DateTime VoucherDate { get; set; } = DateTime.Now;

        /// <summary>
        /// The name of the other party/source (e.g. customer/shopkeeper name, petrol pump, vendor, electricity utility, or salary head).
        /// </summary>
        public string PartyName { get; set; } = string.Empty;

        /// <summary>
        /// Supporting source receipt / challan / invoice number (e.g. EB bill number or staff salary receipt ref).
        /// </summary>
        public string? ReferenceDocumentNumber { get; set; }

        /// <summary>
        /// Local static file path of the scanned document copy (relative to local documents folder).
        /// e.g. "EB-Payments/Eb_Bill_Oct_2026.pdf" or "Shop-Rent/Jan_Receipt.jpg"
        /// </summary>
        public string? ScannedDocumentCopyPath { get; set; }

        public string? Narration { get; set; } // Free text transaction details

        /// <summary>
        /// True if this voucher was reversed/cancelled via a reverse journal entry. Cancelled vouchers are excluded from all calculations.
        /// </summary>
        public bool IsCancelled { get; set; } = false;
        public DateTime? CancelledAt { get; set; }
        public string? CancellationReason { get; set; }

        /// <summary>
        /// If this voucher is a cancellation/reverse voucher, points to the original voucher's ID.
        /// </summary>
        public long? ReversalOfVoucherId { get; set; }
        /// <summary>
        /// Set only on a reverse voucher; an original voucher leaves it null.
        /// </summary>
        public AccountingVoucher? ReversalOfVoucher { get; set; } = null!;

        /// <summary>
        /// If this voucher is an original voucher that was cancelled, points to its reverse voucher ID.
        /// </summary>
        public long? ReversedByVoucherId { get; set; }
        /// <summary>
        /// Paired with ReversalOfVoucherId on the reverse voucher, so both ends must be set
        /// together when cancelling.
        /// </summary>
        public AccountingVoucher? ReversedByVoucher { get; set; } = null!;

        // Immutable audit / system attribution tracking
        public int CreatedByUserId { get; set; }
        /// <summary>
        /// Null when the voucher was posted outside a cashier shift.
        /// </summary>
        public long? ShiftId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // Navigation properties
        public List<VoucherEntryLine> EntryLines { get; set; } = new(); // Minimum 2 lines (Debit == Credit)
    }

    /// <summary>
    /// Double-entry line item indicating target ledger, DR or CR side, and amount.
    /// Ensures double-entry database integrity (TotalAmount DR must exactly equal TotalAmount CR).
    /// </summary>
    public class VoucherEntryLine
    {
        public long Id { get; set; }
        public long VoucherId { get; set; }
        public AccountingVoucher Voucher { get; set; } = null!;

        public int AccountLedgerId { get; set; }
        public AccountLedger AccountLedger { get; set; } = null!;

        /// <summary>
        /// A line carries an amount on one side; the voucher balances only when the debit sum
        /// equals the credit sum across its lines.
        /// </summary>
        public decimal DebitAmount { get; set; } = 0;
        public decimal CreditAmount { get; set; } = 0;

        // Memorialized ledger name at the time of posting for historic reporting resilience
        public string LedgerName { get; set; } = string.Empty;
    }
#endif
}
