/*
 * Runs the guest service end to end against a real SQLite database file, created fresh in a
 * uniquely named temp folder for each test. Each test builds a context and runs the database
 * initializer. It then passes a financial-year service and a configuration service into the guest
 * service, which uses both. The tests cover a first registration, a returning guest who reuses a
 * looked-up profile, free-text search across several fields, and ID number validation. Each test
 * ends in a finally block that hands the context and file path to the cleanup helper, so teardown
 * is attempted even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Xunit;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Security;
using DALRONO.Services.GuestManagement;
using DALRONO.Services.FinancialYearManagement;
using DALRONO.Services.Configuration;

namespace DALRONO.Tests
{
    public class GuestServiceTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so this runs before each one
        /// and the SQLite native provider is set up before any connection is opened.
        /// </summary>
        public GuestServiceTests()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        /// <summary>
        /// Each call gets its own database because a new GUID, formatted without dashes by "N",
        /// goes into the folder name, so no two calls share a file. Only the folder is created
        /// here; the context just holds its configuration until a later call first uses the
        /// database.
        /// </summary>
        private (DALRONODbContext context, string dbPath) CreateTestDbContext()
        {
            var tempFolder = Path.Combine(Path.GetTempPath(), "DALRONO_GuestServiceTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempFolder);
            var dbPath = Path.Combine(tempFolder, "test_guest.db");
            var connectionString = $"Data Source={dbPath};Password=YOUR_TEST_DB_PASSWORD;";

            var optionsBuilder = new DbContextOptionsBuilder<DALRONODbContext>();
            optionsBuilder.UseSqlite(connectionString);

            var context = new DALRONODbContext(optionsBuilder.Options);
            return (context, dbPath);
        }

        /// <summary>
        /// The steps run in an order that lets the file be deleted. First the connection is closed
        /// and the context disposed. Then all SQLite connection pools are cleared, because a pooled
        /// handle would still hold the file. A forced collection with finalizers run then releases
        /// any handle still waiting on finalization. Each stage has its own empty catch, so a
        /// failure while disposing does not skip the delete attempt, and a teardown error cannot
        /// replace the test's own result.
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
        /// On a freshly initialized database, the first registration is expected to receive
        /// sequence number 1, so its formatted registration number should contain the zero-padded
        /// 0001.
        /// </summary>
        [Fact]
        public async Task Test_Fresh_Guest_Registration_With_Govt_Norms_And_FY_Sequence()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fingerprintService = new HardwareFingerprintService();
            try
            {
                // Runs before any service is built; every call below works on the database this
                // leaves behind.
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var financialYearService = new FinancialYearService(context);
                var configService = new DeveloperConfigService(context);
                var guestService = new GuestService(context, financialYearService, configService);

                var profile = new GuestProfile
                {
                    FullName = "Mohan Lal Gupta",
                    FullNameHindi = "मोहन लाल गुप्ता",
                    FatherOrHusbandName = "Late R. P. Gupta",
                    Age = 42,
                    Gender = "Male",
                    MobileNumber = "9000012345",
                    PermanentAddress = "House 12, Sample Colony",
                    City = "Jaipur",
                    State = "Rajasthan",
                    PinCode = "302006",
                    Nationality = "Indian",
                    IdType = IdProofType.AadhaarCard,
                    IdNumber = "4512-7890-1234",
                    PhotoBase64 = "data:image/jpeg;base64,/9j/fakebase64string..."
                };

                var registration = new GuestRegistration
                {
                    ComingFrom = "Jaipur",
                    GoingTo = "Khatu Dham",
                    PurposeOfVisit = "Pilgrimage / दर्शन",
                    VehicleNumber = "RJ14-XX-0001",
                    LuggageCount = 3,
                    MaleCount = 2,
                    FemaleCount = 1,
                    ChildrenCount = 1,
                    LocalReferenceOrContact = "Pt. Gopal Das (Temple Trustee)"
                };

                registration.AccompanyingMembers.Add(new AccompanyingMember
                {
                    MemberName = "Kavita Gupta",
                    Age = 38,
                    Gender = "Female",
                    RelationToMainGuest = "Wife",
                    IdType = IdProofType.AadhaarCard,
                    IdNumber = "4512-7890-5678"
                });

                // The profile goes in unsaved together with the registration. The returned
                // registration carries a database-assigned Id, which is why the test only requires
                // it to be above zero.
                var registered = await guestService.RegisterGuestAsync(registration, profile);

                Assert.NotNull(registered);
                Assert.True(registered.Id > 0);
                Assert.Equal(1L, registered.FySequenceNumber);
                Assert.Contains("0001", registered.RegistrationNumberFormatted);
                // The expected 4 equals the head counts set on the registration, 2 male + 1 female
                // + 1 child. The one accompanying member is checked separately and is not expected
                // to raise this total.
                Assert.Equal(4, registered.TotalMembers);
                Assert.Single(registered.AccompanyingMembers);
                Assert.Equal("Kavita Gupta", registered.AccompanyingMembers[0].MemberName);

                // The profile is read back through its foreign key on the registration, so the
                // assertions check what was stored rather than the object passed in.
                var fetchedProfile = await guestService.GetGuestProfileByIdAsync(registered.GuestProfileId);
                Assert.NotNull(fetchedProfile);
                Assert.Equal("Mohan Lal Gupta", fetchedProfile!.FullName);
                // A count of 1 shows that registering also updated the visit counter on the
                // profile it stored.
                Assert.Equal(1, fetchedProfile.TotalVisitsCount);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        /// <summary>
        /// The second visit passes the profile found by mobile number instead of a new object. Both
        /// registrations must therefore link to the same profile Id, while the financial-year
        /// sequence moves from 1 to 2.
        /// </summary>
        [Fact]
        public async Task Test_Returning_Guest_Allotted_New_FY_RegId_And_Historical_Linkage()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fingerprintService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var financialYearService = new FinancialYearService(context);
                var configService = new DeveloperConfigService(context);
                var guestService = new GuestService(context, financialYearService, configService);

                var profile = new GuestProfile
                {
                    FullName = "Rohit Jain",
                    MobileNumber = "9000067890",
                    PermanentAddress = "House 7, Sample Nagar",
                    City = "Hisar",
                    State = "Haryana",
                    IdType = IdProofType.AadhaarCard,
                    IdNumber = "8899-7766-5544"
                };

                var reg1 = new GuestRegistration
                {
                    ComingFrom = "Hisar",
                    GoingTo = "Ringas",
                    PurposeOfVisit = "Personal / व्यक्तिगत"
                };

                var registered1 = await guestService.RegisterGuestAsync(reg1, profile);
                Assert.Equal(1L, registered1.FySequenceNumber);

                // Looking up the mobile number from the first visit is how the returning guest's
                // stored profile, with its Id, is obtained before registering again.
                var existingProfile = await guestService.FindGuestByMobileAsync("9000067890");
                Assert.NotNull(existingProfile);

                // The earlier formatted registration number is carried as a plain reference on the
                // new registration. This links the two visits in addition to the shared profile.
                var reg2 = new GuestRegistration
                {
                    ComingFrom = "Hisar",
                    GoingTo = "Delhi",
                    PurposeOfVisit = "Pilgrimage / दर्शन",
                    PreviousRegistrationReference = registered1.RegistrationNumberFormatted
                };

                var registered2 = await guestService.RegisterGuestAsync(reg2, existingProfile!);
                Assert.Equal(2L, registered2.FySequenceNumber);
                Assert.Contains("0002", registered2.RegistrationNumberFormatted);
                Assert.Equal(existingProfile!.Id, registered2.GuestProfileId);

                var updatedProfile = await guestService.GetGuestProfileByIdAsync(existingProfile.Id);
                Assert.NotNull(updatedProfile);
                // A value of 2 confirms the visit counter accumulated on the reused profile rather
                // than on a newly created one.
                Assert.Equal(2, updatedProfile!.TotalVisitsCount);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        /// <summary>
        /// One registered guest is searched with four different partial strings. Each search must
        /// return exactly that record, showing that the search covers name, mobile number, ID
        /// number and registration number.
        /// </summary>
        [Fact]
        public async Task Test_Multi_Attribute_Search()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fingerprintService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var financialYearService = new FinancialYearService(context);
                var configService = new DeveloperConfigService(context);
                var guestService = new GuestService(context, financialYearService, configService);

                var profile = new GuestProfile
                {
                    FullName = "Ajayveer Shekhawat",
                    FullNameHindi = "अजयवीर शेखावत",
                    MobileNumber = "9988776655",
                    PermanentAddress = "Haveli 7, Old City",
                    City = "Udaipur",
                    State = "Rajasthan",
                    IdType = IdProofType.VoterId,
                    IdNumber = "VOTER-UDZ-98124"
                };

                var reg = new GuestRegistration
                {
                    ComingFrom = "Udaipur",
                    GoingTo = "Haridwar"
                };

                await guestService.RegisterGuestAsync(reg, profile);

                var resultsByName = await guestService.SearchGuestsAsync("Ajay");
                Assert.Single(resultsByName);
                Assert.Equal("Ajayveer Shekhawat", resultsByName[0].FullName);

                var resultsByMobile = await guestService.SearchGuestsAsync("998877");
                Assert.Single(resultsByMobile);
                Assert.Equal("9988776655", resultsByMobile[0].MobileNumber);

                var resultsById = await guestService.SearchGuestsAsync("UDZ-98124");
                Assert.Single(resultsById);
                Assert.Equal("VOTER-UDZ-98124", resultsById[0].IdNumber);

                // The fragment 0001 appears in none of the profile's own fields or the
                // registration's place fields. The match therefore has to come from the
                // registration number given to this first registration.
                var resultsByReg = await guestService.SearchGuestsAsync("0001");
                Assert.Single(resultsByReg);
                Assert.Equal("Ajayveer Shekhawat", resultsByReg[0].FullName);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }

        /// <summary>
        /// Validation returns a success flag, a classification string and a message. A 12-digit
        /// Aadhaar number with dashes passes. A five-digit one fails with the classification
        /// Validation Failed. A voter ID containing slashes is accepted.
        /// </summary>
        [Fact]
        public async Task Test_Aadhaar_And_Govt_Id_Validation()
        {
            var (context, dbPath) = CreateTestDbContext();
            var fingerprintService = new HardwareFingerprintService();
            try
            {
                await DbInitializer.InitializeAsync(context, fingerprintService);

                var financialYearService = new FinancialYearService(context);
                var configService = new DeveloperConfigService(context);
                var guestService = new GuestService(context, financialYearService, configService);

                var (isValidAadhaar, classAadhaar, msgAadhaar) = await guestService.VerifyAadhaarOrIdAsync("9876-5432-1098", IdProofType.AadhaarCard);
                Assert.True(isValidAadhaar);
                // The message may be null, so it is lowered and defaulted to an empty string. The
                // check is case-insensitive and only needs the word valid somewhere in the text.
                Assert.Contains("valid", msgAadhaar?.ToLower() ?? "");

                var (isInvalidAadhaar, classAadhaarInv, msgAadhaarInv) = await guestService.VerifyAadhaarOrIdAsync("12345", IdProofType.AadhaarCard);
                Assert.False(isInvalidAadhaar);
                Assert.Equal("Validation Failed", classAadhaarInv);

                var (isValidId, classId, msgId) = await guestService.VerifyAadhaarOrIdAsync("RJ/01/098/234", IdProofType.VoterId);
                Assert.True(isValidId);
            }
            finally
            {
                SafeCleanup(context, dbPath);
            }
        }
    }
}
