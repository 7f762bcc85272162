/*
 * Splits a room-rent amount equally across five fixed income heads and turns the shares into
 * voucher lines. SplitEqually works in whole paise, so the shares always add up to the rounded
 * total. BuildSplitLines takes those shares and looks up each head's ledger by code in a
 * dictionary the caller supplies.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Helpers;

public sealed record RoomRentHeadDefinition(string LedgerCode, string LedgerName, string LedgerNameHindi);

public sealed record RoomRentHeadAllocation(RoomRentHeadDefinition Head, decimal Amount);

public static class RoomRentAllocationHelper
{
    public const string LegacyRoomRentLedgerCode = "INC_ROOM_RENT";

    public const string AllocationGroupName = "Indirect Incomes";

    public static readonly IReadOnlyList<RoomRentHeadDefinition> Heads = new List<RoomRentHeadDefinition>
    {
        new("INC_ROOM_MAINT", "Room Maintenance", "कमरा रखरखाव"),
        new("INC_BED_MAINT", "Bed Maintenance", "बिस्तर रखरखाव"),
        new("INC_FURNITURE_MAINT", "Furniture Maintenance", "फर्नीचर रखरखाव"),
        new("INC_ELEC_WATER_EXP", "Electricity-Water Expenses", "बिजली-पानी व्यय योगदान"),
        new("INC_WASHING_EXP", "Washing Expenses", "धुलाई व्यय योगदान")
    };

    /// <summary>
    /// The total is first rounded to paise, with halves going away from zero. Leftover paise go one
    /// each to the heads at the start of the list. For example, 100.01 becomes 10001 paise, and
    /// 10001 / 5 is 2000 remainder 1, so the first head gets 20.01 and the other four get 20.00.
    /// </summary>
    public static List<RoomRentHeadAllocation> SplitEqually(decimal totalAmount)
    {
        long totalPaise = (long)Math.Round(totalAmount * 100m, MidpointRounding.AwayFromZero);
        long basePaise = totalPaise / Heads.Count;
        long remainder = totalPaise % Heads.Count;

        var result = new List<RoomRentHeadAllocation>(Heads.Count);
        for (int i = 0; i < Heads.Count; i++)
        {
            long paise = basePaise + (i < remainder ? 1 : 0);
            result.Add(new RoomRentHeadAllocation(Heads[i], paise / 100m));
        }

        return result;
    }

    public static List<VoucherEntryLine> BuildSplitLines(
        IReadOnlyDictionary<string, AccountLedger> headLedgersByCode,
        decimal totalAmount,
        bool isDebit,
        string lineNarration)
    {
        var result = new List<VoucherEntryLine>(Heads.Count);
        foreach (var alloc in SplitEqually(totalAmount))
        {
            // Heads with a zero share get no line, so a total of 0.03 gives lines only for the
            // first three heads. The dictionary must hold every head code whose share is positive,
            // or the indexer throws KeyNotFoundException.
            if (alloc.Amount <= 0) continue;

            var ledger = headLedgersByCode[alloc.Head.LedgerCode];
            result.Add(new VoucherEntryLine
            {
                AccountLedgerId = ledger.Id,
                IsDebit = isDebit,
                Amount = alloc.Amount,
                LineNarration = lineNarration
            });
        }

        return result;
    }
}
