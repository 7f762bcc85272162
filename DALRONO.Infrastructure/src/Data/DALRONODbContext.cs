/*
 * Exposes the application's tables to Entity Framework Core through one DbSet property per entity
 * type. Each property forwards to Set<T>() on every access, so the context holds no fields of its
 * own. The provider and connection come in through the options passed to the constructor. Services
 * and the initializer read and write through these properties, and their changes are saved
 * together by SaveChangesAsync.
 */
using DALRONO.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace DALRONO.Infrastructure.Data;

public class DALRONODbContext : DbContext
{
    /// <summary>
    /// The options carry the database provider and connection settings, and the caller supplies
    /// them; without them the base DbContext cannot open a database.
    /// </summary>
    public DALRONODbContext(DbContextOptions<DALRONODbContext> options) : base(options) { }

    /// <summary>
    /// Each property is get-only and returns Set&lt;T&gt;(), so callers cannot replace a set, and
    /// every access reaches the same set owned by this context.
    /// </summary>
    public DbSet<AccountGroup> AccountGroups => Set<AccountGroup>();
    public DbSet<AccountLedger> AccountLedgers => Set<AccountLedger>();
    public DbSet<AccountingVoucher> AccountingVouchers => Set<AccountingVoucher>();
    public DbSet<VoucherEntryLine> VoucherEntryLines => Set<VoucherEntryLine>();
    /// <summary>
    /// Several property names differ from their entity names (AdditionalCharges, Halls,
    /// ReceiptHeads, Receipts, Reservations, Shops, StockItems), and other code reaches these
    /// tables by the property name.
    /// </summary>
    public DbSet<AdditionalChargeMaster> AdditionalCharges => Set<AdditionalChargeMaster>();
    public DbSet<DamagePenaltyLedgerEntry> DamagePenaltyLedgers => Set<DamagePenaltyLedgerEntry>();
    public DbSet<DeveloperConfig> DeveloperConfigs => Set<DeveloperConfig>();
    public DbSet<FinancialYear> FinancialYears => Set<FinancialYear>();
    public DbSet<GlobalRateHistory> GlobalRateHistories => Set<GlobalRateHistory>();
    public DbSet<GuestProfile> GuestProfiles => Set<GuestProfile>();
    public DbSet<GuestRegistration> GuestRegistrations => Set<GuestRegistration>();
    public DbSet<HallMaster> Halls => Set<HallMaster>();
    public DbSet<MachineLicense> MachineLicenses => Set<MachineLicense>();
    public DbSet<ReceiptHeadMaster> ReceiptHeads => Set<ReceiptHeadMaster>();
    public DbSet<ReceiptLineItem> ReceiptLineItems => Set<ReceiptLineItem>();
    public DbSet<OfficialReceipt> Receipts => Set<OfficialReceipt>();
    public DbSet<ReservationRoomAllocation> ReservationRoomAllocations => Set<ReservationRoomAllocation>();
    public DbSet<ReservationBooking> Reservations => Set<ReservationBooking>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<RoomStay> RoomStays => Set<RoomStay>();
    public DbSet<RoomType> RoomTypes => Set<RoomType>();
    public DbSet<Room> Rooms => Set<Room>();
    public DbSet<ShopRentInvoice> ShopRentInvoices => Set<ShopRentInvoice>();
    public DbSet<ShopTenantHistory> ShopTenantHistories => Set<ShopTenantHistory>();
    public DbSet<ShopMaster> Shops => Set<ShopMaster>();
    public DbSet<StayAdjustmentItem> StayAdjustmentItems => Set<StayAdjustmentItem>();
    public DbSet<StayDamageItem> StayDamageItems => Set<StayDamageItem>();
    public DbSet<StayExtraCharge> StayExtraCharges => Set<StayExtraCharge>();
    public DbSet<StockItemMaster> StockItems => Set<StockItemMaster>();
    public DbSet<StockTransaction> StockTransactions => Set<StockTransaction>();
    public DbSet<SystemErrorLog> SystemErrorLogs => Set<SystemErrorLog>();
    public DbSet<UserShift> UserShifts => Set<UserShift>();
    public DbSet<User> Users => Set<User>();
}
