/*
 * Declares developer-level configuration: reading the config, managing the developer password and
 * running data resets. The settings update and both reset calls take the developer password as an
 * argument, and results come back as bools or (Success, Message) pairs.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    public interface IDeveloperConfigService
    {
        Task<DeveloperConfig> GetConfigAsync();
        Task<bool> VerifyDeveloperPasswordAsync(string password);
        Task<bool> SetDeveloperPasswordAsync(string currentPassword, string newPassword);
        Task<bool> UpdateDeveloperSettingsAsync(DeveloperConfig updatedConfig, string developerPassword);
        Task<bool> InitializeDefaultConfigAsync(string defaultPassword);
        Task<OperationalDataSummary> GetOperationalDataSummaryAsync();
        Task<(bool Success, string Message)> ResetOperationalDataAsync(string developerPassword);
        Task<(bool Success, string Message)> ResetAllMastersToDefaultsAsync(string developerPassword);
    }
}
