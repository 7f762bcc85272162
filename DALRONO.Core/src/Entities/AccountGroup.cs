/*
 * Entity for an account group with English and Hindi names, a group type, a nature that defaults
 * to Asset on the debit side, an optional parent group for nesting, and ordering and active flags.
 */
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities;

public class AccountGroup
{
    public int Id { get; set; }

    [Required]
    [MaxLength(100)]
    public string GroupName { get; set; } = string.Empty;

    [MaxLength(100)]
    public string GroupNameHindi { get; set; } = string.Empty;

    public AccountGroupType GroupType { get; set; }

    [MaxLength(50)]
    public string Nature { get; set; } = "Asset";

    public bool IsDebit { get; set; } = true;

    // Hierarchy support
    public int? ParentGroupId { get; set; }
    public AccountGroup? ParentGroup { get; set; }

    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
