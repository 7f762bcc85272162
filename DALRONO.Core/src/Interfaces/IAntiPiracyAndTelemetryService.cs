using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    /// <summary>
    /// Contract for licence validation, clock checks and contact with the central server. Callers
    /// get outcomes back as tuples, result objects, booleans or counts to act on.
    /// </summary>
    public interface IAntiPiracyAndTelemetryService
    {
        /// <summary>
        /// Generates hardware fingerprint and validates against crypto license registrations.
        /// Returns Tuple: (IsLicenseValid, StatusMessage, EnrolledLicenseRecord).
        /// </summary>
        Task<(bool IsAuthorized, string Message, MachineLicense? License)> ValidateMachineSecurityAsync();

        /// <summary>
        /// Anti-Piracy Shield: Verifies local PC date/time against remote central time server and database activation trail to prevent clock rollback attacks.
        /// </summary>
        Task<SystemClockIntegrityResult> VerifySystemClockIntegrityAsync();

        /// <summary>
        /// Global Telemetry & Health Ping: Transmits encrypted startup heartbeat to central SaaS monitoring servers.
        /// Includes machine fingerprint, app version, database status, and parses response for remote kill-switch or broadcast messages.
        /// </summary>
        Task<RemoteTelemetryPingResult> SyncWithCentralServerAsync();

        /// <summary>
        /// Remote Kill Switch Executor: Temporarily blocks all database writes/billing operations while allowing users to view read-only reports.
        /// </summary>
        Task<bool> ApplyRemoteKillSwitchAsync(string reason);

        /// <summary>
        /// Node Group Sync: Pulls the latest Hotel Profile, Printing Settings, and Global Branding monotonically from the Central SaaS server API.
        /// </summary>
        Task<bool> SyncGroupProfileFromServerAsync();

        /// <summary>
        /// Zero-Touch Error Diagnostics: Transmits unreported global exception traces to the central server.
        /// Returns the number of errors successfully transmitted and marked as reported.
        /// </summary>
        Task<int> TransmitPendingTelemetryErrorsAsync();
    }
}
