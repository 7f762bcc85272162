/*
 * Drives the reservation pages through a browser client and, in the last four tests, calls the
 * reservation service directly inside a DI scope. The helpers build dates relative to today, look
 * up room ids by room number, and fill in the shared booking form fields before posting to the
 * create action, so each test supplies only its category-specific fields. Each test starts its own
 * WebTestHost. The assertions assume a new host has no reservations, which is why booking id 1 and
 * Single() on reservations hold. Web tests check the HTML or the redirect location, then read the
 * database through host.Db to confirm what was stored.
 */
using System.Text.Json;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DALRONO.Tests;

public class ReservationPagesTests
{
    /// <summary>
    /// DateTime.Today has no time part, so D(10) to D(12) is exactly two days whatever time the
    /// tests run.
    /// </summary>
    static DateTime D(int d) => DateTime.Today.AddDays(d);
    /// <summary>
    /// The yyyy-MM-dd text is the date form used in every query string and form post here, for
    /// example Day(3) for three days after today.
    /// </summary>
    static string Day(int d) => D(d).ToString("yyyy-MM-dd");
    /// <summary>
    /// Returns the id as a string, ready for a form field; Single throws if no room or more than
    /// one room has that number.
    /// </summary>
    static string RoomId(WebTestHost host, string no) => host.Db(db => db.Rooms.Single(r => r.RoomNumber == no).Id).ToString();

    /// <summary>
    /// Book writes into the caller's dictionary and overwrites any of these keys. Every booking it
    /// makes runs from day 3 to day 5, so bookings within one test overlap. The contact number is
    /// the same as the mobile number of the guest added in the first test.
    /// </summary>
    static Task<HttpResponseMessage> Book(HttpClient client, string category, Dictionary<string, string> f)
    {
        f["Category"] = category; f["OrganizerName"] = "Meera Sharma"; f["ContactNumber"] = "9811122233"; f["EventOrPurposeName"] = "Visit";
        f["CheckInDate"] = Day(3); f["CheckOutDate"] = Day(5);
        // The category goes both into the create page's query string and into the posted Category
        // field.
        return WebTestHost.PostForm(client, "/Reservation/Create?category=" + category, "/Reservation/Create", f);
    }

    /// <summary>
    /// The service and the DbContext come from one scope. The scope and the host are disposed when
    /// run completes.
    /// </summary>
    static async Task Svc(Func<IReservationService, DALRONODbContext, Task> run)
    {
        using var host = new WebTestHost();
        using var scope = host.Services.CreateScope();
        await run(scope.ServiceProvider.GetRequiredService<IReservationService>(), scope.ServiceProvider.GetRequiredService<DALRONODbContext>());
    }

    /// <summary>
    /// A hall id makes the booking a FunctionHall booking; without one it is an AdvanceRoom
    /// booking. For example, New(10, 12) checks in ten days from today and checks out two days
    /// later.
    /// </summary>
    static ReservationBooking New(int from, int to, int? hallId = null) => new()
    {
        Category = hallId.HasValue ? BookingCategory.FunctionHall : BookingCategory.AdvanceRoom, HallId = hallId, OrganizerName = "Ravi",
        CheckInDate = D(from), CheckOutDate = D(to)
    };

    [Fact]
    public async Task Create_Books_Rooms_For_A_Searched_Guest()
    {
        using var host = new WebTestHost();
        var client = host.Browser();
        host.Db(db => db.GuestProfiles.Add(new GuestProfile { FullName = "Meera Sharma", MobileNumber = "9811122233", IdNumber = "VTR77" }).Context.SaveChanges());
        // The search endpoint returns camelCase JSON. Id 1 shows the profile just added is the
        // first guest stored.
        Assert.Contains("\"id\":1,\"fullName\":\"Meera Sharma\"", await client.GetStringAsync("/Guest/SearchGuestsAjax?query=meera"));
        // The create page must carry the script that keeps found guests in a map keyed by id.
        Assert.Contains("foundGuestsMap[g.id] = g;", await client.GetStringAsync("/Reservation/Create"));

        var saved = await Book(client, "AdvanceRoom", new() { ["SelectedRoomIds[0]"] = RoomId(host, "101") });
        // Following the post's redirect leads to a page that must show the stored booking number
        // and the room label with its type.
        var html = await client.GetStringAsync(saved.Headers.Location!.OriginalString);
        Assert.Contains(host.Db(db => db.Reservations.Single().BookingNumberFormatted), html);
        Assert.Contains("Room 101 (Standard Non-AC)", html);
    }

    [Fact]
    public async Task Create_Books_An_Offered_Hall_And_A_Govt_Quota()
    {
        using var host = new WebTestHost();
        var client = host.Browser();
        var url = $"/Reservation/GetAvailableHallsAjax?fromDate={Day(3)}&toDate={Day(5)}";
        // Takes the first hall offered for days 3 to 5; the test also requires that hall's rate to
        // be above zero.
        var hall = JsonDocument.Parse(await client.GetStringAsync(url)).RootElement[0];
        Assert.True(hall.GetProperty("standardRatePerDay").GetDecimal() > 0);
        var id = hall.GetProperty("id").GetInt32();
        // A FunctionHall post with no HallId must re-render the form with the validation message
        // instead of redirecting.
        Assert.Contains("Please select a Function Hall", await (await Book(client, "FunctionHall", new())).Content.ReadAsStringAsync());
        await Book(client, "FunctionHall", new() { ["HallId"] = id.ToString() });
        // The trailing comma in the pattern keeps id 1 from matching an entry such as "id":10, so
        // only the booked hall has to disappear from the list.
        Assert.DoesNotContain($"\"id\":{id},", await client.GetStringAsync(url));

        // In unallocated mode the govt booking sends no room ids, only a room count, the order
        // number and the exemption flag.
        await Book(client, "GovtProtocol", new() { ["IsUnallocatedMode"] = "true", ["ReservedRoomsCount"] = "2", ["GovtAuthorityOrderNumber"] = "DC/42", ["IsTariffExemptedByGovt"] = "true" });
        var govt = host.Db(db => db.Reservations.Single(r => r.Category == BookingCategory.GovtProtocol));
        Assert.Equal(("DC/42", 2, true), (govt.GovtAuthorityOrderNumber, govt.ReservedRoomsCount, govt.IsTariffExemptedByGovt));
    }

    [Fact]
    public async Task Index_Filters_And_CheckAvailability_Shows_Bookings()
    {
        using var host = new WebTestHost();
        var client = host.Browser();
        await Book(client, "AdvanceRoom", new() { ["SelectedRoomIds[0]"] = RoomId(host, "102") });
        var number = host.Db(db => db.Reservations.Single().BookingNumberFormatted);
        // Category and status filters combined must still list the confirmed room booking.
        Assert.Contains(number, await client.GetStringAsync("/Reservation/Index?category=AdvanceRoom&status=Confirmed"));
        Assert.DoesNotContain(number, await client.GetStringAsync("/Reservation/Index?category=FunctionHall"));
        // The booking ends on day 5, so a fromDate ten days out must leave it out.
        Assert.DoesNotContain(number, await client.GetStringAsync($"/Reservation/Index?fromDate={Day(10)}"));
        // Days 4 to 6 overlap the day 3 to 5 booking on day 4, so the room is shown as booked
        // under that number.
        Assert.Contains("Booked: " + number, await client.GetStringAsync($"/Reservation/CheckAvailability?fromDate={Day(4)}&toDate={Day(6)}"));
    }

    [Fact]
    public async Task Cancel_With_Reason_And_MarkCheckedIn_Go_To_CheckIn()
    {
        using var host = new WebTestHost();
        var client = host.Browser();
        await Book(client, "AdvanceRoom", new() { ["SelectedRoomIds[0]"] = RoomId(host, "103") });
        // The only booking has id 1. MarkCheckedIn answers with a redirect to check-in that
        // carries the booked room and the booking id.
        var go = await client.GetAsync("/Reservation/MarkCheckedIn/1");
        Assert.Equal($"/RoomStay/CheckIn?roomId={RoomId(host, "103")}&bookingId=1", go.Headers.Location!.OriginalString);

        // The reason is posted as a form field and must be stored on the booking and shown in the
        // cancelled list.
        await WebTestHost.PostForm(client, "/Reservation/Index", "/Reservation/Cancel/1", new() { ["reason"] = "Plans changed" });
        var b = host.Db(db => db.Reservations.Single());
        Assert.Equal((ReservationStatus.Cancelled, "Plans changed"), (b.Status, b.CancellationReason));
        Assert.Contains("Plans changed", await client.GetStringAsync("/Reservation/Index?status=Cancelled"));
    }

    [Fact]
    public async Task Checking_In_One_Room_Of_A_Booking_Leaves_The_Other_Free()
    {
        using var host = new WebTestHost();
        var client = host.Browser();
        using var scope = host.Services.CreateScope();
        // The check-in posts need a guest registration id, so a guest is registered through the
        // service first.
        var reg = await scope.ServiceProvider.GetRequiredService<IGuestService>().RegisterGuestAsync(new GuestRegistration(), new GuestProfile { FullName = "Meera Sharma", MobileNumber = "9811122233", IdNumber = "VTR77" });
        await Book(client, "AdvanceRoom", new() { ["SelectedRoomIds[0]"] = RoomId(host, "101"), ["SelectedRoomIds[1]"] = RoomId(host, "102") });
        // Both rooms are checked in one at a time against reservation 1. Two stays in total show
        // that the first check-in did not block the second room of the same booking.
        foreach (var no in new[] { "101", "102" })
            await WebTestHost.PostForm(client, "/RoomStay", "/RoomStay/CheckIn", new()
            { ["RoomId"] = RoomId(host, no), ["RoomNumber"] = no, ["RoomTypeName"] = "x", ["ReservationId"] = "1", ["GuestRegistrationId"] = $"{reg.Id}", ["AdvanceDeposit"] = "350" });
        Assert.Equal(2, host.Db(db => db.RoomStays.Count()));
    }

    [Fact]
    public async Task Halls_Are_Added_And_Edited()
    {
        using var host = new WebTestHost();
        var client = host.Browser();
        // With no Id field the post adds a hall; its room count before the edit is recorded next.
        var f = new Dictionary<string, string> { ["HallName"] = "Yagyashala Lawn", ["HallNameHindi"] = "Lawn", ["Location"] = "Garden", ["StandardRatePerDay"] = "8000" };
        await WebTestHost.PostForm(client, "/Reservation/EditHall", "/Reservation/EditHall", f);
        var (hall, rooms) = host.Db(db => (db.Halls.Single(h => h.HallName == "Yagyashala Lawn"), db.Rooms.Count()));
        // The edit page must carry the hall's linked room id as a hidden RoomId field, so a later
        // save keeps the link.
        Assert.Contains($"name=\"RoomId\" value=\"{hall.RoomId}\"", await client.GetStringAsync($"/Reservation/EditHall/{hall.Id}"));

        // The second post sends Id and RoomId, so it edits the hall. An unchanged room count shows
        // the edit created no extra room.
        f["Id"] = hall.Id.ToString(); f["RoomId"] = hall.RoomId.ToString()!; f["StandardRatePerDay"] = "9000";
        await WebTestHost.PostForm(client, $"/Reservation/EditHall/{hall.Id}", "/Reservation/EditHall", f);
        Assert.Equal((9000m, rooms), host.Db(db => (db.Halls.Find(hall.Id)!.StandardRatePerDay, db.Rooms.Count())));
        // The hall list shows the rate with thousands separators and two decimals.
        Assert.Contains("9,000.00", await client.GetStringAsync("/Reservation/Halls"));
    }

    [Fact]
    public async Task Overlapping_Rooms_Refused_Until_Cancelled_Numbers_Follow_Year()
    {
        await Svc(async (s, db) =>
        {
            var room = db.Rooms.Single(r => r.RoomNumber == "201").Id;
            var first = await s.CreateReservationAsync(New(10, 12), new() { room });
            var next = await s.CreateReservationAsync(New(12, 14), new() { room }); // starts on the day the first ends
            // The active year code with "FY" and spaces removed forms the middle of the number;
            // the second booking gets sequence 0002.
            var code = db.FinancialYears.Single(f => f.IsActive).YearCode.Replace("FY", "").Replace(" ", "");
            Assert.Equal($"DALRONO-RES-{code}-0002", next.BookingNumberFormatted);
            // Days 11 to 13 overlap the first booking on day 11, so the service throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => s.CreateReservationAsync(New(11, 13), new() { room }));

            // Cancelling the first booking frees days 10 to 12, so the same range can be booked
            // again right after.
            await s.CancelReservationAsync(first.Id, "Plans changed", 1);
            await s.CreateReservationAsync(New(10, 12), new() { room });
        });
    }

    [Fact]
    public async Task Hall_Booking_Blocks_Hall_And_Its_Room_Until_Cancelled()
    {
        await Svc(async (s, db) =>
        {
            // Picks a hall that is linked to a room, so booking the hall can be checked against
            // that room's availability too.
            var hall = (await s.GetHallsAsync()).First(h => h.RoomId.HasValue);
            var booking = await s.CreateReservationAsync(New(20, 22, hall.Id));
            // Free asks about days 21 to 23, which overlap the day 20 to 22 hall booking on day
            // 21. It returns (hall available, linked room available).
            async Task<(bool, bool)> Free() => ((await s.CheckHallsAvailabilityAsync(D(21), D(23))).Single(h => h.Hall.Id == hall.Id).IsAvailable,
                (await s.CheckRoomsAvailabilityAsync(D(21), D(23))).Single(r => r.Room.Id == hall.RoomId).IsAvailable);
            Assert.Equal((false, false), await Free());
            // A room-only booking of the hall's own room is refused while the hall booking stands.
            await Assert.ThrowsAsync<InvalidOperationException>(() => s.CreateReservationAsync(New(21, 23), new() { hall.RoomId!.Value }));

            await s.CancelReservationAsync(booking.Id, "Postponed", 1);
            Assert.Equal((true, true), await Free());
        });
    }

    [Fact]
    public async Task Function_Hall_Room_Becomes_One_Hall()
    {
        await Svc(async (s, db) =>
        {
            // Adds a room flagged as a function hall; its remarks and daily rate must come out as
            // the hall's name and standard rate.
            var room = db.Rooms.Add(new Room { RoomNumber = "L1", RoomTypeId = 1, IsFunctionHall = true, Remarks = "Open Lawn", CurrentRatePerDay = 4000 }).Entity;
            await db.SaveChangesAsync();
            // GetHallsAsync is called twice. Single on the second result shows the room still maps
            // to exactly one hall, with no duplicate.
            await s.GetHallsAsync();
            Assert.Equal(("Open Lawn", 4000m), (await s.GetHallsAsync()).Where(h => h.RoomId == room.Id).Select(h => (h.HallName, h.StandardRatePerDay)).Single());
        });
    }
}
