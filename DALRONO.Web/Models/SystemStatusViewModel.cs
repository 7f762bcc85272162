/*
 * Holds the values for one dashboard render as flat, settable properties with no logic. They fall
 * into groups for the database file, the financial year, the licence and machine, the group names,
 * error counts, rooms, today's traffic, balances and stock.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Web.Models;

/// <summary>
/// Home dashboard: database, financial year, licence and today's figures, filled by HomeController.Index.
/// </summary>
public class SystemStatusViewModel
{
    public string ApplicationTitle { get; set; } = string.Empty;
    public string DatabaseEngine { get; set; } = string.Empty;
    public string DatabasePath { get; set; } = string.Empty;
    public bool DatabaseExists { get; set; }
    /// <summary>
    /// Held as a long, so a database file larger than an int can count, about 2 GB, still fits.
    /// </summary>
    public long DatabaseSizeBytes { get; set; }

    public string ActiveFinancialYear { get; set; } = string.Empty;
    public DateTime FyStartDate { get; set; }
    public DateTime FyEndDate { get; set; }

    public string MachineFingerprint { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    /// <summary>
    /// The enum value and its display text on the next line are set separately, and nothing here
    /// keeps them in step.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }
    public string LicenseStatusText { get; set; } = string.Empty;
    public DateTime LicenseExpiry { get; set; }

    public string GroupName { get; set; } = string.Empty;
    public string GroupNameHindi { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "en" rather than empty, so an unset model still names a language.
    /// </summary>
    public string CurrentLanguage { get; set; } = "en";

    public int TotalErrorsLogged { get; set; }
    public int PendingTelemetryErrors { get; set; }

    public int TotalRooms { get; set; }
    public int VacantRooms { get; set; }
    public int OccupiedRooms { get; set; }
    public int CleaningRooms { get; set; }
    public int MaintenanceRooms { get; set; }

    public int TodayCheckIns { get; set; }
    public int TodayCheckOuts { get; set; }
    public decimal TodayCollection { get; set; }

    public decimal CashInHand { get; set; }
    public decimal BankBalance { get; set; }

    public int ActiveShops { get; set; }
    public int UpcomingBookings { get; set; }
    public int LowStockItemCount { get; set; }
}
