using System;
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities
{
    /// <summary>
    /// Records past tenant residence history, check-in date, monetary agreements, 
    /// and close-out tracking for individual Public Shops within the premises.
    /// </summary>
    public class ShopTenantHistory
    {
        public int Id { get; set; }

        /// <summary>
        /// Foreign relation to the public shop room registry.
        /// </summary>
        public int ShopId { get; set; }
        /// <summary>
        /// Many history rows may point to one shop, one for each past tenant.
        /// </summary>
        public ShopMaster Shop { get; set; } = null!;

        // Tenant Demographics
        [Required, MaxLength(100)]
        public string TenantName { get; set; } = string.Empty;

        [MaxLength(20)]
        public string TenantMobile { get; set; } = string.Empty;

        [MaxLength(50)]
        public string TenantAadhaarOrId { get; set; } = string.Empty;

        public string? TenantAddress { get; set; }

        // Agreements & Monetary Settlement
        public decimal MonthlyRent { get; set; } = 0;
        public decimal SecurityDeposit { get; set; } = 0;

        // Time Scopes
        public DateTime AgreementStartDate { get; set; }
        public DateTime? AgreementEndDate { get; set; }

        /// <summary>
        /// Defaults to the day the row is built, so a close-out saved without setting it is dated
        /// then.
        /// </summary>
        public DateTime CheckOutDate { get; set; } = DateTime.Today;

        // Checkout close logs
        public decimal OutstandingBalanceAtCheckOut { get; set; } = 0;
        /// <summary>
        /// Refund against SecurityDeposit; a deposit of 2000 with 1500 refunded leaves 500 kept.
        /// </summary>
        public decimal SecurityDepositRefunded { get; set; } = 0;

        public string? CheckOutRemarks { get; set; }

        public string? CheckOutByUserName { get; set; } // Audit record of clerk closing out the history

        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
