/*
 * Keeps kiosk data in a SQLite file under the user's application-data folder through EF Core,
 * opening a fresh AppDbContext per call. InitializeAsync creates the tables: it probes for
 * columns, copies the file to a timestamped backup before dropping and recreating outdated tables,
 * adds a missing Status column, and then seeds floors, halls, cabins, shared areas, an admin, a
 * guard and the admin PIN hash with its salt. The get and save methods read or write whole
 * entities and return them untracked, with Id 0 meaning insert.
 */
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Database;
using System.Runtime.InteropServices;

namespace DALRONO.Infrastructure.Services;

public class DatabaseService : IDatabaseService
{
    private readonly string _dbPath;
    private readonly string _connectionString;

    public DatabaseService()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string kioskDir = Path.Combine(appData, "DALRONO_SecureKiosk");
        // The folder must exist before SQLite can create the database file inside it.
        if (!Directory.Exists(kioskDir)) { Directory.CreateDirectory(kioskDir); }
        _dbPath = Path.Combine(kioskDir, "securekiosk.db");
        _connectionString = $"Data Source={_dbPath}";
    }

    public async Task InitializeAsync()
    {
        using var context = CreateDbContext();
        // Opened once so that the raw probe commands below, which run on the underlying
        // DbConnection, have a live connection.
        context.Database.OpenConnection();

        // SECURE SCHEMA MIGRATION
        // Check if the new columns exist (Type, ParentId)
        bool schemaUpdateReq = false;
        // A probe succeeds only if both the table and the column exist, and an empty table still
        // passes. A missing table fails just as a missing column does, so a brand-new database
        // also takes the rebuild path.
        try {
            var testCmd = context.Database.GetDbConnection().CreateCommand();
            testCmd.CommandText = "SELECT Type FROM Locations LIMIT 1";
            testCmd.ExecuteScalar();
        }
        catch {
            schemaUpdateReq = true;
            Console.WriteLine("[MIGRATION] Locations table missing 'Type' column. Preparing schema update...");
        }

        try {
             var testCmd = context.Database.GetDbConnection().CreateCommand();
            testCmd.CommandText = "SELECT IsProfileUpdated FROM Persons LIMIT 1";
            testCmd.ExecuteScalar();
        }
        catch {
            schemaUpdateReq = true;
            Console.WriteLine("[MIGRATION] Persons table missing 'IsProfileUpdated' column. Preparing schema update...");
        }

        if (schemaUpdateReq)
        {
            // The whole rebuild sits in one try block, so a failure at any step is only logged and
            // startup carries on to the seeding below.
            try {
                // Backup DB
                string backupPath = _dbPath.Replace(".db", $"_backup_{DateTime.Now:yyyyMMdd_HHmmss}.db");
                // The copy overwrites any file of the same name and ends up as
                // securekiosk_backup_<yyyyMMdd_HHmmss>.db, stamped in local time.
                File.Copy(_dbPath, backupPath, true);
                
                // Drop Tables
                context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS Visits");
                // Visits is dropped before this line although its columns are never probed,
                // because its rows point at Locations and Persons. All rows in these three tables
                // are lost here and remain only in the backup.
                context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS Locations");
                context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS Persons");
                
                // Re-create via EF's script: EnsureCreated does nothing while Guests or settings tables remain
                context.Database.ExecuteSqlRaw(context.Database.GenerateCreateScript().Replace("CREATE TABLE", "CREATE TABLE IF NOT EXISTS").Replace("CREATE INDEX", "CREATE INDEX IF NOT EXISTS").Replace("INSERT INTO", "INSERT OR IGNORE INTO"));
                // The IF NOT EXISTS and OR IGNORE rewrites leave Guests, the settings table and
                // their rows as they are, while the three dropped tables are rebuilt with the
                // current columns.
                Console.WriteLine("[MIGRATION] Schema updated successfully to Universal Location Architecture.");
            }
            catch (Exception ex) {
                Console.WriteLine($"[FATAL] Schema migration failed: {ex.Message}");
            }
        }
        else
        {
            // Both probe columns exist here, so their tables do too, and this call leaves the
            // schema as it is.
            context.Database.EnsureCreated();
        }

        // MIGRATION: Add Status column or convert empty to Active for existing records
        try 
        {
            // Same probe pattern: only a failing SELECT leads to the ALTER TABLE. The new column
            // defaults to 'Active', so rows that predate it read as active, whereas new Person
            // objects default to Pending.
            var testCmd = context.Database.GetDbConnection().CreateCommand();
            testCmd.CommandText = "SELECT Status FROM Persons LIMIT 1";
            testCmd.ExecuteScalar();
        }
        catch
        {
            // Any error from ALTER TABLE is swallowed, so startup continues even if the column
            // cannot be added.
            try
            {
                // Fallback manual for older parallel raw DB assets
                context.Database.ExecuteSqlRaw("ALTER TABLE Persons ADD COLUMN Status TEXT DEFAULT 'Active'");
            }
            catch {}
        }

        // Tier 1: Dynamic High-Priority Seeding
        // CABINS
        string[] hallAmenities = new[] { "Wi-Fi", "Water Cooler", "Geyser" };
        // Seeds 11 floors, each with 5 halls, 2 large cabins and 4 small cabins. That is 12 rows
        // per floor and 132 in all, plus 4 areas. Each row is first looked up by name and type, so
        // later runs add only the rows that are missing.
        for (int f = 1; f <= 11; f++)
        {
            // f=1 gives "Ground Floor" and f=3 gives "Floor 3"; child rows embed this name, as in
            // "Floor 3, Hall 2".
            string floorName = f == 1 ? "Ground Floor" : $"Floor {f}";
            if (!await context.Locations.AnyAsync(l => l.NameEn == floorName && l.Type == "Floor")) {
                context.Locations.Add(new Location { NameEn = floorName, NameHi = floorName, Type = "Floor" });
                // Saved at once so the floor has a database Id before the lookup below reads it.
                await context.SaveChangesAsync();
            }
            // Looks the floor up by name alone, so it finds either the row saved just above or the
            // one from an earlier run.
            int fId = (await context.Locations.FirstAsync(l => l.NameEn == floorName)).Id;

            // Connected Halls (1-5)
            for (int h = 1; h <= 5; h++) {
                string hallName = $"{floorName}, Hall {h}";
                if (!await context.Locations.AnyAsync(l => l.NameEn == hallName && l.Type == "Hall")) {
                    // ParentId ties the hall to its floor, and the amenities are stored as a JSON
                    // string such as ["Wi-Fi","Water Cooler","Geyser"].
                    context.Locations.Add(new Location { NameEn = hallName, NameHi = hallName, Type = "Hall", ParentId = fId, AmenitiesJson = System.Text.Json.JsonSerializer.Serialize(hallAmenities) });
                    await context.SaveChangesAsync();
                }
            }

            // Large Cabins (6-7)
            for (int c = 6; c <= 7; c++) {
                // c-5 numbers the cabins from 1: c=6 gives "Large Cabin 1" and c=7 gives "Large
                // Cabin 2".
                string cName = $"{floorName}, Large Cabin {c-5}";
                if (!await context.Locations.AnyAsync(l => l.NameEn == cName && l.Type == "Room")) {
                    context.Locations.Add(new Location { NameEn = cName, NameHi = cName, Type = "Room", ParentId = fId, AmenitiesJson = System.Text.Json.JsonSerializer.Serialize(hallAmenities) });
                    await context.SaveChangesAsync();
                }
            }

            // Small Cabins (8-11)
            for (int s = 8; s <= 11; s++) {
                // s-7 maps 8..11 to Small Cabin 1..4, e.g. s=11 gives "Floor 3, Small Cabin 4".
                string sName = $"{floorName}, Small Cabin {s-7}";
                if (!await context.Locations.AnyAsync(l => l.NameEn == sName && l.Type == "Room")) {
                    // Small cabins list only Wi-Fi, while large cabins reuse the hall amenities.
                    context.Locations.Add(new Location { NameEn = sName, NameHi = sName, Type = "Room", ParentId = fId, AmenitiesJson = System.Text.Json.JsonSerializer.Serialize(new[] { "Wi-Fi" }) });
                    await context.SaveChangesAsync();
                }
            }
        }

        // GLOBAL AREAS
        string[] globalAreas = new[] { "Naam Dwar (Entry)", "Parking", "Langar", "Office" };
        // Areas get no ParentId, so they sit outside the floor tree with Type "Area".
        foreach (var area in globalAreas)
        {
            if (!await context.Locations.AnyAsync(l => l.NameEn == area && l.Type == "Area")) {
                context.Locations.Add(new Location { NameEn = area, NameHi = area, Type = "Area" });
                await context.SaveChangesAsync();
            }
        }

        // SEED ADMIN PERSONA
        string saltKey = "YOUR_SALT_KEY_HERE";
        // Hash input is the PIN, then saltKey, then staticSalt, as SecurityService.HashPinWithSalt
        // builds it, hashed with SHA-256 over UTF-8 and Base64 encoded (44 characters).
        string seedRaw = "1234" + saltKey; // PIN "1234"
        // Stored below as SecuritySalt; the hash built here verifies only when this same salt is
        // passed back to HashPinWithSalt.
        string staticSalt = "1a2b3c4d"; // Fixed deterministic salt for seed
        string hashInput = seedRaw + staticSalt;
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(hashInput));
        string hashedPin = Convert.ToBase64String(hash);

        // Any existing Admin-type person, whatever its PersonId, skips this seed. The admin's PIN
        // hash lives in settings, not on the Person row.
        if (!await context.Persons.AnyAsync(p => p.Type == "Admin")) {
            context.Persons.Add(new Person {
                PersonId = "ADMIN-1234",
                NameEn = "Super Administrator",
                NameHi = "सुपर एडमिनिस्ट्रेटर",
                Type = "Admin",
                Age = 30,
                Gender = "Male",
                Status = "Active"
            });
            await context.SaveChangesAsync();
        }

        // SEED GUARD PERSONA
        if (!await context.Persons.AnyAsync(p => p.Type == "Guard" && p.PersonId == "GUD-0001")) {
            // Unlike the admin check, the check for this row also matches PersonId, so a guard
            // with another Id does not stop it from being added.
            context.Persons.Add(new Person {
                PersonId = "GUD-0001",
                NameEn = "Security Guard (Naam Dwar)",
                NameHi = "सुरक्षा गार्ड (नाम द्वार)",
                Type = "Guard",
                Age = 35,
                Gender = "Male",
                Status = "Active"
            });
            await context.SaveChangesAsync();
        }

        // Apply default security settings
        bool pinHashExists = await context.SystemSettingsDef.AnyAsync(s => s.Key == "AdminPinHash");
        // Cases: with no salt row, one is added with staticSalt. With a salt but no AdminPinHash,
        // the salt is reset to staticSalt to match the new hash. With both present, neither is
        // changed. With a hash but no salt, only the salt row is added.
        var existingSalt = await context.SystemSettingsDef.FirstOrDefaultAsync(s => s.Key == "SecuritySalt");
        if (existingSalt == null) {
             context.SystemSettingsDef.Add(new SystemSettingDef { Key = "SecuritySalt", Value = staticSalt });
        }
        else if (!pinHashExists) {
            existingSalt.Value = staticSalt;
        }

        if (!pinHashExists) {
             context.SystemSettingsDef.Add(new SystemSettingDef { Key = "AdminPinHash", Value = hashedPin });
        }
        // One save writes the salt and hash changes together.
        await context.SaveChangesAsync();
    }

    public async Task<List<Location>> GetLocationsAsync()
    {
        using var context = CreateDbContext();
        // A flat list: Parent is not loaded, so the hierarchy has to come from ParentId.
        return await context.Locations.ToListAsync();
    }

    public async Task<Location> SaveLocationAsync(Location location)
    {
        using var context = CreateDbContext();
        // Id 0 marks a new row: Add lets SQLite assign the key, and EF Core writes it back onto
        // the same object, which is returned. Any other Id counts as existing, and Update writes
        // all of its columns.
        if (location.Id == 0)
        {
            context.Locations.Add(location);
        }
        else
        {
            context.Locations.Update(location);
        }
        await context.SaveChangesAsync();
        return location;
    }

    public async Task<List<Visit>> GetVisitsAsync()
    {
        using var context = CreateDbContext();
        // Loads each visit with its person, its location and that location's parent one level up,
        // so a visit to a hall carries its floor.
        return await context.Visits
            .Include(v => v.Person)
            .Include(v => v.Location).ThenInclude(l => l.Parent)
            .ToListAsync();
    }

    public async Task<Visit> SaveVisitAsync(Visit visit)
    {
        using var context = CreateDbContext();
        // Same Id 0 rule as SaveLocationAsync; the context is disposed on return, so the visit
        // comes back untracked.
        if (visit.Id == 0)
            context.Visits.Add(visit);
        else
            context.Visits.Update(visit);
            
        await context.SaveChangesAsync();
        return visit;
    }

    public async Task<List<Person>> GetPersonsAsync()
    {
        using var context = CreateDbContext();
        return await context.Persons.ToListAsync();
    }

    public async Task<Person> SavePersonAsync(Person person)
    {
        using var context = CreateDbContext();
        if (person.Id == 0)
            context.Persons.Add(person);
        else
            context.Persons.Update(person);
            
        await context.SaveChangesAsync();
        return person;
    }

    public async Task<List<Guest>> GetGuestsAsync()
    {
        using var context = CreateDbContext();
        return await context.Guests.ToListAsync();
    }

    public async Task<Guest> SaveGuestAsync(Guest guest)
    {
        using var context = CreateDbContext();
        if (guest.Id == 0)
            context.Guests.Add(guest);
        else
            context.Guests.Update(guest);
            
        await context.SaveChangesAsync();
        return guest;
    }

    public async Task<Dictionary<string, string>> GetSystemSettingsAsync()
    {
        using var context = CreateDbContext();
        // Two rows with the same Key would make ToDictionaryAsync throw, since a dictionary cannot
        // hold a key twice.
        return await context.SystemSettingsDef.ToDictionaryAsync(s => s.Key, s => s.Value);
    }

    public async Task SaveSystemSettingsAsync(Dictionary<string, string> settings)
    {
        using var context = CreateDbContext();
        // Each key updates its row if one exists and adds a row otherwise. Keys missing from the
        // argument keep their stored values, and nothing is deleted.
        foreach (var pair in settings)
        {
            var existing = await context.SystemSettingsDef.FirstOrDefaultAsync(s => s.Key == pair.Key);
            if (existing != null) existing.Value = pair.Value;
            else context.SystemSettingsDef.Add(new SystemSettingDef { Key = pair.Key, Value = pair.Value });
        }
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Builds new options on every call; the caller owns the context it gets and disposes it.
    /// </summary>
    private AppDbContext CreateDbContext()
    {
        var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
        optionsBuilder.UseSqlite(_connectionString);
        return new AppDbContext(optionsBuilder.Options);
    }
}
