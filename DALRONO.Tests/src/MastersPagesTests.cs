/*
 * Drives the Masters and FinancialYear pages through a browser client, posting multipart forms as
 * the pages do. Send scrapes a request verification token from the FinancialYear page before each
 * post and returns the URL-decoded redirect, so tests can match result messages as plain text.
 * Tests also read rows through host.Db to check what each post stored.
 */
using System.Net;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using DALRONO.Core.Entities;
using Xunit;

namespace DALRONO.Tests;

/// <summary>Masters, global rates and financial years through the running program's pages.</summary>
public class MastersPagesTests
{
    static async Task<string> Send(HttpClient c, string action, MultipartFormDataContent form)
    {
        // The token is read fresh from the hidden field on each call and added under
        // __RequestVerificationToken.
        form.Add(new StringContent(Regex.Match(await c.GetStringAsync("/FinancialYear"), "RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)").Groups[1].Value), "__RequestVerificationToken");
        // A bare action name gets the /Masters/ prefix; a path starting with / is used as given.
        var response = await c.PostAsync(action.StartsWith('/') ? action : "/Masters/" + action, form);
        // With no Location header the status code's name is returned, so a non-redirect still
        // yields text to assert on.
        return WebUtility.UrlDecode(response.Headers.Location?.ToString() ?? response.StatusCode.ToString());
    }

    /// <summary>Posts a form as a page does; returns the decoded redirect.</summary>
    static Task<string> Post(HttpClient c, string action, params string[] kv)
    {
        var form = new MultipartFormDataContent();
        // kv holds alternating field names and values, so it needs an even count.
        for (int i = 0; i < kv.Length; i += 2) form.Add(new StringContent(kv[i + 1]), kv[i]);
        return Send(c, action, form);
    }

    [Fact]
    public async Task Room_Types_Rooms_Charges_And_Shops_Are_Added_Edited_And_Deleted()
    {
        using var host = new WebTestHost();
        var c = host.Browser();
        Assert.Contains("saved", await Post(c, "SaveRoomType", "Name", "VIP", "BaseRatePerDay", "1500"));
        // Appending "" turns the numeric id into the string the form expects.
        var type = host.Db(db => db.RoomTypes.Single(t => t.Name == "VIP").Id) + "";
        await Post(c, "SaveRoomType", "Id", type, "Name", "VIP Suite", "BaseRatePerDay", "1600");
        await Post(c, "SaveRoom", "RoomNumber", "501", "RoomTypeId", type, "CurrentRatePerDay", "0"); // takes the base rate
        // The room posted with rate 0 holds 1600, the base rate after the type's edit.
        var id = host.Db(db => db.Rooms.Single(r => r.RoomNumber == "501" && r.CurrentRatePerDay == 1600m).Id) + "";
        // Status 2 is stored as Occupied.
        await Post(c, "SaveRoom", "Id", id, "RoomNumber", "501A", "RoomTypeId", type, "CurrentRatePerDay", "1700", "Status", "2");
        Assert.True(host.Db(db => db.Rooms.Any(r => r.RoomNumber == "501A" && r.CurrentRatePerDay == 1700m && r.Status == RoomStatus.Occupied)));
        // The edit form posts the room's status back, so an occupied room stays occupied.
        Assert.Contains("data-status=\"2\"", await c.GetStringAsync("/Masters"));
        // Deletion is refused while the type has a room and while the room is occupied; once
        // vacant, the room goes first and then its type.
        Assert.Contains("Cannot delete Room Type", await Post(c, "DeleteRoomType", "id", type));
        Assert.Contains("Cannot delete room", await Post(c, "DeleteRoom", "id", id));
        host.Db(db => { db.Rooms.Find(int.Parse(id))!.Status = RoomStatus.Vacant; return db.SaveChanges(); });
        Assert.Contains("removed", await Post(c, "DeleteRoom", "id", id));
        Assert.Contains("removed", await Post(c, "DeleteRoomType", "id", type));

        // The code " tv " is stored trimmed and upper-cased as TV.
        await Post(c, "SaveCharge", "ChargeCode", " tv ", "ChargeName", "Television");
        Assert.Contains("removed", await Post(c, "DeleteCharge", "id", host.Db(db => db.AdditionalCharges.Single(x => x.ChargeCode == "TV").Id) + ""));
        await Post(c, "SaveShop", "ShopNumber", "S-9", "ShopName", "Tea", "TenantName", "Ram");
        Assert.Contains("removed", await Post(c, "DeleteShop", "id", host.Db(db => db.Shops.Single(s => s.ShopNumber == "S-9").Id) + ""));
    }

    [Fact]
    public async Task Delete_Selected_And_All_Rooms_Skip_Occupied_Ones()
    {
        using var host = new WebTestHost();
        var c = host.Browser();
        var occupied = host.Db(db => { var r = db.Rooms.Single(x => x.RoomNumber == "101"); r.Status = RoomStatus.Occupied; db.SaveChanges(); return r.Id; });
        Assert.Contains("101 is currently occupied", await Post(c, "DeleteSelectedRooms", "roomIds", occupied + ""));
        // The nine counted as deleted include the three hall rooms that are only deactivated.
        Assert.Contains("Deleted 9 room(s). 1 room(s) were preserved", await Post(c, "DeleteAllRooms"));
        // The three function-hall rooms have halls pointing at them: they are deactivated, the others removed.
        Assert.Equal(new[] { "101" }, host.Db(db => db.Rooms.Where(r => r.IsActive).Select(r => r.RoomNumber).ToArray()));
        // Four rows remain: 101, still active, and the three inactive hall rooms.
        Assert.Equal(4, host.Db(db => db.Rooms.Count()));
    }

    [Fact]
    public async Task Room_Template_Downloads_And_A_Filled_Copy_Adds_And_Updates_Rooms()
    {
        using var host = new WebTestHost();
        var c = host.Browser();
        // The template is opened with ClosedXML; the first data row is room 101.
        using var wb = new XLWorkbook(new MemoryStream(await c.GetByteArrayAsync("/Masters/DownloadRoomTemplate")));
        var ws = wb.Worksheet("Rooms");
        ws.Cell(2, 6).Value = 999; // room 101
        // Row 8 adds room 601 under a type name not seen before, which the upload creates.
        ws.Cell(8, 1).Value = "601"; ws.Cell(8, 2).Value = "Penthouse";
        var filled = new MemoryStream(); wb.SaveAs(filled);
        // Sends the workbook as the excelFile field of a multipart post.
        Task<string> Upload(byte[] bytes) => Send(c, "UploadRoomsExcel", new() { { new ByteArrayContent(bytes), "excelFile", "rooms.xlsx" } });
        // 101, 102, 201 and 202 exist; 301, D-01 and 601 are new.
        Assert.Contains("3 new rooms added, 4 rooms updated", await Upload(filled.ToArray()));
        Assert.True(host.Db(db => db.Rooms.Any(r => r.RoomNumber == "101" && r.CurrentRatePerDay == 999m)));
        Assert.True(host.Db(db => db.Rooms.Any(r => r.RoomNumber == "601" && r.RoomType!.Name == "Penthouse")));
        // Bytes that are not a workbook end in an error redirect instead of a failure.
        Assert.Contains("error=Error reading Excel file", await Upload(new byte[] { 1, 2, 3 }));
    }

    [Fact]
    public async Task Shop_Tenant_Checks_Out_Is_Reassigned_And_History_Matches_The_Page_Script()
    {
        using var host = new WebTestHost();
        var c = host.Browser();
        var shop = host.Db(db => db.Shops.Single(s => s.ShopNumber == "SHOP-01").Id) + "";
        Assert.Contains("'Ramesh Agarwal' marked as checked-out", await Post(c, "CheckOutShopTenant", "shopId", shop, "checkOutDate", "2026-05-01", "securityDepositRefunded", "20000", "remarks", "keys"));
        Assert.Contains("new tenant 'Shyam'", await Post(c, "ReassignShopTenant", "shopId", shop, "newTenantName", "Shyam", "monthlyRent", "5000", "agreementStartDate", "2026-05-02"));
        var json = await c.GetStringAsync("/Masters/GetShopTenantHistory?shopId=" + shop);
        // The history JSON gives the refunded deposit as a formatted string, 20,000.00.
        Assert.Contains("\"depositRefunded\":\"20,000.00\"", json);
        // Every h.<name> property the Masters page script reads must be a key in the history JSON,
        // so renaming either side fails here.
        foreach (Match m in Regex.Matches(await c.GetStringAsync("/Masters"), @"\bh\.(\w+)"))
            Assert.Contains($"\"{m.Groups[1].Value}\":", json);
    }

    [Fact]
    public async Task Global_Rates_Round_Clamp_Filter_Schedule_And_Record_History()
    {
        using var host = new WebTestHost();
        var c = host.Browser();
        var (nonAc, deluxe) = host.Db(db =>
        {
            // Room 102 is made inactive so the rate updates below pass it by.
            db.Rooms.Single(r => r.RoomNumber == "102").IsActive = false;
            db.SaveChanges();
            return (db.RoomTypes.Single(t => t.Name == "Standard Non-AC").Id + "", db.RoomTypes.Single(t => t.Name == "Deluxe AC").Id + "");
        });
        // A zero adjustment is refused with a message.
        Assert.Contains("non-zero", await Post(c, "ApplyGlobalRateUpdate", "AdjustmentValue", "0"));
        // 350.125 rounds to even; -120% clamps to 0; inactive rooms and other types stay.
        await Post(c, "ApplyGlobalRateUpdate", "AdjustmentType", "FixedAmount", "AdjustmentValue", "0.125", "SpecificRoomTypeId", nonAc);
        // Without an AdjustmentType the value is a percentage: −120% takes Deluxe AC rooms to 0.
        await Post(c, "ApplyGlobalRateUpdate", "AdjustmentValue", "-120", "SpecificRoomTypeId", deluxe);
        // A 10% shop update dated five days ahead is only scheduled: MonthlyRent stays 4500 and
        // PendingMonthlyRent holds 4950.
        Assert.Contains("Scheduled update for 2 shops", await Post(c, "ApplyGlobalRateUpdate", "TargetType", "Shops", "AdjustmentValue", "10", "ApplicableDate", $"{DateTime.Today.AddDays(5):yyyy-MM-dd}"));
        var rates = host.Db(db => db.Rooms.ToDictionary(r => r.RoomNumber, r => r.CurrentRatePerDay));
        // 101 got the Non-AC increase, inactive 102 kept 350, Deluxe 201 fell to 0, and 203, of
        // another type, stays 1200.
        Assert.Equal(new[] { 350.12m, 350m, 0m, 1200m }, new[] { rates["101"], rates["102"], rates["201"], rates["203"] });
        Assert.True(host.Db(db => db.Shops.Any(s => s.MonthlyRent == 4500m && s.PendingMonthlyRent == 4950m)));
        // The history records the fixed-amount update on three rooms; the page is decoded so the
        // rupee sign matches.
        Assert.Contains("Updated 3 rooms by ₹0.125 (Immediate effect)", WebUtility.HtmlDecode(await c.GetStringAsync("/Masters/GlobalRates")));
    }

    [Fact]
    public async Task Financial_Years_Are_Created_Activated_And_Closed_With_One_Active()
    {
        using var host = new WebTestHost();
        var c = host.Browser();
        // An end date before the start date is rejected.
        Assert.Contains("End Date must be greater", await Post(c, "/FinancialYear/Create", "YearCode", "X", "StartDate", "2028-04-01", "EndDate", "2028-03-01"));
        // The year code is stored trimmed, and with SetAsActive false the new year starts
        // inactive.
        await Post(c, "/FinancialYear/Create", "YearCode", " FY 2027-28 ", "StartDate", "2027-04-01", "EndDate", "2028-03-31", "SetAsActive", "false");
        var (old, next) = host.Db(db => (db.FinancialYears.Single(f => f.IsActive).Id + "", db.FinancialYears.Single(f => f.YearCode == "FY 2027-28").Id + ""));
        Assert.Contains("changed successfully", await Post(c, "/FinancialYear/SetActive", "id", next));
        Assert.Contains("marked as Closed", await Post(c, "/FinancialYear/Close", "id", old));
        // A closed year cannot be made active again.
        Assert.Contains("Could not activate", await Post(c, "/FinancialYear/SetActive", "id", old));
        // Posted without SetAsActive, the new year ends up as the only active one, so the
        // previously active year is switched off.
        await Post(c, "/FinancialYear/Create", "YearCode", "FY 2028-29", "StartDate", "2028-04-01", "EndDate", "2029-03-31");
        Assert.Equal(new[] { "FY 2028-29" }, host.Db(db => db.FinancialYears.Where(f => f.IsActive).Select(f => f.YearCode).ToArray()));
    }
}
