/*
 * Keeps cashier shift records in the EF Core context: it opens a shift for a user, adds each
 * collected amount to a running total on the open shift, and closes the shift with a banknote
 * count and handover details. Starting a shift first marks every Active shift the user already has
 * as Abandoned, then adds the new one. Recording a collection needs an Active shift, while closing
 * accepts a shift in any status. Each method that changes data saves at once and returns the
 * tracked entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace DALRONO.Services.ShiftManagement
{
    public class ShiftService : IShiftService
    {
        private readonly DALRONODbContext _dbContext;

        public ShiftService(DALRONODbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// If more than one Active row exists, sorting by start time descending returns the most
        /// recently started one. Returns null when there is none.
        /// </summary>
        public async Task<UserShift?> GetActiveShiftForUserAsync(int userId)
        {
            return await _dbContext.UserShifts
                .Include(s => s.User)
                .Where(s => s.UserId == userId && s.Status == ShiftStatus.Active)
                .OrderByDescending(s => s.ShiftStartTime)
                .FirstOrDefaultAsync();
        }

        public async Task<UserShift?> GetShiftByIdAsync(long shiftId)
        {
            return await _dbContext.UserShifts
                .Include(s => s.User)
                .Include(s => s.HandedOverToUser)
                .FirstOrDefaultAsync(s => s.Id == shiftId);
        }

        public async Task<List<UserShift>> GetRecentShiftsAsync(int limit = 50)
        {
            return await _dbContext.UserShifts
                .Include(s => s.User)
                .Include(s => s.HandedOverToUser)
                .OrderByDescending(s => s.ShiftStartTime)
                .Take(limit)
                .ToListAsync();
        }

        public async Task<UserShift> StartShiftAsync(int userId, string counterName, decimal openingCashFloat)
        {
            var activeShifts = await _dbContext.UserShifts
                .Where(s => s.UserId == userId && s.Status == ShiftStatus.Active)
                .ToListAsync();

            // Older open shifts end as Abandoned, not Closed. They get an end time but no cash
            // count, and are saved in the same SaveChangesAsync call as the new shift.
            foreach (var s in activeShifts)
            {
                s.Status = ShiftStatus.Abandoned;
                s.ShiftEndTime = DateTime.Now;
            }

            var newShift = new UserShift
            {
                UserId = userId,
                CounterName = string.IsNullOrWhiteSpace(counterName) ? "Counter 1 (Main Entrance)" : counterName.Trim(),
                ShiftStartTime = DateTime.Now,
                Status = ShiftStatus.Active,
                OpeningCashFloat = Math.Max(0m, openingCashFloat),
                TotalRoomAdvanceCollected = 0,
                TotalRoomSettlementCollected = 0,
                TotalShopRentCollected = 0,
                TotalMiscCollected = 0,
                TotalRefundsPaid = 0,
                PhysicalCashCounted = 0
            };

            await _dbContext.UserShifts.AddAsync(newShift);
            await _dbContext.SaveChangesAsync();
            return newShift;
        }

        public async Task<UserShift?> RecordCollectionAsync(long shiftId, string collectionType, decimal amount)
        {
            var shift = await _dbContext.UserShifts.FindAsync(shiftId);
            if (shift == null || shift.Status != ShiftStatus.Active)
                throw new InvalidOperationException("Active shift required to record transaction.");

            // The names are compared case-insensitively. "RoomSettlement" or exactly
            // "RoomRentSettlement" goes to the settlement total. Any other value, including null,
            // falls through to the misc total. The amount is added as given, with no sign change,
            // even for refunds.
            if (string.Equals(collectionType, "RoomAdvance", StringComparison.OrdinalIgnoreCase))
            {
                shift.TotalRoomAdvanceCollected += amount;
            }
            else if (string.Equals(collectionType, "RoomSettlement", StringComparison.OrdinalIgnoreCase) || collectionType == nameof(BillingHeadType.RoomRentSettlement))
            {
                shift.TotalRoomSettlementCollected += amount;
            }
            else if (string.Equals(collectionType, "ShopRent", StringComparison.OrdinalIgnoreCase))
            {
                shift.TotalShopRentCollected += amount;
            }
            else if (string.Equals(collectionType, "Refund", StringComparison.OrdinalIgnoreCase))
            {
                shift.TotalRefundsPaid += amount;
            }
            else
            {
                shift.TotalMiscCollected += amount;
            }

            await _dbContext.SaveChangesAsync();
            return shift;
        }

        public async Task<UserShift?> CloseAndHandoverShiftAsync(
            long shiftId,
            int count500,
            int count200,
            int count100,
            int count50,
            int count20,
            int count10,
            int countCoins,
            int? handedOverToUserId,
            string? witnessName,
            string? remarks)
        {
            // The status is not checked here, so closing a shift that is already Closed or
            // Abandoned overwrites its counts, end time and handover fields.
            var shift = await _dbContext.UserShifts.FindAsync(shiftId);
            if (shift == null)
                throw new ArgumentException("Shift not found", nameof(shiftId));

            // Each note count is multiplied by its face value, but countCoins is added as an
            // amount. For example, 2×500 + 3×100 + 4×10 + 7 gives 1347.
            var calculatedTotal = (count500 * 500m) + (count200 * 200m) + (count100 * 100m) + 
                                  (count50 * 50m) + (count20 * 20m) + (count10 * 10m) + countCoins;

            shift.Count500 = count500;
            shift.Count200 = count200;
            shift.Count100 = count100;
            shift.Count50 = count50;
            shift.Count20 = count20;
            shift.Count10 = count10;
            shift.CountCoins = countCoins;
            shift.PhysicalCashCounted = calculatedTotal;

            shift.ShiftEndTime = DateTime.Now;
            shift.Status = ShiftStatus.Closed;
            // A null handover user, witness or remarks is stored as null.
            shift.HandedOverToUserId = handedOverToUserId;
            shift.HandoverWitnessName = witnessName;
            shift.HandoverRemarks = remarks;

            await _dbContext.SaveChangesAsync();
            return shift;
        }
    }
}
