/*
 * Tests the stock and audit service, each test on its own seeded SQLite file. The first test
 * checks that inward and outward movements change an item's on-hand quantity and that overdrawing
 * is refused. The second checks the low-stock flag, its filter and the stock summary. The third
 * writes a guest registration through GuestService, then reads it back as a police arrival
 * register entry and a CSV export. Every service is built on the one context, so data written by
 * one is queried by another. Items are found by seeded codes, so DbInitializer must run first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Xunit;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Security;
using DALRONO.Services.FinancialYearManagement;
using DALRONO.Services.GuestManagement;
using DALRONO.Services.StockAndAuditManagement;
using DALRONO.Services.Configuration;

namespace DALRONO.Tests
{
    public class StockAndAuditServiceTests
    {
        public StockAndAuditServiceTests()
        {
            // A new class instance is created per test, so the SQLite native provider is set up
            // before each test opens its connection.
            SQLitePCL.Batteries_V2.Init();
        }

        private (DALRONODbContext Context, string DbPath) CreateTestDbContext()
        {
            // A per-test directory named with a 32-digit hex GUID keeps concurrent tests from
            // opening the same database file.
            string tempDir = Path.Combine(Path.GetTempPath(), "DALRONO_StockAndAuditServiceTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            string dbPath = Path.Combine(tempDir, "test_stock_audit.db");

            string connectionString = $"Data Source={dbPath};Password=SecureStockAuditPassword_2026!;";
            
            var options = new DbContextOptionsBuilder<DALRONODbContext>()
                .UseSqlite(connectionString)
                .Options;

            // No connection is opened yet. The returned context belongs to the caller until it is
            // passed to SafeCleanup.
            var context = new DALRONODbContext(options);
            return (context, dbPath);
        }

        private static void SafeCleanup(DALRONODbContext context, string dbPath)
        {
            // Closing and deleting sit in separate try blocks that swallow every exception, so the
            // file delete is still attempted after a dispose failure and the test's real outcome
            // is preserved.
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
                // Pooled connections and unfinalised connection objects can hold the database file
                // open; releasing both first lets File.Delete succeed.
                SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();

                if (File.Exists(dbPath))
                {
                    File.Delete(dbPath);
                }
            }
            catch { }
        }

        [Fact]
        public async Task StockInwardAndOutward_ShouldUpdateInventoryAndLogTransactions()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var hardwareFps = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, hardwareFps);

                var fyService = new FinancialYearService(context);
                var stockService = new StockAndAuditService(context, fyService);

                // Fetch seeded blanket item
                var blanketItem = await context.StockItems.FirstAsync(i => i.ItemCode == "STK_BLNK_01");
                // The seeded quantity Q is captured so that later checks do not depend on its
                // exact value.
                int initialQty = blanketItem.CurrentStockQuantity;

                // 1. Record Inward: 50 Blankets purchased
                var inwardTx = await stockService.RecordStockInwardAsync(
                    stockItemId: blanketItem.Id,
                    quantity: 50,
                    unitPrice: 450.00m,
                    vendorName: "Sunrise Handloom",
                    refInvoiceNo: "BILL-9901",
                    remarks: "Winter season batch",
                    handledByUserId: 1
                );

                Assert.NotNull(inwardTx);
                Assert.Equal(50, inwardTx.Quantity);
                Assert.Equal(StockTransactionType.Inward, inwardTx.TransactionType);

                // Verify on-hand count incremented
                var inwardUpdated = await context.StockItems.FindAsync(blanketItem.Id);
                // After the inward movement, the quantity becomes Q + 50.
                Assert.Equal(initialQty + 50, inwardUpdated.CurrentStockQuantity);

                // 2. Record Outward: 20 Blankets issued to rooms 101-110
                var outwardTx = await stockService.RecordStockOutwardAsync(
                    stockItemId: blanketItem.Id,
                    quantity: 20,
                    targetRoomOrDept: "Rooms 101-110",
                    receiverName: "Suresh (Housekeeper)",
                    remarks: "Extra cold night supply",
                    handledByUserId: 1
                );

                Assert.NotNull(outwardTx);
                Assert.Equal(20, outwardTx.Quantity);
                Assert.Equal(StockTransactionType.Outward, outwardTx.TransactionType);

                // Verify on-hand count decremented
                var outwardUpdated = await context.StockItems.FindAsync(blanketItem.Id);
                // After issuing 20, the quantity becomes Q + 50 − 20 = Q + 30.
                Assert.Equal(initialQty + 50 - 20, outwardUpdated.CurrentStockQuantity);

                // 3. Attempt to issue more blankets than available on hand - should throw InvalidOperationException
                await Assert.ThrowsAsync<InvalidOperationException>(async () =>
                {
                    await stockService.RecordStockOutwardAsync(
                        stockItemId: blanketItem.Id,
                        quantity: 1000,
                        targetRoomOrDept: "All Rooms",
                        receiverName: "Staff",
                        remarks: "Excess request",
                        handledByUserId: 1
                    );
                });
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task LowStockAlert_ShouldFlagItemsBelowMinimumThreshold()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var hardwareFps = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, hardwareFps);

                var fyService = new FinancialYearService(context);
                var stockService = new StockAndAuditService(context, fyService);

                // Find seeded 9W bulb
                var bulbItem = await context.StockItems.FirstAsync(i => i.ItemCode == "STK_BULB_09W");
                // The flag is read straight from the seeded entity, so the seed must already leave
                // the bulb flagged before any service call.
                Assert.True(bulbItem.IsLowStock);

                // Get only low-stock items
                var lowStockItems = await stockService.GetStockItemsAsync(lowStockOnly: true);
                Assert.Contains(lowStockItems, i => i.ItemCode == "STK_BULB_09W");

                // Verify summary reports low stock alerts
                var summary = await stockService.GetStockSummaryAsync();
                Assert.True(summary.LowStockAlertsCount >= 1);
                // The summary must count at least the bulb's alert, and the seeded stock must
                // carry a nonzero total valuation.
                Assert.True(summary.TotalStockValuation > 0);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task PoliceAuditRegister_ShouldCompileCompliantGuestParticularsAndExportCsv()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var hardwareFps = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, hardwareFps);

                var fyService = new FinancialYearService(context);
                // GuestService and StockAndAuditService use the same context, so the registration
                // saved by one is found by the other's register query.
                var configService = new DeveloperConfigService(context);
                var guestService = new GuestService(context, fyService, configService);
                var stockService = new StockAndAuditService(context, fyService);

                // 1. Register a new pilgrim guest for today
                var guestProfile = new GuestProfile
                {
                    FullName = "Arjun Malhotra",
                    FatherOrHusbandName = "Late Mohan Malhotra",
                    Age = 45,
                    Gender = "Male",
                    Nationality = "Indian",
                    MobileNumber = "9000000001",
                    PermanentAddress = "House 7, Sample Street",
                    City = "Jodhpur",
                    State = "Rajasthan",
                    PinCode = "342001",
                    IdType = IdProofType.AadhaarCard,
                    IdNumber = "1111-2222-3333"
                };

                // The head counts sum to 2 + 1 + 0 = 3, the TotalMembers value expected later,
                // while the named people (main guest plus one member) number only two.
                var registration = new GuestRegistration
                {
                    ComingFrom = "Jodhpur",
                    GoingTo = "Haridwar",
                    PurposeOfVisit = "Ganga Snan / Darshan",
                    VehicleNumber = "RJ-00-XX-0000",
                    LuggageCount = 3,
                    MaleCount = 2,
                    FemaleCount = 1,
                    ChildrenCount = 0,
                    LocalReferenceOrContact = "Local Charitable Trust"
                };

                // Add accompanying family member
                registration.AccompanyingMembers.Add(new AccompanyingMember
                {
                    MemberName = "Neha Malhotra",
                    Age = 40,
                    Gender = "Female",
                    RelationToMainGuest = "Wife",
                    IdType = IdProofType.AadhaarCard,
                    IdNumber = "1111-2222-4444"
                });

                var registered = await guestService.RegisterGuestAsync(registration, guestProfile);
                Assert.NotNull(registered);

                // 2. Fetch Police Arrival Register for today
                var policeEntries = await stockService.GetPoliceArrivalRegisterAsync(DateTime.Today);
                Assert.NotEmpty(policeEntries);

                // Matching on RegistrationId picks this guest even if the seed also registered
                // arrivals today.
                var entry = policeEntries.First(e => e.RegistrationId == registered.Id);
                Assert.Equal("Arjun Malhotra", entry.GuestName);
                Assert.Equal("Late Mohan Malhotra", entry.FatherOrHusbandName);
                Assert.Equal("Jodhpur", entry.City);
                Assert.Equal("Ganga Snan / Darshan", entry.PurposeOfVisit);
                Assert.Equal("RJ-00-XX-0000", entry.VehicleNumber);
                Assert.Equal(3, entry.TotalMembers);
                // One accompanying member added above yields exactly one summary item.
                Assert.Single(entry.AccompanyingMembersSummary);

                // 3. Export Police Register to CSV
                string csvContent = await stockService.ExportPoliceRegisterCsvAsync(
                    DateTime.Today.AddDays(-1),
                    DateTime.Today.AddDays(1)
                );

                Assert.NotNull(csvContent);
                Assert.Contains("Arjun Malhotra", csvContent);
                Assert.Contains("Late Mohan Malhotra", csvContent);
                // Unlike the register entry checks above, the CSV must also carry the guest's ID
                // number.
                Assert.Contains("1111-2222-3333", csvContent);
                Assert.Contains("RJ-00-XX-0000", csvContent);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }
    }
}
