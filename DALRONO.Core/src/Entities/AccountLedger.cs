/*
 * Entity for one ledger account, holding a bilingual name, a required code, optional Tally mapping
 * names and a link to an AccountGroup. It also carries an opening balance whose side is set by a
 * flag, a current balance, and flags marking system and active ledgers.
 */
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities;

public class AccountLedger
{
    public int Id { get; set; }

    [Required]
    [MaxLength(120)]
    public string LedgerName { get; set; } = string.Empty;

    [MaxLength(120)]
    public string LedgerNameHindi { get; set; } = string.Empty;

    [Required]
    [MaxLength(50)]
    public string LedgerCode { get; set; } = string.Empty;

    [MaxLength(120)]
    public string? TallyLedgerName { get; set; }

    [MaxLength(120)]
    public string TallyGroupName { get; set; } = "Indirect Incomes";

    public AccountGroupType GroupType { get; set; }

    public int? AccountGroupId { get; set; }
    public AccountGroup? AccountGroup { get; set; }

    public decimal OpeningBalance { get; set; }
    /// <summary>
    /// Sets which side OpeningBalance sits on; the default of true means a debit opening.
    /// </summary>
    public bool IsDebitOpening { get; set; } = true;

    public decimal CurrentBalance { get; set; }

    public bool IsSystemLedger { get; set; }
    public bool IsActive { get; set; } = true;

    public string? Remarks { get; set; }
}
