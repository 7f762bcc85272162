/*
 * Builds the database schema and fills empty master tables with starting rows. InitializeAsync
 * runs a fixed sequence of sections: roles and users, financial year, developer settings, machine
 * licence, room types with rooms and halls, shops, receipt heads and stock items. Each section is
 * guarded by its own AnyAsync check and saves before the next one starts. The chart-of-accounts
 * sync at the end has no guard, so it runs on every call. SyncHallsFromRoomsAsync is a separate
 * entry point that creates a hall for each function-hall room that has none. The private helper
 * turns a plain password into a hash and salt for the seeded users.
 */
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Security;

namespace DALRONO.Infrastructure.Data;

/// <summary>
/// Creates the schema and seeds the default masters. Every section is skipped when its table
/// already holds rows, so it is safe to call on every start.
/// </summary>
public static class DbInitializer
{
    /// <summary>
    /// The fingerprint service is used only when the licence section runs. Every other section
    /// needs only the context.
    /// </summary>
    public static async Task InitializeAsync(DALRONODbContext context, IMachineFingerprintService fingerprintService)
    {
        // EnsureCreatedAsync creates the tables from the current model only when the database does
        // not exist. It never alters the schema of an existing database, so every check below runs
        // against whatever tables are already there.
        await context.Database.EnsureCreatedAsync();
        // Indian financial year: 1 April to 31 March.
        var fyStart = new DateTime(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);

        // Users and permissions refer to the role objects through navigation properties. One
        // SaveChangesAsync therefore inserts the roles first and fills in the foreign keys.
        // SuperAdmin gets no RolePermission rows here.
        if (!await context.Roles.AnyAsync())
        {
            var superAdmin = new Role { Name = "SuperAdmin", DisplayName = "Super Administrator", Description = "Full access to every module and setting" };
            var admin = new Role { Name = "Admin", DisplayName = "Administrator", Description = "Manages masters, users and accounts" };
            var op = new Role { Name = "Operator", DisplayName = "Counter Operator", Description = "Front desk registration, check-in, check-out and receipts" };
            await context.Roles.AddRangeAsync(superAdmin, admin, op);

            // NewUser hashes each password, so only the hash and salt reach the Users table.
            await context.Users.AddRangeAsync(
                NewUser("superadmin", "Super Administrator", superAdmin, "Admin@123"),
                NewUser("admin", "Office Manager", admin, "Admin@123"),
                NewUser("operator1", "Counter Operator 1", op, "User@123"),
                NewUser("operator2", "Counter Operator 2", op, "User@123"));

            // Modules the code checks; deleting a checkout (undo) is left to admins.
            foreach (var module in new[] { "GuestReg", "CheckOut", "Masters" })
            {
                // Admin rows set only CanDelete; the other permission flags keep the entity's
                // default values.
                await context.RolePermissions.AddAsync(new RolePermission { Role = admin, ModuleName = module, CanDelete = true });
            }
            // The operator rows do not set CanDelete, so it keeps its default. On Masters,
            // creating and editing are explicitly switched off.
            await context.RolePermissions.AddRangeAsync(
                new RolePermission { Role = op, ModuleName = "GuestReg" },
                new RolePermission { Role = op, ModuleName = "CheckOut" },
                new RolePermission { Role = op, ModuleName = "Masters", CanCreate = false, CanEdit = false });
            // This single save commits the roles, users and permissions together.
            await context.SaveChangesAsync();
        }

        // The code and dates come from fyStart, so the seeded year is the one that contains the
        // day the database is first initialised.
        if (!await context.FinancialYears.AnyAsync())
        {
            await context.FinancialYears.AddAsync(new FinancialYear
            {
                YearCode = $"FY {fyStart.Year}-{(fyStart.Year + 1) % 100:D2}",
                StartDate = fyStart,
                EndDate = fyStart.AddYears(1).AddDays(-1),
                IsActive = true
            });
            await context.SaveChangesAsync();
        }

        if (!await context.DeveloperConfigs.AnyAsync())
        {
            // The developer password is stored only as PasswordHasher's hash and salt pair.
            var (hash, salt) = PasswordHasher.HashPassword("Dev@DALRONO#2026");
            // Remote endpoints point at this machine; the Aadhaar API stays off until configured.
            await context.DeveloperConfigs.AddAsync(new DeveloperConfig
            {
                DeveloperPasswordHash = hash,
                DeveloperPasswordSalt = salt,
                AadhaarVerificationApiUrl = string.Empty,
                DeveloperServerUrl = "http://127.0.0.1:5055/api/app/control",
                LicenseCloudServerUrl = "http://127.0.0.1:5055/api/app/license/verify",
                TelemetryCloudServerUrl = "http://127.0.0.1:5055/api/app/telemetry/errors",
                GroupDetailsRemoteUrl = "http://127.0.0.1:5055/api/app/tenant/group-profile",
                GroupName = "Shri Soltemex Dharamshala Trust",
                GroupNameHindi = "श्री बालाजी धर्मशाला ट्रस्ट"
            });
            await context.SaveChangesAsync();
        }

        // The licence is bound to this machine's fingerprint and hardware summary. It expires one
        // year from the local time at which seeding runs.
        if (!await context.MachineLicenses.AnyAsync())
        {
            // Same machine-locked provisioning as MachineLicensingService does on a first run.
            await context.MachineLicenses.AddAsync(new MachineLicense
            {
                MachineFingerprint = fingerprintService.GetMachineFingerprint(),
                MachineName = Environment.MachineName,
                RegisteredOrganization = "SAMPLE GUEST HOUSE",
                Status = LicenseStatus.Active,
                ExpiryDate = DateTime.Now.AddYears(1),
                HardwareDetailsJson = fingerprintService.GetHardwareSummaryJson()
            });
            await context.SaveChangesAsync();
        }

        // Room types, rooms and halls are seeded in one section. The rooms and halls refer to the
        // type objects, so one save inserts everything in the right order.
        if (!await context.RoomTypes.AnyAsync())
        {
            // Types that do not set DefaultBedCapacity or a deposit keep the RoomType defaults.
            // The rooms below copy DefaultBedCapacity from their type.
            var nonAc = new RoomType { Name = "Standard Non-AC", NameHindi = "साधारण नॉन-एसी", BaseRatePerDay = 350m, DefaultSecurityDeposit = 300m };
            var deluxe = new RoomType { Name = "Deluxe AC", NameHindi = "डीलक्स एसी", BaseRatePerDay = 800m };
            var family = new RoomType { Name = "Family Suite", NameHindi = "पारिवारिक कक्ष", BaseRatePerDay = 1200m, DefaultBedCapacity = 4, DefaultSecurityDeposit = 1000m };
            var hall = new RoomType { Name = "Function Hall", NameHindi = "समारोह हॉल", BaseRatePerDay = 5000m, DefaultSecurityDeposit = 2000m, MaxExtraBeds = 0 };
            await context.RoomTypes.AddRangeAsync(nonAc, deluxe, family, hall);

            // The counter is shared by the ordinary rooms and the hall rooms. Rooms 101 to 203
            // take display order 1 to 7, and the three hall rooms continue with 8, 9 and 10.
            int order = 1;
            foreach (var (number, type, floor) in new[]
            {
                ("101", nonAc, "Ground Floor"), ("102", nonAc, "Ground Floor"), ("103", nonAc, "Ground Floor"), ("104", nonAc, "Ground Floor"),
                ("201", deluxe, "First Floor"), ("202", deluxe, "First Floor"), ("203", family, "First Floor")
            })
            {
                // Each room starts at its type's base rate, so a change to a type's rate later
                // does not reach rooms that were already seeded.
                await context.Rooms.AddAsync(new Room
                {
                    RoomNumber = number, RoomType = type, Floor = floor, DisplayOrder = order++,
                    BedCapacity = type.DefaultBedCapacity, CurrentRatePerDay = type.BaseRatePerDay
                });
            }

            // Each hall stands on a function-hall room, as ReservationService.SaveHallAsync links them.
            foreach (var (name, hindi, location, seats, rate) in new[]
            {
                ("Main Grand Banquet Hall", "मुख्य भव्य भोज हॉल", "Ground Floor Complex", 400, 15000m),
                ("Satsang Bhawan", "सत्संग भवन", "First Floor", 200, 6000m),
                ("Mini Conference Hall", "लघु सभा कक्ष", "Second Floor", 60, 2500m)
            })
            {
                // Each hall is added together with a new function-hall room in one object graph,
                // so the save inserts the room and sets the hall's RoomId. The room number is the
                // hall name, and Remarks repeats it. SyncHallsFromRoomsAsync reads Remarks back as
                // the hall name.
                await context.Halls.AddAsync(new HallMaster
                {
                    HallName = name, HallNameHindi = hindi, Location = location, SeatingCapacity = seats, StandardRatePerDay = rate,
                    Room = new Room
                    {
                        RoomNumber = name, RoomType = hall, Floor = location, DisplayOrder = order++,
                        CurrentRatePerDay = rate, IsFunctionHall = true, Remarks = name
                    }
                });
            }
            await context.SaveChangesAsync();
        }

        // Shop agreements start at the financial-year start.
        if (!await context.Shops.AnyAsync())
        {
            // Three years on, less a day. A start of 1 April gives an end of 31 March three years
            // later.
            var end = fyStart.AddYears(3).AddDays(-1);
            await context.Shops.AddRangeAsync(
                new ShopMaster { ShopNumber = "SHOP-01", ShopName = "Prasad & Pooja Samagri Store", ShopNameHindi = "प्रसाद एवं पूजा सामग्री भंडार", TenantName = "Ramesh Agarwal", TenantMobile = "9000011111", MonthlyRent = 4500m, SecurityDeposit = 25000m, AgreementStartDate = fyStart, AgreementEndDate = end },
                new ShopMaster { ShopNumber = "SHOP-02", ShopName = "Tea & Snacks Stall", ShopNameHindi = "चाय नाश्ता स्टॉल", TenantName = "Suresh Saini", TenantMobile = "9000022222", MonthlyRent = 3000m, SecurityDeposit = 15000m, AgreementStartDate = fyStart, AgreementEndDate = end });
            await context.SaveChangesAsync();
        }

        // Each receipt head ties a BillingHeadType to a head code and to the Tally ledger name
        // that its receipts are booked under.
        if (!await context.ReceiptHeads.AnyAsync())
        {
            foreach (var (code, type, name, hindi, ledger) in new[]
            {
                ("REV_ROOM_ADV", BillingHeadType.RoomAdvance, "Room Advance Deposit", "कमरा अग्रिम जमा", "Guest Room Advance Deposit"),
                ("REV_ROOM_SETTLE", BillingHeadType.RoomRentSettlement, "Room Rent (Dharamshala)", "कमरा किराया (धर्मशाला)", "Room Rent Income"),
                ("REV_HALL_RENT", BillingHeadType.FunctionHallRent, "Function Hall Rent", "समारोह हॉल किराया", "Hall Rent Income"),
                ("REV_SHOP_RENT", BillingHeadType.ShopRent, "Shop / Stall Rent", "दुकान किराया", "Shop/Stall Rent Income"),
                ("REV_SCRAP", BillingHeadType.GarbageScrapSale, "Scrap / Raddi Sale", "रद्दी / कबाड़ बिक्री", "Scrap Sale Income"),
                ("REV_AMENITY", BillingHeadType.AmenityServices, "Amenities & Services", "अतिरिक्त सुविधाएँ", "Amenities & Services Income"),
                ("REV_DAMAGE", BillingHeadType.DamagePenalty, "Damage Charges Recovery", "नुकसान वसूली", "Damage Recovery Income"),
                ("REV_DONATION", BillingHeadType.DonationPrasad, "Donation / Prasad", "दान / प्रसाद", "Donation Received"),
                ("REV_ELEC_WATER", BillingHeadType.ElectricityWaterReimbursement, "Electricity & Water Charges", "बिजली-पानी शुल्क", "Electricity-Water Recovery"),
                ("REV_MISC", BillingHeadType.MiscellaneousIncome, "Miscellaneous Income", "विविध आय", "Miscellaneous Income"),
                ("REV_SECURITY_DEP", BillingHeadType.SecurityDeposit, "Refundable Security Deposit", "प्रतिदेय सुरक्षा अमानत", "Guest Security Deposit Account")
            })
            {
                await context.ReceiptHeads.AddAsync(new ReceiptHeadMaster { HeadCode = code, HeadType = type, HeadName = name, HeadNameHindi = hindi, TallyLedgerName = ledger });
            }
            await context.SaveChangesAsync();
        }

        // The LED bulb starts below its alert level (8 against 10), so a low-stock check has an
        // item to report on a fresh database.
        if (!await context.StockItems.AnyAsync())
        {
            await context.StockItems.AddRangeAsync(
                new StockItemMaster { ItemCode = "STK_BLNK_01", ItemName = "Woollen Blanket", ItemNameHindi = "ऊनी कंबल", Category = StockItemCategory.LinenAndBedding, StandardCostPrice = 450m, CurrentStockQuantity = 120, MinimumAlertQuantity = 20 },
                new StockItemMaster { ItemCode = "STK_BEDSHEET_01", ItemName = "Bed Sheet (Double)", ItemNameHindi = "चादर (डबल)", Category = StockItemCategory.LinenAndBedding, StandardCostPrice = 250m, CurrentStockQuantity = 200, MinimumAlertQuantity = 40 },
                new StockItemMaster { ItemCode = "STK_BULB_09W", ItemName = "LED Bulb 9W", ItemNameHindi = "एलईडी बल्ब 9 वाट", Category = StockItemCategory.ElectricalAndSanitary, StandardCostPrice = 85m, CurrentStockQuantity = 8, MinimumAlertQuantity = 10 },
                new StockItemMaster { ItemCode = "STK_PHENYL_5L", ItemName = "Phenyl (5 L Can)", ItemNameHindi = "फिनाइल (5 लीटर)", Category = StockItemCategory.CleaningAndHygiene, UnitOfMeasurement = "Cans", StandardCostPrice = 320m, CurrentStockQuantity = 15, MinimumAlertQuantity = 5 });
            await context.SaveChangesAsync();
        }

        // Chart of accounts from TallyChartOfAccountsSeed.json; this also creates the room rent head ledgers.
        await TallyChartOfAccountsSeeder.SyncTallyChartOfAccountsAsync(context);
    }

    /// <summary>
    /// Gives every function-hall room that has no hall yet a HallMaster linked to it. Existing
    /// halls, linked or not, are left as they are.
    /// </summary>
    public static async Task SyncHallsFromRoomsAsync(DALRONODbContext context)
    {
        // The linked room ids are loaded first as a list. Contains on that list is translated by
        // EF Core into an IN filter on the rooms query.
        var linkedRoomIds = await context.Halls.Where(h => h.RoomId != null).Select(h => h.RoomId!.Value).ToListAsync();
        // Halls with a null RoomId are left out of the list. A function-hall room therefore gets a
        // new hall even if an unlinked hall with the same name already exists.
        var hallRooms = await context.Rooms.Where(r => r.IsFunctionHall && !linkedRoomIds.Contains(r.Id)).ToListAsync();
        // Returning early here skips a SaveChangesAsync that would have nothing to write.
        if (hallRooms.Count == 0) return;

        foreach (var room in hallRooms)
        {
            // The hall name is taken from the room's Remarks, or from its room number when Remarks
            // is blank. The rate and active flag are copied from the room. The Hindi name and
            // seating capacity are left at their defaults.
            await context.Halls.AddAsync(new HallMaster
            {
                HallName = string.IsNullOrWhiteSpace(room.Remarks) ? room.RoomNumber : room.Remarks,
                Location = room.Floor,
                StandardRatePerDay = room.CurrentRatePerDay,
                IsActive = room.IsActive,
                RoomId = room.Id
            });
        }
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Builds a user in memory only; the caller adds it to the context and saves it.
    /// </summary>
    private static User NewUser(string username, string fullName, Role role, string password)
    {
        var (hash, salt) = PasswordHasher.HashPassword(password);
        return new User { Username = username, FullName = fullName, Role = role, PasswordHash = hash, PasswordSalt = salt };
    }
}
