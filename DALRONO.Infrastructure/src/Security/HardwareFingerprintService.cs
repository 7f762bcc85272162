/*
 * Derives a machine identifier by hashing CPU, motherboard, MAC, system-drive and machine-name
 * values with SHA-256, and keeps a JSON summary of the same inputs. The first
 * GetMachineFingerprint call fills both instance caches, so later calls and GetHardwareSummaryJson
 * reuse them without probing the hardware again. Each probe falls back to a fixed string when its
 * query fails, and the CPU and motherboard probes also fall back off Windows. Machines that hit
 * the same fallbacks share that part of the input. VerifyFingerprint compares a supplied value
 * against the cached hash.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DALRONO.Core.Interfaces;

namespace DALRONO.Infrastructure.Security
{
    public class HardwareFingerprintService : IMachineFingerprintService
    {
        /// <summary>
        /// The caches live per instance, so hardware changes after the first call are not seen by
        /// that instance.
        /// </summary>
        private string? _cachedFingerprint;
        private string? _cachedSummaryJson;

        public string GetMachineFingerprint()
        {
            if (!string.IsNullOrEmpty(_cachedFingerprint))
            {
                return _cachedFingerprint;
            }

            string cpu = GetCpuId();
            string mb = GetMotherboardSerial();
            string mac = GetPrimaryMacAddress();
            string drive = GetSystemDriveSerial();

            // The raw input is pipe-joined, for example CPUID|SERIAL|0A:1B|OS_NTFS|HOST, and a
            // change in any one part changes the whole hash.
            string rawString = $"{cpu}|{mb}|{mac}|{drive}|{Environment.MachineName}";

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawString));
                // The 32-byte hash becomes 64 uppercase hex characters: BitConverter writes
                // dash-separated pairs, and the dashes are then removed.
                _cachedFingerprint = BitConverter.ToString(hashBytes).Replace("-", "").ToUpperInvariant();

                var details = new
                {
                    CpuId = cpu,
                    MotherboardSerial = mb,
                    PrimaryMac = mac,
                    SystemDriveSerial = drive,
                    MachineName = Environment.MachineName,
                    OS = Environment.OSVersion.ToString(),
                    Timestamp = DateTime.Now
                };
                // The summary is built in the same pass, so it describes exactly the inputs of the
                // cached hash. Its Timestamp is the time of that first computation.
                _cachedSummaryJson = JsonSerializer.Serialize(details, new JsonSerializerOptions { WriteIndented = true });

                return _cachedFingerprint;
            }
        }

        /// <summary>
        /// Only GetMachineFingerprint fills the summary cache, so this calls it when the cache is
        /// empty. The "{}" fallback covers the case where the cache is still null.
        /// </summary>
        public string GetHardwareSummaryJson()
        {
            if (string.IsNullOrEmpty(_cachedSummaryJson))
            {
                GetMachineFingerprint();
            }
            return _cachedSummaryJson ?? "{}";
        }

        public bool VerifyFingerprint(string expectedFingerprint)
        {
            if (string.IsNullOrWhiteSpace(expectedFingerprint))
            {
                return false;
            }
            // The expected value is trimmed and upper-cased, and the comparison also ignores case,
            // so " abc123 " matches ABC123.
            return string.Equals(GetMachineFingerprint(), expectedFingerprint.Trim().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase);
        }

        private static string GetCpuId()
        {
            if (!OperatingSystem.IsWindows())
            {
                // Off Windows, the CPU part comes from the PROCESSOR_IDENTIFIER environment
                // variable when it is set, and a fixed fallback otherwise.
                return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "GENERIC_CPU_ID";
            }

            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    // The first processor with a non-blank ProcessorId is used, so on multi-socket
                    // machines only that one contributes.
                    foreach (var obj in searcher.Get())
                    {
                        string? id = obj["ProcessorId"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            return id.Trim();
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when WMI throws or returns no usable id, giving the same value as off
            // Windows.
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "GENERIC_CPU_ID";
        }

        private static string GetMotherboardSerial()
        {
            if (!OperatingSystem.IsWindows())
            {
                return "MB_DEFAULT_SERIAL";
            }

            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        string? serial = obj["SerialNumber"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(serial))
                        {
                            return serial.Trim();
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when the query throws or every board serial is blank.
            return "MB_DEFAULT_SERIAL";
        }

        private static string GetPrimaryMacAddress()
        {
            try
            {
                // Picks the fastest interface that is up and not loopback. When speeds tie, the
                // enumeration order decides, so the chosen MAC can change as interfaces come up or
                // go down.
                var activeInterface = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderByDescending(n => n.Speed)
                    .FirstOrDefault();
                
                if (activeInterface != null)
                {
                    byte[] bytes = activeInterface.GetPhysicalAddress().GetAddressBytes();
                    // Each byte becomes two hex digits joined by colons, so bytes 0A and 1B give
                    // 0A:1B. An interface with no physical address yields an empty string.
                    return string.Join(":", bytes.Select(b => b.ToString("X2")));
                }
            }
            catch
            {
            }

            return "00:00:00:00:00:00";
        }

        private static string GetSystemDriveSerial()
        {
            try
            {
                // The drive is taken from the root of the system directory, with C:\ used when no
                // root can be derived.
                var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
                // The value is the volume label plus the file system format, so label OS on NTFS
                // gives OS_NTFS. Drives with the same label and format produce the same part.
                return drive.VolumeLabel + "_" + drive.DriveFormat;
            }
            catch
            {
                return "SYSTEM_DRIVE_0";
            }
        }
    }
}
