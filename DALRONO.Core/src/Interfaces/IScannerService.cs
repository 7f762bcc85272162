/*
 * Declares document scanning, with an optional color mode. It also lists connected scanners as
 * strings, gives diagnostics and launches an external scanner app.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DALRONO.Core.Interfaces
{
    public interface IScannerService
    {
        Task<ScanResultDto> ScanDocumentAsync(bool colorMode = true);
        Task<List<string>> GetConnectedScannersAsync();
        Task<ScannerDiagnosticsDto> GetDiagnosticsAsync();
        bool LaunchExternalScannerApp();
    }
}
