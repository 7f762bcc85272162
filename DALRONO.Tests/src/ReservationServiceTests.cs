/*
 * Tests ReservationService end to end against a fresh SQLite database file for each test, seeded
 * through DbInitializer. Each test follows the same order: build a context and a temporary file
 * path, seed the data, build FinancialYearService and ShiftService on that same context, and pass
 * both to ReservationService. It then calls the service and asserts on the returned entities or on
 * rows read back through the shared context. The tests cover advance room bookings with numbering
 * and availability, hall overlap rejection, protocol bookings whose check-in marks rooms occupied,
 * and hall master listing and saving. Every test releases its context and database file in a
 * finally block, so cleanup runs even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Security;
using DALRONO.Services.FinancialYearManagement;
using DALRONO.Services.ShiftManagement;
using DALRONO.Services.ReservationManagement;
using Xunit;

namespace DALRONO.Tests
{
    public class ReservationServiceTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so this runs before every test
        /// and initialises the bundled native SQLite provider before any connection is opened.
        /// </summary>
        public ReservationServiceTests()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        private (DALRONODbContext context, string dbPath) CreateTestDbContext()
        {
            // A GUID in "N" format (32 hex digits, no hyphens) gives each test its own directory
            // and file, so rows seeded or booked by one test never appear in another. SQLite does
            // not create missing folders, which is why the directory is made first.
            var dbDir = Path.Combine(Path.GetTempPath(), "DALRONO_ReservationServiceTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dbDir);
            var dbPath = Path.Combine(dbDir, "test_reservation.db");
            var connectionString = $"Data Source={dbPath};Password=TEST_DB_PASSWORD_PLACEHOLDER;";

            var options = new DbContextOptionsBuilder<DALRONODbContext>()
                .UseSqlite(connectionString)
                .Options;

            // The context is returned without opening a connection. The caller owns it and must
            // hand both values to SafeCleanup.
            var context = new DALRONODbContext(options);
            return (context, dbPath);
        }

        /// <summary>
        /// Every exception is swallowed here so that a failed close or delete cannot replace the
        /// test's real assertion failure. The steps run in a set order: close and dispose the
        /// context, clear the pools, then finalize handles, and only then delete the file.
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
            catch { }

            try
            {
                // Microsoft.Data.Sqlite pools connections, and a pooled connection keeps the file
                // handle open after Dispose. Without clearing the pools, File.Delete would fail on
                // platforms that lock open files.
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

        /// <summary>
        /// Books two rooms under one advance reservation. The test checks the numbering, status and
        /// balance, and that both rooms are blocked only inside the booked dates.
        /// </summary>
        [Fact]
        public async Task AdvanceRoomBooking_ShouldLockInventoryAndCreateSequentialBookingNumber()
        {
            var (context, dbPath) = CreateTestDbContext();

            try
            {
                // Seed DB
                var fingerprintService = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);

                var resService = new ReservationService(context, fyService, shiftService);

                var room101 = await context.Rooms.FirstAsync(r => r.RoomNumber == "101");
                var room102 = await context.Rooms.FirstAsync(r => r.RoomNumber == "102");

                var advanceBooking = new ReservationBooking
                {
                    Category = BookingCategory.Advance,
                    OrganizerName = "Ravi Kumar",
                    ContactNumber = "9000000001",
                    EventOrPurposeName = "Family Satsang Visit",
                    CheckInDate = DateTime.Today.AddDays(10),
                    CheckOutDate = DateTime.Today.AddDays(12),
                    TotalAgreedTariff = 2000.00m,
                    AdvanceDepositPaid = 1000.00m,
                    BookedByUserId = 1
                };

                // Create booking with two rooms
                var created = await resService.CreateReservationAsync(advanceBooking, new System.Collections.Generic.List<int> { room101.Id, room102.Id });

                Assert.NotNull(created);
                // The value is 1 because this is the first reservation created in a freshly seeded
                // database.
                Assert.Equal(1, created.FySequenceNumber);
                Assert.Contains("DALRONO-RES-", created.BookingNumberFormatted);
                Assert.Equal(ReservationStatus.Ongoing, created.Status);
                Assert.Equal(2, created.RoomAllocations.Count);
                // The balance is derived from the booking values: 2000.00 agreed tariff minus
                // 1000.00 advance deposit gives 1000.00.
                Assert.Equal(1000.00m, created.BalanceDue);

                // Check that rooms are unavailable during this period
                var availableRooms = await resService.CheckRoomsAvailabilityAsync(DateTime.Today.AddDays(10), DateTime.Today.AddDays(11));
                
                // The query covers days 10 to 11, which falls inside the booked days 10 to 12.
                // Both rooms should therefore appear as unavailable, and the conflict text should
                // name the new booking number.
                var res101 = availableRooms.First(r => r.Room.Id == room101.Id);
                var res102 = availableRooms.First(r => r.Room.Id == room102.Id);

                Assert.False(res101.IsAvailable);
                Assert.False(res102.IsAvailable);
                Assert.Contains(created.BookingNumberFormatted, res101.ConflictingBookingDetails);

                // Check that rooms are available outside the period
                var availableOutside = await resService.CheckRoomsAvailabilityAsync(DateTime.Today.AddDays(15), DateTime.Today.AddDays(16));
                // Days 15 to 16 start after the check-out on day 12, so there is no overlap and
                // room 101 is free again.
                Assert.True(availableOutside.First(r => r.Room.Id == room101.Id).IsAvailable);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        /// <summary>
        /// A function hall booking is keyed by HallId with no room list. A second booking whose
        /// days 21 to 23 overlap the first booking's days 20 to 22 must be rejected.
        /// </summary>
        [Fact]
        public async Task FunctionHallBooking_ShouldDetectConflictingReservations()
        {
            var (context, dbPath) = CreateTestDbContext();

            try
            {
                var fingerprintService = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);

                var resService = new ReservationService(context, fyService, shiftService);

                var mainHall = await context.Halls.FirstAsync(h => h.HallName.Contains("Main Grand Banquet"));

                // Create initial hall booking
                var hallBooking1 = new ReservationBooking
                {
                    Category = BookingCategory.FunctionHall,
                    HallId = mainHall.Id,
                    OrganizerName = "Anil Verma",
                    ContactNumber = "9000000002",
                    EventOrPurposeName = "Wedding Reception",
                    CheckInDate = DateTime.Today.AddDays(20),
                    CheckOutDate = DateTime.Today.AddDays(22),
                    TotalAgreedTariff = 30000.00m,
                    AdvanceDepositPaid = 15000.00m,
                    SecurityDepositPaid = 5000.00m,
                    BookedByUserId = 1
                };

                // This overload takes no room ids, so the hall is the only resource this
                // reservation occupies.
                await resService.CreateReservationAsync(hallBooking1);

                // Attempt to book the same hall with overlapping dates
                var conflictingBooking = new ReservationBooking
                {
                    Category = BookingCategory.FunctionHall,
                    HallId = mainHall.Id,
                    OrganizerName = "Deepak Rao",
                    ContactNumber = "9000000003",
                    EventOrPurposeName = "Satsang Mahotsav",
                    CheckInDate = DateTime.Today.AddDays(21),
                    CheckOutDate = DateTime.Today.AddDays(23),
                    TotalAgreedTariff = 15000.00m,
                    BookedByUserId = 1
                };

                // Only the exception type is asserted, not its message. The service must throw
                // before saving the overlapping booking.
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
                {
                    await resService.CreateReservationAsync(conflictingBooking);
                });
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        /// <summary>
        /// A protocol booking with a zero tariff and the exemption flag must keep its official
        /// fields. Checking it in must move its allocated room to Occupied.
        /// </summary>
        [Fact]
        public async Task GovtProtocolBooking_WithTariffExemption_ShouldTrackOfficialDetails()
        {
            var (context, dbPath) = CreateTestDbContext();

            try
            {
                var fingerprintService = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);

                var resService = new ReservationService(context, fyService, shiftService);

                var room103 = await context.Rooms.FirstAsync(r => r.RoomNumber == "103");

                var govtBooking = new ReservationBooking
                {
                    Category = BookingCategory.GovtProtocol,
                    OrganizerName = "SDM Office Protocol Cell",
                    ContactNumber = "0100-5550100",
                    EventOrPurposeName = "General Election Zonal Observers Inspection",
                    GovtDepartmentName = "Office of District Magistrate",
                    GovtAuthorityOrderNumber = "DM/ELEC/2026/VIP-88",
                    GovtOrderDate = DateTime.Today.AddDays(-2),
                    DesignatedVipName = "Hon. Election Observer Shri P. N. Joshi (IAS)",
                    IsTariffExemptedByGovt = true,
                    TotalAgreedTariff = 0.00m,
                    AdvanceDepositPaid = 0.00m,
                    CheckInDate = DateTime.Today.AddDays(5),
                    CheckOutDate = DateTime.Today.AddDays(7),
                    BookedByUserId = 1
                };

                var created = await resService.CreateReservationAsync(govtBooking, new System.Collections.Generic.List<int> { room103.Id });

                Assert.NotNull(created);
                Assert.Equal(BookingCategory.GovtProtocol, created.Category);
                Assert.True(created.IsTariffExemptedByGovt);
                Assert.Equal(0.00m, created.TotalAgreedTariff);
                Assert.Equal("DM/ELEC/2026/VIP-88", created.GovtAuthorityOrderNumber);

                // Perform Check-In
                var checkedIn = await resService.MarkCheckedInAsync(created.Id);
                // MarkCheckedInAsync reports success as a bool rather than returning the updated
                // booking.
                Assert.True(checkedIn);

                // Verify room status switched to Occupied with organizer name as guest
                var room103Refreshed = await context.Rooms.FindAsync(room103.Id);
                Assert.NotNull(room103Refreshed);
                // The room's current guest name is taken from the booking's OrganizerName, because
                // a protocol booking has no separate guest record.
                Assert.Equal(RoomStatus.Occupied, room103Refreshed.Status);
                Assert.Equal("SDM Office Protocol Cell", room103Refreshed.CurrentGuestName);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        /// <summary>
        /// Checks that seeding creates at least three halls, and that a new hall can be saved and
        /// then read back by its generated key.
        /// </summary>
        [Fact]
        public async Task HallMasters_ShouldRetrieveSeededHallsAndAllowNewHallCreation()
        {
            var (context, dbPath) = CreateTestDbContext();

            try
            {
                var fingerprintService = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);
                var resService = new ReservationService(context, fyService, shiftService);

                var allHalls = await resService.GetHallsAsync();
                Assert.NotEmpty(allHalls);
                Assert.True(allHalls.Count >= 3);

                var newHall = new HallMaster
                {
                    HallName = "Radha Rani Open Parisar",
                    HallNameHindi = "राधा रानी खुला परिसर",
                    Location = "Lawn Area",
                    SeatingCapacity = 500,
                    StandardRatePerDay = 12000.00m,
                    IsActive = true
                };

                var savedHall = await resService.SaveHallAsync(newHall);
                // An Id above zero shows the hall was inserted and SQLite assigned its primary
                // key. An unsaved entity would still hold zero.
                Assert.True(savedHall.Id > 0);

                // The hall is read back through the service on the same context, so a match
                // confirms the saved name round-trips by Id.
                var retrievedHall = await resService.GetHallByIdAsync(savedHall.Id);
                Assert.NotNull(retrievedHall);
                Assert.Equal("Radha Rani Open Parisar", retrievedHall.HallName);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }
    }
}
