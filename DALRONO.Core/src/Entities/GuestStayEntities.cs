using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities
{
    /// <summary>
    /// Active room occupancy / settlement profile governing physical guest check-ins,
    /// transitional room-hopping histories, computational discounts on costs, and out-of-pocket settlements.
    /// </summary>
    public class RoomStay
    {
        public long Id { get; set; }

        public int RoomId { get; set; }
        public Room Room { get; set; } = null!;

        public long GuestRegistrationId { get; set; }
        public GuestRegistration GuestRegistration { get; set; } = null!;

        // Duration Period
        public DateTime ActualCheckInTime { get; set; } = DateTime.Now;
        /// <summary>
        /// Set when the object is built, one day after ActualCheckInTime's default.
        /// </summary>
        public DateTime ExpectedCheckOutTime { get; set; } = DateTime.Now.AddDays(1);
        public DateTime? ActualCheckOutTime { get; set; }

        public StayBillingStatus Status { get; set; } = StayBillingStatus.Active;

        // Billing Calculation Arithmetic
        public decimal AgreedDailyRate { get; set; } = 0;
        /// <summary>
        /// Multiplies AgreedDailyRate directly: rate 800 for 3 days gives RoomChargesTotal 2400.
        /// </summary>
        public int NumberOfDaysStayed { get; set; } = 1;

        [MaxLength(50)]
        public string CheckInPaymentMode { get; set; } = "Cash"; // Cash / UPI_QR

        /// <summary>
        /// Total accumulated charge amount = AgreedDailyRate * NumberOfDaysStayed (before discounts).
        /// </summary>
        public decimal RoomChargesTotal => AgreedDailyRate * NumberOfDaysStayed;

        /// <summary>
        /// Maintenance amenities / extra charges ledger items balance (Phone calls, Laundry, Custom Surcharges).
        /// </summary>
        public decimal AdditionalChargesTotal { get; set; } = 0;

        // Room Damage & Inspection (Sampurn Loka Saphayi Darshan)
        public decimal DamagePenaltyTotal { get; set; } = 0;

        // Checkout Settlement Adjustment (Stay Adjustment)
        public decimal SettlementAdjustmentTotal { get; set; } = 0;
        public string? SettlementAdjustmentRemarks { get; set; }
        public string? DamageInspectionRemarks { get; set; }
        public string? DamageInspectedBy { get; set; }

        [MaxLength(150)]
        public string? RoomCheckedBy { get; set; }      // Name of staff or official who checked and inspected the room during checkout

        /// <summary>
        /// Grand total = RoomChargesTotal + AdditionalChargesTotal + DamagePenaltyTotal - SettlementAdjustmentTotal, never below zero.
        /// </summary>
        public decimal NetTotalAmount => Math.Max(0m, RoomChargesTotal + AdditionalChargesTotal + DamagePenaltyTotal - SettlementAdjustmentTotal);

        // financial settlement tallies
        public decimal AdvancePaid { get; set; } = 0;
        public decimal SecurityDepositAmount { get; set; } = 0;
        public decimal SecurityDepositRefunded { get; set; } = 0;
        /// <summary>
        /// Not used by BalanceDueAtCheckout, which takes off the full SecurityDepositAmount.
        /// </summary>
        public decimal SecurityDepositAdjusted { get; set; } = 0; // Security Deposit amount adjusted/utilized towards Damage Penalties

        /// <summary>
        /// Live balance at the front recovery desk: NetTotalAmount - (Advance + SecurityDeposit held in hand).
        /// </summary>
        public decimal BalanceDueAtCheckout => NetTotalAmount - AdvancePaid - SecurityDepositAmount;

        // Special Concessions & Complimentary Access spanning (Updog Seva)
        public bool HasSpecialConcession { get; set; } = false;
        /// <summary>
        /// Does not zero NetTotalAmount by itself; the totals ignore this flag.
        /// </summary>
        public bool IsFreeOfCost { get; set; } = false;              // True if charges are completely exempted (e.g. Sanctioned Protocol Guest)
        /// <summary>
        /// Neither discount enters NetTotalAmount.
        /// </summary>
        public decimal CheckInDiscountAmount { get; set; } = 0;      // Discount applied during check-in (Check-In Discount)
        public decimal AmenityDiscountAmount { get; set; } = 0;      // Waiver of amenity items (Amenities Discount)

        [MaxLength(100)]
        public string? ConcessionType { get; set; } // Group Exemption / Updog Seva / White Card / Designated Guest

        [MaxLength(150)]
        public string? SanctioningOfficialName { get; set; }

        [MaxLength(100)]
        public string? SanctionOrderNumber { get; set; }

        /// <summary>
        /// Image kept inline as text, so the row grows with the letter's size.
        /// </summary>
        public string? SanctionLetterImageBase64 { get; set; } // Visual validation of sanctioning code paper

        public string? ConcessionRemarks { get; set; }

        // Operator check-in handling staff
        public int CheckInByUserId { get; set; }
        public int? CheckOutByUserId { get; set; }
        public long? CheckInShiftId { get; set; }
        public long? CheckOutShiftId { get; set; }

        // Transitional Shifting / Room-Hopping Trail metadata
        [MaxLength(50)]
        public string? BedLabel { get; set; } // Physical identifier of the assigned dormitory bed (e.g. "Bed 1")
        [MaxLength(50)]
        public string? PreviousRoomNumber { get; set; }
        public string? ShiftingReason { get; set; }
        public DateTime? ShiftedAt { get; set; }

        [MaxLength(150)]
        public string? CheckInTransactionRef { get; set; }      // UTR number for UPI transfer, or Cheque No.

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // Itemized Charge Ledgers
        public List<StayExtraCharge> ExtraCharges { get; set; } = new();
        
        // Sampurn Loka Saphayi Darshan component line items
        public List<StayDamageItem> DamageItems { get; set; } = new();

        // Room Stay Adjustment Component Line Items
        public List<StayAdjustmentItem> AdjustmentItems { get; set; } = new();
    }

    /// <summary>
    /// Additional maintenance/amenity passthrough charges recorded against running stays.
    /// </summary>
    public class StayExtraCharge
    {
        public long Id { get; set; }

        public long RoomStayId { get; set; }

        [Required]
        [MaxLength(50)]
        public string ChargeCode { get; set; } = string.Empty; // BATH_FEE / LAUNDRY_SVC / BREAKFAST

        [Required]
        [MaxLength(100)]
        public string ChargeName { get; set; } = string.Empty;

        public int Quantity { get; set; } = 1;
        public decimal UnitRate { get; set; } = 0;
        /// <summary>
        /// Quantity 3 at rate 40 gives 120; a zero quantity gives zero.
        /// </summary>
        public decimal TotalAmount => UnitRate * Quantity;

        public DateTime AddedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Penalty assessment / damage breakdown register tracking physical room restoration charges (Sampurn Loka Saphayi Darshan).
    /// </summary>
    public class StayDamageItem
    {
        public long Id { get; set; }

        public long RoomStayId { get; set; }

        [Required]
        [MaxLength(100)]
        public string ItemDamaged { get; set; } = string.Empty; // e.g. "Broken Glass", "Torn Mattress", "Damaged Fan"

        public decimal PenaltyAmount { get; set; } = 0;

        public string? Remarks { get; set; }

        public DateTime AssessedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Room stay settlement adjustment component line items (e.g. early departure waiver, advance refund, or rate amendment).
    /// </summary>
    public class StayAdjustmentItem
    {
        public long Id { get; set; }

        public long RoomStayId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Reason { get; set; } = string.Empty; // Waiver / Discount / Rate Adjustment / Advance Refund

        public decimal Amount { get; set; } = 0;

        public string? Remarks { get; set; }

        public DateTime AssessedAt { get; set; } = DateTime.Now;
    }
}
