/*
 * Declares financial year records, with one active year read through GetActiveAsync. It also
 * declares separate long-valued GetNext sequences for registration, receipt, payment voucher and
 * booking numbers.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    public interface IFinancialYearService
    {
        Task<List<FinancialYear>> GetAllAsync();
        Task<FinancialYear?> GetActiveAsync();
        Task<FinancialYear?> GetByIdAsync(int id);
        Task<FinancialYear> CreateAsync(FinancialYear fy);
        Task<bool> SetActiveAsync(int id);
        Task<bool> CloseFinancialYearAsync(int id);
        Task<long> GetNextRegistrationNumberAsync();
        Task<long> GetNextReceiptNumberAsync();
        Task<long> GetNextPaymentVoucherNumberAsync();
        Task<long> GetNextBookingNumberAsync();
    }
}
