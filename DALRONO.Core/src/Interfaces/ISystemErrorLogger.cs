using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    /// <summary>
    /// Local error capture and forwarding.
    /// </summary>
    public interface ISystemErrorLogger
    {
        /// <summary>
        /// Error Reporting: Stores detailed exception traces to local database and queues transmit payload.
        /// </summary>
        Task LogErrorAsync(Exception ex, string sourceModule, string? requestUrl = null, string? username = null);

        /// <summary>
        /// Transmits unreported/failed local errors to the remote SaaS headquarters monitor dashboard.
        /// </summary>
        Task<int> ReportPendingErrorsToTelemetryAsync();
    }
}
