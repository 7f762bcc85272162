/*
 * Tests user authentication, role permissions and cash-shift accounting against a SQLite database
 * created per test in its own temp folder. Each test runs the database initializer first, because
 * the accounts it looks up by username and their roles are expected to exist afterwards. It then
 * builds the user and shift services on that same context. The shift tests follow the order the
 * shift service works in: start a shift with an opening float, record collections against its Id,
 * then close it with counted cash and optional handover details. They check the difference between
 * expected and counted cash.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Xunit;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Security;
using DALRONO.Services.UserManagement;
using DALRONO.Services.ShiftManagement;

namespace DALRONO.Tests
{
    public class UserAndShiftServiceTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the SQLite native provider is initialized
        /// before every test's first connection.
        /// </summary>
        public UserAndShiftServiceTests()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        /// <summary>
        /// The new GUID in the folder name keeps each test's database file separate. The context
        /// only carries configuration until something first uses it.
        /// </summary>
        private (DALRONODbContext context, string dbPath) CreateTestDbContext()
        {
            var tempFolder = Path.Combine(Path.GetTempPath(), "DALRONO_UserAndShiftServiceTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempFolder);
            var dbPath = Path.Combine(tempFolder, "test_user_shift.db");
            var connectionString = $"Data Source={dbPath};Password=YOUR_TEST_DB_PASSWORD;";

            var optionsBuilder = new DbContextOptionsBuilder<DALRONODbContext>();
            optionsBuilder.UseSqlite(connectionString);

            var context = new DALRONODbContext(optionsBuilder.Options);
            return (context, dbPath);
        }

        /// <summary>
        /// The order matters for deleting the file. The context is closed and disposed first, then
        /// the pools are cleared and finalization is forced, so no pooled or pending handle still
        /// holds the file. The two empty catches stop a teardown failure from skipping the delete
        /// or replacing the test's own outcome.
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

        /// <summary>
        /// The result is a tuple read by position: Item1 is success, Item2 the failure message, and
        /// Item3 the user with its Role loaded. A wrong password for an existing account must
        /// produce a specific message, while an unknown username only has to fail.
        /// </summary>
        [Fact]
        public async Task Test_User_Authentication_And_Password_Verification()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fingerprintService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fingerprintService);
                var userService = new UserService(context);

                var authResult = await userService.AuthenticateAsync("superadmin", "Admin@123");
                Assert.True(authResult.Item1);
                Assert.NotNull(authResult.Item3);
                Assert.Equal("SuperAdmin", authResult.Item3.Role?.Name);

                var wrongAuth = await userService.AuthenticateAsync("superadmin", "WrongPass123");
                Assert.False(wrongAuth.Item1);
                Assert.Equal("Incorrect password.", wrongAuth.Item2);

                var invalidAuth = await userService.AuthenticateAsync("nonexistent", "Pass@123");
                Assert.False(invalidAuth.Item1);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        /// <summary>
        /// Permissions are checked by user Id, module name and action string. An operator may view
        /// and create guest registrations but not delete masters, while the superadmin may delete
        /// masters.
        /// </summary>
        [Fact]
        public async Task Test_Role_Permission_Matrix_Evaluation()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fingerprintService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fingerprintService);
                var userService = new UserService(context);

                var operatorUser = await userService.GetUserByUsernameAsync("operator1");
                Assert.NotNull(operatorUser);

                var canViewGuestReg = await userService.HasPermissionAsync(operatorUser.Id, "GuestReg", "view");
                Assert.True(canViewGuestReg);

                var canCreateGuestReg = await userService.HasPermissionAsync(operatorUser.Id, "GuestReg", "create");
                Assert.True(canCreateGuestReg);

                var canDeleteMasters = await userService.HasPermissionAsync(operatorUser.Id, "Masters", "delete");
                Assert.False(canDeleteMasters);

                var superAdmin = await userService.GetUserByUsernameAsync("superadmin");
                Assert.NotNull(superAdmin);

                var superAdminDeleteMasters = await userService.HasPermissionAsync(superAdmin.Id, "Masters", "delete");
                Assert.True(superAdminDeleteMasters);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task Test_Shift_Lifecycle_And_Exact_Cash_Reconciliation()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fingerprintService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fingerprintService);
                var userService = new UserService(context);
                var shiftService = new ShiftService(context);

                var operator1 = await userService.GetUserByUsernameAsync("operator1");
                var supervisor = await userService.GetUserByUsernameAsync("admin");

                // The opening float also becomes the starting expected drawer amount, so both
                // fields read 500 right after the start.
                var shift = await shiftService.StartShiftAsync(operator1!.Id, "Counter 1 (Main Entrance)", 500.00m);
                Assert.NotNull(shift);
                Assert.Equal(ShiftStatus.Active, shift.Status);
                Assert.Equal(500.00m, shift.OpeningCashFloat);
                Assert.Equal(500.00m, shift.ExpectedCashInDrawer);

                // Collections adjust the expected drawer by type: 500 + 1500 + 1200 + 4500 − 300 =
                // 7400. For this total, the refund must be subtracted while the other three add.
                await shiftService.RecordCollectionAsync(shift.Id, "RoomAdvance", 1500.00m);
                await shiftService.RecordCollectionAsync(shift.Id, "RoomSettlement", 1200.00m);
                await shiftService.RecordCollectionAsync(shift.Id, "ShopRent", 4500.00m);
                await shiftService.RecordCollectionAsync(shift.Id, "Refund", 300.00m);

                var updatedShift = await shiftService.GetShiftByIdAsync(shift.Id);
                Assert.NotNull(updatedShift);
                Assert.Equal(7400.00m, updatedShift.ExpectedCashInDrawer);

                // The seven count arguments are turned into the physical cash figure, which is
                // asserted as 7400, so the difference comes out zero. The supervisor's Id, name
                // and a note are passed as the handover to the next holder of the drawer.
                var closedShift = await shiftService.CloseAndHandoverShiftAsync(
                    shift.Id,
                    10,
                    10,
                    3,
                    2,
                    0,
                    0,
                    0,
                    supervisor!.Id,
                    "Manager Mehta",
                    "Day shift tally verified and balanced."
                );

                Assert.Equal(ShiftStatus.Closed, closedShift.Status);
                Assert.Equal(7400.00m, closedShift.PhysicalCashCounted);
                Assert.Equal(0.00m, closedShift.CashDifference);
                Assert.Equal(supervisor.Id, closedShift.HandedOverToUserId);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        /// <summary>
        /// Expected cash here is the 1000 float plus the 2000 advance, 3000. The counts given at
        /// close must yield a difference of −200, so a shortage shows as a negative difference.
        /// </summary>
        [Fact]
        public async Task Test_Shift_Cash_Shortage_And_Excess_Calculation()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fingerprintService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fingerprintService);
                var userService = new UserService(context);
                var shiftService = new ShiftService(context);

                var operator2 = await userService.GetUserByUsernameAsync("operator2");
                var shift = await shiftService.StartShiftAsync(operator2!.Id, "Counter 2", 1000.00m);

                await shiftService.RecordCollectionAsync(shift.Id, "RoomAdvance", 2000.00m);

                // The handover user Id and name are passed as null, which shows a shift can be
                // closed without naming who takes over the drawer.
                var closedShift = await shiftService.CloseAndHandoverShiftAsync(
                    shift.Id,
                    5,
                    0,
                    3,
                    0,
                    0,
                    0,
                    0,
                    null,
                    null,
                    "₹200 shortage noted due to change mismatch."
                );

                Assert.Equal(-200.00m, closedShift.CashDifference);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }
    }
}
