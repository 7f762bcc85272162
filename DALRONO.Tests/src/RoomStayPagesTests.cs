/*
 * Tests room-stay flows end to end, driving the web pages through the WebTestHost browser client
 * and some steps through services resolved from a DI scope, then checking results in the database
 * through host.Db. Guest registers a guest and returns the Id that In checks into room 1. Form and
 * Post turn a query-style string into a posted form. Each test builds its own host, so nothing
 * carries between tests. Within a test the steps must run in order, because later ones read the
 * stays, receipts and room statuses that earlier ones wrote.
 */
using System.Text.RegularExpressions;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DALRONO.Tests
{
    public class RoomStayPagesTests
    {
        /// <summary>
        /// GetRequiredService throws when the type is not registered, so a missing service fails
        /// the test at once rather than returning null.
        /// </summary>
        private static T S<T>(IServiceProvider sp) where T : notnull => sp.GetRequiredService<T>();

        /// <summary>
        /// The mobile number ends with the name's length, so "Mohan Sharma" (12 characters) gets
        /// "9876512". The ID number is the name itself, so guests with different names get
        /// different IDs.
        /// </summary>
        private static async Task<long> Guest(IServiceProvider sp, string name = "Mohan Sharma", string vehicle = "None") =>
            (await S<IGuestService>(sp).RegisterGuestAsync(new GuestRegistration { VehicleType = vehicle },
                new GuestProfile { FullName = name, MobileNumber = "98765" + name.Length, IdNumber = name })).Id;

        /// <summary>
        /// Checks the registration into room 1 at a 350 daily rate with a 350 advance, for 1 day,
        /// by user 1, with no shift.
        /// </summary>
        private static Task<RoomStay> In(IServiceProvider sp, long reg) => S<IRoomStayService>(sp).CheckInGuestAsync(1, reg, 350, 350, 1, 1, null);

        /// <summary>
        /// Splits on '&amp;' and then on '=', so values must not contain either character. A field
        /// without '=' fails on p[1], and a repeated key makes ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> Form(string fields) => fields.Split('&').Select(f => f.Split('=')).ToDictionary(p => p[0], p => p[1]);

        private static Task<HttpResponseMessage> Post(HttpClient c, string action, string fields) => WebTestHost.PostForm(c, "/RoomStay", action, Form(fields));

        [Fact]
        public async Task CheckIn_CheckOut_Bill_Undo_And_Room_Status_From_The_Pages()
        {
            using var host = new WebTestHost();
            var c = host.Browser();
            var reg = await Guest(host.Services.CreateScope().ServiceProvider, vehicle: "Two-Wheeler");
            const string room = "RoomId=1&RoomNumber=101&RoomTypeName=x&VehicleType=Two-Wheeler";
            // A registration id of 0 and a zero advance re-render the form with validation
            // messages instead of redirecting.
            var html = await (await Post(c, "/RoomStay/CheckIn", room + "&GuestRegistrationId=0&AdvanceDeposit=0")).Content.ReadAsStringAsync();
            Assert.Contains("Please select a registered guest.", html);
            Assert.Contains("is mandatory", html);

            // 50 off the rate, parking waived, extra bed charged.
            var r = await Post(c, "/RoomStay/CheckIn", room + $"&GuestRegistrationId={reg}&AdvanceDeposit=700&RefundableSecurityDeposit=300&HasExtraBed=true"
                + "&HasSpecialConcession=true&DiscountAmount=50&WaiveParking=true&SanctioningOfficialName=S");
            // A valid check-in redirects back to the board.
            Assert.Equal("/RoomStay", r.Headers.Location!.OriginalString);
            var stay = host.Db(db => db.RoomStays.Include(s => s.ExtraCharges).Single());
            // The agreed rate lands at 300 after the 50 discount. The extra bed is stored as a 100
            // extra charge.
            Assert.Equal((300m, 700m, 300m, 100m), (stay.AgreedDailyRate, stay.AdvancePaid, stay.SecurityDepositAmount, stay.ExtraCharges.Sum(x => x.UnitRate)));
            // The check-in receipt covers advance plus security deposit, 700 + 300 = 1000.
            Assert.Equal(1000m, host.Db(db => db.Receipts.Single(x => x.RoomStayId == stay.Id).TotalAmount));

            // One day: rent 300 + bed 100 + damage 800 - deposits 1000 = 200 to collect.
            r = await Post(c, "/RoomStay/CheckOut", $"StayId={stay.Id}&RoomNumber=101&RoomTypeName=x&GuestName=x&GuestMobile=x&RegNumber=x"
                + "&DamageItems[0].ItemName=Tap&DamageItems[0].PenaltyAmount=800&RoomCheckedBy=S&DamageRemarks=ok");
            // The redirect target is the settlement page, which shows the 200 to collect.
            Assert.Contains("guest</td><td class=\"text-end\">₹200.00", await c.GetStringAsync(r.Headers.Location));
            Assert.Equal(RoomStatus.Cleaning, host.Db(db => db.Rooms.Find(1)!.Status));
            Assert.Contains("<td>Tap</td>", await c.GetStringAsync("/Billing/DamageLedger"));

            // The tempered pattern matches only when no "</tr>" lies between the settlement cell
            // and the undo form, so both must be in the same table row.
            Assert.Matches("RoomRentSettlement</td>((?!</tr>)[\\s\\S])*action=\"/RoomStay/UndoCheckOut\"", await c.GetStringAsync("/Billing"));
            // Another stay's settlement, whose id begins with this one's, is not undone with it.
            int L(string code) => host.Db(db => db.AccountLedgers.Single(l => l.LedgerCode == code).Id);
            // For stay 1 this reference is "SETTLE-STAY-#10", which begins with "SETTLE-STAY-#1".
            var other = await S<IAccountingService>(host.Services.CreateScope().ServiceProvider).CreateSimpleReceiptVoucherAsync("x", L("INC_DONATION"), 10, L("CASH_IN_HAND"),
                $"SETTLE-STAY-#{stay.Id}0", null, $"Checkout settlement for Room 102 (Stay #{stay.Id}0)", 1, null);
            // Undo is posted from the Billing page with a returnUrl, and the redirect must honour
            // it.
            r = await WebTestHost.PostForm(c, "/Billing", "/RoomStay/UndoCheckOut", Form($"stayId={stay.Id}&reason=x&returnUrl=/Billing"));
            Assert.Equal("/Billing", r.Headers.Location!.OriginalString);
            Assert.DoesNotContain("<td>Tap</td>", await c.GetStringAsync("/Billing/DamageLedger"));
            Assert.Equal(RoomStatus.Occupied, host.Db(db => db.Rooms.Find(1)!.Status));
            // The settlement receipt is cancelled rather than deleted, and the unrelated voucher
            // stays active.
            Assert.True(host.Db(db => db.Receipts.Single(x => x.PrimaryHeadType == BillingHeadType.RoomRentSettlement).IsCancelled));
            Assert.False(host.Db(db => db.AccountingVouchers.Find(other.Id)!.IsCancelled));

            // Status value 5 is expected to be stored as Maintenance.
            await Post(c, "/RoomStay/UpdateRoomStatus", "roomId=2&newStatus=5");
            Assert.Equal(RoomStatus.Maintenance, host.Db(db => db.Rooms.Find(2)!.Status));
        }

        [Fact]
        public async Task Boards_Details_Search_Handovers_Extend_And_Shift()
        {
            using var host = new WebTestHost();
            var c = host.Browser();
            var sp = host.Services.CreateScope().ServiceProvider;
            var id = (await In(sp, await Guest(sp))).Id;
            // The empty entry is the board at "/RoomStay" itself. The lowercase search term must
            // still find "Mohan Sharma".
            foreach (var page in new[] { "", "/Today", "/RoomDashboard", "/GuestDetails?roomId=1", $"/ExtendStay?stayId={id}", $"/ShiftRoom?stayId={id}", "/SearchGuestsJson?term=mohan" })
                Assert.Contains("Mohan Sharma", await c.GetStringAsync("/RoomStay" + page));
            // The deposit action redirects to a form that records Billing as the page it came
            // from.
            Assert.Contains("name=\"SourceContext\" value=\"Billing\"", await c.GetStringAsync((await c.GetAsync("/Billing/CollectGuestDeposit")).Headers.Location));

            // Today's arrival, handed over to CheckIn.
            var booking = await S<IReservationService>(sp).CreateReservationAsync(new ReservationBooking
            { OrganizerName = "Kailash", CheckInDate = DateTime.Today, CheckOutDate = DateTime.Today.AddDays(2), TotalDays = 2, AdvanceDepositPaid = 500 }, new() { 5 });
            Assert.Contains("Kailash", await c.GetStringAsync("/RoomStay/Today"));
            // A room booked later in the asked range is not offered as free for it.
            await S<IReservationService>(sp).CreateReservationAsync(new ReservationBooking
            { OrganizerName = "Ravi", CheckInDate = DateTime.Today.AddDays(2), CheckOutDate = DateTime.Today.AddDays(4), TotalDays = 2 }, new() { 6 });
            // The range runs to today + 3, so Ravi's booking from today + 2 overlaps it. 104 must
            // be offered and 202 must not.
            var html = await c.GetStringAsync($"/RoomStay/Today?rangeStart={DateTime.Today:yyyy-MM-dd}&rangeEnd={DateTime.Today.AddDays(3):yyyy-MM-dd}");
            Assert.Contains("<td>104</td>", html);
            Assert.DoesNotContain("<td>202</td>", html);
            // Marking the reservation checked in redirects to a check-in form prefilled with the
            // reservation id, its advance and the organizer as guest name.
            html = await c.GetStringAsync((await c.GetAsync($"/Reservation/MarkCheckedIn/{booking.Id}")).Headers.Location);
            Assert.Contains($"name=\"ReservationId\" value=\"{booking.Id}\"", html);
            Assert.Contains("name=\"AdvanceDeposit\" value=\"500\"", html);
            Assert.Contains("name=\"SelectedGuestName\" value=\"Kailash\"", html);

            Assert.Contains("name=\"CurrentAdvancePaid\" value=\"350", await c.GetStringAsync($"/RoomStay/ExtendStay?stayId={id}"));
            var extend = $"StayId={id}&RoomNumber=101&RoomTypeName=x&GuestName=x&RegNumber=x&AdditionalDays=2&RoomAdvanceDeposit=";
            // 699 is refused and 700 accepted, which is consistent with a minimum of two extra
            // days at the 350 rate.
            Assert.Contains("Minimum Room Advance", await (await Post(c, "/RoomStay/ExtendStay", extend + "699")).Content.ReadAsStringAsync());
            var r = await Post(c, "/RoomStay/ExtendStay", extend + "700&SecurityDepositAmount=100");
            Assert.StartsWith("/Billing/ReceiptPrint/", r.Headers.Location!.OriginalString);

            var shift = $"StayId={id}&CurrentRoomNumber=101&CurrentRoomTypeName=x&GuestName=x&RegNumber=x&ShiftingReason=Fan&TargetRoomId=";
            // An unknown target room id re-renders the form with the room choices, which include
            // id 4 as 104.
            Assert.Contains("<option value=\"4\">104", await (await Post(c, "/RoomStay/ShiftRoom", shift + "99")).Content.ReadAsStringAsync());
            // A concession rate goes with the guest to the new room.
            host.Db(db => { var s = db.RoomStays.Single(); (s.HasSpecialConcession, s.AgreedDailyRate) = (true, 200m); return db.SaveChanges(); });
            await Post(c, "/RoomStay/ShiftRoom", shift + "4");
            var moved = host.Db(db => db.RoomStays.Include(s => s.Room).Single());
            // Days are 1 + 2 extended = 3. The advance is 350 + 700 = 1050. The concession rate of
            // 200 is kept after the move.
            Assert.Equal(("104", 3, 1050m, 100m, 200m), (moved.Room.RoomNumber, moved.NumberOfDaysStayed, moved.AdvancePaid, moved.SecurityDepositAmount, moved.AgreedDailyRate));
            Assert.Equal(RoomStatus.Cleaning, host.Db(db => db.Rooms.Find(1)!.Status));
        }

        [Fact]
        public async Task Stay_Rules_Rent_By_Days_Deposit_Split_And_Undo_Limits()
        {
            using var host = new WebTestHost();
            var sp = host.Services.CreateScope().ServiceProvider;
            // b is a second guest's registration, not checked in yet.
            var (svc, db, b) = (S<IRoomStayService>(sp), S<DALRONODbContext>(sp), await Guest(sp, "Sita Devi"));
            var stay = await svc.CheckInGuestAsync(1, await Guest(sp), 350, 500, 1, 1, null, new() { new StayExtraCharge { ChargeCode = "EXTBED", UnitRate = 100, Quantity = 1 } }, securityDeposit: 600);
            // Room 1 is occupied by the first stay, so checking b into it throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => In(sp, b));

            // 25 hours bill 2 days: 700 rent + 200 bed; advance clears 500, security 400, 200 goes back.
            stay.ActualCheckInTime = DateTime.Now.AddHours(-25);
            // The backdated check-in time is saved so that check-out reads it from the database.
            await db.SaveChangesAsync();
            stay = await svc.CheckOutAndSettleAsync(stay.Id, new(), "ok", 1, null);
            // 25 hours bill as 2 days. The 500 advance clears part of the 900 total, 400 of the
            // 600 security deposit covers the rest, and the other 200 is refunded. A negative
            // balance means money goes back to the guest.
            Assert.Equal((2, 900m, -200m, 400m, 200m), (stay.NumberOfDaysStayed, stay.NetTotalAmount, stay.BalanceDueAtCheckout, stay.SecurityDepositAdjusted, stay.SecurityDepositRefunded));
            Assert.Equal((StayBillingStatus.CheckedOut, RoomStatus.Cleaning), (stay.Status, db.Rooms.Find(1)!.Status));

            // Room 1 is in Cleaning, yet it still accepts the next check-in.
            var next = await In(sp, b);
            Assert.Contains("another guest", (await Assert.ThrowsAsync<InvalidOperationException>(() => svc.UndoCheckOutAsync(stay.Id, 1, "x"))).Message);
            next = await svc.CheckOutAndSettleAsync(next.Id, new(), "ok", 1, null);
            // Backdating the check-out by a day moves it off today, so undo is refused.
            next.ActualCheckOutTime = DateTime.Now.AddDays(-1);
            await db.SaveChangesAsync();
            Assert.Contains("same day", (await Assert.ThrowsAsync<InvalidOperationException>(() => svc.UndoCheckOutAsync(next.Id, 1, "x"))).Message);
        }

        [Fact]
        public async Task Boards_Refuse_Undo_For_A_Relet_Room_And_Sort_Room_Numbers_By_Number()
        {
            using var host = new WebTestHost();
            var c = host.Browser();
            var sp = host.Services.CreateScope().ServiceProvider;
            // Room 1 is checked out and then relet, so undoing the first stay must be refused on
            // the board.
            await S<IRoomStayService>(sp).CheckOutAndSettleAsync((await In(sp, await Guest(sp))).Id, new(), "ok", 1, null);
            await In(sp, await Guest(sp, "Sita Devi"));
            Assert.Contains("101 is currently occupied by another guest", await c.GetStringAsync("/RoomStay/Today"));

            // Room id 7 gets a number with letters, to test sorting against plain numbers.
            S<DALRONODbContext>(sp).Rooms.Find(7)!.RoomNumber = "A-9";
            await S<DALRONODbContext>(sp).SaveChangesAsync();
            foreach (var page in new[] { "", "/RoomDashboard" })
            {
                // The pattern takes the first cell text that is A-9, three digits or Main. The
                // expected order puts A-9 first, consistent with its digit 9 being compared as a
                // number below 101, and Main, which has no digits, last.
                var rooms = Regex.Matches(await c.GetStringAsync($"/RoomStay{page}?sortBy=RoomNoAsc"), @"<td[^>]*>(A-9|\d{3}|Main)\b").Select(m => m.Groups[1].Value);
                Assert.Equal(new[] { "A-9", "101", "102", "103", "104", "201", "202", "Main" }, rooms);
            }
        }
    }
}
