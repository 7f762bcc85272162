/*
 * Integration tests for BillingService against a real SQLite file database, seeded through
 * DbInitializer. Each test builds a private database, seeds it, wires FinancialYearService and
 * ShiftService into BillingService over the same context, then drives one billing workflow and
 * checks both returned entities and persisted rows. The workflows covered are multi-line receipts,
 * shop rent invoicing with split payments, damage penalty assessment and settlement, and the
 * seeded receipt-head catalogue. Every test releases its context and deletes the database file in
 * a finally block, so a failed assertion still cleans up.
 */
using Xunit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DALRONO.Infrastructure.Data;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Security;
using DALRONO.Services.BillingManagement;
using DALRONO.Services.FinancialYearManagement;
using DALRONO.Services.ShiftManagement;

namespace DALRONO.Tests
{
    /// <summary>
    /// Has no shared fixture; each test method gets its own database, so no test depends on rows
    /// another one wrote.
    /// </summary>
    public class BillingServiceTests
    {
        /// <summary>
        /// xUnit constructs a new instance for each test, so the native SQLite provider is
        /// registered before every test, ahead of any context touching the database.
        /// </summary>
        public BillingServiceTests()
        {
            // Initialize native SQLite binaries for in-memory/test contexts
            SQLitePCL.Batteries_V2.Init();
        }

        /// <summary>
        /// Returns the file path alongside the context because SafeCleanup needs it to delete the
        /// database after the context is gone.
        /// </summary>
        private (DALRONODbContext context, string dbPath) CreateTestDbContext()
        {
            // A fresh GUID folder per call keeps databases of separate tests and separate runs
            // from colliding or reusing leftover data.
            var testDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DALRONO_BillingServiceTests_" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(testDir);
            var dbPath = System.IO.Path.Combine(testDir, "test_billing.db");

            // The same Data Source path is later passed to SafeCleanup, so the file deleted is the
            // one this context opened.
            var connectionString = $"Data Source={dbPath};Password=TEST_DB_PASSWORD_PLACEHOLDER;";
            var optionsBuilder = new DbContextOptionsBuilder<DALRONODbContext>();
            optionsBuilder.UseSqlite(connectionString);
            var context = new DALRONODbContext(optionsBuilder.Options);

            return (context, dbPath);
        }

        /// <summary>
        /// Static and failure-tolerant: both blocks swallow exceptions so cleanup can never mask
        /// the real test result or throw from a finally block.
        /// </summary>
        private static void SafeCleanup(DALRONODbContext context, string dbPath)
        {
            try
            {
                if (context != null)
                {
                    // Closing before Dispose releases any connection the context opened
                    // explicitly, which would otherwise keep the file locked.
                    context.Database.CloseConnection();
                    context.Dispose();
                }
            }
            catch { }

            try
            {
                // Pooled Sqlite connections can keep the file handle open after the context is
                // disposed; clearing the pools, then forcing collection and finalizers, frees
                // remaining handles so File.Delete does not fail on a locked file.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The existence check skips deletion when the database file was never created, for
                // example if the test failed before seeding.
                if (System.IO.File.Exists(dbPath))
                {
                    System.IO.File.Delete(dbPath);
                }
            }
            catch { }
        }

        [Fact]
        public async Task MultiHeadReceipt_ShouldGenerateSequentialNumberAndLineItems()
        {
            // Context creation sits outside the try so the finally block always has a non-null
            // context and path to clean up.
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var fingerprintService = new HardwareFingerprintService();
                // Seeding must run before the services are built and used; later tests rely on
                // rows it creates, such as SHOP-01 and the receipt heads.
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);
                // All three services share one context, so changes saved by one are visible to the
                // others within the test.
                var billingService = new BillingService(context, fyService, shiftService);

                var lineItems = new List<ReceiptLineItem>
                {
                    new ReceiptLineItem { Particulars = "120 kg Old Cardboard/Paper Scrap @ Rs 10", Amount = 1200m },
                    new ReceiptLineItem { Particulars = "Plastic Bottles & Misc Metal Scrap", Amount = 350m }
                };

                // Passing shiftId as null exercises receipt issue without an open shift.
                var receipt = await billingService.IssueReceiptAsync(
                    payerName: "Sample Recycling Traders",
                    payerMobile: "9000000001",
                    payerAddress: "Example Market Road, Block 9",
                    primaryHeadType: BillingHeadType.GarbageScrapSale,
                    paymentMode: PaymentMode.Cash,
                    transactionRef: null,
                    lineItems: lineItems,
                    issuedByUserId: 1, shiftId: null,
                    narration: "Quarterly scrap auction clearance");

                Assert.NotNull(receipt);
                // In a freshly seeded database this is the first receipt issued, so the
                // financial-year sequence is expected to start at 1.
                Assert.Equal(1, receipt.FySequenceNumber);
                Assert.Contains("DALRONO-RCT-", receipt.ReceiptNumberFormatted);
                // TotalAmount is checked against the sum of line items: 1200 + 350 = 1550, with
                // both lines kept as separate LineItems.
                Assert.Equal(1550m, receipt.TotalAmount); // 1200 + 350
                Assert.Equal(2, receipt.LineItems.Count);
                Assert.Equal(BillingHeadType.GarbageScrapSale, receipt.PrimaryHeadType);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task ShopRentInvoicing_AndPaymentCollection_ShouldUpdateShopBalanceAndIssueReceipt()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var fingerprintService = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);
                var billingService = new BillingService(context, fyService, shiftService);

                // Find Shop 01 seeded in DbInitializer
                var shop = await context.Shops.FirstAsync(s => s.ShopNumber == "SHOP-01");
                // Captured so the invoice can be checked against whatever rent DbInitializer
                // seeded, rather than a hard-coded value.
                var initialRent = shop.MonthlyRent;

                // Operator issues monthly rent invoice for April 2026
                var invoice = await billingService.GenerateMonthlyShopInvoiceAsync(
                    shopId: shop.Id,
                    billingMonthYear: "April 2026",
                    maintenanceCharges: 450m,
                    electricityCharges: 100m, // power bills
                    waterCharges: 200m, // common water billing
                    remarks: "Units 45 @ Rs 10");

                Assert.NotNull(invoice);
                Assert.Equal(initialRent, invoice.MonthlyRentAmount);
                // The fixed 5250 includes 450 + 100 + 200 = 750 of extra charges on top of the
                // seeded SHOP-01 rent, so changing that seeded rent changes this expected total.
                Assert.Equal(5250m, invoice.TotalBillAmount);
                Assert.Equal(5250m, invoice.BalanceDue);
                Assert.False(invoice.IsFullyPaid);

                // Verify shop outstanding balance updated
                var updatedShop = await context.Shops.FindAsync(shop.Id);
                // Invoicing is expected to raise the shop's outstanding balance by the full bill,
                // starting from the seeded shop state.
                Assert.Equal(5250m, updatedShop!.CurrentOutstandingBalance);

                // Operator collects partial payment (3000) via UPI
                var receipt1 = await billingService.CollectShopRentPaymentAsync(
                    invoiceId: invoice.Id,
                    amountPaid: 3000m,
                    paymentMode: PaymentMode.UPI_QR,
                    transactionRef: "UPI/2026/889900",
                    collectedByUserId: 1, shiftId: null);

                Assert.NotNull(receipt1);
                Assert.Equal(3000m, receipt1.TotalAmount);
                // Rent payments produce a receipt under the ShopRent head with the amount actually
                // paid, not the invoice total.
                Assert.Equal(BillingHeadType.ShopRent, receipt1.PrimaryHeadType);

                // Verify partial payment state
                var partialInvoice = await billingService.GetShopInvoiceByIdAsync(invoice.Id);
                Assert.NotNull(partialInvoice);
                Assert.Equal(3000m, partialInvoice!.AmountPaid);
                // Partial payment trace: 5250 billed minus 3000 paid leaves 2250 due, so the
                // invoice stays unpaid.
                Assert.Equal(2250m, partialInvoice.BalanceDue);
                Assert.False(partialInvoice.IsFullyPaid);

                // Operator collects final balance (2250) via Cash
                var receipt2 = await billingService.CollectShopRentPaymentAsync(
                    invoiceId: invoice.Id,
                    amountPaid: 2250m,
                    paymentMode: PaymentMode.Cash,
                    transactionRef: null,
                    collectedByUserId: 1, shiftId: null);

                // Reloaded through the service after the second payment so the asserts read
                // persisted state rather than the earlier instance.
                var fullyPaidInvoice = await billingService.GetShopInvoiceByIdAsync(invoice.Id);
                Assert.NotNull(fullyPaidInvoice);
                Assert.Equal(5250m, fullyPaidInvoice!.AmountPaid);
                Assert.Equal(0m, fullyPaidInvoice.BalanceDue);
                Assert.True(fullyPaidInvoice.IsFullyPaid);
                // Second payment of 2250 brings AmountPaid to 5250 and BalanceDue to 0; the
                // invoice is then expected to be marked paid with a settlement date set.
                Assert.NotNull(fullyPaidInvoice.SettledDate);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task DamagePenaltyLedger_ShouldAuditAssessmentAndTrackSettlement()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var fingerprintService = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);
                var billingService = new BillingService(context, fyService, shiftService);

                // Operator assesses damage charges: assessed 1800, recovered 1000 immediately
                var entry = await billingService.RecordDamageAssessmentAsync(
                    sourceType: "RoomCheckout",
                    roomOrHallNumber: "Room 205",
                    responsiblePersonName: "Test Guest Person",
                    contactNumber: "9000000002",
                    itemDamagedDescription: "Broken Window Glass & Curtain Rod",
                    penaltyAmount: 1800m,
                    amountRecovered: 1000m,
                    recordedByUserId: 1,
                    recoveryReceiptNo: "DALRONO-RCT-2026-27-0001",
                    remarks: "Guest agreed to pay remaining 800 tomorrow");

                Assert.NotNull(entry);
                Assert.Equal(1800m, entry.AssessedPenaltyAmount);
                Assert.Equal(1000m, entry.AmountRecovered);
                // Outstanding is assessed minus recovered: 1800 - 1000 = 800, so the entry is not
                // fully recovered.
                Assert.Equal(800m, entry.OutstandingPenalty);
                Assert.False(entry.IsFullyRecovered);

                // Verify ledger entry is recorded in database
                var unpaidLedgers = await billingService.GetDamageLedgerEntriesAsync(outstandingOnly: true);
                // The outstandingOnly filter must include this entry while 800 remains
                // unrecovered.
                Assert.Contains(unpaidLedgers, x => x.Id == entry.Id);

                // Operator settles remaining 800
                var settlementSuccess = await billingService.SettleOutstandingDamageAsync(
                    entryId: entry.Id,
                    recoveryAmount: 800m,
                    receiptNumber: "DALRONO-RCT-2026-27-0005");

                // Settling exactly the remaining 800 is expected to succeed and report true.
                Assert.True(settlementSuccess);

                // Verify fully recovered status
                var updatedLedger = await context.DamagePenaltyLedgers.FindAsync(entry.Id);
                Assert.NotNull(updatedLedger);
                // Read straight from the DbSet to confirm the settlement was saved: recovered
                // becomes 1000 + 800 = 1800 and outstanding drops to 0.
                Assert.Equal(1800m, updatedLedger!.AmountRecovered);
                Assert.Equal(0m, updatedLedger.OutstandingPenalty);
                Assert.True(updatedLedger.IsFullyRecovered);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        [Fact]
        public async Task SeededReceiptHeads_ShouldContainAllRequiredGovernmentAndDharamshalaHeads()
        {
            var (context, dbPath) = CreateTestDbContext();
            try
            {
                var fingerprintService = new HardwareFingerprintService();
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var fyService = new FinancialYearService(context);
                var shiftService = new ShiftService(context);
                var billingService = new BillingService(context, fyService, shiftService);

                // Reads the catalogue that DbInitializer seeded; nothing in this test adds heads.
                var heads = await billingService.GetReceiptHeadsAsync();

                Assert.NotEmpty(heads);
                // Only a lower bound is checked, so adding seeded heads keeps this passing while
                // removing some below ten fails it.
                Assert.True(heads.Count >= 10);
                
                // Assert presence of core government/dharmshala billing categories
                Assert.Contains(heads, h => h.HeadType == BillingHeadType.GarbageScrapSale);
                // Each head type used by the other tests in this class must exist in the seeded
                // catalogue.
                Assert.Contains(heads, h => h.HeadType == BillingHeadType.ShopRent);
                Assert.Contains(heads, h => h.HeadType == BillingHeadType.DamagePenalty);
                Assert.Contains(heads, h => h.HeadType == BillingHeadType.RoomRentSettlement);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }
    }
}
