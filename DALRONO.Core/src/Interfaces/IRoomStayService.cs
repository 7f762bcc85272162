using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    /// <summary>
    /// Room stays from check-in through shifting, extension, check-out and undo.
    /// </summary>
    public interface IRoomStayService
    {
        /// <summary>
        /// The room list feeding the live board.
        /// </summary>
        Task<List<Room>> GetLiveRoomBoardAsync();
        /// <summary>
        /// Null when the room has no active stay.
        /// </summary>
        Task<RoomStay?> GetActiveStayByRoomIdAsync(int roomId);
        Task<RoomStay?> GetStayByIdAsync(long stayId);

        /// <summary>
        /// Most concession, discount, sanction and deposit arguments are optional. paymentMode is a
        /// string defaulting to "Cash" here, while billing uses the PaymentMode enum.
        /// </summary>
        Task<RoomStay> CheckInGuestAsync(
            int roomId,
            long guestRegistrationId,
            decimal agreedDailyRate,
            decimal advanceDeposit,
            int estimatedDays,
            int checkInUserId,
            long? shiftId,
            List<StayExtraCharge>? initialCharges = null,
            bool hasSpecialConcession = false,
            string? concessionType = null,
            bool isFreeOfCost = false,
            decimal discountAmount = 0m,
            decimal amenityDiscountAmount = 0m,
            string? sanctioningOfficialName = null,
            string? sanctionOrderNumber = null,
            string? sanctionLetterImageBase64 = null,
            string? concessionRemarks = null,
            string paymentMode = "Cash",
            decimal securityDeposit = 0m,
            string? transactionReference = null);

        /// <summary>
        /// The charge code and name are passed explicitly alongside the unit rate and quantity.
        /// </summary>
        Task<StayExtraCharge> AddExtraChargeAsync(long stayId, string chargeCode, string chargeName, decimal unitRate, int quantity);

        /// <summary>
        /// Records complete checkout, calculation of all pending
        /// rent + extras + damage penalties minus advance, registers the Official
        /// Receipt header, and updates room status.
        /// </summary>
        Task<RoomStay> CheckOutAndSettleAsync(
            long stayId,
            List<StayDamageItem> damageItems,
            string? damageRemarks,
            int checkOutUserId,
            long? shiftId,
            List<StayAdjustmentItem>? adjustmentItems = null,
            string? adjustmentRemarks = null,
            string paymentMode = "Cash",
            string? roomCheckedBy = null);

        /// <summary>
        /// Operates physical layout rooms and beds:
        /// Validates target room/bed is vacant, closes old bed stay, opens new bed stay on target, updates both rooms.
        /// </summary>
        Task<RoomStay> ShiftRoomAsync(long stayId, int newRoomId, string? newBedLabel, string shiftingReason, int shiftedByUserId);

        /// <summary>
        /// Updates room housekeeping/cleaning status (e.g. Available, Dirty, Cleaning, Maintenance)
        /// directly from Room Board / Live View without checkout flow.
        /// </summary>
        Task<bool> UpdateRoomCleaningStatusAsync(int roomId, RoomStatus newStatus);

        /// <summary>
        /// Returns currently in-house active stays (not yet checked out).
        /// </summary>
        Task<List<RoomStay>> GetActiveInHouseStaysAsync();

        /// <summary>
        /// Returns stays checked out today (used for best-effort UndoCheckOut window).
        /// </summary>
        Task<List<RoomStay>> GetTodayCheckedOutStaysAsync();

        /// <summary>
        /// Reverts a checkout of the given stay, recording the reason.
        /// </summary>
        Task<RoomStay> UndoCheckOutAsync(long stayId, int userId, string undoReason);

        /// <summary>
        /// Extends stay duration (e.g. guest requests an extension),
        /// recalculates <see cref="RoomStay.ExpectedCheckOutTime"/>
        /// and collects the additional advance and security deposit, returning the issued receipt if any.
        /// </summary>
        Task<(RoomStay Stay, OfficialReceipt? Receipt)> ExtendStayAndCollectDepositAsync(
            long stayId,
            int additionalDays,
            DateTime? newExpectedCheckOutTime,
            decimal advanceDeposit,
            decimal securityDeposit,
            string paymentMode,
            string? transactionRef,
            int userId,
            long? shiftId,
            string? remarks = null);

        /// <summary>
        /// Overload taking a single deposit amount with its deposit type (e.g. 1-Day / 12-Hour / 6-Hour).
        /// </summary>
        Task<(RoomStay Stay, OfficialReceipt? Receipt)> ExtendStayAndCollectDepositAsync(
            long stayId,
            int additionalDays,
            DateTime? newExpectedCheckOutTime,
            decimal depositAmount,
            string depositType,
            string paymentMode,
            string? transactionRef,
            int userId,
            long? shiftId,
            string? remarks = null);
    }
}
