/*
 * Declares guest lookup and registration. A GuestProfile is found by id, mobile or ID number,
 * while a GuestRegistration has its own number and is looked up per profile. RegisterGuestAsync
 * takes a registration and a profile together, and UpdateGuestDetailsAsync can also take an
 * optional registration and accompanying members.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    public interface IGuestService
    {
        Task<List<GuestProfile>> SearchGuestsAsync(string searchTerm);
        Task<GuestProfile?> GetGuestProfileByIdAsync(long id);
        Task<GuestProfile?> FindGuestByMobileAsync(string mobile);
        Task<GuestProfile?> FindGuestByIdNumberAsync(string idNumber);
        Task<GuestRegistration?> FindRegistrationByNumberAsync(string regNumber);
        Task<GuestRegistration?> GetLatestRegistrationForProfileAsync(long profileId);
        Task<GuestRegistration> RegisterGuestAsync(GuestRegistration registration, GuestProfile profile);
        Task<List<GuestRegistration>> GetRecentRegistrationsAsync(int limit = 50);
        Task<GuestRegistration?> GetRegistrationByIdAsync(long id);

        Task<GuestProfile?> UpdateGuestDetailsAsync(
            GuestProfile profile,
            GuestRegistration? registration = null,
            List<AccompanyingMember>? accompanyingMembers = null);

        /// <summary>
        /// Returns the provider and a message alongside the verified flag, so a caller can show
        /// both.
        /// </summary>
        Task<(bool IsVerified, string Provider, string Message)> VerifyAadhaarOrIdAsync(string idNumber, IdProofType idType);
    }
}
