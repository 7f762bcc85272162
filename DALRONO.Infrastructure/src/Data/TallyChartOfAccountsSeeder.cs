/*
 * Loads a chart-of-accounts seed from a JSON file and merges it into the database's account groups
 * and ledgers, creating what is missing and filling gaps without deleting anything. The sync runs
 * as ordered stages on one DbContext: groups, then parent links, then ledgers, then voucher-line
 * migrations, then a balance rebuild. Each stage saves before the next one reads, because later
 * stages query the stored Ids and rows. Later stages rely on earlier ones: the name dictionary
 * built for groups is reused to map ledgers, and the final rebuild recomputes balances that the
 * migrations reset.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using DALRONO.Core.Entities;

namespace DALRONO.Infrastructure.Data;

/// <summary>
/// Root shape of the seed file, bound with case-insensitive property names; a file that omits
/// either array yields an empty list, not null.
/// </summary>
public class TallySeedModel
{
    public List<TallyGroupSeedItem> Groups { get; set; } = new();
    public List<TallyLedgerSeedItem> Ledgers { get; set; } = new();
}

/// <summary>
/// One group row from the seed; ParentGroupName is matched by name against other groups in the
/// database or the same file.
/// </summary>
public class TallyGroupSeedItem
{
    public string GroupName { get; set; } = string.Empty;
    public string GroupNameHindi { get; set; } = string.Empty;
    public string? ParentGroupName { get; set; }
    public string GroupType { get; set; } = string.Empty;
    /// <summary>
    /// Used when the JSON omits the property; an explicit null is turned into "Asset" again when
    /// the group is created.
    /// </summary>
    public string Nature { get; set; } = "Asset";
    public bool IsDebit { get; set; } = true;
    public int DisplayOrder { get; set; }
}

/// <summary>
/// One ledger row; LedgerCode, LedgerName and TallyLedgerName are each used to find an already
/// stored ledger.
/// </summary>
public class TallyLedgerSeedItem
{
    public string LedgerCode { get; set; } = string.Empty;
    public string LedgerName { get; set; } = string.Empty;
    public string LedgerNameHindi { get; set; } = string.Empty;
    public string TallyLedgerName { get; set; } = string.Empty;
    public string TallyGroupName { get; set; } = string.Empty;
    public string GroupType { get; set; } = string.Empty;
    /// <summary>
    /// Balances are copied only for new ledgers when seedBalances is true, or onto existing ledgers
    /// when overwriting is forced.
    /// </summary>
    public decimal OpeningBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool IsDebitOpening { get; set; } = true;
    /// <summary>
    /// Gates the opening-balance overwrite for existing ledgers; it has no effect when a ledger is
    /// created.
    /// </summary>
    public bool IsBalanceSheetAccount { get; set; }
}

public static class TallyChartOfAccountsSeeder
{
    /// <summary>
    /// Returns the first existing path from a fixed candidate list, then from a walk up the
    /// directory tree, or null when no file is found.
    /// </summary>
    public static string? LocateSeedJsonPath()
    {
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "Data", "TallyChartOfAccountsSeed.json"),
            Path.Combine(AppContext.BaseDirectory, "TallyChartOfAccountsSeed.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "src", "DALRONO.Infrastructure", "Data", "TallyChartOfAccountsSeed.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "Data", "TallyChartOfAccountsSeed.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "TallyChartOfAccountsSeed.json")
        };

        foreach (var path in candidates)
        {
            if (File.Exists(path)) return path;
        }

        // Walk up parent directory structures for difference between Desktop vs Web vs tests paths.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the base directory and up to five ancestors, stopping early at the filesystem
        // root where Parent is null.
        for (int i = 0; i < 6 && directory != null; i++, directory = directory.Parent)
        {
            var candidateA = Path.Combine(directory.FullName, "src", "DALRONO.Infrastructure", "Data", "TallyChartOfAccountsSeed.json");
            if (File.Exists(candidateA)) return candidateA;

            var candidateB = Path.Combine(directory.FullName, "Data", "TallyChartOfAccountsSeed.json");
            if (File.Exists(candidateB)) return candidateB;
        }

        return null;
    }

    /// <summary>
    /// Returns counts of created groups, created ledgers and updated ledgers only; parent links,
    /// merges and balance rebuilds are applied but not counted.
    /// </summary>
    public static async Task<(int groupsCreated, int ledgersCreated, int ledgersUpdated)> SyncTallyChartOfAccountsAsync(
        DALRONODbContext context,
        bool forceOverwriteBalances = false,
        bool seedBalances = true)
    {
        int groupsCreated = 0;
        int ledgersCreated = 0;
        int ledgersUpdated = 0;

        var path = LocateSeedJsonPath();
        // A missing seed file returns zeros before any database query, so callers cannot tell this
        // case from a run that had nothing to add.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return (0, 0, 0);
        }

        var json = await File.ReadAllTextAsync(path);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Malformed JSON throws here and aborts the sync; a literal null document yields null and
        // is handled below.
        var seedData = JsonSerializer.Deserialize<TallySeedModel>(json, options);

        if (seedData == null)
        {
            return (0, 0, 0);
        }

        // 1. Seed Groups
        var existingGroups = await context.AccountGroups.ToListAsync();
        // Keyed case-insensitively, so "Capital Account" and "capital account" are one group;
        // stored names that differ only by case make ToDictionary throw.
        var groupDict = existingGroups.ToDictionary(g => g.GroupName, g => g, StringComparer.OrdinalIgnoreCase);

        foreach (var groupItem in seedData.Groups)
        {
            if (!groupDict.TryGetValue(groupItem.GroupName, out AccountGroup? group))
            {
                // Parsing ignores case; an unknown or empty type falls back to Indirect_Expenses
                // instead of failing.
                if (!Enum.TryParse<AccountGroupType>(groupItem.GroupType, true, out var parsedType))
                {
                    parsedType = AccountGroupType.Indirect_Expenses;
                }

                group = new AccountGroup
                {
                    GroupName = groupItem.GroupName.Trim(),
                    GroupNameHindi = groupItem.GroupNameHindi?.Trim() ?? string.Empty,
                    GroupType = parsedType,
                    Nature = groupItem.Nature?.Trim() ?? "Asset",
                    IsDebit = groupItem.IsDebit,
                    IsActive = true,
                    DisplayOrder = groupItem.DisplayOrder
                };
                await context.AccountGroups.AddAsync(group);
                // Registered at once so a repeated name later in the seed updates this pending
                // group instead of adding a second one.
                groupDict[group.GroupName] = group;
                groupsCreated++;
            }
            else
            {
                // Fill a missing Hindi name and display order
                if (string.IsNullOrWhiteSpace(group.GroupNameHindi) && !string.IsNullOrWhiteSpace(groupItem.GroupNameHindi))
                {
                    group.GroupNameHindi = groupItem.GroupNameHindi.Trim();
                }
                // Zero counts as unset, so a stored order of 0 takes the seed value while any
                // positive stored order is kept.
                if (group.DisplayOrder == 0 && groupItem.DisplayOrder > 0)
                {
                    group.DisplayOrder = groupItem.DisplayOrder;
                }
            }
        }

        // Saving and reloading gives the new groups their database Ids, which the parent linking
        // below copies into ParentGroupId.
        if (groupsCreated > 0)
        {
            await context.SaveChangesAsync();
            existingGroups = await context.AccountGroups.ToListAsync();
            groupDict = existingGroups.ToDictionary(g => g.GroupName, g => g, StringComparer.OrdinalIgnoreCase);
        }

        // Resolve parent relationships
        bool parentUpdated = false;
        // A second pass is needed because a parent may appear after its child in the seed, and
        // only now do all groups have Ids.
        foreach (var groupItem in seedData.Groups)
        {
            // A parent name that matches no group is skipped silently and leaves the child's
            // existing link unchanged.
            if (!string.IsNullOrWhiteSpace(groupItem.ParentGroupName) &&
                groupDict.TryGetValue(groupItem.GroupName, out var child) &&
                groupDict.TryGetValue(groupItem.ParentGroupName, out var parent))
            {
                if (child.ParentGroupId != parent.Id)
                {
                    child.ParentGroupId = parent.Id;
                    parentUpdated = true;
                }
            }
        }

        if (parentUpdated)
        {
            await context.SaveChangesAsync();
        }

        // 2. Seed Ledgers
        var existingLedgers = await context.AccountLedgers.ToListAsync();

        foreach (var lItem in seedData.Ledgers)
        {
            // Starts from the seed's own type, which is overwritten below whenever the ledger's
            // Tally group is found.
            if (!Enum.TryParse<AccountGroupType>(lItem.GroupType, true, out var lType))
            {
                lType = AccountGroupType.Indirect_Expenses;
            }

            int? mappedGroupId = null;
            if (!string.IsNullOrWhiteSpace(lItem.TallyGroupName) && groupDict.TryGetValue(lItem.TallyGroupName, out var mappedGroup))
            {
                mappedGroupId = mappedGroup.Id;
                // The mapped group's type wins over the ledger's own GroupType, keeping ledger and
                // group classification consistent.
                lType = mappedGroup.GroupType;
            }

            // The first stored ledger matching on Tally name, display name or code is updated; a
            // blank stored Tally name never matches.
            var existing = existingLedgers.FirstOrDefault(l =>
                (!string.IsNullOrEmpty(l.TallyLedgerName) && l.TallyLedgerName.Equals(lItem.TallyLedgerName, StringComparison.OrdinalIgnoreCase)) ||
                l.LedgerName.Equals(lItem.LedgerName, StringComparison.OrdinalIgnoreCase) ||
                l.LedgerCode.Equals(lItem.LedgerCode, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                bool updated = false;

                // Heal missing Tally group mapping links
                if (!existing.AccountGroupId.HasValue && mappedGroupId.HasValue)
                {
                    existing.AccountGroupId = mappedGroupId;
                    updated = true;
                }

                // Align the group type only when overwriting is forced
                if (forceOverwriteBalances)
                {
                    if (existing.GroupType != lType)
                    {
                        existing.GroupType = lType;
                        updated = true;
                    }
                }

                // Fill missing TallyLedgerName / TallyGroupName
                if (string.IsNullOrWhiteSpace(existing.TallyLedgerName) && !string.IsNullOrWhiteSpace(lItem.TallyLedgerName))
                {
                    existing.TallyLedgerName = lItem.TallyLedgerName;
                    updated = true;
                }
                // Any blank stored Tally group name is filled, using "Indirect Expenses" when the
                // seed value is null.
                if (string.IsNullOrWhiteSpace(existing.TallyGroupName))
                {
                    existing.TallyGroupName = lItem.TallyGroupName ?? "Indirect Expenses";
                    updated = true;
                }
                if (string.IsNullOrEmpty(existing.LedgerNameHindi) && !string.IsNullOrEmpty(lItem.LedgerNameHindi))
                {
                    existing.LedgerNameHindi = lItem.LedgerNameHindi;
                    updated = true;
                }

                // These four codes are promoted to system ledgers; the flag is only ever set here,
                // never cleared.
                bool shouldBeSystemLedger = !existing.IsSystemLedger && (lItem.LedgerCode == "CASH_IN_HAND"
                    || lItem.LedgerCode == "LIAB_ROOM_ADV"
                    || lItem.LedgerCode == "LIAB_SECURITY_DEP"
                    || lItem.LedgerCode == "INC_ROOM_RENT");
                if (shouldBeSystemLedger)
                {
                    existing.IsSystemLedger = true;
                    updated = true;
                }

                // Overwrites the opening balance only for balance-sheet ledgers and only when
                // forced, moving CurrentBalance by the same difference to keep posted movements.
                if (forceOverwriteBalances && lItem.IsBalanceSheetAccount)
                {
                    if (existing.OpeningBalance != lItem.OpeningBalance || existing.IsDebitOpening != lItem.IsDebitOpening)
                    {
                        // Example: stored opening 1000 and current 1500, seed opening 1200, so
                        // diff is 200 and current becomes 1700.
                        decimal diff = lItem.OpeningBalance - existing.OpeningBalance;
                        existing.OpeningBalance = lItem.OpeningBalance;
                        existing.CurrentBalance += diff;
                        existing.IsDebitOpening = lItem.IsDebitOpening;
                        updated = true;
                    }
                }

                if (updated)
                {
                    ledgersUpdated++;
                }
            }
            else
            {
                bool isSystem = lItem.LedgerCode == "CASH_IN_HAND"
                    || lItem.LedgerCode == "LIAB_ROOM_ADV"
                    || lItem.LedgerCode == "LIAB_SECURITY_DEP"
                    || lItem.LedgerCode == "INC_ROOM_RENT";

                var newLedger = new AccountLedger
                {
                    LedgerCode = lItem.LedgerCode.Trim(),
                    LedgerName = lItem.LedgerName.Trim(),
                    LedgerNameHindi = lItem.LedgerNameHindi?.Trim() ?? string.Empty,
                    TallyLedgerName = lItem.TallyLedgerName?.Trim(),
                    TallyGroupName = lItem.TallyGroupName?.Trim() ?? "Indirect Expenses",
                    GroupType = lType,
                    AccountGroupId = mappedGroupId,
                    OpeningBalance = seedBalances ? lItem.OpeningBalance : 0m,
                    CurrentBalance = seedBalances ? lItem.CurrentBalance : 0m,
                    IsDebitOpening = lItem.IsDebitOpening,
                    IsSystemLedger = isSystem,
                    IsActive = true
                };

                await context.AccountLedgers.AddAsync(newLedger);
                // Added to the in-memory list so a later seed row with the same name or code
                // updates this ledger instead of creating a duplicate.
                existingLedgers.Add(newLedger);
                ledgersCreated++;
            }
        }

        if (ledgersCreated > 0 || ledgersUpdated > 0)
        {
            await context.SaveChangesAsync();
        }

        // Step 3: Consolidate shop rent variants into single 'Shop/Stall Rent Income'
        var unifiedShopLedger = await context.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "INC_SHOP_RENT");
        if (unifiedShopLedger != null)
        {
            var legacyShopLedgers = await context.AccountLedgers
                .Where(l => l.Id != unifiedShopLedger.Id && 
                            (l.LedgerCode.StartsWith("INC_RENT_SHOP") || l.LedgerCode == "REV_SHOP_RENT" || l.LedgerCode == "INC_CANTEEN_RENT"))
                .ToListAsync();

            if (legacyShopLedgers.Count > 0)
            {
                var legacyIds = legacyShopLedgers.Select(l => l.Id).ToList();
                var legacyLines = await context.VoucherEntryLines
                    .Where(vl => legacyIds.Contains(vl.AccountLedgerId))
                    .ToListAsync();

                // Balances are reset only when lines were moved; the unified ledger's balance is
                // recomputed from those lines in Step 5.
                if (legacyLines.Count > 0)
                {
                    foreach (var line in legacyLines)
                    {
                        line.AccountLedgerId = unifiedShopLedger.Id;
                    }

                    // Reset current balances of legacy shop ledgers to their opening balances to avoid accumulation
                    foreach (var l in legacyShopLedgers)
                    {
                        l.CurrentBalance = l.OpeningBalance;
                    }

                    await context.SaveChangesAsync();
                }
            }
        }

        // Step 4: Split legacy 'Room Rent Income' into the room rent head ledgers
        // and migrate all historical voucher lines.
        var roomHeadLedgers = await context.EnsureRoomRentHeadLedgersAsync();
        var legacyRoomRentLedger = await context.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == DALRONO.Core.Helpers.RoomRentAllocationHelper.LegacyRoomRentLedgerCode);
        if (legacyRoomRentLedger != null)
        {
            var legacyLines = await context.VoucherEntryLines
                .Where(vl => vl.AccountLedgerId == legacyRoomRentLedger.Id)
                .ToListAsync();

            if (legacyLines.Count > 0)
            {
                // Capacity assumes one split line per head for every legacy line.
                var replacements = new List<VoucherEntryLine>(legacyLines.Count * DALRONO.Core.Helpers.RoomRentAllocationHelper.Heads.Count);

                foreach (var line in legacyLines)
                {
                    var splitLines = DALRONO.Core.Helpers.RoomRentAllocationHelper.BuildSplitLines(
                        roomHeadLedgers, line.Amount, line.IsDebit, line.LineNarration);

                    foreach (var split in splitLines)
                    {
                        // Each split line inherits the voucher of the line it replaces, so voucher
                        // totals stay attached to the same voucher.
                        split.AccountingVoucherId = line.AccountingVoucherId;
                        replacements.Add(split);
                    }
                }

                // Originals are removed and replacements added in one save, so a failure leaves
                // the legacy lines in place.
                context.VoucherEntryLines.RemoveRange(legacyLines);
                await context.VoucherEntryLines.AddRangeAsync(replacements);

                // Reset the bucket so historical sums never leak back in.
                legacyRoomRentLedger.CurrentBalance = legacyRoomRentLedger.OpeningBalance;

                await context.SaveChangesAsync();
            }
        }

        // Step 5: Rebuild CurrentBalance from historical vouchers
        var allLedgers = await context.AccountLedgers.ToListAsync();
        // Lines on cancelled vouchers or with no loaded voucher are left out of the rebuild.
        var allLines = await context.VoucherEntryLines
            .Include(vl => vl.AccountingVoucher)
            .Where(vl => vl.AccountingVoucher != null && !vl.AccountingVoucher.IsCancelled)
            .ToListAsync();

        if (allLines.Count > 0)
        {
            var linesByLedger = allLines.GroupBy(l => l.AccountLedgerId).ToDictionary(g => g.Key, g => g.ToList());

            bool recalculatedAny = false;
            foreach (var ledger in allLedgers)
            {
                // Ledgers with no counted lines keep their stored CurrentBalance untouched, even
                // if it differs from the opening balance.
                if (linesByLedger.TryGetValue(ledger.Id, out var lines))
                {
                    decimal netMovement;
                    // Balance rebuild reads debit-minus-credit for Asset and expense types, and
                    // credit-minus-debit for every other type. Example: an income ledger with
                    // credit opening 1000, credits 500 and debits 200 ends at 1000 + 300 = 1300.
                    if (ledger.GroupType == AccountGroupType.Asset || ledger.GroupType == AccountGroupType.FixedAsset ||
                        ledger.GroupType == AccountGroupType.Expense || 
                        ledger.GroupType == AccountGroupType.Direct_Expenses ||
                        ledger.GroupType == AccountGroupType.Indirect_Expenses)
                    {
                        netMovement = lines.Where(x => x.IsDebit).Sum(x => x.Amount) - lines.Where(x => !x.IsDebit).Sum(x => x.Amount);
                    }
                    else
                    {
                        netMovement = lines.Where(x => !x.IsDebit).Sum(x => x.Amount) - lines.Where(x => x.IsDebit).Sum(x => x.Amount);
                    }

                    // The opening keeps its sign when IsDebitOpening agrees with whether the type
                    // is in the set tested here, otherwise it is negated; an income ledger with
                    // debit opening 200 starts from -200.
                    decimal computedBalance = (ledger.IsDebitOpening == (ledger.GroupType is AccountGroupType.Asset or AccountGroupType.FixedAsset
                        or AccountGroupType.Expense or AccountGroupType.Indirect_Expenses) ? ledger.OpeningBalance : -ledger.OpeningBalance) + netMovement;
                    // Saves only when at least one balance actually changed.
                    if (ledger.CurrentBalance != computedBalance)
                    {
                        ledger.CurrentBalance = computedBalance;
                        recalculatedAny = true;
                    }
                }
            }

            if (recalculatedAny)
            {
                await context.SaveChangesAsync();
            }
        }

        return (groupsCreated, ledgersCreated, ledgersUpdated);
    }
}
