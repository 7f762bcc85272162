/*
 * Tests the accounting service against a fresh SQLite database file for each test. Each test
 * builds a context with CreateTestDbContext and seeds it through DbInitializer.InitializeAsync. It
 * then passes FinancialYearService and ShiftService, both on that same context, into
 * AccountingService, posts vouchers, and checks ledger balances, rejection of unbalanced lines,
 * the three financial statements and an XML export. Seeding has to run first, because every ledger
 * is looked up by a code that only the seed data supplies. Each test ends in a finally block that
 * hands the context and file path to SafeCleanup, so a failed assertion still releases the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Xunit;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Security;
using DALRONO.Services.AccountingManagement;
using DALRONO.Services.FinancialYearManagement;
using DALRONO.Services.ShiftManagement;

namespace DALRONO.Tests
{
    public class AccountingServiceTests
    {
        public AccountingServiceTests()
        {
            // xUnit creates a new instance of the class for every test, so the native SQLite
            // provider is initialised before any test opens a connection.
            SQLitePCL.Batteries_V2.Init();
        }

        private (DALRONODbContext Context, string DbPath) CreateTestDbContext()
        {
            // A GUID in "N" format (32 hex digits, no hyphens) gives each test its own directory,
            // so parallel tests and reruns never share a database file.
            string tempDir = Path.Combine(Path.GetTempPath(), "DALRONO_AccountingServiceTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            string dbPath = Path.Combine(tempDir, "test_accounting.db");

            string connectionString = $"Data Source={dbPath};Password=SecureAccountingPassword_2026!;";
            
            // This only configures the context. No connection opens until the first database call,
            // which is the seeding step.
            var options = new DbContextOptionsBuilder<DALRONODbContext>()
                .UseSqlite(connectionString)
                .Options;

            // The caller owns the returned context and must pass it back, with the path, to
            // SafeCleanup.
            var context = new DALRONODbContext(options);
            return (context, dbPath);
        }

        private static void SafeCleanup(DALRONODbContext context, string dbPath)
        {
            // The two try blocks are independent, so a failure while closing or disposing the
            // context still lets the file deletion run. Exceptions from either block are swallowed
            // so that cleanup never replaces the test's own failure.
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
                // Pooled connections keep the file handle open after Dispose. Clearing the pools
                // and running the finalisers releases them, so File.Delete is not blocked by a
                // lingering handle.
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

        [Fact]
        public async Task DoubleEntryVoucher_ShouldBalanceDebitAndCredit_AndAdjustLedgers()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var hardwareFps = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, hardwareFps);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);
                // All three services share one context, so ledger updates made by the accounting
                // service are visible to the lookups and checks below.
                var acctService = new AccountingService(context, fyService, shiftService);

                // Fetch ledgers seeded by DbInitializer
                var cashLedger = await context.AccountLedgers.FirstAsync(l => l.LedgerCode == "CASH_IN_HAND");
                var elecExpenseLedger = await context.AccountLedgers.FirstAsync(l => l.LedgerCode == "EXP_ELECTRICITY");

                // The cash balance is read before posting because the seed may open cash with a
                // nonzero amount. The expense ledger, by contrast, is expected to start at zero.
                decimal initialCash = cashLedger.CurrentBalance;

                // 1. Create single-entry Payment Voucher: Pay ₹3,500 Electricity Bill from Cash
                var voucher = await acctService.CreateSimplePaymentVoucherAsync(
                    partyName: "AVVNL Electricity Board",
                    expenseLedgerId: elecExpenseLedger.Id,
                    amount: 3500.00m,
                    paymentModeLedgerId: cashLedger.Id,
                    refDocNo: "ELEC-APR-2026",
                    scannedDocPath: null,
                    narration: "Ground floor electricity bill payment",
                    createdByUserId: 1,
                    shiftId: null
                );

                Assert.NotNull(voucher);
                // Expecting sequence 1 relies on the freshly seeded database holding no voucher in
                // the current financial year.
                Assert.Equal(1, voucher.FySequenceNumber); // First voucher in new FY session
                Assert.Contains("DALRONO-VCH-", voucher.VoucherNumberFormatted);
                Assert.Equal(3500.00m, voucher.TotalAmount);
                // The single amount is expanded into two entry lines, one for each ledger
                // involved.
                Assert.Equal(2, voucher.Entries.Count);

                // 2. Refresh ledgers from database to verify balances updated correctly
                var updatedCash = await context.AccountLedgers.FindAsync(cashLedger.Id);
                // With an opening cash balance C, the cash ledger becomes C − 3500, while the
                // expense ledger goes from 0 to 3500.
                Assert.Equal(initialCash - 3500.00m, updatedCash.CurrentBalance); // Cash decreases by 3500

                var updatedExpense = await context.AccountLedgers.FindAsync(elecExpenseLedger.Id);
                Assert.Equal(3500.00m, updatedExpense.CurrentBalance); // Electricity expense increases by 3500
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task UnbalancedVoucher_ShouldThrowException()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var hardwareFps = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, hardwareFps);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);
                var acctService = new AccountingService(context, fyService, shiftService);

                var cash = await context.AccountLedgers.FirstAsync(l => l.LedgerCode == "CASH_IN_HAND");
                var salaryExpense = await context.AccountLedgers.FirstAsync(l => l.LedgerCode == "EXP_STAFF_SALARY");

                // The debit side totals 5000 and the credit side 4000, leaving a 1000 difference
                // that the service must reject.
                var invalidLines = new List<VoucherEntryLine>
                {
                    new VoucherEntryLine { AccountLedgerId = salaryExpense.Id, IsDebit = true, Amount = 5000.00m },
                    new VoucherEntryLine { AccountLedgerId = cash.Id, IsDebit = false, Amount = 4000.00m } // Unbalanced credit side
                };

                // ThrowsAsync passes only on exactly InvalidOperationException; a subclass or any
                // other exception type fails the test.
                await Assert.ThrowsAsync<InvalidOperationException>(async () =>
                {
                    await acctService.CreateDoubleEntryVoucherAsync(
                        type: VoucherType.Payment,
                        partyOrParticulars: "Staff Salary",
                        voucherDate: DateTime.Now,
                        refDocNo: null,
                        scannedDocPath: null,
                        narration: "Invalid unbalanced entry",
                        lines: invalidLines,
                        createdByUserId: 1,
                        shiftId: null
                    );
                });
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task FinancialStatements_ShouldComputeTallyReceiptsPayments_PnL_And_BalanceSheet()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var hardwareFps = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, hardwareFps);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);
                var acctService = new AccountingService(context, fyService, shiftService);

                var cash = await context.AccountLedgers.FirstAsync(l => l.LedgerCode == "CASH_IN_HAND");
                var donation = await context.AccountLedgers.FirstAsync(l => l.LedgerCode == "INC_DONATION");
                var repair = await context.AccountLedgers.FirstAsync(l => l.LedgerCode == "EXP_REPAIR_MAINT");

                // 1. Generate some regular single-entry Receipt (Donation of ₹10,000)
                await acctService.CreateSimpleReceiptVoucherAsync(
                    partyName: "Harish Kapoor",
                    incomeLedgerId: donation.Id,
                    amount: 10000.00m,
                    depositToLedgerId: cash.Id,
                    refDocNo: null,
                    scannedDocPath: null,
                    narration: "Temple renovation donation",
                    createdByUserId: 1,
                    shiftId: null
                );

                // 2. Generate some regular single-entry Payment (Repair charges of ₹2,500)
                await acctService.CreateSimplePaymentVoucherAsync(
                    partyName: "Citywide Plumbers",
                    expenseLedgerId: repair.Id,
                    amount: 2500.00m,
                    paymentModeLedgerId: cash.Id,
                    refDocNo: null,
                    scannedDocPath: null,
                    narration: "Pipe repair",
                    createdByUserId: 1,
                    shiftId: null
                );

                // 3. Compile Statements for today's date range
                var fromDate = DateTime.Today.AddDays(-1);
                // The window runs from yesterday to tomorrow, so vouchers stamped with the current
                // time fall inside it whether the service treats the bounds as inclusive or
                // compares whole dates.
                var toDate = DateTime.Today.AddDays(1);

                var rpStatement = await acctService.GetReceiptsAndPaymentsStatementAsync(fromDate, toDate);
                Assert.NotNull(rpStatement);
                // A positive opening cash balance can only come from seeded data, since both
                // vouchers fall inside the window rather than before it.
                Assert.True(rpStatement.OpeningCashBalance > 0);
                // Contains with >= tolerates extra seeded entries, so the test checks only that
                // these vouchers appear, not the exact totals.
                Assert.Contains(rpStatement.Receipts, r => r.Amount >= 10000.00m);
                Assert.Contains(rpStatement.Payments, p => p.Amount >= 2500.00m);

                var pAndlStatement = await acctService.GetProfitAndLossStatementAsync(fromDate, toDate);
                Assert.NotNull(pAndlStatement);
                Assert.True(pAndlStatement.TotalIncome >= 10000.00m);
                Assert.True(pAndlStatement.TotalExpenses >= 2500.00m);
                // With only these two vouchers, 10000 − 2500 = 7500, a surplus.
                Assert.True(pAndlStatement.NetSurplusOrDeficit > 0);

                // These assertions need the seed to create capital-fund and fixed-asset ledgers
                // with balances as of today.
                var bsStatement = await acctService.GetBalanceSheetStatementAsync(DateTime.Today);
                Assert.NotNull(bsStatement);
                Assert.NotEmpty(bsStatement.CapitalAndFunds);
                Assert.NotEmpty(bsStatement.FixedAssets);
                Assert.True(bsStatement.TotalAssets > 0);
                Assert.True(bsStatement.TotalLiabilities > 0);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task TallyXmlExporter_ShouldGenerateValidXmlEnvelope()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var hardwareFps = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, hardwareFps);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);
                var acctService = new AccountingService(context, fyService, shiftService);

                var cash = await context.AccountLedgers.FirstAsync(l => l.LedgerCode == "CASH_IN_HAND");
                var cleaningExpense = await context.AccountLedgers.FirstAsync(l => l.LedgerCode == "EXP_CLEANING_MATERIAL");

                await acctService.CreateSimplePaymentVoucherAsync(
                    partyName: "Corner General Store",
                    expenseLedgerId: cleaningExpense.Id,
                    amount: 750.00m,
                    paymentModeLedgerId: cash.Id,
                    refDocNo: "BILL-101",
                    scannedDocPath: null,
                    narration: "Cleaning soap",
                    createdByUserId: 1,
                    shiftId: null
                );

                var fromDate = DateTime.Today.AddDays(-1);
                var toDate = DateTime.Today.AddDays(1);

                // The export covers the same yesterday-to-tomorrow window, so the 750 payment
                // posted above is included.
                string xml = await acctService.GenerateTallyXmlExportAsync(fromDate, toDate);

                Assert.NotNull(xml);
                Assert.Contains("<ENVELOPE>", xml);
                Assert.Contains("<TALLYREQUEST>Import Data</TALLYREQUEST>", xml);
                Assert.Contains("<VOUCHER VCHTYPE=\"Payment\"", xml);
                Assert.Contains("SAMPLE GUEST HOUSE", xml);
                // A decimal of 750.00m should be written with two decimal places, so the string
                // "750.00" must appear in the output.
                Assert.Contains("750.00", xml); // Amount formatted to 2 places
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }
    }
}
