/*
 * Carries data between controllers and Razor views for front-desk work. It covers extending a
 * stay, the room guest modal, shift open and close, user roles, the stock register, the police
 * register and developer settings. Most classes are plain property bags, and some compute daily
 * totals, required advances, deposit sums and counted cash. Data-annotation attributes on input
 * properties drive model validation. The room modal exposes shortcuts into the active stay's
 * entity graph that fall back to null or empty lists when no stay is loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;

namespace DALRONO.Web.Models
{
    /// <summary>
    /// Combines a snapshot of the current stay, the extension input the user posts back, and a list
    /// of in-house stays.
    /// </summary>
    public class ExtendStayViewModel
    {
        public long StayId { get; set; }
        public int RoomId { get; set; }
        public string RoomNumber { get; set; } = string.Empty;
        public string RoomTypeName { get; set; } = string.Empty;
        public List<string> ActiveAmenitiesSummary { get; set; } = new List<string>();
        public decimal AgreedDailyRate { get; set; }
        public decimal DailyAmenitiesRate { get; set; }
        /// <summary>
        /// For example, a room rate of 1200 plus amenities of 300 gives 1500.
        /// </summary>
        public decimal TotalDailyRate => AgreedDailyRate + DailyAmenitiesRate;
        public string GuestName { get; set; } = string.Empty;
        public string RegNumber { get; set; } = string.Empty;
        public string? GuestMobile { get; set; }
        public string? GuestPhotoBase64 { get; set; }
        public DateTime ActualCheckInTime { get; set; }
        public DateTime CurrentExpectedCheckOutTime { get; set; }
        public int CurrentDaysStayed { get; set; }
        public decimal CurrentAdvancePaid { get; set; }
        public decimal CurrentSecurityDeposit { get; set; }
        /// <summary>
        /// Zero is allowed, and with zero days MinimumRoomAdvanceRequired is 0.
        /// </summary>
        [Range(0, 90, ErrorMessage = "Additional days must be between 0 and 90")]
        public int AdditionalDays { get; set; }
        /// <summary>
        /// Not derived from AdditionalDays here; it stays null unless set.
        /// </summary>
        public DateTime? NewExpectedCheckOutTime { get; set; }
        /// <summary>
        /// Upper values also fail this Range, with the same message about negativity.
        /// </summary>
        [Range(0, 100000, ErrorMessage = "Room advance cannot be negative")]
        [DisplayFormat(DataFormatString = "{0:0.00}", ApplyFormatInEditMode = true)]
        public decimal RoomAdvanceDeposit { get; set; }
        [Range(0, 100000, ErrorMessage = "Security deposit cannot be negative")]
        [DisplayFormat(DataFormatString = "{0:0.00}", ApplyFormatInEditMode = true)]
        public decimal SecurityDepositAmount { get; set; }

        /// <summary>
        /// This is TotalDailyRate times the extra days. For example, (1200 + 300) × 3 = 4500. Zero
        /// or negative days give 0.
        /// </summary>
        public decimal MinimumRoomAdvanceRequired => AdditionalDays > 0 ? (AgreedDailyRate + DailyAmenitiesRate) * AdditionalDays : 0m;

        /// <summary>
        /// Each amount is clamped at zero first, so a negative value that skips validation does not
        /// lower the total. For example, 4500 and -200 give 4500.
        /// </summary>
        public decimal TotalDepositToCollect => Math.Max(0m, RoomAdvanceDeposit) + Math.Max(0m, SecurityDepositAmount);

        /// <summary>
        /// Separate from the two deposit fields above, and not part of TotalDepositToCollect.
        /// </summary>
        [Range(0, 100000, ErrorMessage = "Deposit amount cannot be negative")]
        public decimal DepositAmount { get; set; }
        public bool CollectDepositNow { get; set; } = true;
        public string DepositType { get; set; } = "RoomAdvance";
        public string PaymentMode { get; set; } = "Cash";
        public string SourceContext { get; set; } = "RoomStay";
        public string? TransactionReferenceNo { get; set; }
        public string? TransactionBankOrApp { get; set; }
        public string? TransactionRemarks { get; set; }
        public string? ReasonOrRemarks { get; set; }
        public List<InHouseStayItemDto> ActiveInHouseStays { get; set; } = new List<InHouseStayItemDto>();
    }

    public class InHouseStayItemDto
    {
        public long StayId { get; set; }
        public int RoomId { get; set; }
        public string RoomNumber { get; set; } = string.Empty;
        public string RoomTypeName { get; set; } = string.Empty;
        public string GuestName { get; set; } = string.Empty;
        public string RegNumber { get; set; } = string.Empty;
        public string? Mobile { get; set; }
        public string? GuestPhotoBase64 { get; set; }
        /// <summary>
        /// Defaults to 1, so a freshly built item never reports zero days.
        /// </summary>
        public int DaysStayed { get; set; } = 1;
        public DateTime CheckInTime { get; set; }
        public DateTime ExpectedCheckOutTime { get; set; }
        public decimal DailyRate { get; set; }
        public decimal DailyAmenitiesRate { get; set; }
        public decimal AdvancePaid { get; set; }
        public decimal SecurityDeposit { get; set; }
        public List<string> ActiveAmenities { get; set; } = new List<string>();
    }

    public class RoomGuestModalViewModel
    {
        public int RoomId { get; set; }
        public string RoomNumber { get; set; } = string.Empty;
        public string Floor { get; set; } = string.Empty;
        public int DisplayOrder { get; set; }
        public int RoomTypeId { get; set; }
        public string RoomTypeName { get; set; } = string.Empty;
        public string? RoomTypeNameHindi { get; set; }
        public int BedCapacity { get; set; } = 2;
        public decimal BaseDailyRate { get; set; }
        public bool HasAC { get; set; }
        public bool HasTV { get; set; }
        public RoomStatus Status { get; set; }
        public string? Remarks { get; set; }
        public string? RemarksHindi { get; set; }

        /// <summary>
        /// Needs both the Occupied status and a loaded stay; an Occupied room with ActiveStay null
        /// reports false.
        /// </summary>
        public bool IsOccupied => Status == RoomStatus.Occupied && ActiveStay != null;
        public RoomStay? ActiveStay { get; set; }
        public GuestRegistration? Registration => ActiveStay?.GuestRegistration;
        public GuestProfile? Profile => Registration?.GuestProfile;
        /// <summary>
        /// With no registration or member list, each read returns a new empty list, so items added
        /// to it are not kept.
        /// </summary>
        public List<AccompanyingMember> AccompanyingMembers => Registration?.AccompanyingMembers ?? new List<AccompanyingMember>();
        /// <summary>
        /// Same fallback: with no stay loaded, each read yields a new, unsaved empty list.
        /// </summary>
        public List<StayExtraCharge> ExtraCharges => ActiveStay?.ExtraCharges ?? new List<StayExtraCharge>();

        /// <summary>
        /// Like IsOccupied, this needs both the Reserved status and a loaded reservation.
        /// </summary>
        public bool IsReserved => Status == RoomStatus.Reserved && Reservation != null;
        public ReservationBooking? Reservation { get; set; }

        public TodayCheckOutItemDto? LastCheckedOutToday { get; set; }
        public bool CanUndoCheckOut { get; set; }
    }

    public class ShiftDashboardViewModel
    {
        public DALRONO.Core.Entities.UserShift? ActiveShift { get; set; }
        public DALRONO.Core.Entities.User? CurrentLoggedInUser { get; set; }
        public List<DALRONO.Core.Entities.UserShift> RecentShifts { get; set; } = new List<DALRONO.Core.Entities.UserShift>();
        public List<DALRONO.Core.Entities.User> AvailableUsers { get; set; } = new List<DALRONO.Core.Entities.User>();
        public string? SuccessMessage { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class StartShiftViewModel
    {
        [Required]
        public string CounterName { get; set; } = "Counter 1 (Main Entrance)";

        /// <summary>
        /// Range 0 to 1,000,000, with a default of 500.
        /// </summary>
        [Required]
        [Range(0, 1000000)]
        [Display(Name = "Opening Cash Float (₹)")]
        public decimal OpeningCashFloat { get; set; } = 500;
    }

    public class CloseShiftViewModel
    {
        public long ShiftId { get; set; }
        public decimal OpeningFloat { get; set; }
        public decimal ExpectedCash { get; set; }

        // Denominations counts
        public int Count500 { get; set; }
        public int Count200 { get; set; }
        public int Count100 { get; set; }
        public int Count50 { get; set; }
        public int Count20 { get; set; }
        public int Count10 { get; set; }
        public int CountCoins { get; set; }

        public int? HandedOverToUserId { get; set; }
        public string? WitnessName { get; set; }
        public string? Remarks { get; set; }

        /// <summary>
        /// Each note count is multiplied by its face value, and CountCoins is added as is with no
        /// multiplier. For example, 3×500 + 2×100 + 7 = 1707.
        /// </summary>
        public decimal ComputedPhysicalCash =>
            (Count500 * 500m) + (Count200 * 200m) + (Count100 * 100m) +
            (Count50 * 50m) + (Count20 * 20m) + (Count10 * 10m) + CountCoins;

        /// <summary>
        /// Positive means more cash was counted than expected, negative means less. For example,
        /// 1707 − 1750 = −43.
        /// </summary>
        public decimal Difference => ComputedPhysicalCash - ExpectedCash;
    }

    public class UserManagementViewModel
    {
        public List<DALRONO.Core.Entities.User> Users { get; set; } = new List<DALRONO.Core.Entities.User>();
        public List<DALRONO.Core.Entities.Role> Roles { get; set; } = new List<DALRONO.Core.Entities.Role>();
        public int SelectedRoleId { get; set; }
        public List<DALRONO.Core.Entities.RolePermission> SelectedRolePermissions { get; set; } = new List<DALRONO.Core.Entities.RolePermission>();
        /// <summary>
        /// Defaults to true unless the controller clears it.
        /// </summary>
        public bool CanResetPasswords { get; set; } = true;
        public string? SuccessMessage { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class StockDashboardViewModel
    {
        public List<DALRONO.Core.Entities.StockItemMaster> Items { get; set; } = new List<DALRONO.Core.Entities.StockItemMaster>();
        public DALRONO.Core.Interfaces.StockRegisterSummary Summary { get; set; } = new DALRONO.Core.Interfaces.StockRegisterSummary();
        public DALRONO.Core.Entities.StockItemCategory? SelectedCategory { get; set; }
        public bool LowStockOnly { get; set; }
    }

    public class StockTransactionCreateViewModel
    {
        [Required]
        public int StockItemId { get; set; }
        public DALRONO.Core.Entities.StockItemMaster? SelectedItem { get; set; }
        public List<DALRONO.Core.Entities.StockItemMaster> AvailableItems { get; set; } = new List<DALRONO.Core.Entities.StockItemMaster>();

        [Required]
        public DALRONO.Core.Entities.StockTransactionType TransactionType { get; set; } = DALRONO.Core.Entities.StockTransactionType.Purchase;

        /// <summary>
        /// Zero and negative quantities fail validation, so the transaction type, not the sign, has
        /// to convey direction.
        /// </summary>
        [Required]
        [Range(1, 100000, ErrorMessage = "Quantity must be at least 1")]
        public int Quantity { get; set; } = 1;

        /// <summary>
        /// No Range attribute, so any decimal, including negative, passes model validation.
        /// </summary>
        public decimal UnitPrice { get; set; }

        [MaxLength(150)]
        public string? SourceOrVendorName { get; set; }

        [MaxLength(100)]
        public string? TargetRoomOrDepartment { get; set; }

        [MaxLength(100)]
        public string? ReceiverOrIssuerName { get; set; }

        [MaxLength(100)]
        public string? InvoiceOrRefDocNo { get; set; }

        public string? Remarks { get; set; }
    }

    public class PoliceRegisterViewModel
    {
        /// <summary>
        /// Both dates default to today, so the first view covers a single day.
        /// </summary>
        public DateTime FromDate { get; set; } = DateTime.Today;
        public DateTime ToDate { get; set; } = DateTime.Today;
        public string? NationalityFilter { get; set; }
        /// <summary>
        /// Counts only the primary entries; accompanying members are tallied separately in
        /// TotalAccompanyingCount, which is set by the caller.
        /// </summary>
        public int TotalGuestsCount => Entries.Count;
        public int TotalAccompanyingCount { get; set; }
        public List<PoliceRegisterEntry> Entries { get; set; } = new List<PoliceRegisterEntry>();
    }

    public class DeveloperLoginViewModel
    {
        [Required(ErrorMessage = "Please enter developer master password")]
        [DataType(DataType.Password)]
        public string Password { get; set; } = string.Empty;
        public string? ReturnUrl { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class DeveloperConfigViewModel
    {
        public bool IsRemoteControlEnabled { get; set; }
        public bool IsErrorTelemetryAutoReport { get; set; }
        public bool IsAadhaarVerificationActive { get; set; }

        public string AadhaarVerificationApiUrl { get; set; } = string.Empty;
        public string AadhaarApiKey { get; set; } = string.Empty;
        public string IdVerificationProvider { get; set; } = string.Empty;
        public string DeveloperServerUrl { get; set; } = string.Empty;
        public string LicenseCloudServerUrl { get; set; } = string.Empty;
        public string TelemetryCloudServerUrl { get; set; } = string.Empty;
        public string GroupDetailsRemoteUrl { get; set; } = string.Empty;

        public string GroupCode { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string GroupNameHindi { get; set; } = string.Empty;
        public string GroupAddress { get; set; } = string.Empty;
        public string GroupAddressHindi { get; set; } = string.Empty;
        public string ContactNumber { get; set; } = string.Empty;
        public string RegistrationNumber { get; set; } = string.Empty;
        public string GstNumber { get; set; } = string.Empty;

        /// <summary>
        /// Optional and not checked against the confirmation here; only the current password is
        /// required.
        /// </summary>
        public string? NewDeveloperPassword { get; set; }
        public string? ConfirmNewDeveloperPassword { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string CurrentDeveloperPassword { get; set; } = string.Empty;

        public string MachineFingerprint { get; set; } = string.Empty;
        public string HardwareSummaryJson { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty summary so the view can read it without a null check.
        /// </summary>
        public OperationalDataSummary DataSummary { get; set; } = new OperationalDataSummary();

        public string? SuccessMessage { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
