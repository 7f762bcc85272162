/*
 * Two plain records with no logic. One is a machine license tied to a hardware fingerprint, with a
 * status, expiry and signature. The other is a set of counts summarising stored operational data.
 */
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities;

public class MachineLicense
{
    public int Id { get; set; } = 1;

    public string MachineFingerprint { get; set; } = string.Empty;
    public string MachineName { get; set; } = Environment.MachineName;

    public string RegisteredOrganization { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;

    public LicenseStatus Status { get; set; } = LicenseStatus.Trial;

    public DateTime IssuedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Defaults to 30 days after construction, and together with the Trial status this means a new
    /// record starts as a 30-day trial.
    /// </summary>
    public DateTime ExpiryDate { get; set; } = DateTime.Now.AddDays(30);
    public DateTime LastVerifiedAt { get; set; } = DateTime.Now;

    public string ValidationSignature { get; set; } = string.Empty;
    public string HardwareDetailsJson { get; set; } = string.Empty;
}

public class OperationalDataSummary
{
    public int TotalRegistrations { get; set; }
    public int TotalStays { get; set; }
    public int TotalReceipts { get; set; }
    public int TotalVouchers { get; set; }
    public int TotalReservations { get; set; }
    public int TotalShifts { get; set; }
    public int TotalStockTransactions { get; set; }
}
