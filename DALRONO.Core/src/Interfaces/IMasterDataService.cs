/*
 * Declares upkeep of master data: room types, rooms, additional charges, shops with their tenant
 * history, and global rate updates. Most entities share the same list, get-by-id, save and delete
 * shape, and each Save returns the stored entity. Rooms also support bulk deletion, Excel import
 * through a generated template, and applying pending rate revisions. Shop tenants can be checked
 * out or reassigned, and history is listed per shop.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    public interface IMasterDataService
    {
        Task<List<RoomType>> GetRoomTypesAsync();
        Task<RoomType?> GetRoomTypeByIdAsync(int id);
        Task<RoomType> SaveRoomTypeAsync(RoomType roomType);
        Task<bool> DeleteRoomTypeAsync(int id);

        /// <summary>
        /// Both filters are optional and default to null.
        /// </summary>
        Task<List<Room>> GetRoomsAsync(int? roomTypeId = null, RoomStatus? status = null);
        Task<Room?> GetRoomByIdAsync(int id);
        Task<Room?> GetRoomByNumberAsync(string roomNumber);
        Task<Room> SaveRoomAsync(Room room);
        Task<bool> DeleteRoomAsync(int id);
        /// <summary>
        /// Bulk deletes return a count deleted, a count skipped as occupied and a list of error
        /// messages, so a partly failed run still returns a result.
        /// </summary>
        Task<(int DeletedCount, int SkippedOccupied, List<string> Errors)> DeleteSelectedRoomsAsync(IEnumerable<int> roomIds);
        Task<(int DeletedCount, int SkippedOccupied, List<string> Errors)> DeleteAllRoomsAsync();
        /// <summary>
        /// Takes no arguments and returns an int count.
        /// </summary>
        Task<int> ApplyPendingRateRevisionsAsync();
        Task<byte[]> GenerateRoomImportTemplateAsync();
        /// <summary>
        /// The import reads a stream rather than a file path. Its result splits the total processed
        /// into new and updated counts, plus error messages.
        /// </summary>
        Task<(int TotalProcessed, int NewCount, int UpdatedCount, List<string> Errors)> ImportRoomsFromExcelAsync(Stream fileStream);

        Task<List<AdditionalChargeMaster>> GetChargesAsync();
        Task<AdditionalChargeMaster?> GetChargeByIdAsync(int id);
        Task<AdditionalChargeMaster> SaveChargeAsync(AdditionalChargeMaster charge);
        Task<bool> DeleteChargeAsync(int id);

        Task<List<ShopMaster>> GetShopsAsync();
        Task<ShopMaster?> GetShopByIdAsync(int id);
        Task<ShopMaster> SaveShopAsync(ShopMaster shop);
        Task<bool> DeleteShopAsync(int id);

        /// <summary>
        /// The refunded deposit and remarks are passed in, and the result is a nullable
        /// ShopTenantHistory.
        /// </summary>
        Task<ShopTenantHistory?> CheckOutShopTenantAsync(int shopId, DateTime checkOutDate, decimal securityDepositRefunded, string? remarks, string? userName = null);
        /// <summary>
        /// checkOutOldTenant defaults to true. checkOutDate, oldDepositRefunded and checkOutRemarks
        /// default to null, zero and null, and cover the outgoing tenant.
        /// </summary>
        Task<ShopMaster?> ReassignShopTenantAsync(
            int shopId,
            string newTenantName,
            string newTenantMobile,
            string newTenantAadhaar,
            string newTenantAddress,
            decimal monthlyRent,
            decimal securityDeposit,
            DateTime agreementStart,
            DateTime? agreementEnd,
            string? remarks,
            bool checkOutOldTenant = true,
            DateTime? checkOutDate = null,
            decimal oldDepositRefunded = 0m,
            string? checkOutRemarks = null,
            string? userName = null);
        Task<List<ShopTenantHistory>> GetShopTenantHistoryAsync(int shopId);

        /// <summary>
        /// targetType and adjustmentType are plain strings and adjustmentValue is a decimal.
        /// specificTypeId and applicableDate are optional. Each call returns a GlobalRateHistory
        /// record, and GetGlobalRateHistoryAsync lists these records.
        /// </summary>
        Task<GlobalRateHistory> ApplyGlobalRateUpdateAsync(
            string targetType,
            string adjustmentType,
            decimal adjustmentValue,
            int? specificTypeId,
            string appliedBy,
            DateTime? applicableDate = null);
        Task<List<GlobalRateHistory>> GetGlobalRateHistoryAsync();
    }
}
