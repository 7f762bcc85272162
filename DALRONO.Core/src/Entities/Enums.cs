/*
 * Defines the numbered codes used for billing heads, bookings, charge cycles, ID proofs,
 * licensing, payments, reservations, rooms, shifts, stays and stock. Every enum except
 * LicenseStatus starts at 1, so a stored 0 matches none of their members. Many enums add alias
 * names that reuse an existing member's value rather than adding a new state.
 */
namespace DALRONO.Core.Entities
{
    /// <summary>
    /// Billing heads for counter collections.
    /// </summary>
    public enum BillingHeadType
    {
        RoomAdvance = 1,
        RoomRentSettlement = 2,
        FunctionHallRent = 3,
        ShopRent = 4,
        GarbageScrapSale = 5,
        AmenityServices = 6,
        DamagePenalty = 7,
        DonationPrasad = 8,
        ElectricityWaterReimbursement = 9,
        MiscellaneousIncome = 10,
        SecurityDeposit = 11
    }

    /// <summary>
    /// Only three distinct values exist here, because every alias reuses one of them. A switch that
    /// lists both FunctionHall and HallBooking as case labels will not compile, since the two are
    /// the same constant.
    /// </summary>
    public enum BookingCategory
    {
        AdvanceRoom = 1,
        FunctionHall = 2,
        GovtProtocol = 3,

        // Other names the services, pages and tests use for the same categories.
        Guest = AdvanceRoom,
        Advance = AdvanceRoom,
        AdvanceBooking = AdvanceRoom,
        AdvanceRoomBooking = AdvanceRoom,
        HallBooking = FunctionHall,
        FunctionHallBooking = FunctionHall,
        GovernmentBooking = GovtProtocol,
        GovtProtocolBooking = GovtProtocol,
        GovernmentProtocol = GovtProtocol
    }

    public enum ChargeBillingCycle
    {
        PerDay = 1,
        PerStay = 2,
        PerUnit = 3,
        PerVehicle = 4,
        PerMonth = 5,
        /// <summary>
        /// Daily, Day and DailyCycle all store as 1, the value of PerDay. Once saved they cannot be
        /// told apart, and ToString on such a value may return any one of the names.
        /// </summary>
        Daily = PerDay,
        Day = PerDay,
        DailyCycle = PerDay
    }

    public enum IdProofType
    {
        AadhaarCard = 1,
        VoterId = 2,
        DrivingLicense = 3,
        Passport = 4,
        PanCard = 5,
        GovtEmployeeId = 6,
        Other = 7
    }

    public enum LicenseStatus
    {
        Licensed = 1,
        Trial = 2,
        GracePeriod = 3,
        Expired = 4,
        HardwareMismatch = 5,
        Revoked = 6,
        PendingActivation = 7,
        TamperedHardware = 8,
        /// <summary>
        /// Unknown is 0, which is the default of an unset LicenseStatus field, so a fresh result
        /// reads as Unknown rather than Licensed.
        /// </summary>
        Unknown = 0,
        Active = Licensed,
        BlockedHardwareMismatch = HardwareMismatch,
        Tampered = TamperedHardware,
        RevokedRemote = Revoked
    }

    public enum PaymentMode
    {
        Cash = 1,
        UPI_QR = 2,
        BankTransfer_NEFT = 3,
        Cheque = 4,
        Card = 5
    }

    public enum ReservationStatus
    {
        Confirmed = 1,
        Waitlisted = 2,
        CheckedIn = 3,
        Completed = 4,
        Cancelled = 5,
        /// <summary>
        /// Ongoing equals Confirmed and Pending equals Waitlisted, so a check against Confirmed
        /// also matches a reservation that was set as Ongoing.
        /// </summary>
        Ongoing = Confirmed,
        Pending = Waitlisted
    }

    public enum RoomStatus
    {
        Vacant = 1,
        Occupied = 2,
        Reserved = 3,
        Cleaning = 4,
        Maintenance = 5,
        /// <summary>
        /// Available, Booked, DirtyCleaning, UnderCleaning and OutOfService add no new room states;
        /// each one compares equal to the member it names.
        /// </summary>
        Available = Vacant,
        Booked = Reserved,
        DirtyCleaning = Cleaning,
        UnderCleaning = Cleaning,
        OutOfService = Maintenance
    }

    public enum ShiftStatus
    {
        Open = 1,
        Closed = 2,
        HandedOver = 3,
        Abandoned = 4,
        Active = Open
    }

    public enum StayBillingStatus
    {
        Active = 1,
        CheckedOut = 2,
        Cancelled = 3,
        ExtendedOverstay = 4,

        // Other names the services, pages and tests use for an in-house and a settled stay.
        CheckedIn = Active,
        Ongoing = Active,
        InHouse = Active,
        Due = Active,
        /// <summary>
        /// Settled, RefundPending and RefundCompleted all store as CheckedOut (2). A saved stay
        /// therefore keeps no record of which refund stage it reached.
        /// </summary>
        Settled = CheckedOut,
        RefundPending = CheckedOut,
        RefundCompleted = CheckedOut
    }

    public enum StockItemCategory
    {
        LinenAndBedding = 1,
        ElectricalAndSanitary = 2,
        CleaningAndHygiene = 3,
        FurnitureAndFixtures = 4,
        StationeryAndOffice = 5,
        MiscUtilities = 6
    }

    public enum StockTransactionType
    {
        PurchaseReceipt = 1,
        IssueToRoomOrFloor = 2,
        DamageOrLossWriteOff = 3,
        ReturnToStore = 4,
        StockAuditAdjustment = 5,
        /// <summary>
        /// Inward and Purchase both store as 1, and Outward and Issue both store as 2. Movement
        /// logic that branches on these names sees only the five base types.
        /// </summary>
        Inward = PurchaseReceipt,
        Purchase = PurchaseReceipt,
        Outward = IssueToRoomOrFloor,
        Issue = IssueToRoomOrFloor,
        WriteOff = DamageOrLossWriteOff
    }
}
