/*
 * Tests DatabaseService and SecurityService directly, each test starting from an empty folder so
 * seeding runs from nothing. The tests save and read back locations, persons, guests, visits and
 * settings, check PIN hashing, and check that re-initialising rebuilds a Locations table lacking
 * its Type column. _file keeps the database path so a test can alter the file through a raw
 * SqliteConnection.
 */
using DALRONO.Core.Entities;
using DALRONO.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DALRONO.Tests;

public class KioskLibraryTests
{
    /// <summary>
    /// Set by InitAsync; read only by the schema-rebuild test.
    /// </summary>
    private string _file = "";

    // DatabaseService keeps its file under ApplicationData (XDG_CONFIG_HOME here): a fresh folder per test.
    private async Task<DatabaseService> InitAsync()
    {
        var dir = Directory.CreateTempSubdirectory("kiosk").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        // Must match the place DatabaseService puts its file, or the raw connection below would
        // open a different, empty database.
        _file = Path.Combine(dir, "DALRONO_SecureKiosk", "securekiosk.db");
        var db = new DatabaseService();
        await db.InitializeAsync();
        return db;
    }

    [Fact]
    public async Task Initialize_SeedsOnce_AndSeededAdminPinVerifies()
    {
        var db = await InitAsync();
        // A second InitializeAsync must not seed again: still 136 locations, one Admin and one
        // Guard, and four settings.
        await db.InitializeAsync();
        Assert.Equal(136, (await db.GetLocationsAsync()).Count);
        Assert.Equal(new[] { "Admin", "Guard" }, (await db.GetPersonsAsync()).Select(p => p.Type).OrderBy(t => t));
        var s = await db.GetSystemSettingsAsync();
        Assert.Equal(4, s.Count);
        var sec = new SecurityService();
        // The seeded admin PIN verifies against the stored salt and hash.
        Assert.True(sec.VerifyPin("1234", s["SecuritySalt"], s["AdminPinHash"]));
    }

    // Here rather than with the Guest page tests: the page's kiosk database follows XDG_CONFIG_HOME, set by InitAsync.
    [Fact]
    public async Task RegisterPage_ChangesAdminPin_WrongCurrentPinRefused()
    {
        var db = await InitAsync();
        using var host = new WebTestHost();
        var client = host.Browser();
        async Task<string> Change(string current) => await (await WebTestHost.PostForm(client, "/Guest/Register", "/Guest/ChangeAdminPin", new() { ["currentPin"] = current, ["newPin"] = "4321" })).Content.ReadAsStringAsync();
        // A wrong current PIN answers success false and leaves the PIN unchanged; the right one
        // sets the new PIN, checked against the stored salt and hash.
        Assert.Contains("\"success\":false", await Change("0000"));
        Assert.Contains("\"success\":true", await Change("1234"));
        var s = await db.GetSystemSettingsAsync();
        Assert.True(new SecurityService().VerifyPin("4321", s["SecuritySalt"], s["AdminPinHash"]));
    }

    [Fact]
    public void Pin_HashVerifies_WrongPinOrSaltRefused()
    {
        var sec = new SecurityService();
        // The hash depends on both PIN and salt: changing either one fails verification.
        var hash = sec.HashPinWithSalt("4321", "salt");
        Assert.True(sec.VerifyPin("4321", "salt", hash));
        Assert.False(sec.VerifyPin("4322", "salt", hash));
        Assert.False(sec.VerifyPin("4321", "other", hash));
    }

    [Fact]
    public async Task Locations_InsertThenUpdate()
    {
        var db = await InitAsync();
        var l = await db.SaveLocationAsync(new Location { NameEn = "Gate", NameHi = "द्वार", Type = "Area" });
        l.NameEn = "Gate 2";
        // Saving an entity that already has an Id updates it, so the count is 136 seeded + 1 = 137
        // with the new name.
        await db.SaveLocationAsync(l);
        var all = await db.GetLocationsAsync();
        Assert.Equal(137, all.Count);
        Assert.Equal("Gate 2", all.Single(x => x.Id == l.Id).NameEn);
    }

    [Fact]
    public async Task Persons_InsertThenUpdate()
    {
        var db = await InitAsync();
        var p = await db.SavePersonAsync(new Person { PersonId = "VOL-1", NameEn = "Ram", NameHi = "राम", Age = 40 });
        p.Status = "Active";
        await db.SavePersonAsync(p);
        var all = await db.GetPersonsAsync();
        // Two seeded persons plus the new one make 3.
        Assert.Equal(3, all.Count);
        Assert.Equal("Active", all.Single(x => x.Id == p.Id).Status);
    }

    [Fact]
    public async Task Guests_InsertThenUpdate()
    {
        var db = await InitAsync();
        var g = await db.SaveGuestAsync(new Guest { GuestId = "GST-1", FullName = "Sita", Age = 30, Gender = "Female", Mobile = "9876543210" });
        g.City = "Jaipur";
        await db.SaveGuestAsync(g);
        Assert.Equal("Jaipur", Assert.Single(await db.GetGuestsAsync()).City);
    }

    [Fact]
    public async Task Visits_InsertThenCheckOut_ListsPersonAndFloor()
    {
        var db = await InitAsync();
        var guard = (await db.GetPersonsAsync()).Single(p => p.Type == "Guard");
        var room = (await db.GetLocationsAsync()).First(l => l.NameEn == "Floor 2, Small Cabin 1");
        // A visit by the seeded guard to a cabin; GetVisitsAsync loads Person and Location with
        // its parent, and the cabin's parent is Floor 2.
        var v = await db.SaveVisitAsync(new Visit { PersonId = guard.Id, LocationId = room.Id });
        v.Status = "Checked Out";
        await db.SaveVisitAsync(v);
        var got = Assert.Single(await db.GetVisitsAsync());
        Assert.Equal(("Checked Out", "GUD-0001", "Floor 2"), (got.Status, got.Person.PersonId, got.Location.Parent!.NameEn));
    }

    [Fact]
    public async Task Settings_SaveOverwritesAndAdds()
    {
        var db = await InitAsync();
        // ActiveTheme is one of the four seeded keys and is overwritten, Kiosk is added and the
        // rest remain: 4 + 1 = 5, with DefaultLanguage still en.
        await db.SaveSystemSettingsAsync(new() { ["ActiveTheme"] = "light", ["Kiosk"] = "Gate" });
        var s = await db.GetSystemSettingsAsync();
        Assert.Equal(("light", "Gate", "en", 5), (s["ActiveTheme"], s["Kiosk"], s["DefaultLanguage"], s.Count));
    }

    [Fact]
    public async Task Initialize_RebuildsLocationsMissingTypeColumn_KeepsGuests()
    {
        var db = await InitAsync();
        await db.SaveGuestAsync(new Guest { GuestId = "GST-2", FullName = "Om", Gender = "Male", Mobile = "9000000000" });
        using (var c = new SqliteConnection($"Data Source={_file}"))
        {
            c.Open();
            var cmd = c.CreateCommand();
            // Drops Visits and replaces Locations with a table lacking the Type column.
            cmd.CommandText = "DROP TABLE Visits; DROP TABLE Locations; CREATE TABLE Locations (Id INTEGER PRIMARY KEY, NameEn TEXT, NameHi TEXT);";
            cmd.ExecuteNonQuery();
        }
        // Re-initialising rebuilds Locations with all 136 typed rows and keeps the guest saved
        // earlier.
        await db.InitializeAsync();
        Assert.Equal(136, (await db.GetLocationsAsync()).Count(l => l.Type != null));
        Assert.Single(await db.GetGuestsAsync());
    }
}
