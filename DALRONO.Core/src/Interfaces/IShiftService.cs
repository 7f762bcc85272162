/*
 * Declares cashier shifts. A user starts a shift with a counter name and an opening cash float,
 * and collections are recorded against the shift id. Closing takes note and coin counts by
 * denomination plus optional handover details.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    public interface IShiftService
    {
        Task<UserShift?> GetActiveShiftForUserAsync(int userId);
        Task<UserShift?> GetShiftByIdAsync(long shiftId);
        Task<List<UserShift>> GetRecentShiftsAsync(int limit = 50);
        Task<UserShift> StartShiftAsync(int userId, string counterName, decimal openingCashFloat);

        Task<UserShift> RecordCollectionAsync(long shiftId, string collectionType, decimal amount);

        /// <summary>
        /// Cash is counted per note value from 500 down to 10, with coins as one count. The
        /// receiving user, witness and remarks are all optional.
        /// </summary>
        Task<UserShift> CloseAndHandoverShiftAsync(
            long shiftId,
            int count500, int count200, int count100, int count50, int count20, int count10, int countCoins,
            int? handedOverToUserId, string? witnessName, string? remarks);
    }
}
