/*
 * Tests shift cash handling, user administration and role permissions. It first posts forms on a
 * fresh host, then builds ShiftService, BillingService and UserService directly over the host's
 * DbContext. The shift tests follow cash from the opening float through collections, refunds and
 * receipts into the expected drawer total, then check that a handover closes the shift and prints
 * the counted cash. The user tests check password hashing, change and reset rules, status toggling
 * and saving permissions for a role.
 */
using System.Net;
using DALRONO.Core.Entities;
using DALRONO.Infrastructure.Security;
using DALRONO.Services.ShiftManagement;
using DALRONO.Services.UserManagement;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace DALRONO.Tests
{
    public class ShiftUsersPagesTests
    {
        [Fact]
        public async Task Shift_Start_Collect_And_Handover_Prints_The_Counted_Cash()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // Opens a shift with a float of 1000; the query below picks it up as the only open
            // shift.
            await WebTestHost.PostForm(client, "/Shift/Index", "/Shift/StartShift", new() { ["CounterName"] = "Counter 2", ["OpeningCashFloat"] = "1000" });
            var shiftId = host.Db(db => db.UserShifts.Single(s => s.Status == ShiftStatus.Open).Id);
            await WebTestHost.PostForm(client, "/Shift/Index", "/Shift/SimulateTransaction", new() { ["shiftId"] = $"{shiftId}", ["type"] = "RoomAdvance", ["amount"] = "2500" });
            await WebTestHost.PostForm(client, "/Shift/Index", "/Shift/SimulateTransaction", new() { ["shiftId"] = $"{shiftId}", ["type"] = "Refund", ["amount"] = "300" });
            // Expected cash is 1000 float + 2500 advance − 300 refund = 3200.
            Assert.Contains("₹3,200.00", await client.GetStringAsync("/Shift/Index"));

            // The counted notes come to 6×500 + 1×100 + 50 in coins = 3150, which is 50 short of
            // the 3200 expected. The receipt must print the counted 3150.
            var handover = await WebTestHost.PostForm(client, $"/Shift/Handover/{shiftId}", "/Shift/ProcessHandover", new()
            { ["ShiftId"] = $"{shiftId}", ["Count500"] = "6", ["Count100"] = "1", ["CountCoins"] = "50", ["HandedOverToUserId"] = "2", ["WitnessName"] = "Ramesh" });
            Assert.Equal($"/Shift/HandoverReceipt/{shiftId}", handover.Headers.Location!.OriginalString);
            var receipt = await client.GetStringAsync(handover.Headers.Location.OriginalString);
            Assert.Contains("3,150.00", receipt);
            Assert.Contains("Ramesh", receipt);
            // Processing the handover sets the shift to Closed.
            Assert.Equal(ShiftStatus.Closed, host.Db(db => db.UserShifts.Find(shiftId)!.Status));
        }

        [Fact]
        public async Task Cash_Receipt_Counts_Into_The_Started_Shift()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            await WebTestHost.PostForm(client, "/Shift/Index", "/Shift/StartShift", new() { ["CounterName"] = "Counter 1", ["OpeningCashFloat"] = "200" });
            // The receipt is posted while the shift is open, so its 2500 must add to that shift's
            // expected cash.
            await WebTestHost.PostForm(client, "/Billing/CreateReceipt?headType=ShopRent", "/Billing/CreateReceipt", new()
            { ["PrimaryHeadType"] = "4", ["PayerName"] = "Shop 3", ["PaymentMode"] = "1", ["LineItems[0].Particulars"] = "Rent", ["LineItems[0].Amount"] = "2500" });
            // 200 float + 2500 receipt = 2700 in the drawer.
            Assert.Equal(2700m, host.Db(db => db.UserShifts.Single().ExpectedCashInDrawer));
        }

        [Fact]
        public async Task Users_Add_Change_Password_Reset_Toggle_And_Rights()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // The user is saved as "Clerk7" but found as "clerk7" below, so the stored username is
            // lowercase.
            await WebTestHost.PostForm(client, "/Users/Index", "/Users/SaveUser", new()
            { ["Username"] = "Clerk7", ["FullName"] = "Asha Clerk", ["RoleId"] = "3", ["IsActive"] = "true", ["Password"] = "Clerk@123" });
            var clerk = host.Db(db => db.Users.Single(u => u.Username == "clerk7"));
            // The stored hash and salt must verify against the plain password that was posted.
            Assert.True(PasswordHasher.VerifyPassword("Clerk@123", clerk.PasswordHash, clerk.PasswordSalt));

            var change = new Dictionary<string, string> { ["Username"] = "clerk7", ["CurrentPassword"] = "wrong", ["NewPassword"] = "N3w@pass", ["ConfirmPassword"] = "N3w@pass" };
            // new(change) posts a copy, so the wrong-password attempt is unaffected when
            // CurrentPassword is changed later.
            var refused = await WebTestHost.PostForm(client, "/Users/ChangePassword", "/Users/ChangePassword", new(change));
            Assert.Contains("Current password is incorrect.", await refused.Content.ReadAsStringAsync());
            change["CurrentPassword"] = "Clerk@123";
            // The reply is HTML-decoded before the search, so an encoded character in the message
            // does not break the match.
            Assert.Contains("changed successfully", WebUtility.HtmlDecode(await (await WebTestHost.PostForm(client, "/Users/ChangePassword", "/Users/ChangePassword", change)).Content.ReadAsStringAsync()));

            // An admin reset followed by a status toggle. The user is then reloaded, because clerk
            // is a snapshot taken before these posts.
            await WebTestHost.PostForm(client, "/Users/Index", "/Users/ResetPassword", new() { ["TargetUserId"] = $"{clerk.Id}", ["NewPassword"] = "Reset@1", ["ConfirmPassword"] = "Reset@1" });
            await WebTestHost.PostForm(client, "/Users/Index", $"/Users/ToggleStatus/{clerk.Id}", new());
            clerk = host.Db(db => db.Users.Single(u => u.Id == clerk.Id));
            Assert.True(PasswordHasher.VerifyPassword("Reset@1", clerk.PasswordHash, clerk.PasswordSalt));
            Assert.False(clerk.IsActive);

            // Sends a single GuestReg row for role 3. Assert.Single below shows role 3 ends up
            // with exactly that row, with the posted flags.
            await WebTestHost.PostForm(client, "/Users/RolePermissions?roleId=3", "/Users/UpdatePermissions", new()
            { ["roleId"] = "3", ["permissions[0].ModuleName"] = "GuestReg", ["permissions[0].CanView"] = "true", ["permissions[0].CanCreate"] = "false", ["permissions[0].CanEdit"] = "false", ["permissions[0].CanDelete"] = "true" });
            var rights = host.Db(db => db.RolePermissions.Where(p => p.RoleId == 3).ToList());
            Assert.True(Assert.Single(rights).CanDelete);
            Assert.False(rights[0].CanCreate);
            Assert.Contains("GuestReg", await client.GetStringAsync("/Users/RolePermissions?roleId=3"));
        }

        [Fact]
        public async Task Rules_One_Active_Shift_Per_User_And_Only_Admins_Reset_Passwords()
        {
            using var host = new WebTestHost();
            await host.DbAsync(async db =>
            {
                var shifts = new ShiftService(db);
                var first = await shifts.StartShiftAsync(3, "Counter 1", 500);
                // A second start for the same user 3 marks the first shift Abandoned and makes the
                // second the active one.
                var second = await shifts.StartShiftAsync(3, "Counter 1", 700);
                Assert.Equal(ShiftStatus.Abandoned, (await db.UserShifts.FindAsync(first.Id))!.Status);
                Assert.Equal(second.Id, (await shifts.GetActiveShiftForUserAsync(3))!.Id);
                // Collections cannot be recorded against the abandoned shift.
                await Assert.ThrowsAsync<InvalidOperationException>(() => shifts.RecordCollectionAsync(first.Id, "ShopRent", 100));
                // A cash settlement receipt counts as a room settlement in the shift.
                var billing = new DALRONO.Services.BillingManagement.BillingService(db, new DALRONO.Services.FinancialYearManagement.FinancialYearService(db), shifts);
                // The receipt is tied to the second shift, so its 400 goes to that shift's room
                // settlement total.
                await billing.IssueReceiptAsync("Guest", null, null, BillingHeadType.RoomRentSettlement, PaymentMode.Cash, null, new() { new ReceiptLineItem { Particulars = "Stay", Amount = 400 } }, 3, second.Id);
                Assert.Equal(400m, (await db.UserShifts.FindAsync(second.Id))!.TotalRoomSettlementCollected);

                var users = new UserService(db);
                var op1 = await db.Users.SingleAsync(u => u.Username == "operator1");
                var admin = await db.Users.SingleAsync(u => u.Username == "admin");
                // operator1 may not reset the admin's password.
                Assert.False((await users.ResetUserPasswordAsync(admin.Id, "Taken@1", op1.Id)).Success);
                // Even an admin reset fails for the password "abc".
                Assert.False((await users.ResetUserPasswordAsync(op1.Id, "abc", admin.Id)).Success);
                Assert.True((await users.ResetUserPasswordAsync(op1.Id, "Fresh@1", admin.Id)).Success);
                // After a valid reset by the admin, operator1 can log in with the new password.
                Assert.True((await users.AuthenticateAsync("operator1", "Fresh@1")).Success);
            });
        }
    }
}
