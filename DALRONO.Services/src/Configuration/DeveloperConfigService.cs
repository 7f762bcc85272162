/*
 * Keeps one row of developer settings and a password hash and salt, and uses that password to
 * guard every change and the two data resets. Reads take the first row; writes verify the password
 * first and then load the row with FirstAsync, which cannot come back empty because verifying
 * already found a row. Both resets run their bulk deletes and updates in one transaction and then
 * clear the change tracker. ClearOperationalDataAsync is shared: the factory reset runs it,
 * deletes the masters, then reseeds defaults through DbInitializer after the commit.
 */
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Security;

namespace DALRONO.Services.Configuration;

public class DeveloperConfigService : IDeveloperConfigService
{
    /// <summary>
    /// Every member reads or writes through this context, so tracked rows and the change tracker
    /// are shared by all calls on one instance.
    /// </summary>
    private readonly DALRONODbContext _dbContext;

    public DeveloperConfigService(DALRONODbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<DeveloperConfig> GetConfigAsync()
    {
        // Before the settings row is seeded the defaults are shown.
        return await _dbContext.DeveloperConfigs.FirstOrDefaultAsync() ?? new DeveloperConfig();
    }

    /// <summary>
    /// False when no settings row exists, so until InitializeDefaultConfigAsync has run every
    /// password-guarded method refuses.
    /// </summary>
    public async Task<bool> VerifyDeveloperPasswordAsync(string password)
    {
        var config = await _dbContext.DeveloperConfigs.FirstOrDefaultAsync();
        return config != null && PasswordHasher.VerifyPassword(password, config.DeveloperPasswordHash, config.DeveloperPasswordSalt);
    }

    /// <summary>
    /// Returns false when the new password is blank or the current one does not verify; nothing is
    /// saved in either case.
    /// </summary>
    public async Task<bool> SetDeveloperPasswordAsync(string currentPassword, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(newPassword) || !await VerifyDeveloperPasswordAsync(currentPassword))
            return false;

        // HashPassword returns the pair that is deconstructed straight into the tracked row, so
        // hash and salt always change together.
        var config = await _dbContext.DeveloperConfigs.FirstAsync();
        (config.DeveloperPasswordHash, config.DeveloperPasswordSalt) = PasswordHasher.HashPassword(newPassword);
        config.UpdatedAt = DateTime.Now;
        await _dbContext.SaveChangesAsync();
        return true;
    }

    public async Task<bool> UpdateDeveloperSettingsAsync(DeveloperConfig updatedConfig, string developerPassword)
    {
        if (!await VerifyDeveloperPasswordAsync(developerPassword))
            return false;

        // Every setting on the developer screen is copied, an empty box (null from the form) as empty text;
        // the API key box never shows the key, so an empty one keeps the stored key. The password stays as it is.
        var config = await _dbContext.DeveloperConfigs.FirstAsync();
        config.IsAadhaarVerificationActive = updatedConfig.IsAadhaarVerificationActive;
        config.AadhaarVerificationApiUrl = updatedConfig.AadhaarVerificationApiUrl ?? "";
        // Example: stored key "KEY-7" with an empty or null form value keeps "KEY-7"; any
        // non-empty value replaces it.
        config.AadhaarApiKey = string.IsNullOrEmpty(updatedConfig.AadhaarApiKey) ? config.AadhaarApiKey : updatedConfig.AadhaarApiKey;
        config.IdVerificationProvider = updatedConfig.IdVerificationProvider ?? "";
        config.DeveloperServerUrl = updatedConfig.DeveloperServerUrl ?? "";
        config.LicenseCloudServerUrl = updatedConfig.LicenseCloudServerUrl ?? "";
        config.TelemetryCloudServerUrl = updatedConfig.TelemetryCloudServerUrl ?? "";
        config.GroupDetailsRemoteUrl = updatedConfig.GroupDetailsRemoteUrl ?? "";
        config.GroupCode = updatedConfig.GroupCode ?? "";
        config.GroupName = updatedConfig.GroupName ?? "";
        config.GroupNameHindi = updatedConfig.GroupNameHindi ?? "";
        config.GroupAddress = updatedConfig.GroupAddress ?? "";
        config.GroupAddressHindi = updatedConfig.GroupAddressHindi ?? "";
        config.ContactNumber = updatedConfig.ContactNumber ?? "";
        config.RegistrationNumber = updatedConfig.RegistrationNumber ?? "";
        config.GstNumber = updatedConfig.GstNumber ?? "";
        config.IsRemoteControlEnabled = updatedConfig.IsRemoteControlEnabled;
        config.IsErrorTelemetryAutoReport = updatedConfig.IsErrorTelemetryAutoReport;
        config.UpdatedAt = DateTime.Now;
        await _dbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Returns false for a blank password or when a hash is already stored; a row with an empty
    /// hash still gets a first password.
    /// </summary>
    public async Task<bool> InitializeDefaultConfigAsync(string defaultPassword)
    {
        // Only sets a first password: once one exists, changing it needs SetDeveloperPasswordAsync.
        var config = await _dbContext.DeveloperConfigs.FirstOrDefaultAsync();
        if (string.IsNullOrWhiteSpace(defaultPassword) || !string.IsNullOrEmpty(config?.DeveloperPasswordHash))
            return false;

        // On a fresh database there is no row, so one with default values is added and hashed in
        // the same save.
        if (config == null)
        {
            config = new DeveloperConfig();
            await _dbContext.DeveloperConfigs.AddAsync(config);
        }
        (config.DeveloperPasswordHash, config.DeveloperPasswordSalt) = PasswordHasher.HashPassword(defaultPassword);
        await _dbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// The counts run one after another because a single context does not run queries in parallel.
    /// </summary>
    public async Task<OperationalDataSummary> GetOperationalDataSummaryAsync()
    {
        return new OperationalDataSummary
        {
            TotalRegistrations = await _dbContext.GuestRegistrations.CountAsync(),
            TotalStays = await _dbContext.RoomStays.CountAsync(),
            TotalReceipts = await _dbContext.Receipts.CountAsync(),
            TotalVouchers = await _dbContext.AccountingVouchers.CountAsync(),
            TotalReservations = await _dbContext.Reservations.CountAsync(),
            TotalShifts = await _dbContext.UserShifts.CountAsync(),
            TotalStockTransactions = await _dbContext.StockTransactions.CountAsync()
        };
    }

    public async Task<(bool Success, string Message)> ResetOperationalDataAsync(string developerPassword)
    {
        if (!await VerifyDeveloperPasswordAsync(developerPassword))
            return (false, "Developer password is incorrect. No data was cleared.");

        // Counted before the delete so the message can report how many rows were removed.
        var before = await GetOperationalDataSummaryAsync();
        // Disposing the transaction without the commit rolls back, so a failing delete leaves
        // every table as it was.
        await using (var tx = await _dbContext.Database.BeginTransactionAsync())
        {
            await ClearOperationalDataAsync();
            await tx.CommitAsync();
        }
        // ExecuteDelete and ExecuteUpdate skip the change tracker, so entities tracked before the
        // reset would otherwise keep the old values and could be saved back.
        _dbContext.ChangeTracker.Clear();

        return (true, $"Operational data cleared ({before.TotalRegistrations} registrations, {before.TotalStays} stays, " +
            $"{before.TotalReceipts} receipts, {before.TotalVouchers} vouchers, {before.TotalReservations} reservations, " +
            $"{before.TotalShifts} shifts, {before.TotalStockTransactions} stock transactions). " +
            "Masters, users and settings are kept, all rooms are Vacant and numbering restarts from 1.");
    }

    /// <summary>
    /// Same password gate, then operational data and the masters are removed in one transaction
    /// before defaults are seeded again.
    /// </summary>
    public async Task<(bool Success, string Message)> ResetAllMastersToDefaultsAsync(string developerPassword)
    {
        if (!await VerifyDeveloperPasswordAsync(developerPassword))
            return (false, "Developer password is incorrect. Factory reset was not run.");

        await using (var tx = await _dbContext.Database.BeginTransactionAsync())
        {
            await ClearOperationalDataAsync();
            // Halls point at rooms and ledgers at groups, so they go first. Rooms go with their
            // room types and tenant histories with their shops (cascade).
            await _dbContext.Halls.ExecuteDeleteAsync();
            await _dbContext.RoomTypes.ExecuteDeleteAsync();
            await _dbContext.Shops.ExecuteDeleteAsync();
            await _dbContext.ReceiptHeads.ExecuteDeleteAsync();
            await _dbContext.StockItems.ExecuteDeleteAsync();
            await _dbContext.AdditionalCharges.ExecuteDeleteAsync();
            await _dbContext.GlobalRateHistories.ExecuteDeleteAsync();
            await _dbContext.AccountLedgers.ExecuteDeleteAsync();
            await _dbContext.AccountGroups.ExecuteDeleteAsync();
            await tx.CommitAsync();
        }
        // Cleared before seeding so the initializer sees the emptied tables instead of stale
        // tracked entities.
        _dbContext.ChangeTracker.Clear();

        // The initializer seeds every master table that is now empty. Users, financial years,
        // these settings and the licence still hold rows, so they are left as they are.
        await DbInitializer.InitializeAsync(_dbContext, new HardwareFingerprintService());

        // Reseeding runs after the commit, so if it throws the emptied tables stay empty.
        return (true, "Factory reset complete: all operational data cleared and rooms, room types, halls, shops, " +
            "receipt heads, stock items and the chart of accounts restored to defaults. Users and settings are kept.");
    }

    /// <summary>
    /// Deletes all transactions and puts the masters' running state back to its start. Receipts go
    /// first because they point at stays, bookings and shops; line items, voucher lines, stay
    /// charges, accompanying members, stays and room allocations go with their parents (cascade).
    /// </summary>
    private async Task ClearOperationalDataAsync()
    {
        // Each statement hits the database at once; the order matters because a row still
        // referenced by a receipt could not be removed before it.
        await _dbContext.Receipts.ExecuteDeleteAsync();
        await _dbContext.AccountingVouchers.ExecuteDeleteAsync();
        await _dbContext.ShopRentInvoices.ExecuteDeleteAsync();
        await _dbContext.DamagePenaltyLedgers.ExecuteDeleteAsync();
        await _dbContext.GuestProfiles.ExecuteDeleteAsync();
        await _dbContext.Reservations.ExecuteDeleteAsync();
        await _dbContext.UserShifts.ExecuteDeleteAsync();
        await _dbContext.StockTransactions.ExecuteDeleteAsync();

        // Zero means the next issued number is 1, since FinancialYearService pre-increments these
        // counters.
        await _dbContext.FinancialYears.ExecuteUpdateAsync(s => s
            .SetProperty(f => f.CurrentRegistrationNumber, 0L)
            .SetProperty(f => f.CurrentReceiptNumber, 0L)
            .SetProperty(f => f.CurrentPaymentVoucherNumber, 0L)
            .SetProperty(f => f.CurrentBookingNumber, 0L));
        // Puts every room back to vacant and drops its occupant details, while rates and other
        // master fields are untouched.
        await _dbContext.Rooms.ExecuteUpdateAsync(s => s
            .SetProperty(r => r.Status, RoomStatus.Vacant)
            .SetProperty(r => r.CurrentGuestName, (string?)null)
            .SetProperty(r => r.CurrentGuestCount, (int?)null)
            .SetProperty(r => r.CurrentCheckInTime, (DateTime?)null)
            .SetProperty(r => r.ExpectedCheckOutTime, (DateTime?)null)
            .SetProperty(r => r.CurrentRegistrationId, (long?)null));
        // Shops keep their rows; only the running balance owed goes back to zero.
        await _dbContext.Shops.ExecuteUpdateAsync(s => s.SetProperty(x => x.CurrentOutstandingBalance, 0m));
        // With no vouchers left every ledger stands at its opening balance.
        await _dbContext.AccountLedgers.ExecuteUpdateAsync(s => s.SetProperty(l => l.CurrentBalance, l => l.OpeningBalance));
    }
}
