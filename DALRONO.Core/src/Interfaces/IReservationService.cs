/*
 * Declares reservations for rooms and halls: availability checks over a date range, booking
 * creation, lookups by id, number, category, status or date, and the cancel, check-in, completion
 * and extra-advance steps. Halls have their own master list, and SyncHallsFromRoomMasterAsync
 * syncs it from the room master.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    public interface IReservationService
    {
        Task<List<HallMaster>> GetHallsAsync();
        Task<HallMaster?> GetHallByIdAsync(int id);
        Task<HallMaster> SaveHallAsync(HallMaster hall);
        Task SyncHallsFromRoomMasterAsync();

        Task<List<RoomAvailabilityResult>> CheckRoomsAvailabilityAsync(DateTime fromDate, DateTime toDate, int? roomTypeId = null);
        Task<List<HallAvailabilityResult>> CheckHallsAvailabilityAsync(DateTime fromDate, DateTime toDate);

        /// <summary>
        /// roomIdsToAllocate defaults to null, so a booking can be created without naming rooms.
        /// </summary>
        Task<ReservationBooking> CreateReservationAsync(ReservationBooking booking, List<int>? roomIdsToAllocate = null);
        Task<List<ReservationBooking>> GetReservationsAsync(BookingCategory? category = null, ReservationStatus? status = null, DateTime? fromDate = null, DateTime? toDate = null);
        Task<List<ReservationBooking>> GetActiveReservationsForDateAsync(DateTime date);
        Task<ReservationBooking?> GetReservationByIdAsync(long id);
        Task<ReservationBooking?> GetReservationByNumberAsync(string bookingNumber);

        Task<bool> CancelReservationAsync(long id, string reason, int cancelledByUserId);
        /// <summary>
        /// allocatedRoomId is optional, so check-in can be marked with or without a room id.
        /// </summary>
        Task<bool> MarkCheckedInAsync(long id, int? allocatedRoomId = null);
        Task<bool> CompleteReservationAsync(long id);
        /// <summary>
        /// The extra amount is recorded against an optional shift id.
        /// </summary>
        Task<bool> RecordAdditionalAdvanceAsync(long reservationId, decimal additionalAmount, long? shiftId);
    }
}
