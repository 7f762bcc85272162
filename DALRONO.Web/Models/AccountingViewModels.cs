/*
 * Defines the form and display models for the accounting screens: voucher and bank-deposit entry,
 * voucher lists, financial statement reports, the ledger master list and editor, quick Tally name
 * mapping, per-ledger statement reports and backup. Input models carry data-annotation rules that
 * MVC model binding checks before a controller reads the values. They pair each selected ledger id
 * with a list of AccountLedger rows for the matching dropdown. Report models hold the posted
 * filter values beside nullable or empty result slots, so a view shows only what was filled in
 * after binding.
 */
using Microsoft.AspNetCore.Http;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Web.Models;

public class SimpleVoucherInputViewModel
{
    [Required(ErrorMessage = "Please select account ledger head")]
    public int PrimaryLedgerId { get; set; }

    /// <summary>
    /// The bounds are inclusive whole numbers, so 1 and 10,000,000 pass while 0.50 or 10,000,001
    /// fail validation.
    /// </summary>
    [Required]
    [Range(1, 10000000, ErrorMessage = "Amount must be greater than zero")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Defaults to Payment, so a form that posts no type binds as a payment voucher.
    /// </summary>
    public VoucherType VoucherType { get; set; } = VoucherType.Payment;

    [Required(ErrorMessage = "Please select Cash in Hand or Bank Account")]
    public int PaymentModeLedgerId { get; set; }

    [Required(ErrorMessage = "Party / Vendor / Devotee name is required")]
    [MaxLength(150)]
    public string PartyName { get; set; } = string.Empty;

    [MaxLength(100)]
    public string? ReferenceDocNo { get; set; }

    /// <summary>
    /// Optional scanned bill, left null by binding when no file is posted.
    /// </summary>
    public IFormFile? ScannedBillUpload { get; set; }

    [MaxLength(250)]
    public string? Narration { get; set; }

    // For dropdown lookup events
    public List<AccountLedger> AvailableExpenseIncomeLedgers { get; set; } = new();
    public List<AccountLedger> AvailableCashBankLedgers { get; set; } = new();
}

public class BankDepositInputViewModel
{
    [Required(ErrorMessage = "Please select target bank account")]
    public int TargetBankLedgerId { get; set; }

    /// <summary>
    /// Unlike the target bank id, it carries no Required attribute, so validation accepts a zero
    /// here.
    /// </summary>
    public int SourceCashLedgerId { get; set; }

    [Required]
    [Range(1, 10000000, ErrorMessage = "Deposit amount must be greater than zero")]
    public decimal Amount { get; set; }

    [MaxLength(100)]
    public string? BankDepositSlipNo { get; set; }

    public IFormFile? DepositSlipUpload { get; set; }

    [MaxLength(250)]
    public string? Narration { get; set; }

    /// <summary>
    /// Carries no validation attribute, and this class never compares it with Amount.
    /// </summary>
    public decimal AvailableCashInHand { get; set; }
    public List<AccountLedger> AvailableBankAccounts { get; set; } = new();
}

public class VoucherListViewModel
{
    public VoucherType? SelectedType { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public decimal TotalDebit { get; set; }
    public int TotalCount { get; set; }
    public List<AccountingVoucher> Vouchers { get; set; } = new();
}

public class FinancialStatementsReportViewModel
{
    /// <summary>
    /// Starts as "Dashboard". The six result properties below are nullable and stay null until set,
    /// so a view must check the one it shows before use.
    /// </summary>
    public string ReportType { get; set; } = "Dashboard";

    /// <summary>
    /// Defaults to 1 April that starts the current financial year, so in January to March it
    /// takes the previous calendar year (e.g. today 15 Feb 2025 gives From 1 Apr 2024 and To 15 Feb 2025).
    /// </summary>
    public DateTime FromDate { get; set; } = new DateTime(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
    public DateTime ToDate { get; set; } = DateTime.Today;

    public FinancialDashboardStatement? Dashboard { get; set; }
    public ReceiptsAndPaymentsStatement? ReceiptsAndPayments { get; set; }
    public ProfitAndLossStatement? ProfitAndLoss { get; set; }
    public BalanceSheetStatement? BalanceSheet { get; set; }
    public List<DayBookItem>? DayBook { get; set; }
    public CashBookStatement? CashBook { get; set; }
}

public class AccountMasterListViewModel
{
    public List<AccountLedger> Ledgers { get; set; } = new();
    public AccountGroupType? SelectedGroup { get; set; }
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Each count below rescans Ledgers with LINQ on every read, so the numbers always match the
    /// current list, and an empty list gives zero for all of them.
    /// </summary>
    public int TotalCount => Ledgers.Count;
    /// <summary>
    /// Counts ledgers whose TallyLedgerName has any non-whitespace text. Null, empty and blank
    /// names all count as unmapped.
    /// </summary>
    public int MappedTallyCount => Ledgers.Count(l => !string.IsNullOrWhiteSpace(l.TallyLedgerName));
    public int DirectIncomeCount => Ledgers.Count(l => l.GroupType == AccountGroupType.DirectIncome);
    public int DirectExpenseCount => Ledgers.Count(l => l.GroupType == AccountGroupType.DirectExpense);
    public int IndirectIncomeCount => Ledgers.Count(l => l.GroupType == AccountGroupType.IndirectIncome);
    public int IndirectExpenseCount => Ledgers.Count(l => l.GroupType == AccountGroupType.IndirectExpense);
    /// <summary>
    /// Merges Asset with FixedAsset, so 3 Asset ledgers and 2 FixedAsset ledgers give 5.
    /// </summary>
    public int AssetCount => Ledgers.Count(l => l.GroupType == AccountGroupType.Asset || l.GroupType == AccountGroupType.FixedAsset);
    /// <summary>
    /// Merges Liability with CurrentLiability in the same way.
    /// </summary>
    public int LiabilityCount => Ledgers.Count(l => l.GroupType == AccountGroupType.Liability || l.GroupType == AccountGroupType.CurrentLiability);
}

public class AccountLedgerEditViewModel
{
    public int Id { get; set; }

    /// <summary>
    /// The pattern allows only ASCII letters, digits and underscores, with no spaces, so CASH_01
    /// passes and CASH-01 fails. MaxLength caps the code at 50 characters.
    /// </summary>
    [Required(ErrorMessage = "Ledger Code is required")]
    [MaxLength(50)]
    [RegularExpression("^[A-Za-z0-9_]+$", ErrorMessage = "Ledger Code can only contain letters, numbers, and underscores")]
    public string LedgerCode { get; set; } = string.Empty;

    [Required(ErrorMessage = "Account / Ledger Name is required")]
    [MaxLength(120)]
    public string LedgerName { get; set; } = string.Empty;

    [MaxLength(120)]
    public string? LedgerNameHindi { get; set; }

    [Required(ErrorMessage = "Accounting Group is required")]
    public AccountGroupType GroupType { get; set; } = AccountGroupType.DirectIncome;

    /// <summary>
    /// Defaults to "Direct Incomes" to match the DirectIncome default of GroupType. Nothing in this
    /// class keeps the two in step when GroupType changes.
    /// </summary>
    [MaxLength(120)]
    public string TallyGroupName { get; set; } = "Direct Incomes";

    [MaxLength(120)]
    public string? TallyLedgerName { get; set; }

    public decimal OpeningBalance { get; set; }
    /// <summary>
    /// True by default, so a new ledger starts with a debit opening side unless the form clears it.
    /// </summary>
    public bool IsDebitOpening { get; set; } = true;
    public bool IsSystemLedger { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; } = true;

    [MaxLength(250)]
    public string? Remarks { get; set; }
}

/// <summary>
/// Both Tally names are required and capped at 120 characters, the same limit the ledger edit model
/// uses.
/// </summary>
public class TallyQuickMappingInputModel
{
    public int Id { get; set; }

    [Required]
    [MaxLength(120)]
    public string TallyLedgerName { get; set; } = string.Empty;

    [Required]
    [MaxLength(120)]
    public string TallyGroupName { get; set; } = string.Empty;
}

public class AccountLedgersReportViewModel
{
    public List<int> SelectedLedgerIds { get; set; } = new();
    public string Mode { get; set; } = "all";
    public bool IncludeZeroAccounts { get; set; }
    /// <summary>
    /// Same April 1 financial-year default as the statements report.
    /// </summary>
    public DateTime FromDate { get; set; } = new DateTime(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
    public DateTime ToDate { get; set; } = DateTime.Today;

    public List<AccountLedger> AllAvailableLedgers { get; set; } = new();
    public List<AccountLedgerStatement> Statements { get; set; } = new();
}

public class AccountLedgerDetailViewModel
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public bool BackIncludeZero { get; set; }
    public string BackMode { get; set; } = "all";
    /// <summary>
    /// Flat copies of the ledger report filters. Ledger ids are held as one string here instead of
    /// a list, and the mode defaults to "all" as in the report model.
    /// </summary>
    public string BackLedgerIdsCsv { get; set; } = string.Empty;
    public string? BackTo { get; set; }

    // Shop / Rent ledger filtering
    public int? SelectedShopId { get; set; }
    public DALRONO.Core.Entities.ShopMaster? SelectedShop { get; set; }

    /// <summary>
    /// Starts as an empty statement rather than null, so views can read it without a null check.
    /// </summary>
    public AccountLedgerStatement Statement { get; set; } = new();
    public List<DALRONO.Core.Entities.ShopMaster> AvailableShops { get; set; } = new();
}

public class BackupViewModel
{
    public string BackupDirectory { get; set; } = string.Empty;
    public List<BackupOperationResult> AvailableBackups { get; set; } = new();
    public string? CustomPassword { get; set; }

    public BackupOperationResult? LastBackupResult { get; set; }
    public RestoreOperationResult? LastRestoreResult { get; set; }

    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }
}
