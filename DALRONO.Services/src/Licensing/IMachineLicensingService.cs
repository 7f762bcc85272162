/*
 * Declares two licensing contracts: one reads this machine's fingerprint, validates its stored
 * licence and applies a key, the other keeps an install id and checks activation locally or
 * online.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Services.Licensing
{
    public interface IMachineLicensingService
    {
        string GetCurrentMachineFingerprint();
        Task<(bool IsAuthorized, string Message, MachineLicense? License)> ValidateMachineLicenseAsync();
        Task<bool> ApplyLicenseKeyAsync(string licenseKey, string organizationName);
    }

    public interface IOnlineActivationService
    {
        string GetOrCreateInstallId();
        Task<OnlineActivationCheckResult> CheckLocalActivationStateAsync();
        Task<OnlineActivationCheckResult> VerifyOrRegisterOnlineAsync(string? organizationName = null, string? contactInfo = null);
    }
}
