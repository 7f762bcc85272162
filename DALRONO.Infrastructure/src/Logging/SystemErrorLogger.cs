/*
 * Records exceptions as SystemErrorLog rows through the shared DbContext and forwards them as JSON
 * POSTs to a telemetry URL read from the first DeveloperConfig row. LogErrorAsync saves one row
 * and, when auto-report is on and a URL is set, sends it straight away.
 * ReportPendingErrorsToTelemetryAsync sends the oldest unsent rows in batches of up to 50. Both
 * paths go through ReportSingleErrorAsync, which marks and saves a row only after a success
 * status, so rows that fail stay pending for a later batch. Both public methods catch every
 * exception, so logging does not throw to the caller.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Infrastructure.Logging
{
    public class SystemErrorLogger : ISystemErrorLogger
    {
        private readonly DALRONODbContext _dbContext;

        public SystemErrorLogger(DALRONODbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Timestamps use local time, and ErrorType falls back to "Exception" when the type has no
        /// full name. Any failure in saving or reporting is swallowed, so callers cannot tell
        /// whether the row was written.
        /// </summary>
        public async Task LogErrorAsync(Exception ex, string sourceModule, string? requestUrl = null, string? username = null)
        {
            try
            {
                var errorEntry = new SystemErrorLog
                {
                    Timestamp = DateTime.Now,
                    MachineName = Environment.MachineName,
                    SourceModule = sourceModule,
                    ErrorType = ex.GetType().FullName ?? "Exception",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace,
                    RequestUrl = requestUrl,
                    Username = username,
                    IsReportedToTelemetry = false
                };

                _dbContext.ChangeTracker.Clear(); // saves this row only, not what a failed save left tracked
                await _dbContext.SystemErrorLogs.AddAsync(errorEntry);
                // The row is saved before reporting because ReportSingleErrorAsync updates this
                // same tracked entity and saves again.
                await _dbContext.SaveChangesAsync();

                // Attempt to auto-report immediately if configured
                var devConfig = await _dbContext.DeveloperConfigs.FirstOrDefaultAsync();
                // Sending needs a config row, the auto-report flag and a non-empty URL; otherwise
                // the row stays unreported until a batch run picks it up.
                if (devConfig != null && devConfig.IsErrorTelemetryAutoReport && !string.IsNullOrEmpty(devConfig.TelemetryCloudServerUrl))
                {
                    await ReportSingleErrorAsync(errorEntry, devConfig.TelemetryCloudServerUrl);
                }
            }
            catch
            {
                // Ignore errors in logger
            }
        }

        /// <summary>
        /// Returns how many rows this call delivered, not how many remain: with 120 pending rows it
        /// handles the 50 oldest, and later calls take the rest. A query failure returns 0.
        /// </summary>
        public async Task<int> ReportPendingErrorsToTelemetryAsync()
        {
            try
            {
                var devConfig = await _dbContext.DeveloperConfigs.FirstOrDefaultAsync();
                if (devConfig == null || string.IsNullOrEmpty(devConfig.TelemetryCloudServerUrl))
                {
                    return 0;
                }

                var pendingErrors = await _dbContext.SystemErrorLogs
                    .Where(e => !e.IsReportedToTelemetry)
                    .OrderBy(e => e.Timestamp)
                    .Take(50) // Batch of 50 errors
                    .ToListAsync();

                if (!pendingErrors.Any())
                {
                    return 0;
                }

                int reportedCount = 0;
                // Rows are sent one at a time in timestamp order. A failed send does not stop the
                // loop, so later rows can still go out, and the failed row is retried in a later
                // batch.
                foreach (var err in pendingErrors)
                {
                    bool sent = await ReportSingleErrorAsync(err, devConfig.TelemetryCloudServerUrl);
                    if (sent)
                    {
                        reportedCount++;
                    }
                }

                return reportedCount;
            }
            catch
            {
                return 0;
            }
        }

        private async Task<bool> ReportSingleErrorAsync(SystemErrorLog err, string telemetryUrl)
        {
            try
            {
                // Each row gets a new client with a 5-second timeout, so a batch of 50
                // unresponsive sends can take about 250 seconds.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    var payload = new
                    {
                        MachineName = err.MachineName,
                        SourceModule = err.SourceModule,
                        ErrorType = err.ErrorType,
                        Message = err.Message,
                        StackTrace = err.StackTrace,
                        Timestamp = err.Timestamp,
                        Username = err.Username
                    };

                    var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(telemetryUrl, content);

                    if (response.IsSuccessStatusCode)
                    {
                        err.IsReportedToTelemetry = true;
                        err.ReportedAt = DateTime.Now;
                        err.TelemetryResponse = "Delivered " + (int)response.StatusCode;
                        
                        // This save writes the reported flag through the shared context; both
                        // callers pass rows that were added or loaded through _dbContext.
                        await _dbContext.SaveChangesAsync();
                        return true;
                    }
                }
            }
            catch
            {
                // Keep the sync pending, retry later
            }
            // Reached on a non-success status or any exception, leaving the row marked as
            // unreported.
            return false;
        }
    }
}
