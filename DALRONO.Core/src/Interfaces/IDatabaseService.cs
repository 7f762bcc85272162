/*
 * Contract for the data store: list all rows of an entity, save one entity at a time, and read or
 * merge settings as a key-value dictionary; InitializeAsync prepares the store.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces;

public interface IDatabaseService
{
    Task InitializeAsync();
    Task<List<Location>> GetLocationsAsync();
    Task<Location> SaveLocationAsync(Location location);
    Task<List<Visit>> GetVisitsAsync();
    Task<Visit> SaveVisitAsync(Visit visit);
    Task<List<Person>> GetPersonsAsync();
    Task<Person> SavePersonAsync(Person person);
    Task<List<Guest>> GetGuestsAsync();
    Task<Guest> SaveGuestAsync(Guest guest);
    Task<Dictionary<string, string>> GetSystemSettingsAsync();
    Task SaveSystemSettingsAsync(Dictionary<string, string> settings);
}
