/*
 * Covers stock and the police register. Stock is tested through pages and through
 * IStockAndAuditService: category and low-stock filters, adding, editing and deleting items,
 * inward, issue and write-off movements with quantity checks, history filters, and archiving on
 * delete. The police register is filled by registering guests and checking rooms in through the
 * guest and stay services, then read back through filtered pages and a CSV export. The quantities
 * in the comments are the stock present on a new host, for example the 8 bulbs with an alert level
 * of 10.
 */
using System.Net;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DALRONO.Tests
{
    public class StockPagesTests
    {
        /// <summary>
        /// Finds an item id by item code; Single throws if the code is missing.
        /// </summary>
        private static int ItemId(WebTestHost host, string code) => host.Db(db => db.StockItems.Single(i => i.ItemCode == code).Id);

        [Fact]
        public async Task Index_Lists_Items_By_Category_And_Low_Stock()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // The category filter must keep the electrical bulb and leave out the blanket.
            var electrical = await client.GetStringAsync("/Stock/Index?category=ElectricalAndSanitary");
            var low = await client.GetStringAsync("/Stock/Index?lowStockOnly=true");
            Assert.Contains("STK_BLNK_01", await client.GetStringAsync("/Stock/Index"));
            Assert.Contains("STK_BULB_09W", electrical);
            Assert.DoesNotContain("STK_BLNK_01", electrical);
            Assert.Contains("STK_BULB_09W", low); // 8 on hand, alert at 10
            // The phenyl item is above its alert level, so the low-stock list must leave it out.
            Assert.DoesNotContain("STK_PHENYL_5L", low);
        }

        [Fact]
        public async Task EditItem_Adds_And_Edits_An_Item_And_DeleteItem_Removes_It()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // The new item starts with 12 on hand against an alert level of 30, so it counts as
            // low stock at once.
            var add = await WebTestHost.PostForm(client, "/Stock/EditItem", "/Stock/EditItem", new() { ["ItemCode"] = "STK_SOAP", ["ItemName"] = "Soap", ["ItemNameHindi"] = "साबुन", ["Category"] = "3", ["CurrentStockQuantity"] = "12", ["MinimumAlertQuantity"] = "30" });
            Assert.Equal(HttpStatusCode.Redirect, add.StatusCode);
            var id = ItemId(host, "STK_SOAP");
            // An edit changes neither the code nor the stock on hand.
            await WebTestHost.PostForm(client, $"/Stock/EditItem/{id}", "/Stock/EditItem", new() { ["Id"] = $"{id}", ["ItemCode"] = "X", ["ItemName"] = "Bath Soap", ["ItemNameHindi"] = "साबुन", ["Category"] = "3", ["CurrentStockQuantity"] = "99", ["MinimumAlertQuantity"] = "30" });
            // The stored item keeps its original code and 12 on hand, though the edit posted "X"
            // and 99.
            var soap = host.Db(db => db.StockItems.Single(i => i.Id == id));
            Assert.Equal(("STK_SOAP", "Bath Soap", 12), (soap.ItemCode, soap.ItemName, soap.CurrentStockQuantity));
            // 12 on hand is below the alert level of 30, so the renamed item appears in the
            // low-stock list.
            Assert.Contains("Bath Soap", await client.GetStringAsync("/Stock/Index?lowStockOnly=true"));
            await WebTestHost.PostForm(client, "/Stock/Index", "/Stock/DeleteItem", new() { ["id"] = $"{id}" });
            // This item has no movements, so deleting it removes the row entirely.
            Assert.False(host.Db(db => db.StockItems.Any(i => i.Id == id)));
        }

        [Fact]
        public async Task Inward_And_Issue_Move_Stock_Refuse_An_Issue_Above_Stock_And_Show_In_History()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            var id = ItemId(host, "STK_BULB_09W");
            // 8 on hand + 10 inward = 18. Issuing 5 leaves 13, so asking for 14 is refused and the
            // stock stays at 13.
            await WebTestHost.PostForm(client, "/Stock/Inward", "/Stock/Inward", new() { ["StockItemId"] = $"{id}", ["Quantity"] = "10", ["SourceOrVendorName"] = "Sharma Electricals" });
            await WebTestHost.PostForm(client, "/Stock/Issue", "/Stock/Issue", new() { ["StockItemId"] = $"{id}", ["Quantity"] = "5", ["TargetRoomOrDepartment"] = "Room 101" });
            var refused = await WebTestHost.PostForm(client, "/Stock/Issue", "/Stock/Issue", new() { ["StockItemId"] = $"{id}", ["Quantity"] = "14" });
            Assert.Contains("Insufficient inventory. Available: 13", await refused.Content.ReadAsStringAsync());
            Assert.Equal(13, host.Db(db => db.StockItems.Single(i => i.Id == id).CurrentStockQuantity));
            // The type=Issue filter shows the issue's target but not the inward vendor; without
            // the filter, both appear.
            var issues = await client.GetStringAsync($"/Stock/History?stockItemId={id}&type=Issue");
            Assert.Contains("Room 101", issues);
            Assert.DoesNotContain("Sharma Electricals", issues);
            Assert.Contains("Sharma Electricals", await client.GetStringAsync($"/Stock/History?stockItemId={id}"));
            // Another item's history must not show this item's issue.
            Assert.DoesNotContain("Room 101", await client.GetStringAsync($"/Stock/History?stockItemId={ItemId(host, "STK_BLNK_01")}"));
        }

        [Fact]
        public async Task PoliceRegister_Lists_Guests_By_Dates_And_Nationality_And_Exports_Csv()
        {
            using var host = new WebTestHost();
            using (var scope = host.Services.CreateScope())
            {
                var guests = scope.ServiceProvider.GetRequiredService<IGuestService>();
                // The main guest travels with one accompanying member, whose name, relation and
                // age must be listed in the register.
                var reg = new GuestRegistration { ComingFrom = "Ajmer", GoingTo = "Pushkar", PurposeOfVisit = "Darshan", FemaleCount = 1 };
                reg.AccompanyingMembers.Add(new AccompanyingMember { MemberName = "Kamla Verma", RelationToMainGuest = "Wife", Age = 48 });
                reg = await guests.RegisterGuestAsync(reg, new GuestProfile { FullName = "Ramprasad Verma", FatherOrHusbandName = "S", Nationality = "Indian", MobileNumber = "9812345670", IdNumber = "5555", PermanentAddress = "Ajmer" });
                // The family takes two rooms; the register lists both.
                foreach (var room in new[] { 1, 2 })
                    await scope.ServiceProvider.GetRequiredService<IRoomStayService>().CheckInGuestAsync(room, reg.Id, 350, 0, 1, 1, null);
                // The second guest is registered but never checked in, which gives the "Pending"
                // room and "In-House" values checked in the CSV.
                await guests.RegisterGuestAsync(new GuestRegistration { ComingFrom = "Kathmandu", GoingTo = "Haridwar", PurposeOfVisit = "Pilgrimage" },
                    new GuestProfile { FullName = "Bikash Thapa", FatherOrHusbandName = "Hari \"H\" Thapa", Nationality = "Nepali", MobileNumber = "9779800000", IdNumber = "NP12", PermanentAddress = "Pokhara" });
            }
            var client = host.Browser();
            string day(int d) => DateTime.Today.AddDays(d).ToString("yyyy-MM-dd");
            // Filtering on lowercase "nepali" still finds the guest stored as "Nepali", so
            // nationality matches without regard to case.
            var nepali = await client.GetStringAsync($"/Stock/PoliceRegister?fromDate={day(-1)}&toDate={day(0)}&nationality=nepali");
            Assert.Contains("Bikash Thapa", nepali);
            Assert.DoesNotContain("Ramprasad", nepali);
            // Without date parameters the register lists today's registrations.
            var today = await client.GetStringAsync("/Stock/PoliceRegister");
            Assert.Contains("Kamla Verma (Wife, Age: 48)", today);
            Assert.Contains("Accompanying members: <strong>1</strong>", today);
            // A range that covers only yesterday leaves out guests registered today.
            Assert.DoesNotContain("Thapa", await client.GetStringAsync($"/Stock/PoliceRegister?fromDate={day(-1)}&toDate={day(-1)}"));

            var csv = await client.GetAsync($"/Stock/ExportPoliceCsv?fromDate={day(0)}&toDate={day(0)}");
            Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
            // A header line plus one line for each of the two guests gives three lines.
            var lines = (await csv.Content.ReadAsStringAsync()).Trim().Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("1,", lines[1]);
            // Rooms 1 and 2 show as "101, 102" in one quoted field, because the value contains a
            // comma.
            Assert.Contains("\"101, 102\"", lines[1]);
            // Inner quotes doubled; no vehicle, room or checkout yet.
            Assert.Contains("\"Hari \"\"H\"\" Thapa\"", lines[2]);
            // The pattern is a dash, the count 1, an empty quoted field, then "Pending".
            Assert.Contains("\"-\",1,\"\",\"Pending\"", lines[2]);
            // TrimEnd removes a carriage return that Split('\n') leaves behind when lines end in
            // \r\n.
            Assert.EndsWith("\"In-House\"", lines[2].TrimEnd());
        }

        [Fact]
        public async Task WriteOff_To_The_Alert_Level_Makes_The_Item_Low_And_Writing_Off_More_Than_On_Hand_Is_Refused()
        {
            using var host = new WebTestHost();
            using var scope = host.Services.CreateScope();
            var stock = scope.ServiceProvider.GetRequiredService<IStockAndAuditService>();
            var id = ItemId(host, "STK_BLNK_01"); // 120 on hand, alert at 20, 450 each
            // Writing off 121 when 120 are on hand is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => stock.RecordStockWriteOffAsync(id, 121, "torn", 1));
            // Writing off 100 leaves 20, equal to the alert level, so the item counts as low. The
            // remarks are trimmed, and the total is 100 × 450 = 45000.
            var txn = await stock.RecordStockWriteOffAsync(id, 100, " torn ", 1);
            Assert.Equal((StockTransactionType.WriteOff, "torn", 45000m), (txn.TransactionType, txn.Remarks, txn.TotalAmount));
            Assert.Contains(await stock.GetStockItemsAsync(lowStockOnly: true), i => i.Id == id);
            // There are two low-stock alerts: this item and the bulb at 8 against 10.
            Assert.Equal(2, (await stock.GetStockSummaryAsync()).LowStockAlertsCount);
        }

        [Fact]
        public async Task Deleting_An_Item_With_Movements_Archives_It_And_Keeps_Its_History()
        {
            using var host = new WebTestHost();
            using var scope = host.Services.CreateScope();
            var stock = scope.ServiceProvider.GetRequiredService<IStockAndAuditService>();
            var id = ItemId(host, "STK_BULB_09W");
            await stock.RecordStockOutwardAsync(id, 8, "Room 5", "Staff", null, 1); // all 8 on hand may go
            // Deleting an item that has a movement still succeeds, but the item is hidden from the
            // list instead of removed.
            Assert.True((await stock.DeleteStockItemAsync(id)).Success);
            Assert.DoesNotContain(await stock.GetStockItemsAsync(), i => i.Id == id);
            // The archived item's one outward movement stays in its history.
            Assert.Single(await stock.GetStockTransactionsAsync(id));
            Assert.Equal(3, (await stock.GetStockSummaryAsync()).TotalItemsCount);
            // An unknown id gives an unsuccessful result, not an exception.
            Assert.False((await stock.DeleteStockItemAsync(9999)).Success);
        }
    }
}
