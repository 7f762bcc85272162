/*
 * Runs billing scenarios through the web pages and through IBillingService, each test on its own
 * WebTestHost that is disposed at the end. Page tests post forms with WebTestHost.PostForm, then
 * check the redirect Location, the rendered page text and database rows read through host.Db.
 * Service tests resolve IBillingService inside a scope opened by Use and assert on the returned
 * entities and on the exceptions thrown.
 */
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DALRONO.Tests
{
    public class BillingPagesTests
    {
        /// <summary>
        /// Runs act against a new service scope and disposes the scope only after act's task
        /// completes, so scoped services resolved inside stay alive for the whole call; callers
        /// with nothing to return yield a dummy value such as 0.
        /// </summary>
        private static async Task<T> Use<T>(WebTestHost host, Func<IServiceProvider, Task<T>> act)
        {
            using var scope = host.Services.CreateScope();
            // Awaiting here rather than returning act's task keeps the using scope open until the
            // work is done.
            return await act(scope.ServiceProvider);
        }

        /// <summary>
        /// GetRequiredService throws when the service is not registered, so a wiring gap fails the
        /// test at once.
        /// </summary>
        private static IBillingService Billing(IServiceProvider sp) => sp.GetRequiredService<IBillingService>();

        [Fact]
        public async Task Receipt_Is_Issued_Printed_Listed_By_Head_And_Search_And_Cancelled()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // Two line items of 1100 and 251 go under head type 8; the redirect Location is the
            // new receipt's page, which must show their sum as 1,351.00.
            var created = await WebTestHost.PostForm(client, "/Billing/CreateReceipt?headType=DonationPrasad", "/Billing/CreateReceipt", new()
            {
                ["PrimaryHeadType"] = "8", ["PayerName"] = "Ramesh Kumar", ["PayerMobile"] = "98123", ["PaymentMode"] = "1",
                ["LineItems[0].Particulars"] = "Devotee Sahyog", ["LineItems[0].Amount"] = "1100",
                ["LineItems[1].Particulars"] = "Prasad bhog", ["LineItems[1].Amount"] = "251"
            });
            Assert.Contains("1,351.00", await client.GetStringAsync(created.Headers.Location));
            // Single() also checks that the post created exactly one receipt.
            var receipt = host.Db(db => db.Receipts.Single());
            // A search on part of the payer's mobile under the same head finds the receipt; a
            // different head type, or a fromDate of tomorrow, must leave it out.
            Assert.Contains(receipt.ReceiptNumberFormatted, await client.GetStringAsync("/Billing?headType=DonationPrasad&search=98123"));
            Assert.DoesNotContain(receipt.ReceiptNumberFormatted, await client.GetStringAsync("/Billing?headType=GarbageScrapSale"));
            Assert.DoesNotContain(receipt.ReceiptNumberFormatted, await client.GetStringAsync($"/Billing?fromDate={DateTime.Today.AddDays(1):yyyy-MM-dd}"));
            // Cancelling stores the posted reason, read back by finding the receipt through
            // IsCancelled.
            await WebTestHost.PostForm(client, "/Billing", $"/Billing/CancelReceipt/{receipt.Id}", new() { ["reason"] = "Wrong payer" });
            Assert.Equal("Wrong payer", host.Db(db => db.Receipts.Single(r => r.IsCancelled).CancellationReason));
        }

        [Fact]
        public async Task Shop_Invoice_Is_Billed_Collected_In_Part_And_Full_Cancelled_And_Purged()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // Rent 4500 plus electricity 820, water 150 and maintenance 300 gives the 5770 total
            // checked below.
            await WebTestHost.PostForm(client, "/Billing/CreateShopInvoice?shopId=1", "/Billing/CreateShopInvoice", new()
            {
                ["ShopId"] = "1", ["ReceivedDate"] = "2026-12-05", ["IncludeRent"] = "true", ["MonthlyRent"] = "4500",
                ["IncludeElectricity"] = "true", ["ElectricityCharges"] = "820", ["IncludeWater"] = "true", ["WaterCharges"] = "150",
                ["IncludeMaintenance"] = "true", ["MaintenanceCharges"] = "300", ["PaymentMode"] = "1"
            });
            var invoice = host.Db(db => db.ShopRentInvoices.Single());
            Assert.Equal(5770m, invoice.TotalBillAmount);
            // Posts a payment against this invoice in mode 2 with a transaction reference and
            // hands back the response so its redirect can be inspected.
            Task<HttpResponseMessage> Collect(string amount) => WebTestHost.PostForm(client, "/Billing/ShopInvoices", "/Billing/CollectShopRent",
                new() { ["invoiceId"] = invoice.Id.ToString(), ["amountPaid"] = amount, ["mode"] = "2", ["txnRef"] = "UPI-1" });
            // A part payment of 2000 leaves 3770 open, so the invoice is still listed when
            // pendingOnly is set.
            Assert.StartsWith("/Billing/ReceiptPrint/", (await Collect("2000")).Headers.Location!.ToString());
            Assert.Contains(invoice.InvoiceNumberFormatted, await client.GetStringAsync("/Billing/ShopInvoices?shopId=1&pendingOnly=true"));
            // 3770 is exactly the remainder (5770 − 2000); once it is paid the invoice drops off
            // the pending list, and shop 1 has one receipt per collection, two in all.
            await Collect("3770");
            Assert.DoesNotContain(invoice.InvoiceNumberFormatted, await client.GetStringAsync("/Billing/ShopInvoices?pendingOnly=true"));
            Assert.Equal(2, host.Db(db => db.Receipts.Count(r => r.ShopId == 1)));

            await WebTestHost.PostForm(client, "/Billing/ShopInvoices", "/Billing/CancelShopInvoice", new() { ["invoiceId"] = invoice.Id.ToString(), ["cancellationReason"] = "Raised twice" });
            Assert.True(host.Db(db => db.ShopRentInvoices.Single().IsCancelled));

            // The purge posts no fields and must leave neither invoices nor receipts, so the two
            // collection receipts go along with the cancelled invoice.
            await WebTestHost.PostForm(client, "/Billing/ShopInvoices", "/Billing/PurgeShopInvoices", new());
            Assert.False(host.Db(db => db.ShopRentInvoices.Any() || db.Receipts.Any()));
        }

        [Fact]
        public async Task Damage_Ledger_Shows_Outstanding_Or_All_And_Receipt_Heads_Are_Listed()
        {
            using var host = new WebTestHost();
            await Use(host, async sp =>
            {
                // The chair has amounts 900 and 400, the carpet 1500 and 1500; only the chair
                // appears with outstandingOnly, so an entry whose two amounts match counts as
                // settled.
                await Billing(sp).RecordDamageAssessmentAsync("RoomCheckout", "104", "Gopal", "", "Broken chair", 900m, 400m, 1);
                return await Billing(sp).RecordDamageAssessmentAsync("Internal", "Hall", "Sunita", "", "Stained carpet", 1500m, 1500m, 1);
            });
            var client = host.Browser();
            var outstanding = await client.GetStringAsync("/Billing/DamageLedger?outstandingOnly=true");
            Assert.Contains("Broken chair", outstanding);
            Assert.DoesNotContain("Stained carpet", outstanding);
            Assert.Contains("Stained carpet", await client.GetStringAsync("/Billing/DamageLedger"));
            Assert.Contains("REV_DONATION", await client.GetStringAsync("/Billing/ReceiptHeads"));
        }

        [Fact]
        public async Task Guest_Deposit_Is_Collected_For_A_Checked_In_Stay()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // With a stay id, the GET does not render a form but redirects to the room-stay extend
            // page, tagged with source=Billing.
            var handOver = await client.GetAsync("/Billing/CollectGuestDeposit?stayId=5");
            Assert.Equal("/RoomStay/ExtendStay?stayId=5&source=Billing", handOver.Headers.Location!.ToString());

            // Registers a guest and checks them into room 102, returning the stay so the deposit
            // can be posted against its id.
            var stay = await Use(host, async sp =>
            {
                var reg = await sp.GetRequiredService<IGuestService>().RegisterGuestAsync(new GuestRegistration { MaleCount = 1 },
                    new GuestProfile { FullName = "Mohan Lal", IdType = IdProofType.AadhaarCard, IdNumber = "4321" });
                var room = host.Db(db => db.Rooms.First(r => r.RoomNumber == "102").Id);
                return await sp.GetRequiredService<IRoomStayService>().CheckInGuestAsync(room, reg.Id, 600m, 600m, 1, 1, null);
            });
            // DepositType and PaymentMode are posted as names, not numbers, and CollectDepositNow
            // asks for the money to be taken at once.
            var posted = await WebTestHost.PostForm(client, "/Billing/CreateReceipt", "/Billing/CollectGuestDeposit", new()
            {
                ["StayId"] = stay.Id.ToString(), ["DepositType"] = "RoomAdvance", ["DepositAmount"] = "1200", ["PaymentMode"] = "Cash", ["CollectDepositNow"] = "true"
            });
            Assert.StartsWith("/Billing/ReceiptPrint/", posted.Headers.Location!.ToString());
            // 1800 is the 600 from check-in plus the 1200 deposit, so the deposit adds to
            // AdvancePaid rather than replacing it.
            Assert.Equal(1800m, host.Db(db => db.RoomStays.Find(stay.Id)!.AdvancePaid));
        }

        [Fact]
        public async Task Service_Rules_Numbering_Arrears_Cancellation_And_Settlement()
        {
            using var host = new WebTestHost();
            await Use(host, async sp =>
            {
                var billing = Billing(sp);
                // Issues a one-line cash receipt of 10 under miscellaneous income, called twice to
                // compare sequence numbers.
                Task<OfficialReceipt> Issue() => billing.IssueReceiptAsync("Payer", null, null, BillingHeadType.MiscellaneousIncome, PaymentMode.Cash, null,
                    new List<ReceiptLineItem> { new() { Particulars = "Misc", Amount = 10m } }, 1, null);
                var first = await Issue();
                Assert.True(await billing.CancelReceiptAsync(first.Id, "void", 1));
                Assert.Equal(first.FySequenceNumber + 1, (await Issue()).FySequenceNumber); // a cancelled number stays taken

                // Unpaid charges carry into the next bill as arrears; cancelling it takes back only its own unpaid part.
                var april = await billing.GenerateMonthlyShopInvoiceAsync(2, "April", monthlyRentAmount: 3000m, electricityCharges: 400m);
                // April bills 3000 rent plus 400 electricity; paying 1000 leaves 2400 unpaid,
                // which becomes May's PreviousArrears, and May's balance is 3000 + 2400 = 5400.
                await billing.CollectShopRentPaymentAsync(april.Id, 1000m, PaymentMode.Cash, null, 1, null);
                var may = await billing.GenerateMonthlyShopInvoiceAsync(2, "May", monthlyRentAmount: 3000m);
                Assert.Equal(2400m, may.PreviousArrears);
                Assert.Equal(5400m, may.BalanceDue);
                // After paying 500, May's own unpaid part is 3000 − 500 = 2500; cancelling removes
                // just that from the shop's 4900 outstanding, leaving April's 2400.
                await billing.CollectShopRentPaymentAsync(may.Id, 500m, PaymentMode.Cash, null, 1, null);
                await billing.CancelShopInvoiceAsync(may.Id, "wrong month", 1);
                Assert.Equal(2400m, host.Db(db => db.Shops.Find(2)!.CurrentOutstandingBalance));
                // The receipt issued for May's 500 payment, found through SettlementReceiptId, is
                // cancelled along with the invoice.
                Assert.True((await billing.GetReceiptByIdAsync(may.SettlementReceiptId!.Value))!.IsCancelled);
                // Collecting on the cancelled invoice throws InvalidOperationException, while a
                // zero amount on a live invoice throws ArgumentException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => billing.CollectShopRentPaymentAsync(may.Id, 100m, PaymentMode.Cash, null, 1, null));
                await Assert.ThrowsAsync<ArgumentException>(() => billing.CollectShopRentPaymentAsync(april.Id, 0m, PaymentMode.Cash, null, 1, null));

                // An 800 assessment with nothing paid: settling 0 returns false and leaves it
                // open, settling 800 returns true and clears the outstanding ledger.
                var damage = await billing.RecordDamageAssessmentAsync("Internal", "101", "Guest", "", "Lamp", 800m, 0m, 1);
                Assert.False(await billing.SettleOutstandingDamageAsync(damage.Id, 0m, "R-1"));
                Assert.True(await billing.SettleOutstandingDamageAsync(damage.Id, 800m, "R-2"));
                Assert.Empty(await billing.GetDamageLedgerEntriesAsync(true));
                // Use needs a result value; the assertions above are what matter.
                return 0;
            });
        }
    }
}
