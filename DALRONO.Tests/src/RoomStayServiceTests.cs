/*
 * Integration tests for the room-stay workflow, each running against its own throwaway SQLite
 * database file. Every test builds a context with CreateTestDbContext, seeds it through
 * DbInitializer.InitializeAsync, and wires the real services by hand. It then drives check-in,
 * duplicate check-in, checkout with extra charges and damages, cleaning-status changes, or the
 * live room board. Every test body sits in try/finally so SafeCleanup releases the connection and
 * deletes the file even when an assertion fails. No state is shared between tests beyond the
 * native SQLite provider initialised in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Xunit;
using DALRONO.Core.Entities;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Security;
using DALRONO.Services.Configuration;
using DALRONO.Services.FinancialYearManagement;
using DALRONO.Services.GuestManagement;
using DALRONO.Services.RoomStayManagement;
using DALRONO.Services.ShiftManagement;

namespace DALRONO.Tests
{
    /// <summary>
    /// xUnit creates a fresh instance of this class for every [Fact], so the constructor runs
    /// before each test and no fields carry state between them.
    /// </summary>
    public class RoomStayServiceTests
    {
        public RoomStayServiceTests()
        {
            // Registers the bundled native SQLite provider with SQLitePCL before any connection
            // opens; Microsoft.Data.Sqlite cannot open the database without it.
            SQLitePCL.Batteries_V2.Init();
        }

        /// <summary>
        /// Returns the database path alongside the context because the context alone gives
        /// SafeCleanup no handy way to find and delete the file afterwards.
        /// </summary>
        private (DALRONODbContext context, string tempDbPath) CreateTestDbContext()
        {
            // A new GUID per call gives each test its own directory, so tests that xUnit runs in
            // parallel never touch the same database file.
            var tempDir = Path.Combine(Path.GetTempPath(), "DALRONO_RoomStayServiceTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            var tempDbPath = Path.Combine(tempDir, "test_room_stay.db");
            // The connection string points at the per-test file and carries a Password keyword,
            // which the SQLite provider applies when opening it.
            var connectionString = $"Data Source={tempDbPath};Password=SecureRoomStayPassword_2026!;";
            
            var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<DALRONODbContext>()
                .UseSqlite(connectionString)
                .Options;

            // The context is returned without a schema; each test creates and seeds the database
            // by calling DbInitializer.InitializeAsync first.
            var context = new DALRONODbContext(options);
            return (context, tempDbPath);
        }

        /// <summary>
        /// Best-effort teardown: both try blocks swallow every exception, so a cleanup failure
        /// never hides the test's own result.
        /// </summary>
        private static void SafeCleanup(DALRONODbContext context, string dbPath)
        {
            try
            {
                if (context != null)
                {
                    context.Database.CloseConnection();
                    context.Dispose();
                }
            }
            catch {}

            try
            {
                // Pooled SQLite connections keep the file handle open after Dispose; clearing all
                // pools and forcing finalizers to run releases those handles so File.Delete can
                // succeed, notably on Windows where open files cannot be deleted.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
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
        public async Task CheckInGuest_ShouldSetRoomOccupiedAndCreateStayRecord()
        {
            var (context, dbPath) = CreateTestDbContext();

            try
            {
                // Initialize database
                var fingerprintService = new HardwareFingerprintService();
                // The assertions below depend on this seed data, expecting rooms numbered 101, 102
                // and 103 to exist as Vacant and at least six rooms in total.
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var financialYearService = new FinancialYearService(context);
                var devConfig = new DeveloperConfigService(context);
                var guestService = new GuestService(context, financialYearService, devConfig);
                var shiftService = new ShiftService(context);
                // Every test builds these services from the single context, so all of them read
                // and write the same change tracker and database.
                var roomStayService = new RoomStayService(context, shiftService);

                // Step 1: Create a guest profile and registration record
                var profile = new GuestProfile
                {
                    FullName = "Test Guest Alpha",
                    MobileNumber = "9000000010",
                    IdType = IdProofType.AadhaarCard,
                    IdNumber = "9988-7766-5544",
                    PermanentAddress = "123 Main St",
                    City = "Jaipur",
                    State = "Rajasthan",
                    PinCode = "302001"
                };

                var registration = new GuestRegistration
                {
                    ComingFrom = "Jaipur",
                    GoingTo = "Vrindavan",
                    PurposeOfVisit = "Pilgrimage",
                    VehicleNumber = "RJ-14-AB-1234",
                    LuggageCount = 2,
                    MaleCount = 2,
                    FemaleCount = 1,
                    ChildrenCount = 0,
                    LocalReferenceOrContact = "Local Contact Person"
                };

                // RegisterGuestAsync persists the profile and registration together; the returned
                // record's Id links the stay to this guest.
                var reg = await guestService.RegisterGuestAsync(registration, profile);

                // Find room 101 in the database
                var room101 = await context.Rooms.FirstAsync(r => r.RoomNumber == "101");
                Assert.Equal(RoomStatus.Vacant, room101.Status);

                // Step 2: Perform Check-In with agreed rate (500) and advance (1000)
                var stay = await roomStayService.CheckInGuestAsync(
                    roomId: room101.Id,
                    guestRegistrationId: reg.Id,
                    agreedDailyRate: 500.00m,
                    advanceDeposit: 1000.00m,
                    estimatedDays: 2,
                    checkInUserId: 1, shiftId: null);

                Assert.NotNull(stay);
                Assert.Equal(StayBillingStatus.Ongoing, stay.Status);
                Assert.Equal(500.00m, stay.AgreedDailyRate);
                Assert.Equal(1000.00m, stay.AdvancePaid);

                // Step 3: Verify room 101 has transitioned to Occupied and matches guest details
                var updatedRoom = await context.Rooms.FindAsync(room101.Id);
                Assert.NotNull(updatedRoom);
                Assert.Equal(RoomStatus.Occupied, updatedRoom.Status);
                Assert.Equal("Test Guest Alpha", updatedRoom.CurrentGuestName);
                // The expected 3 equals the registration's MaleCount 2 plus FemaleCount 1 plus
                // ChildrenCount 0.
                Assert.Equal(3, updatedRoom.CurrentGuestCount); // 2 adults + 1 child
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task DoubleCheckIn_OnOccupiedRoom_ShouldThrowException()
        {
            var (context, dbPath) = CreateTestDbContext();

            try
            {
                var fingerprintService = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var financialYearService = new FinancialYearService(context);
                var devConfig = new DeveloperConfigService(context);
                var guestService = new GuestService(context, financialYearService, devConfig);
                var shiftService = new ShiftService(context);
                var roomStayService = new RoomStayService(context, shiftService);

                var profile = new GuestProfile
                {
                    FullName = "Guest One",
                    MobileNumber = "9999900001",
                    IdType = IdProofType.AadhaarCard,
                    IdNumber = "1111-2222-3333",
                    PermanentAddress = "Delhi",
                    City = "Delhi",
                    State = "Delhi",
                    PinCode = "110001"
                };

                var registration = new GuestRegistration
                {
                    ComingFrom = "Delhi",
                    GoingTo = "Mathura",
                    PurposeOfVisit = "Darshan",
                    MaleCount = 1
                };

                var reg = await guestService.RegisterGuestAsync(registration, profile);
                var room = await context.Rooms.FirstAsync(r => r.RoomNumber == "102");

                // Check-in first guest (success)
                await roomStayService.CheckInGuestAsync(room.Id, reg.Id, 500.00m, 500.00m, 1, 1, null);

                // Check-in again (should throw InvalidOperationException)
                await Assert.ThrowsAsync<InvalidOperationException>(async () =>
                {
                    // The second call reuses the same room and registration. The first check-in
                    // left the room Occupied, so the service is expected to reject it with
                    // InvalidOperationException instead of opening a second stay.
                    await roomStayService.CheckInGuestAsync(room.Id, reg.Id, 500.00m, 500.00m, 1, 1, null);
                });
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task CheckOut_WithDamagePenalty_ShouldCalculateNetPayableAndMarkRoomCleaning()
        {
            var (context, dbPath) = CreateTestDbContext();

            try
            {
                var fingerprintService = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var financialYearService = new FinancialYearService(context);
                var devConfig = new DeveloperConfigService(context);
                var guestService = new GuestService(context, financialYearService, devConfig);
                var shiftService = new ShiftService(context);
                var roomStayService = new RoomStayService(context, shiftService);

                var profile = new GuestProfile
                {
                    FullName = "Test Guest Beta",
                    MobileNumber = "9000000020",
                    IdType = IdProofType.VoterId,
                    IdNumber = "DL-14-2020-0099",
                    PermanentAddress = "Sector 14",
                    City = "Gurugram",
                    State = "Haryana",
                    PinCode = "122001"
                };

                var registration = new GuestRegistration
                {
                    ComingFrom = "Gurugram",
                    GoingTo = "Agra",
                    PurposeOfVisit = "Tourism",
                    VehicleNumber = "HR-26-XX-9999",
                    LuggageCount = 2,
                    MaleCount = 1
                };

                var reg = await guestService.RegisterGuestAsync(registration, profile);
                var room = await context.Rooms.FirstAsync(r => r.RoomNumber == "103");

                // Check in guest for 1 day at 600.00/day (Advance: 500.00)
                var stay = await roomStayService.CheckInGuestAsync(room.Id, reg.Id, 600.00m, 500.00m, 1, 1, null);

                // Add an additional charge (AC Usage of 200.00)
                await roomStayService.AddExtraChargeAsync(stay.Id, "AC", "Air Conditioning Usage", 200.00m, 1);

                // Add a damage item (Broken tap handle of 350.00 penalty)
                var damageItems = new List<StayDamageItem>
                {
                    new StayDamageItem
                    {
                        // Each damage item's PenaltyAmount is summed into DamagePenaltyTotal; with
                        // one item of 350.00 that total is 350.00.
                        ItemDamaged = "Broken Washbasin Tap",
                        PenaltyAmount = 350.00m,
                        Remarks = "Handle found broken during inspection"
                    }
                };

                // Perform Check-out and settlement
                // Expected calculation:
                // Room charges = 600.00
                // Additional charges = 200.00
                // Damage penalty = 350.00
                // Net Total = 600 + 200 + 350 = 1150.00
                // Balance Due = 1150 - 500 (advance) = 650.00
                var settledStay = await roomStayService.CheckOutAndSettleAsync(stay.Id, damageItems, "Bathroom tap replaced", 1, null);

                // Checkout happens moments after check-in, yet RoomChargesTotal is expected to
                // equal one full day at 600.00, matching the one estimated day given at check-in.
                Assert.Equal(StayBillingStatus.CheckedOut, settledStay.Status);
                Assert.Equal(600.00m, settledStay.RoomChargesTotal);
                Assert.Equal(200.00m, settledStay.AdditionalChargesTotal);
                Assert.Equal(350.00m, settledStay.DamagePenaltyTotal);
                Assert.Equal(1150.00m, settledStay.NetTotalAmount);
                // The balance equals NetTotalAmount minus AdvancePaid (1150.00 − 500.00 = 650.00),
                // so a positive value here is money still owed at checkout.
                Assert.Equal(650.00m, settledStay.BalanceDueAtCheckout);

                // Step 2: Verify room is now in Cleaning status
                var updatedRoom = await context.Rooms.FindAsync(room.Id);
                Assert.NotNull(updatedRoom);
                Assert.Equal(RoomStatus.Cleaning, updatedRoom.Status);
                // Checkout is expected to clear the room's current guest details as well as move
                // it to Cleaning.
                Assert.Null(updatedRoom.CurrentGuestName);

                // Step 3: Update room cleaning status back to Vacant
                var cleanedSuccess = await roomStayService.UpdateRoomCleaningStatusAsync(room.Id, RoomStatus.Vacant);
                Assert.True(cleanedSuccess);

                var finalRoom = await context.Rooms.FindAsync(room.Id);
                Assert.NotNull(finalRoom);
                Assert.Equal(RoomStatus.Vacant, finalRoom.Status);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task LiveRoomBoard_ShouldReturnAllConfiguredRoomsWithTypes()
        {
            var (context, dbPath) = CreateTestDbContext();

            try
            {
                var fingerprintService = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var shiftService = new ShiftService(context);
                var roomStayService = new RoomStayService(context, shiftService);

                // Only ShiftService and RoomStayService are needed here because the board reads
                // seeded rooms and registers no guests.
                var rooms = await roomStayService.GetLiveRoomBoardAsync();

                Assert.NotEmpty(rooms);
                // The lower bound of six follows from the rooms that DbInitializer seeds; the test
                // accepts more, so extra seeded rooms do not break it.
                Assert.True(rooms.Count >= 6);
                // A null RoomType would mean the board query returned rooms without their type
                // navigation loaded.
                Assert.All(rooms, r => Assert.NotNull(r.RoomType));
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }
    }
}
