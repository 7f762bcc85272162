/*
 * Tests financial-year numbering and the master-data service (room types, rooms, charges, shops
 * and bulk rate changes) on a freshly seeded SQLite file per test. Every test has the same shape:
 * create a context on a unique file, seed it with DbInitializer.InitializeAsync, act through
 * FinancialYearService or MasterDataService, then delete the file in finally. The expected numbers
 * are worked out from the seeded values. They only hold for a database that has just been seeded
 * and had nothing else applied, and the rate tests also depend on the order of their own steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Xunit;
using SQLitePCL;
using DALRONO.Infrastructure.Data;
using DALRONO.Core.Entities;
using DALRONO.Services.FinancialYearManagement;
using DALRONO.Services.MasterData;
using DALRONO.Infrastructure.Security;
using DALRONO.Core.Interfaces;

namespace DALRONO.Tests
{
    public class MasterDataServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the native SQLite provider is registered
        /// before every test.
        /// </summary>
        public MasterDataServiceTests()
        {
            Batteries_V2.Init();
        }

        /// <summary>
        /// Same isolation pattern as the core infrastructure tests: a unique folder and file per test.
        /// </summary>
        private (DALRONODbContext Context, string DbPath) CreateTestDbContext()
        {
            // A compact GUID keeps each test's folder distinct, so no test reads rows that another
            // test wrote.
            string testSuffix = Guid.NewGuid().ToString("N");
            string tempDir = Path.Combine(Path.GetTempPath(), "DALRONO_MasterDataServiceTests_" + testSuffix);
            Directory.CreateDirectory(tempDir);

            string dbPath = Path.Combine(tempDir, "test_master_data.db");
            // The password is used only in the connection string and is not returned, because no
            // test here reopens the file with a second connection.
            string testPassword = "SecureMasterDataPassword_2026!";

            string connectionString = $"Data Source={dbPath};Password={testPassword};";

            var options = new DbContextOptionsBuilder<DALRONODbContext>()
                .UseSqlite(connectionString)
                .Options;

            var context = new DALRONODbContext(options);
            return (context, dbPath);
        }

        /// <summary>
        /// Same cleanup order as the core infrastructure tests: close, dispose, clear pools,
        /// finalize, then delete. Failures are ignored.
        /// </summary>
        private static void SafeCleanup(DALRONODbContext? context, string dbPath)
        {
            try
            {
                if (context != null)
                {
                    context.Database.CloseConnection();
                    context.Dispose();
                }
            }
            catch { }

            try
            {
                // Clearing the pools releases file handles that pooled connections keep after
                // dispose and that would otherwise block the delete.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                GC.Collect();
                // Waiting for finalizers lets undisposed SQLite objects release their handles
                // before the delete is tried.
                GC.WaitForPendingFinalizers();
                if (File.Exists(dbPath))
                {
                    File.Delete(dbPath);
                }
            }
            catch { }
        }

        [Fact]
        public async Task Test_FinancialYear_Creation_And_Sequence_Increment()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fpService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fpService);

                // GetNextRegistrationNumberAsync and GetNextReceiptNumberAsync each advance their
                // own counter on the active year and return the new value.
                var fyService = new FinancialYearService(context);

                // Verify active seeded FY and sequence tracking
                var activeFy = await fyService.GetActiveAsync();
                Assert.NotNull(activeFy);

                long reg1 = await fyService.GetNextRegistrationNumberAsync();
                long reg2 = await fyService.GetNextRegistrationNumberAsync();

                // On a fresh seed the first call returns 1 and the second 2, so each call consumes
                // a number whether or not the caller uses it.
                Assert.Equal(1, reg1);
                Assert.Equal(2, reg2);

                long rec1 = await fyService.GetNextReceiptNumberAsync();
                // The receipt counter is separate: after two registration numbers have been taken,
                // it still starts at 1.
                Assert.Equal(1, rec1);

                // Create a new Financial Year
                var newFy = new FinancialYear
                {
                    YearCode = "FY 2027-28",
                    StartDate = new DateTime(2027, 4, 1),
                    EndDate = new DateTime(2028, 3, 31),
                    IsActive = true
                };

                // Creating a year with IsActive set makes it the year GetActiveAsync returns, in
                // place of the seeded one.
                await fyService.CreateAsync(newFy);

                // Verify that creating a new active FY activated it and reset sequence numbers to 1
                var loadedFy = await fyService.GetActiveAsync();
                Assert.NotNull(loadedFy);
                Assert.Equal("FY 2027-28", loadedFy.YearCode);

                long regNewFy = await fyService.GetNextRegistrationNumberAsync();
                // Numbering is kept per year: the new year starts its registration sequence at 1
                // even though the seeded year had reached 2.
                Assert.Equal(1, regNewFy);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task Test_Masters_CRUD_Operations()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fpService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fpService);

                var masterService = new MasterDataService(context);

                // 1. RoomType CRUD checks
                var roomTypes = await masterService.GetRoomTypesAsync();
                Assert.NotEmpty(roomTypes);

                // The room type is saved first because the room below refers to it through the Id
                // assigned on save.
                var newRoomType = new RoomType
                {
                    Name = "Presidential VIP Suite",
                    NameHindi = "राष्ट्रपति वीआईपी कक्ष",
                    BaseRatePerDay = 3500m,
                    DefaultBedCapacity = 4,
                    MaxExtraBeds = 2
                };

                var savedRoomType = await masterService.SaveRoomTypeAsync(newRoomType);
                // An Id above zero shows the row was inserted and the database-generated key is
                // set on the returned entity.
                Assert.True(savedRoomType.Id > 0);

                // 2. Room CRUD checks
                var newRoom = new Room
                {
                    RoomNumber = "401-VIP",
                    RoomTypeId = savedRoomType.Id,
                    Floor = "3rd Floor",
                    BlockWing = "VIP Wing",
                    CurrentRatePerDay = 3500m,
                    BedCapacity = 4,
                    Status = RoomStatus.Vacant
                };

                var savedRoom = await masterService.SaveRoomAsync(newRoom);
                Assert.True(savedRoom.Id > 0);

                // Reading the room back by its number checks the stored rate, not just that an Id
                // was assigned.
                var loadedRoom = await masterService.GetRoomByNumberAsync("401-VIP");
                Assert.NotNull(loadedRoom);
                Assert.Equal(3500m, loadedRoom.CurrentRatePerDay);

                // 3. ChargeMaster CRUD checks
                var newCharge = new AdditionalChargeMaster
                {
                    ChargeCode = "EV_CHARGER",
                    ChargeName = "EV Vehicle Charging",
                    ChargeNameHindi = "इलेक्ट्रिक वाहन चार्जिंग",
                    DefaultRate = 150m,
                    BillingCycle = ChargeBillingCycle.Day
                };

                var savedCharge = await masterService.SaveChargeAsync(newCharge);
                Assert.True(savedCharge.Id > 0);

                // 4. Shop CRUD checks
                var newShop = new ShopMaster
                {
                    ShopNumber = "SHOP-09",
                    ShopName = "Ayurvedic Medical Store",
                    ShopNameHindi = "आयुर्वेदिक औषधि भंडार",
                    TenantName = "Dr. Anil Verma",
                    TenantMobile = "9000012345",
                    MonthlyRent = 5500m,
                    SecurityDeposit = 30000m,
                    AgreementStartDate = new DateTime(2026, 4, 1),
                    AgreementEndDate = new DateTime(2029, 3, 31)
                };

                var savedShop = await masterService.SaveShopAsync(newShop);
                Assert.True(savedShop.Id > 0);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task Test_GlobalRate_Bulk_Update_By_Percentage_And_FixedAmount()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fpService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fpService);

                var masterService = new MasterDataService(context);

                // Load initial seeded prices
                var initialRooms = await masterService.GetRoomsAsync();
                Assert.NotEmpty(initialRooms);

                // Room 101 starts at 350 ₹/day. Update by 10% -> 350 + 35 = 385
                var room101InitialRate = initialRooms.First(r => r.RoomNumber == "101").CurrentRatePerDay;

                // Percentage adds rate × value / 100: for room 101, 350 × 10 / 100 = 35, giving
                // 385. With no specificTypeId the change is not limited to one room type.
                var historyPercentage = await masterService.ApplyGlobalRateUpdateAsync(
                    targetType: "Rooms",
                    adjustmentType: "Percentage",
                    adjustmentValue: 10m,
                    specificTypeId: null,
                    appliedBy: "SuperAdminTest");

                Assert.True(historyPercentage.RecordsAffected > 0);

                var updatedRoom101 = await masterService.GetRoomByNumberAsync("101");
                Assert.NotNull(updatedRoom101);
                Assert.Equal(385m, updatedRoom101.CurrentRatePerDay);

                // Update only Standard Non-AC rooms by fixed amount of +50 ₹/day
                var roomTypes = await masterService.GetRoomTypesAsync();
                var nonAcType = roomTypes.First(r => r.Name == "Standard Non-AC");

                // FixedAmount adds the value unchanged, and specificTypeId limits the update to
                // rooms of that type; the expected 435 below therefore also depends on room 101
                // being seeded as Standard Non-AC and on the 10% step having run first.
                var historyFixed = await masterService.ApplyGlobalRateUpdateAsync(
                    targetType: "Rooms",
                    adjustmentType: "FixedAmount",
                    adjustmentValue: 50m,
                    specificTypeId: nonAcType.Id,
                    appliedBy: "SuperAdminTest");

                var roomNonAc101 = await masterService.GetRoomByNumberAsync("101");
                Assert.NotNull(roomNonAc101);
                Assert.Equal(435m, roomNonAc101.CurrentRatePerDay); // 385 + 50 = 435

                // Shop rent update: SHOP-01 starts at 4,500. 15% -> 4,500 + 675 = 5,175
                var initialShops = await masterService.GetShopsAsync();
                var shop1 = initialShops.First(s => s.ShopNumber == "SHOP-01");
                decimal shop1InitialRent = shop1.MonthlyRent;

                // With the Shops target the adjustment applies to MonthlyRent, using the same
                // percentage arithmetic as for rooms.
                var shopRentUpdate = await masterService.ApplyGlobalRateUpdateAsync(
                    targetType: "Shops",
                    adjustmentType: "Percentage",
                    adjustmentValue: 15m,
                    specificTypeId: null,
                    appliedBy: "SuperAdminTest");

                var updatedShop1 = await masterService.GetShopByIdAsync(shop1.Id);
                Assert.NotNull(updatedShop1);
                Assert.Equal(5175m, updatedShop1.MonthlyRent);

                // Verify history was stored
                var historyTable = await masterService.GetGlobalRateHistoryAsync();
                // Each of the three updates above should add a history row; the check uses at
                // least three rather than exactly three, so rows already present do not fail it.
                Assert.True(historyTable.Count >= 3);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }
    }
}
