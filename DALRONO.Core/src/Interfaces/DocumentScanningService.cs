/*
 * Data carriers for document scanning. ScanResultDto reports one scan's outcome, whether it was
 * cancelled, the image as Base64 text and the scanner name. ScannerDiagnosticsDto gathers what was
 * found about WIA scanners, an installed printer and its port, a scanner application, and a
 * suggestion message.
 */
namespace DALRONO.Core.Interfaces;

public class ScanResultDto
{
    public bool Success { get; set; }
    public bool Cancelled { get; set; }
    public string? ImageBase64 { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ScannerName { get; set; }
}

public class ScannerDiagnosticsDto
{
    public bool HasWiaScanner { get; set; }
    public List<string> WiaScanners { get; set; } = new();

    public bool HasInstalledPrinter { get; set; }
    public string? InstalledPrinterName { get; set; }
    public string? InstalledPrinterPort { get; set; }
    public bool IsNetworkDevice { get; set; }

    public bool HasScannerApp { get; set; }
    public string? ScannerAppName { get; set; }
    public string? ScannerAppPath { get; set; }

    public string? SuggestionMessage { get; set; }
}
