/*
 * Loads the ledgers whose codes match the helper's head list and creates any that are missing
 * under the allocation group. It saves only when something was added, and returns every head
 * ledger keyed by ledger code.
 */
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Helpers;

namespace DALRONO.Infrastructure.Data;

/// <summary>
/// Ensures the indirect-income head ledgers required for the room-rent
/// allocation feature exist in the database. Idempotent — safe to call on every
/// save operation.
/// </summary>
public static class RoomRentAllocationExtensions
{
    public static async Task<Dictionary<string, AccountLedger>> EnsureRoomRentHeadLedgersAsync(
        this DALRONODbContext context)
    {
        var headCodes = RoomRentAllocationHelper.Heads.Select(h => h.LedgerCode).ToList();

        var existing = await context.AccountLedgers
            .Where(l => headCodes.Contains(l.LedgerCode))
            .ToDictionaryAsync(l => l.LedgerCode);

        // If the count matches, every head already has a ledger, so the group lookup and the save
        // are both skipped. This check assumes the head codes are distinct.
        if (existing.Count == RoomRentAllocationHelper.Heads.Count)
            return existing;

        // Look up the Indirect Incomes account group once.
        var indirectIncomeGroup = await context.AccountGroups
            .FirstOrDefaultAsync(g => g.GroupName == RoomRentAllocationHelper.AllocationGroupName);

        var added = false;
        foreach (var head in RoomRentAllocationHelper.Heads)
        {
            if (existing.ContainsKey(head.LedgerCode)) continue;

            var ledger = new AccountLedger
            {
                LedgerCode     = head.LedgerCode,
                LedgerName     = head.LedgerName,
                LedgerNameHindi = head.LedgerNameHindi,
                TallyLedgerName = head.LedgerName,
                TallyGroupName = RoomRentAllocationHelper.AllocationGroupName,
                GroupType      = AccountGroupType.Income,
                AccountGroupId = indirectIncomeGroup?.Id,
                OpeningBalance = 0,
                CurrentBalance = 0,
                IsDebitOpening = false,
                IsSystemLedger = true,
                IsActive       = true
            };
            await context.AccountLedgers.AddAsync(ledger);
            // Recording the new ledger here means the returned map also covers the newly created
            // ledgers, not just the ones loaded at the start.
            existing[head.LedgerCode] = ledger;
            added = true;
        }

        // When nothing was added, no save call is made.
        if (added)
            await context.SaveChangesAsync();

        return existing;
    }
}
