/*
 * Manages financial years and issues the running document numbers from the active one. At most one
 * year is kept active because every path that activates a year first clears the flag on all others
 * through DeactivateAllAsync, which changes tracked rows without saving so the caller's single
 * SaveChangesAsync writes both. The four number getters share NextNumberAsync, which increments a
 * counter on the active year's tracked row and saves it, refusing when no year is active or the
 * active year is closed.
 */
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.FinancialYearManagement;

public class FinancialYearService : IFinancialYearService
{
    private readonly DALRONODbContext _dbContext;

    public FinancialYearService(DALRONODbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<List<FinancialYear>> GetAllAsync()
    {
        // Newest first, by start date.
        return await _dbContext.FinancialYears.OrderByDescending(f => f.StartDate).ToListAsync();
    }

    public async Task<FinancialYear?> GetActiveAsync()
    {
        return await _dbContext.FinancialYears.FirstOrDefaultAsync(f => f.IsActive);
    }

    public async Task<FinancialYear?> GetByIdAsync(int id)
    {
        // FindAsync returns an already tracked instance when there is one, so changes made by
        // DeactivateAllAsync on it are seen here.
        return await _dbContext.FinancialYears.FindAsync(id);
    }

    public async Task<FinancialYear> CreateAsync(FinancialYear fy)
    {
        // A new active year replaces the old one in the same save, so only one stays active.
        if (fy.IsActive)
            await DeactivateAllAsync();

        // The creation time is always set here, overwriting whatever the caller passed.
        fy.CreatedAt = DateTime.Now;
        await _dbContext.FinancialYears.AddAsync(fy);
        await _dbContext.SaveChangesAsync();
        return fy;
    }

    public async Task<bool> SetActiveAsync(int id)
    {
        var fy = await _dbContext.FinancialYears.FindAsync(id);
        // A closed year draws no new numbers, so it cannot become the active one again.
        if (fy == null || fy.IsClosed) return false;

        // Deactivation runs before the flag is set, otherwise the chosen year, if already active,
        // would be switched off again.
        await DeactivateAllAsync();
        fy.IsActive = true;
        await _dbContext.SaveChangesAsync();
        return true;
    }

    public async Task<bool> CloseFinancialYearAsync(int id)
    {
        var fy = await _dbContext.FinancialYears.FindAsync(id);
        if (fy == null || fy.IsClosed) return false;

        // Closing leaves IsActive as it is, so a closed active year stays active but
        // NextNumberAsync refuses to issue numbers from it.
        fy.IsClosed = true;
        fy.ClosedAt = DateTime.Now;
        await _dbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Pre-increment returns the new value: a counter at 0 issues 1 and stores 1.
    /// </summary>
    public Task<long> GetNextRegistrationNumberAsync() => NextNumberAsync(fy => ++fy.CurrentRegistrationNumber);

    public Task<long> GetNextReceiptNumberAsync() => NextNumberAsync(fy => ++fy.CurrentReceiptNumber);

    public Task<long> GetNextPaymentVoucherNumberAsync() => NextNumberAsync(fy => ++fy.CurrentPaymentVoucherNumber);

    public Task<long> GetNextBookingNumberAsync() => NextNumberAsync(fy => ++fy.CurrentBookingNumber);

    private async Task<long> NextNumberAsync(Func<FinancialYear, long> increment)
    {
        var fy = await GetActiveAsync();
        if (fy == null)
            throw new InvalidOperationException("No active Financial Year is configured.");
        if (fy.IsClosed)
            throw new InvalidOperationException($"Financial Year '{fy.YearCode}' is closed; no new numbers can be issued.");

        // The delegate changes the tracked row and returns the new value, which is saved before it
        // is handed back.
        long next = increment(fy);
        await _dbContext.SaveChangesAsync();
        return next;
    }

    /// <summary>
    /// Flags are only changed in memory; nothing is written until the caller saves.
    /// </summary>
    private async Task DeactivateAllAsync()
    {
        var active = await _dbContext.FinancialYears.Where(f => f.IsActive).ToListAsync();
        foreach (var f in active)
            f.IsActive = false;
    }
}
