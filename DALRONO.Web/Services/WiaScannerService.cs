/*
 * Detects WIA scanners, printers and external scanning tools on Windows and runs a scan that
 * returns the image as a JPEG data URL string. GetDiagnosticsAsync combines the device list from
 * GetConnectedScannersAsync with a printer found in the registry by GetDefaultOrPrimaryPrinter and
 * a scanning program found on disk by GetAvailableScannerApp. ScanDocumentAsync runs on its own
 * STA thread and hands back its result through a TaskCompletionSource. It first tries a silent
 * transfer from the first matching device, and if no image comes back it falls back to the WIA
 * CommonDialog. COM failures become user-facing messages, some of which point to printer or
 * external-app details from the same helpers.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using DALRONO.Core.Interfaces;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace DALRONO.Web.Services;

[SupportedOSPlatform("windows")]
public class WiaScannerService : IScannerService
{
    private readonly ILogger<WiaScannerService> _logger;

    public WiaScannerService(ILogger<WiaScannerService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Enumerates WIA devices on a thread-pool thread and returns the display names of those whose
    /// type is 0 or 1. Any failure yields whatever names were collected up to that point, so
    /// callers get an empty list rather than an exception.
    /// </summary>
    public Task<List<string>> GetConnectedScannersAsync()
    {
        return Task.Run(() =>
        {
            var scanners = new List<string>();
            // Off Windows the list is returned empty before any COM type lookup is attempted.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return scanners;
            }

            try
            {
                var deviceManagerType = Type.GetTypeFromProgID("WIA.DeviceManager");
                if (deviceManagerType != null)
                {
                    dynamic? deviceManager = Activator.CreateInstance(deviceManagerType);
                    if (deviceManager != null)
                    {
                        var deviceInfos = deviceManager.DeviceInfos;
                        foreach (var devInfo in deviceInfos)
                        {
                            // Each device is read inside its own try, so a device whose Type or
                            // Name property throws is skipped and the remaining devices are still
                            // listed.
                            try
                            {
                                int deviceType = (int)devInfo.Type;
                                // WIA_DEVICE_TYPE_SCANNER = 1, WIA_DEVICE_TYPE_CAMERA = 2, WIA_DEVICE_TYPE_VIDEO = 3
                                if (deviceType == 1 || deviceType == 0) // 0: Unknown, 1: Scanner
                                {
                                    // A device whose Name property value is null is listed as
                                    // "Scanner", so duplicates are possible when several devices
                                    // lack a name.
                                    string name = devInfo.Properties["Name"].Value?.ToString() ?? "Scanner";
                                    scanners.Add(name);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged as warnings, and scanners added before the failure are
                // still returned.
                _logger.LogWarning(ex, "Failed to enumerate WIA devices.");
            }

            return scanners;
        });
    }

    /// <summary>
    /// Builds the diagnostics DTO from the three probes. HasInstalledPrinter is true only for a
    /// non-empty printer name, and HasScannerApp follows whether GetAvailableScannerApp found an
    /// executable.
    /// </summary>
    public async Task<ScannerDiagnosticsDto> GetDiagnosticsAsync()
    {
        var scanners = await GetConnectedScannersAsync();
        var (printerName, printerPort, isNetwork) = GetDefaultOrPrimaryPrinter();
        var scannerApp = GetAvailableScannerApp();

        var dto = new ScannerDiagnosticsDto
        {
            HasWiaScanner = scanners.Count > 0,
            WiaScanners = scanners,
            HasInstalledPrinter = !string.IsNullOrEmpty(printerName),
            InstalledPrinterName = printerName,
            InstalledPrinterPort = printerPort,
            IsNetworkDevice = isNetwork,
            HasScannerApp = scannerApp.HasValue,
            ScannerAppName = scannerApp?.Name,
            ScannerAppPath = scannerApp?.Path
        };

        // A suggestion is written only when no WIA scanner was listed but a printer was found. The
        // wording depends on IsNetworkDevice, and in every other case SuggestionMessage stays
        // unset.
        if (!dto.HasWiaScanner && dto.HasInstalledPrinter)
        {
            if (dto.IsNetworkDevice)
            {
                dto.SuggestionMessage = $"Printer '{dto.InstalledPrinterName}' is connected via network ({dto.InstalledPrinterPort}). Windows WIA requires a direct USB connection to scan inside the application, or you can scan via external scanning software and paste (Ctrl+V) the image.";
            }
            else
            {
                dto.SuggestionMessage = $"Printer '{dto.InstalledPrinterName}' is detected. Make sure the scanner driver is active and the USB cable is plugged in.";
            }
        }

        return dto;
    }

    /// <summary>
    /// Returns true once Process.Start returns without throwing, and false when no scanning program
    /// exists on disk or the launch throws. It does not wait for the launched program or report its
    /// outcome.
    /// </summary>
    public bool LaunchExternalScannerApp()
    {
        var scannerApp = GetAvailableScannerApp();
        // The File.Exists check is repeated here because GetAvailableScannerApp is called again
        // and its result is not cached between calls.
        if (scannerApp.HasValue && !string.IsNullOrEmpty(scannerApp.Value.Path) && File.Exists(scannerApp.Value.Path))
        {
            try
            {
                // UseShellExecute lets the shell start the executable by path without redirecting
                // its streams.
                Process.Start(new ProcessStartInfo
                {
                    FileName = scannerApp.Value.Path,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to launch external scanner app: {AppName}", scannerApp.Value.Name);
            }
        }
        return false;
    }

    /// <summary>
    /// Picks one printer from the local-machine printer registry key in three passes: the current
    /// user's default printer if it is also listed there, then the first listed printer whose name
    /// is not a PDF, XPS, OneNote or Fax entry, then the first listed printer of any kind. It
    /// returns the name, its Port value and whether IsNetworkPort judges that port as network.
    /// </summary>
    public static (string? printerName, string? portName, bool isNetwork) GetDefaultOrPrimaryPrinter()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return (null, null, false);
        }

        try
        {
            using var printersKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers");
            if (printersKey != null)
            {
                // The subkey names are the printer names, and each later pass matches against or
                // indexes into this array.
                var printerSubKeys = printersKey.GetSubKeyNames();

                // 1. Try Default Printer from current user HKCU Windows Device
                string? defaultName = null;
                try
                {
                    using var windowsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows");
                    var deviceVal = windowsKey?.GetValue("Device")?.ToString();
                    if (!string.IsNullOrEmpty(deviceVal))
                    {
                        // The Device value holds comma-separated fields, and only the first one is
                        // kept as the name. For example "Office Printer,winspool,Ne01:" gives
                        // "Office Printer".
                        defaultName = deviceVal.Split(',')[0].Trim();
                    }
                }
                catch { }

                // The default name is used only if it also exists under the machine printer key,
                // compared case-insensitively. Otherwise its Port value could not be read and the
                // next pass runs instead.
                if (!string.IsNullOrEmpty(defaultName) && printerSubKeys.Contains(defaultName, StringComparer.OrdinalIgnoreCase))
                {
                    using var pKey = printersKey.OpenSubKey(defaultName);
                    if (pKey != null)
                    {
                        string port = pKey.GetValue("Port")?.ToString() ?? "";
                        return (defaultName, port, IsNetworkPort(port));
                    }
                }

                // 2. Scan subkeys to find the first non-virtual physical printer
                foreach (var subKeyName in printerSubKeys)
                {
                    // Names containing these substrings, in any case, are skipped as virtual
                    // outputs. A real printer whose name happens to contain "Fax" is skipped here
                    // too and can only be returned by the last pass.
                    if (subKeyName.Contains("PDF", StringComparison.OrdinalIgnoreCase) ||
                        subKeyName.Contains("XPS", StringComparison.OrdinalIgnoreCase) ||
                        subKeyName.Contains("OneNote", StringComparison.OrdinalIgnoreCase) ||
                        subKeyName.Contains("Fax", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using var pKey = printersKey.OpenSubKey(subKeyName);
                    if (pKey != null)
                    {
                        // A missing Port value becomes an empty string, which IsNetworkPort
                        // reports as not network.
                        string port = pKey.GetValue("Port")?.ToString() ?? "";
                        return (subKeyName, port, IsNetworkPort(port));
                    }
                }

                // 3. Fallback to any printer
                if (printerSubKeys.Length > 0)
                {
                    // This pass is reached when every name was filtered out or no filtered name's
                    // subkey opened. It returns the first name even if its key cannot be opened,
                    // in which case the port is empty.
                    using var pKey = printersKey.OpenSubKey(printerSubKeys[0]);
                    string port = pKey?.GetValue("Port")?.ToString() ?? "";
                    return (printerSubKeys[0], port, IsNetworkPort(port));
                }
            }
        }
        catch { }
        // Any registry exception, a missing printers key or an empty printer list all end here
        // with null name and port and isNetwork false.
        return (null, null, false);
    }

    public static bool IsNetworkPort(string port)
    {
        if (string.IsNullOrWhiteSpace(port)) return false;
        if (port.StartsWith("192.") || port.StartsWith("10.") || port.StartsWith("172.") || 
            port.StartsWith("WSD", StringComparison.OrdinalIgnoreCase) || 
            port.Contains("http", StringComparison.OrdinalIgnoreCase) || 
            port.Contains("://") || port.Count(c => c == '.') >= 3)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the name and path of the first scanning program found on disk from a fixed list, or
    /// null off Windows or when none exists. The first entry is built from the system folder, and
    /// the others are absolute paths.
    /// </summary>
    public static (string? Name, string? Path)? GetAvailableScannerApp()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;

        var paths = new[]
        {
            ("Windows Fax and Scan", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wfs.exe")),
            ("HP Scan", @"C:\Program Files (x86)\HP\HP Scan\HPScan.exe"),
            ("HP Smart", @"C:\Program Files\HP\HP Smart\HPScan.exe"),
            ("Canon IJ Scan Utility", @"C:\Program Files (x86)\Canon\IJ Scan Utility\SCANUTILITY.exe"),
            ("Canon IJ Scan Utility", @"C:\Program Files\Canon\IJ Scan Utility\SCANUTILITY.exe"),
            ("Epson Scan 2", @"C:\Program Files (x86)\epson\Epson Scan 2\Esc2.exe"),
            ("Epson Scan", @"C:\Program Files (x86)\epson\escndv\escndv.exe"),
            ("Brother iPrint&Scan", @"C:\Program Files (x86)\Brother\iPrint&Scan\Brother iPrint&Scan.exe"),
            ("Samsung Easy Document Creator", @"C:\Program Files (x86)\Samsung\Easy Document Creator\EDC.exe"),
            ("Samsung Easy Document Creator", @"C:\Program Files\Samsung\Easy Document Creator\EDC.exe")
        };

        // Vendor apps are preferred over Windows Fax and Scan (wfs.exe)
        for (int i = paths.Length - 1; i >= 1; i--)
        {
            // The loop walks from the last entry down to index 1, so later-listed paths win. When
            // both copies of a program listed twice exist, the second path is returned, and index
            // 0 is left for the fallback below.
            if (File.Exists(paths[i].Item2))
            {
                return paths[i];
            }
        }

        if (File.Exists(paths[0].Item2)) // Fallback to Windows Fax and Scan
        {
            return paths[0];
        }
        return null;
    }

    // Sets a WIA property by ID, ignoring properties the driver does not support
    private static void SetWiaPropertySafe(dynamic properties, int propId, object value)
    {
        // Scans the property collection linearly and assigns the value to the first property whose
        // PropertyID matches. When no property matches or the assignment throws, nothing is set
        // and nothing is raised. A property whose ID read throws is skipped and the scan
        // continues.
        try
        {
            foreach (var prop in properties)
            {
                try
                {
                    if ((int)prop.PropertyID == propId)
                    {
                        prop.Value = value;
                        return;
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Starts the scan on a dedicated STA thread and returns a task that completes only when that
    /// thread calls SetResult. Every outcome, including cancellation and device errors, arrives as
    /// a ScanResultDto rather than a faulted task.
    /// </summary>
    public Task<ScanResultDto> ScanDocumentAsync(bool colorMode = true)
    {
        // The thread completes this source instead of returning a value. Callers awaiting the task
        // therefore resume once a result is set, not when the thread ends.
        var tcs = new TaskCompletionSource<ScanResultDto>();

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            tcs.SetResult(new ScanResultDto
            {
                Success = false,
                ErrorMessage = "Scanner integration is only supported on Windows workstations."
            });
            return tcs.Task;
        }

        // Helper worker method running inside a background thread with STA ApartmentState
        var thread = new Thread(() =>
        {
            // Both variables are declared outside the try so the finally block can release the
            // image COM object and delete the temp file on every exit path.
            string? tempFilePath = null;
            dynamic? imageFileRef = null;
            try
            {
                // For example, colorMode false gives 2, which is passed both to the Intent
                // property and to ShowAcquireImage.
                int wiaColor = colorMode ? 1 : 2; // 1=Color, 2=Grayscale

                // STEP 1: Silently attempt direct DeviceManager transfer without dialogs
                try
                {
                    var deviceManagerType = Type.GetTypeFromProgID("WIA.DeviceManager");
                    if (deviceManagerType != null)
                    {
                        dynamic? deviceManager = Activator.CreateInstance(deviceManagerType);
                        if (deviceManager != null)
                        {
                            try
                            {
                                // Find first scanner device
                                dynamic? scannerDevice = null;
                                // Only the first device of type 1 or 0 is used, the same filter as
                                // GetConnectedScannersAsync, even when several scanners are
                                // attached.
                                foreach (var devInfo in deviceManager.DeviceInfos)
                                {
                                    try
                                    {
                                        int deviceType = (int)devInfo.Type;
                                        // 1: Scanner, 0: Unknown
                                        if (deviceType == 1 || deviceType == 0)
                                        {
                                            scannerDevice = devInfo;
                                            break;
                                        }
                                    }
                                    catch { }
                                }

                                if (scannerDevice != null)
                                {
                                    dynamic? device = null;
                                    try
                                    {
                                        // Connect, the Items lookup and Transfer all run inside
                                        // this try. Any exception here only logs and leaves
                                        // imageFileRef null, which sends the flow to the
                                        // CommonDialog path.
                                        device = scannerDevice.Connect();
                                        // WIA item collections are 1-based; take the first scan source
                                        if (device != null && device.Items != null && device.Items.Count > 0)
                                        {
                                            dynamic scannerItem = device.Items[1];
                                            if (scannerItem != null)
                                            {
                                                // Set Intent (6146), horizontal resolution (6147), vertical resolution (6148)
                                                try
                                                {
                                                    // Each setting goes through SetWiaPropertySafe, so a
                                                    // driver lacking one of these properties still scans
                                                    // with its own default for it.
                                                    SetWiaPropertySafe(scannerItem.Properties, 6146, wiaColor);
                                                    SetWiaPropertySafe(scannerItem.Properties, 6147, 200);
                                                    SetWiaPropertySafe(scannerItem.Properties, 6148, 200);
                                                }
                                                catch { }

                                                // Transfer image
                                                dynamic transferred = scannerItem.Transfer("{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}");
                                                // A null transfer result leaves imageFileRef null,
                                                // which also triggers the CommonDialog fallback.
                                                if (transferred != null)
                                                {
                                                    imageFileRef = transferred;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception transferEx)
                                    {
                                        _logger.LogInformation(transferEx, "Direct DeviceManager transfer not supported by scanner driver; falling back to CommonDialog.");
                                    }
                                    finally
                                    {
                                        if (device != null)
                                        {
                                            // The device is released in finally whether or not the
                                            // transfer succeeded. The transferred image is held
                                            // separately in imageFileRef and is released only in
                                            // the outer finally.
                                            try { Marshal.FinalReleaseComObject(device); } catch { }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                if (deviceManager != null)
                                {
                                    try { Marshal.FinalReleaseComObject(deviceManager); } catch { }
                                }
                            }
                        }
                    }
                }
                catch (Exception dmEx)
                {
                    // Errors raised while creating or enumerating the DeviceManager are logged at
                    // information level only, and step 2 still runs.
                    _logger.LogInformation(dmEx, "DeviceManager initialization skipped; falling back to CommonDialog.");
                }

                // STEP 2: If direct transfer failed or is unsupported, fall back to CommonDialog UI
                if (imageFileRef == null)
                {
                    // This path runs when step 1 found no device, could not transfer, or got a
                    // null image.
                    dynamic? commonDialog = null;
                    var commonDialogType = Type.GetTypeFromProgID("WIA.CommonDialog");
                    if (commonDialogType == null)
                    {
                        // A missing CommonDialog ProgID ends the scan here. The return still runs
                        // the outer finally.
                        tcs.SetResult(new ScanResultDto
                        {
                            Success = false,
                            ErrorMessage = "Windows Image Acquisition (WIA) component not found on this computer."
                        });
                        return;
                    }

                    commonDialog = Activator.CreateInstance(commonDialogType);
                    try
                    {
                        // Try without the common UI first
                        try
                        {
                            // The first attempt runs without the common UI. The filters on both
                            // catches let a COMException with code 0x80210064 bypass the retries
                            // and reach the outer COMException handler, which maps that code to a
                            // cancelled result.
                            imageFileRef = commonDialog.ShowAcquireImage(
                                1, // wiaDeviceTypeScanner = 1
                                wiaColor,
                                65536, // wiaImageBiasMinimizeSize
                                "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}",
                                false,
                                false,
                                true);
                        }
                        catch (System.Runtime.InteropServices.COMException comEx) when (comEx.ErrorCode != unchecked((int)0x80210064))
                        {
                            // Fallback 1: Retry with the common scanner UI
                            try
                            {
                                imageFileRef = commonDialog.ShowAcquireImage(
                                    1,
                                    wiaColor,
                                    65536,
                                    "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}",
                                    false,
                                    true, // useCommonUI
                                    true);
                            }
                            catch (System.Runtime.InteropServices.COMException ex2) when (ex2.ErrorCode != unchecked((int)0x80210064))
                            {
                                // Fallback 2: Retry with the common UI for any device type
                                imageFileRef = commonDialog.ShowAcquireImage(
                                    0, // wiaDeviceTypeDefault = 0
                                    wiaColor,
                                    65536,
                                    "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}",
                                    false,
                                    true,
                                    true);
                            }
                        }
                    }
                    finally
                    {
                        if (commonDialog != null)
                        {
                            try { Marshal.FinalReleaseComObject(commonDialog); } catch { }
                        }
                    }
                }

                if (imageFileRef != null)
                {
                    // A new GUID in the file name keeps concurrent scans from sharing a temp file.
                    // The delete below runs only if that name already exists.
                    tempFilePath = Path.Combine(Path.GetTempPath(), $"DALRONO_Scan_{Guid.NewGuid():N}.jpg");
                    
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }

                    // SaveFile writes the image in whatever format the transfer produced. The
                    // bytes read back are labeled as JPEG no matter what that format is.
                    imageFileRef.SaveFile(tempFilePath);

                    if (File.Exists(tempFilePath))
                    {
                        byte[] imageBytes = File.ReadAllBytes(tempFilePath);
                        // For example, bytes FF D8 … become "data:image/jpeg;base64,/9j…", which
                        // can be used directly as an image source.
                        string base64Str = "data:image/jpeg;base64," + Convert.ToBase64String(imageBytes);

                        tcs.SetResult(new ScanResultDto
                        {
                            Success = true,
                            ImageBase64 = base64Str
                        });
                        return;
                    }
                }

                // Reached when both paths left imageFileRef null or SaveFile created no file. Both
                // cases are reported as a cancellation.
                tcs.SetResult(new ScanResultDto
                {
                    Success = false,
                    Cancelled = true,
                    ErrorMessage = "Scan was cancelled or no image was received."
                });
            }
            catch (COMException comEx)
            {
                // The code is cast to uint so the hex comparisons and the X8 formatting below
                // match the unsigned HRESULT form. Branches are checked in order, each by code or
                // message text, and the first match wins. For example, a message containing both
                // "offline" and "busy" is reported as offline.
                uint errCode = (uint)comEx.ErrorCode;
                _logger.LogInformation("WIA COMException: 0x{Code:X8} - {Message}", errCode, comEx.Message);

                // Identify common WIA errors
                if (errCode == 0x80210064 || comEx.Message.Contains("canceled", StringComparison.OrdinalIgnoreCase) || comEx.Message.Contains("cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    tcs.SetResult(new ScanResultDto
                    {
                        Success = false,
                        Cancelled = true,
                        ErrorMessage = "Scanning was cancelled by user."
                    });
                }
                else if (errCode == 0x80070008 || errCode == 0x8007000E || comEx.Message.Contains("Not enough memory", StringComparison.OrdinalIgnoreCase) || comEx.Message.Contains("out of memory", StringComparison.OrdinalIgnoreCase))
                {
                    // Out-of-memory codes or messages point the user to the installed scanning
                    // program, or to generic wording when none is found.
                    var app = GetAvailableScannerApp();
                    string appName = app?.Name ?? "external scanner software";
                    tcs.SetResult(new ScanResultDto
                    {
                        Success = false,
                        ErrorMessage = $"Scanner memory limit reached (0x{errCode:X8}). The scanner driver buffer ran out of memory. Please open {appName} to scan at 200–300 DPI, then click 'Paste (Ctrl+V)' or 'Pick File' to attach it."
                    });
                }
                else if (errCode == 0x80210015 || comEx.Message.Contains("No WIA device", StringComparison.OrdinalIgnoreCase))
                {
                    var (printerName, printerPort, isNetwork) = GetDefaultOrPrimaryPrinter();
                    var app = GetAvailableScannerApp();
                    string appName = app?.Name ?? "external scanning software";
                    string suggestion = !string.IsNullOrEmpty(printerName) && isNetwork
                        ? $"No local WIA scanner detected. Your printer '{printerName}' is connected via network ({printerPort}). Windows requires a direct USB connection to scan inside the application, or you can scan via {appName} and paste (Ctrl+V) the image."
                        : "No attached scanner found. Please verify that your scanner or multifunction printer is plugged into this computer via USB cable and powered ON.";
                    tcs.SetResult(new ScanResultDto
                    {
                        Success = false,
                        ErrorMessage = suggestion
                    });
                }
                else if (errCode == 0x80210065 || comEx.Message.Contains("offline", StringComparison.OrdinalIgnoreCase))
                {
                    tcs.SetResult(new ScanResultDto
                    {
                        Success = false,
                        ErrorMessage = "The scanner is offline or not responding. Please check power and USB cable."
                    });
                }
                else if (errCode == 0x80210066 || comEx.Message.Contains("busy", StringComparison.OrdinalIgnoreCase))
                {
                    tcs.SetResult(new ScanResultDto
                    {
                        Success = false,
                        ErrorMessage = "The scanner is currently busy with another scan. Please try again in a moment."
                    });
                }
                else if (errCode == 0x80210069)
                {
                    // Only the numeric code is matched for this branch and the next, with no
                    // message-text check.
                    tcs.SetResult(new ScanResultDto
                    {
                        Success = false,
                        ErrorMessage = "Scanner paper feeder is empty. Please place the document or ID card on the flatbed glass."
                    });
                }
                else if (errCode == 0x8021006A)
                {
                    tcs.SetResult(new ScanResultDto
                    {
                        Success = false,
                        ErrorMessage = "Paper jam detected in the scanner. Please clear the jam and retry."
                    });
                }
                else
                {
                    // Unrecognized codes surface the hex code and the raw COM message, so nothing
                    // is lost for support.
                    tcs.SetResult(new ScanResultDto
                    {
                        Success = false,
                        ErrorMessage = $"Scanner communication error (0x{errCode:X8}): {comEx.Message}"
                    });
                }
            }
            catch (Exception ex)
            {
                // Non-COM exceptions are logged as errors. Out-of-memory is recognised either by
                // exception type or by message text, and everything else returns the raw exception
                // message.
                _logger.LogError(ex, "Unexpected error during WIA scanning.");
                if (ex is OutOfMemoryException || ex.Message.Contains("Not enough memory", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("out of memory", StringComparison.OrdinalIgnoreCase))
                {
                    var app = GetAvailableScannerApp();
                    string appName = app?.Name ?? "external scanner software";
                    tcs.SetResult(new ScanResultDto
                    {
                        Success = false,
                        ErrorMessage = $"Scanner memory limit reached. The scanner driver ran out of memory buffer. Please open {appName} to scan at 200–300 DPI, then click 'Paste (Ctrl+V)' or 'Pick File' to attach it."
                    });
                }
                else
                {
                    tcs.SetResult(new ScanResultDto
                    {
                        Success = false,
                        ErrorMessage = "Error during scan operation: " + ex.Message
                    });
                }
            }
            finally
            {
                // Release the scanned image and clean up temp file
                if (imageFileRef != null)
                {
                    // The transferred image is released here rather than after saving, so it is
                    // also released when SaveFile or the file read throws.
                    try { Marshal.FinalReleaseComObject(imageFileRef); } catch { }
                }
                // The temp file is deleted after its bytes are already in the result, so the
                // caller never depends on it. Deletion failures are ignored.
                if (tempFilePath != null && File.Exists(tempFilePath))
                {
                    try { File.Delete(tempFilePath); } catch { }
                }

                // A full collection and a wait for finalizers run on every exit path, after the
                // explicit COM releases above.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        });

        // The apartment state must be set before Start, and the WIA CommonDialog shows UI that
        // needs an STA thread. As a background thread, the worker does not keep the process alive
        // if the scan is still waiting.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        // The task is returned right after the thread starts, and it stays pending until the
        // worker sets a result.
        return tcs.Task;
    }
}
