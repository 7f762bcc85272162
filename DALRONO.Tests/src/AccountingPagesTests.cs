/*
 * Drives the accounting pages over HTTP against a test host and checks balances, lists,
 * statements, exports and imports, with one test calling the accounting service directly. Ledgers
 * are looked up by code through the host's database, and form posts carry the antiforgery token
 * scraped from the page being posted from. The balance assertions start from a cash-in-hand
 * balance of 25000 in a fresh host, which each test creates for itself.
 */
using System.Net;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DALRONO.Tests
{
    public class AccountingPagesTests
    {
        /// <summary>
        /// Single throws unless exactly one ledger has the code, so a missing or doubled seed fails
        /// the test here.
        /// </summary>
        static AccountLedger L(WebTestHost h, string code) => h.Db(db => db.AccountLedgers.Single(l => l.LedgerCode == code));
        static int Id(WebTestHost h, string code) => L(h, code).Id;
        static string S(WebTestHost h, string code) => $"{Id(h, code)}";
        static decimal Bal(WebTestHost h, string code) => L(h, code).CurrentBalance;
        /// <summary>
        /// Without a page the token is read from the action's own URL, so the form page and the
        /// post target coincide.
        /// </summary>
        static Task<HttpResponseMessage> Post(HttpClient c, string action, Dictionary<string, string> fields, string? page = null) => WebTestHost.PostForm(c, page ?? action, action, fields);
        static HttpClient B(WebTestHost h)
        {
            h.Browser(); // starts the program and beats its watchdog
            // Redirects are not followed, so a successful post is seen as a redirect status, and
            // relative action names resolve under the accounting path.
            return h.CreateClient(new() { AllowAutoRedirect = false, BaseAddress = new Uri("http://localhost/Accounting/") });
        }
        static async Task<string> Text(HttpClient c, string url) => WebUtility.HtmlDecode(await c.GetStringAsync(url));
        /// <summary>
        /// Reads the value of the hidden antiforgery field from the page HTML; an empty string
        /// comes back when the page has none.
        /// </summary>
        static async Task<string> Token(HttpClient c, string page) => Regex.Match(await c.GetStringAsync(page), "Token\" type=\"hidden\" value=\"([^\"]+)").Groups[1].Value;

        static async Task PostFile(HttpClient c, string action, Dictionary<string, string> fields, string file, string name, byte[] bytes)
        {
            // The token goes in as a form field next to the file, because a multipart post cannot
            // reuse the urlencoded helper.
            var form = new MultipartFormDataContent { { new StringContent(await Token(c, "")), "__RequestVerificationToken" }, { new ByteArrayContent(bytes), file, name } };
            foreach (var f in fields) form.Add(new StringContent(f.Value), f.Key);
            Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync(action, form)).StatusCode);
        }

        [Fact]
        public async Task Payment_Receipt_Deposit_List_By_Type_And_Cancel()
        {
            using var h = new WebTestHost();
            var c = B(h);
            await Post(c, "CreatePayment", new()
            { ["PrimaryLedgerId"] = S(h, "EXP_ELECTRICITY"), ["PaymentModeLedgerId"] = S(h, "CASH_IN_HAND"), ["PartyName"] = "Board", ["Amount"] = "1200" });
            await PostFile(c, "CreateReceipt", new()
            { ["PrimaryLedgerId"] = S(h, "INC_DONATION"), ["PaymentModeLedgerId"] = S(h, "CASH_IN_HAND"), ["PartyName"] = "Ram", ["Amount"] = "5000" }, "ScannedBillUpload", "scan.jpg", new byte[1]);
            await Post(c, "BankDeposit", new() { ["TargetBankLedgerId"] = S(h, "BANK_SBI_SAVINGS"), ["Amount"] = "3000" });
            // Payment 1200 out, receipt 5000 in, deposit 3000 moved to bank: 25000 - 1200 + 5000 -
            // 3000 = 25800.
            Assert.Equal(25000m - 1200 + 5000 - 3000, Bal(h, "CASH_IN_HAND"));

            var day = DateTime.Today.ToString("yyyy-MM-dd");
            var receipts = await Text(c, $"?type=Receipt&fromDate={day}&toDate={day}");
            Assert.Contains("1 vouchers", receipts);
            Assert.Contains("/uploads/vouchers/", receipts);
            // A range with no vouchers still renders the list, showing a count of zero.
            Assert.Contains("0 vouchers", await Text(c, "?fromDate=2000-01-01&toDate=2000-01-31"));

            var payment = h.Db(db => db.AccountingVouchers.Single(v => v.VoucherType == VoucherType.Payment).Id);
            // The empty page makes the token come from the voucher list at the base address.
            await Post(c, $"CancelVoucher/{payment}", new() { ["cancellationReason"] = "Paid twice" }, "");
            Assert.Contains("Reverse entry of DALRONO-VCH-", await Text(c, ""));
            // Cancelling posts a reverse entry that returns the 1200: 25800 + 1200 = 27000.
            Assert.Equal(25000m + 5000 - 3000, Bal(h, "CASH_IN_HAND"));
        }

        [Fact]
        public async Task Statements_Exports_And_Account_Ledgers()
        {
            using var h = new WebTestHost();
            var c = B(h);
            await Post(c, "CreateReceipt", new()
            { ["PrimaryLedgerId"] = S(h, "INC_DONATION"), ["PaymentModeLedgerId"] = S(h, "CASH_IN_HAND"), ["PartyName"] = "Shyam", ["Amount"] = "4321" });
            var range = $"fromDate={DateTime.Today.AddDays(-3):yyyy-MM-dd}&toDate={DateTime.Today:yyyy-MM-dd}";
            // Each statement type must render its marker text; the cash book closes at 25000 +
            // 4321 = 29,321.00.
            foreach (var (type, shows) in new[] { ("Dashboard", "Financial year"), ("ReceiptsPayments", "Total receipts"), ("PnL", "Total income"), ("BalanceSheet", "Total assets"), ("DayBook", "Shyam"), ("CashBook", "Closing cash 29,321.00") })
                Assert.Contains(shows, await Text(c, $"FinancialStatements?type={type}&{range}"));

            foreach (var url in new[] { $"ExportTallyXml?{range}", "ExportTallyMastersXml" })
            {
                var xml = await c.GetAsync(url);
                Assert.Equal("attachment", xml.Content.Headers.ContentDisposition!.DispositionType);
                // Parsing proves the download is well-formed XML; the masters export must hold
                // ledger elements and the voucher export the receipt amount.
                Assert.Contains(url.Contains("Masters") ? "<LEDGER" : "4321.00", System.Xml.Linq.XDocument.Parse(await xml.Content.ReadAsStringAsync()).ToString());
            }

            // The income ledger shows the receipt on the credit side and cash on the debit side.
            Assert.Contains("4,321.00 Cr", await Text(c, "AccountLedgers"));
            Assert.Contains("29,321.00 Dr", await Text(c, $"AccountLedgerDetail/{Id(h, "CASH_IN_HAND")}?{range}"));
        }

        [Fact]
        public async Task Ledgers_Save_Get_Map_Sync_Delete_And_Excel_Import()
        {
            using var h = new WebTestHost();
            var c = B(h);
            await Post(c, "SaveLedger", new()
            { ["LedgerCode"] = "EXP_GARDEN", ["LedgerName"] = "Garden", ["GroupType"] = "4", ["TallyGroupName"] = "Indirect Expenses" }, "Ledgers");
            int id = Id(h, "EXP_GARDEN");
            // The ledger comes back as JSON with camel-case names and the group type saved as the
            // number posted.
            Assert.Contains("\"groupType\":4", await c.GetStringAsync($"GetLedger/{id}"));

            var map = new HttpRequestMessage(HttpMethod.Post, "UpdateTallyMapping") { Content = System.Net.Http.Json.JsonContent.Create(new { id, tallyLedgerName = "Garden Upkeep", tallyGroupName = "X" }) };
            // A JSON post has no form field, so the antiforgery token travels in a request header.
            map.Headers.Add("RequestVerificationToken", await Token(c, "Ledgers"));
            await c.SendAsync(map);
            Assert.Equal("Garden Upkeep", h.Db(db => db.AccountLedgers.Find(id)!.TallyLedgerName));

            await Post(c, "SaveLedger", new()
            { ["LedgerCode"] = "BANK_OD", ["LedgerName"] = "Overdraft", ["GroupType"] = "5", ["TallyGroupName"] = "Bank Accounts", ["OpeningBalance"] = "10000", ["IsDebitOpening"] = "false" }, "Ledgers");
            await Post(c, "CreateReceipt", new()
            { ["PrimaryLedgerId"] = S(h, "INC_DONATION"), ["PaymentModeLedgerId"] = S(h, "BANK_OD"), ["PartyName"] = "Hari", ["Amount"] = "3000" });
            await Post(c, "SyncTallyAccounts", new(), "Ledgers");
            Assert.Contains("Duplicates removed: 0", await Text(c, "Ledgers"));
            // Opening 10000 on the credit side is -10000; the receipt of 3000 debits the bank,
            // giving -7000.
            Assert.Equal(-7000m, Bal(h, "BANK_OD")); // the credit opening stays on its side
            await Post(c, $"DeleteLedger/{id}", new(), "Ledgers");
            Assert.Null(h.Db(db => db.AccountLedgers.Find(id)));

            using var wb = new XLWorkbook();
            // Header row plus two rows; the second names a ledger that does not exist, so it must
            // fail while the first posts.
            wb.AddWorksheet("V").Cell(1, 1).InsertData(new[] { new object[] { "Date", "Type", "Party", "Debit Ledger", "Credit Ledger", "Amount" },
                new object[] { DateTime.Today, "Receipt", "Gita", "CASH_IN_HAND", "Donation Received", 700 }, new object[] { DateTime.Today, "Payment", "X", "No Such", "CASH_IN_HAND", 5 } });
            var file = new MemoryStream();
            wb.SaveAs(file);
            await PostFile(c, "ImportVouchersExcel", new(), "excelFile", "v.xlsx", file.ToArray());
            // The first row names its debit ledger by code and its credit ledger by name, and
            // still posts.
            Assert.Contains("2 rows: 1 vouchers posted, 0 duplicates skipped, 1 failed", await Text(c, ""));
            // Only the imported receipt of 700 moves cash: 25000 + 700 = 25700.
            Assert.Equal(25700m, Bal(h, "CASH_IN_HAND"));
        }

        [Fact]
        public async Task Vouchers_Balance_Cancellation_Restores_Ledgers_Reports_Agree()
        {
            using var h = new WebTestHost();
            // A scope is needed to resolve the scoped accounting service outside a request.
            using var scope = h.Services.CreateScope();
            var acc = scope.ServiceProvider.GetRequiredService<IAccountingService>();
            int cash = Id(h, "CASH_IN_HAND"), bank = Id(h, "BANK_SBI_SAVINGS"), don = Id(h, "INC_DONATION"), rep = Id(h, "EXP_REPAIR_MAINT");
            await acc.CreateSimpleReceiptVoucherAsync("A", don, 9000, cash, null, null, null, 1, null);
            var pay = await acc.CreateSimplePaymentVoucherAsync("B", rep, 2500, cash, null, null, null, 1, null);
            await acc.CreateBankDepositContraVoucherAsync(bank, cash, 4000, null, null, null, 1, null);
            // 25000 + 9000 - 2500 - 4000 = 27500 in cash, and the repair expense holds the 2500
            // paid.
            Assert.Equal((27500m, 2500m), (Bal(h, "CASH_IN_HAND"), Bal(h, "EXP_REPAIR_MAINT")));

            Assert.True((await acc.CancelVoucherWithReverseEntryAsync(pay.Id, "wrong", 1)).Success);
            // A voucher already cancelled cannot be cancelled again.
            Assert.False((await acc.CancelVoucherWithReverseEntryAsync(pay.Id, "again", 1)).Success);
            // The reverse entry returns 2500 to cash and takes it off the expense: 30000 and 0.
            Assert.Equal((30000m, 0m), (Bal(h, "CASH_IN_HAND"), Bal(h, "EXP_REPAIR_MAINT")));

            // Every voucher, the reverse entry included, must have equal debit and credit totals.
            foreach (var v in await acc.GetVouchersAsync())
                Assert.Equal(v.Entries.Where(e => e.IsDebit).Sum(e => e.Amount), v.Entries.Where(e => !e.IsDebit).Sum(e => e.Amount));
            DateTime from = DateTime.Today.AddDays(-1), to = DateTime.Today;
            var rp = await acc.GetReceiptsAndPaymentsStatementAsync(from, to);
            Assert.Equal(rp.OpeningCashBalance + rp.OpeningBankBalance + rp.TotalReceipts - rp.TotalPayments, rp.TotalClosingBalance);
            Assert.Equal(30000m, (await acc.GetCashBookStatementAsync(from, to)).ClosingBalance);
            var pl = await acc.GetProfitAndLossStatementAsync(from, to);
            // Only the donation counts as income; the cancelled payment leaves no expense.
            Assert.Equal((9000m, 0m), (pl.TotalIncome, pl.TotalExpenses));
            var bs = await acc.GetBalanceSheetStatementAsync(to);
            Assert.Equal(bs.TotalAssets, bs.TotalLiabilities);
            var st = (await acc.GetAccountLedgerStatementsAsync(from, to, new() { cash, rep })).ToDictionary(s => s.LedgerId);
            Assert.Equal((30000m, 0m), (st[cash].ClosingSignedBalance, st[rep].ClosingSignedBalance));
        }
    }
}
