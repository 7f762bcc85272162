/*
 * Defines roles, portal user accounts and cashier counter shifts. A User refers to its Role by id,
 * and a UserShift refers to its User by id, each with a navigation property alongside. A UserShift
 * holds the opening float, running collection totals and the counted cash, and recomputes the
 * expected drawer cash and the variance from them on every read. The note counts are stored
 * separately, and nothing here ties them to PhysicalCashCounted.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities
{
    /// <summary>
    /// Access role assigned to portal users.
    /// </summary>
    public class Role
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// An internal portal system account representation with accountability binding.
    /// </summary>
    public class User
    {
        public int Id { get; set; }

        public int RoleId { get; set; }
        public Role Role { get; set; } = null!;

        public string Username { get; set; } = string.Empty;

        public string FullName { get; set; } = string.Empty;

        /// <summary>
        /// This type keeps only a hash and its salt as text; no password field exists here.
        /// </summary>
        public string PasswordHash { get; set; } = string.Empty;

        public string PasswordSalt { get; set; } = string.Empty;

        public string MobileNumber { get; set; } = string.Empty;

        public string Email { get; set; } = string.Empty;

        public bool IsActive { get; set; } = true;

        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? LastLoginAt { get; set; }
    }

    /// <summary>
    /// Processing credit/debit cash counter login shift sessions.
    /// </summary>
    public class UserShift
    {
        public long Id { get; set; }

        public int UserId { get; set; }
        public User User { get; set; } = null!;

        /// <summary>
        /// Designated cash counter identifier (e.g. "Counter 1 (Main Entrance)").
        /// </summary>
        [Required, MaxLength(50)]
        public string CounterName { get; set; } = "Counter 1 (Main Entrance)";

        public DateTime ShiftStartTime { get; set; } = DateTime.Now;
        public DateTime? ShiftEndTime { get; set; }

        public decimal OpeningCashFloat { get; set; } = 0;

        public decimal TotalRoomAdvanceCollected { get; set; } = 0;
        public decimal TotalRoomSettlementCollected { get; set; } = 0;
        public decimal TotalShopRentCollected { get; set; } = 0;
        public decimal TotalMiscCollected { get; set; } = 0;
        /// <summary>
        /// Refunds are the only deduction in ExpectedCashInDrawer. For example, a float of 1000,
        /// advances of 3000, settlements of 2000, shop rent of 500, misc of 0 and refunds of 400
        /// give 6100.
        /// </summary>
        public decimal TotalRefundsPaid { get; set; } = 0;

        /// <summary>
        /// Computed property delineating physical cash expected in drawer.
        /// </summary>
        public decimal ExpectedCashInDrawer => OpeningCashFloat + TotalRoomAdvanceCollected +
                                               TotalRoomSettlementCollected + TotalShopRentCollected +
                                               TotalMiscCollected - TotalRefundsPaid;

        /// <summary>
        /// CashDifference is counted minus expected, so a positive value is a surplus and a
        /// negative value is a deficit: counting 6000 against 6100 gives -100. While this field is
        /// still 0, the difference is minus the expected cash.
        /// </summary>
        public decimal PhysicalCashCounted { get; set; } = 0;

        /// <summary>
        /// Computed property flagging surplus or deficit reconciliation variance.
        /// </summary>
        public decimal CashDifference => PhysicalCashCounted - ExpectedCashInDrawer;

        // Currency bill denominations breakdown detail
        public int Count500 { get; set; } = 0;
        /// <summary>
        /// These are per-note counts, and nothing in this type totals them into
        /// PhysicalCashCounted, so the two can disagree.
        /// </summary>
        public int Count200 { get; set; } = 0;
        public int Count100 { get; set; } = 0;
        public int Count50 { get; set; } = 0;
        public int Count20 { get; set; } = 0;
        public int Count10 { get; set; } = 0;
        public int CountCoins { get; set; } = 0;

        public ShiftStatus Status { get; set; } = ShiftStatus.Open;

        /// <summary>
        /// This id is nullable. Null means no receiving user is recorded for the shift.
        /// </summary>
        public int? HandedOverToUserId { get; set; }
        public User? HandedOverToUser { get; set; }

        [MaxLength(100)]
        public string? HandoverWitnessName { get; set; }

        public string? HandoverRemarks { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
