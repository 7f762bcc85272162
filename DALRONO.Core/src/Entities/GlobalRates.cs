using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities
{
    /// <summary>
    /// History of global tariff adjustments applied across rooms or other targets.
    /// </summary>
    public class GlobalRateHistory
    {
        public long Id { get; set; }

        public DateTime AppliedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Plain text, not a user key, so renamed users stay as they were recorded.
        /// </summary>
        public string AppliedBy { get; set; } = "SuperAdmin";

        public string TargetType { get; set; } = "Rooms";
        public string AdjustmentType { get; set; } = "Percentage";
        /// <summary>
        /// Read by AdjustmentType: with "Percentage", 10 means ten percent.
        /// </summary>
        public decimal AdjustmentValue { get; set; }

        public DateTime? ApplicableDate { get; set; }
        /// <summary>
        /// Count of rows changed by this adjustment; zero means nothing matched.
        /// </summary>
        public int RecordsAffected { get; set; }

        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Physical configuration for an event hall facility within the premises.
    /// </summary>
    public class HallMaster
    {
        public int Id { get; set; }

        [Required, MaxLength(100)]
        public string HallName { get; set; } = string.Empty;

        [MaxLength(100)]
        public string HallNameHindi { get; set; } = string.Empty;

        [MaxLength(100)]
        public string Location { get; set; } = "Ground Floor Complex";

        public int SeatingCapacity { get; set; } = 200;

        /// <summary>
        /// Default tariffs for a new hall record, not applied to existing ones.
        /// </summary>
        public decimal StandardRatePerDay { get; set; } = 5000.00m;
        public decimal CleaningChargeFixed { get; set; } = 500.00m;
        public decimal SecurityDepositRequired { get; set; } = 2000.00m;

        public bool HasAirConditioning { get; set; } = true;
        public bool HasAudioSystem { get; set; } = true;
        public bool HasStage { get; set; } = true;

        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Optional linked Room.
        /// </summary>
        public int? RoomId { get; set; }
        public Room? Room { get; set; }

        public string? Remarks { get; set; }
    }

    /// <summary>
    /// Universal reservation/booking profile capturing clerical details, chronological span,
    /// statutory identification, and government category classifications.
    /// </summary>
    public class ReservationBooking
    {
        public long Id { get; set; }

        /// <summary>
        /// Foreign link to legacy/active financial year row scheme.
        /// </summary>
        public int FinancialYearId { get; set; }
        public FinancialYear FinancialYear { get; set; } = null!;

        // Chronological Register Tracking (e.g. No. 184 / 2026-27 / B)
        public int FySequenceNumber { get; set; }

        [Required]
        [MaxLength(50)]
        public string BookingNumberFormatted { get; set; } = string.Empty;

        public BookingCategory Category { get; set; } = BookingCategory.AdvanceRoom;
        public ReservationStatus Status { get; set; } = ReservationStatus.Confirmed;

        // Main Organizer Profile
        [Required]
        [MaxLength(150)]
        public string OrganizerName { get; set; } = string.Empty;

        [MaxLength(150)]
        public string? OrganizerNameHindi { get; set; }

        [Required]
        [MaxLength(20)]
        public string ContactNumber { get; set; } = string.Empty;

        [MaxLength(100)]
        public string? Email { get; set; }

        public string? FullAddress { get; set; }
        public string? City { get; set; }

        // Statutory ID Proof
        public string? IdProofType { get; set; }
        public string? IdProofNumber { get; set; }

        // Event Purpose Context
        [Required]
        [MaxLength(150)]
        public string EventOrPurposeName { get; set; } = string.Empty;

        public int ApproximateAttendees { get; set; } = 2;

        // Stay Period (Check-In / Check-Out)
        public DateTime CheckInDate { get; set; }
        public DateTime CheckOutDate { get; set; }
        /// <summary>
        /// Stored separately from the dates, so changing CheckInDate or CheckOutDate does not
        /// update it.
        /// </summary>
        public int TotalDays { get; set; } = 1;

        // Hall Integration
        public int? HallId { get; set; }
        /// <summary>
        /// Marked non-null while HallId is optional, so this is null for bookings without a hall.
        /// </summary>
        public HallMaster Hall { get; set; } = null!;

        // Tariff & Financial Calculation Parameters
        public decimal TotalAgreedTariff { get; set; } = 0;
        public decimal AdvanceDepositPaid { get; set; } = 0;
        public decimal SecurityDepositPaid { get; set; } = 0;

        /// <summary>
        /// Computed property identifying residual payment outstanding balance due during registration.
        /// </summary>
        public decimal BalanceDue => TotalAgreedTariff - AdvanceDepositPaid;

        // Government/VIP Protocol Details
        [MaxLength(150)]
        public string? GovtDepartmentName { get; set; }

        [MaxLength(100)]
        public string? GovtAuthorityOrderNumber { get; set; }

        public DateTime? GovtOrderDate { get; set; }

        [MaxLength(150)]
        public string? DesignatedVipName { get; set; }

        /// <summary>
        /// When true the tariff is waived, yet BalanceDue still reads from TotalAgreedTariff.
        /// </summary>
        public bool IsTariffExemptedByGovt { get; set; } = false;

        // Audit Trail Scopes
        public int BookedByUserId { get; set; }
        public DateTime BookingTimestamp { get; set; } = DateTime.Now;
        public long? ShiftId { get; set; }

        /// <summary>
        /// Stored separately from RoomAllocations, so the two can differ unless kept in step.
        /// </summary>
        public int ReservedRoomsCount { get; set; } = 0;
        public string? Remarks { get; set; }
        public string? CancellationReason { get; set; }
        public DateTime? CancelledAt { get; set; }

        public int? PreferredRoomTypeId { get; set; }
        public RoomType? PreferredRoomType { get; set; }

        // Multi-room allocations (booking multiple rooms in one registration)
        public List<ReservationRoomAllocation> RoomAllocations { get; set; } = new();
    }

    /// <summary>
    /// Represents a specific room reserved within a multi-room group booking,
    /// allowing per-room tariff and date-range configuration independent of one another.
    /// </summary>
    public class ReservationRoomAllocation
    {
        public long Id { get; set; }

        public long ReservationBookingId { get; set; }
        public ReservationBooking ReservationBooking { get; set; } = null!;

        public int RoomId { get; set; }
        public Room Room { get; set; } = null!;

        /// <summary>
        /// Allocation rent can differ from the header tariff; nothing here sums one into the other.
        /// </summary>
        public decimal AgreedDailyRent { get; set; } = 0;

        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }
}
