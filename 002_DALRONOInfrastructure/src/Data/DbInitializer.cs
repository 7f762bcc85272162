using DALRONO.Core.Interfaces;

namespace DALRONO.Infrastructure.Data;

// Placeholder so the backend builds; the seeding is written on branch `seed`.
public static class DbInitializer
{
    public static async Task InitializeAsync(DALRONODbContext context, IMachineFingerprintService fingerprintService)
    {
        await context.Database.EnsureCreatedAsync();
    }

    public static Task SyncHallsFromRoomsAsync(DALRONODbContext context) => Task.CompletedTask;
}
