/*
 * Runs the life of a hotel room stay through an Entity Framework context: check-in, in-house extra
 * charges and extensions, room shifts, checkout settlement, same-day undo of a checkout, and read
 * queries for the room board and stays. Each write loads the stay with its room, changes stay,
 * room and guest registration together and saves them. When both billing and accounting services
 * exist, it then issues an official receipt and a double-entry voucher, using ledgers and receipt
 * heads looked up by fixed codes; otherwise check-in and checkout post totals to the shift service
 * when given a shift id. Stay status gates the calls: charges, extensions, shifts and checkout
 * need a CheckedIn stay, and undo needs one checked out the same day. Undo finds the checkout's
 * receipts and vouchers by the reference and narration formats that checkout writes.
 */
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.RoomStayManagement;

public class RoomStayService : IRoomStayService
{
    /// <summary>
    /// Tracked context used by every method; entities loaded through it are changed in place and
    /// written by the next SaveChangesAsync, so edits to stay, room and registration made before a
    /// save commit together.
    /// </summary>
    private readonly DALRONODbContext _dbContext;
    /// <summary>
    /// Receives shift cash totals in two places: the fallback when billing or accounting is absent,
    /// and checkout refunds in the accounting path. Its failures there are swallowed by empty catch
    /// blocks.
    /// </summary>
    private readonly IShiftService _shiftService;
    /// <summary>
    /// Can hold null because the constructor parameter is optional and the ! only quiets nullable
    /// analysis; each use in this class sits behind a null check.
    /// </summary>
    private readonly IBillingService _billingService;
    private readonly IAccountingService _accountingService;

    /// <summary>
    /// Billing and accounting are optional. When either is null, check-in and checkout skip
    /// receipts and vouchers and, given a shift id, post to the shift service instead; an extension
    /// then records the deposit on the stay only.
    /// </summary>
    public RoomStayService(DALRONODbContext dbContext, IShiftService shiftService, IBillingService? billingService = null, IAccountingService? accountingService = null)
    {
        _dbContext = dbContext;
        _shiftService = shiftService;
        _billingService = billingService!;
        _accountingService = accountingService!;
    }

    /// <summary>
    /// Maps free-text payment mode to PaymentMode by case-insensitive substring tests in a set
    /// order, so the first match wins: "UPI card" gives UPI_QR because UPI is tested before Card,
    /// and "Bank cheque" gives BankTransfer_NEFT. Null, blank or unmatched text gives Cash, which
    /// in the posting code selects the cash ledger instead of a bank ledger.
    /// </summary>
    private static PaymentMode ParsePaymentMode(string? modeStr)
    {
        if (string.IsNullOrWhiteSpace(modeStr)) return PaymentMode.Cash;
        if (modeStr.Contains("UPI", StringComparison.OrdinalIgnoreCase) || modeStr.Contains("QR", StringComparison.OrdinalIgnoreCase)) return PaymentMode.UPI_QR;
        if (modeStr.Contains("Card", StringComparison.OrdinalIgnoreCase)) return PaymentMode.Card;
        if (modeStr.Contains("Bank", StringComparison.OrdinalIgnoreCase) || modeStr.Contains("NEFT", StringComparison.OrdinalIgnoreCase)) return PaymentMode.BankTransfer_NEFT;
        if (modeStr.Contains("Cheque", StringComparison.OrdinalIgnoreCase)) return PaymentMode.Cheque;
        return PaymentMode.Cash;
    }

    /// <summary>
    /// Returns every room with its room type, whatever its status, ordered by RoomNumber. Room
    /// numbers are text, so the order follows the database's string ordering, where "10" can come
    /// before "9".
    /// </summary>
    public async Task<List<Room>> GetLiveRoomBoardAsync()
    {
        return await _dbContext.Rooms
            .Include(r => r.RoomType)
            .OrderBy(r => r.RoomNumber)
            .ToListAsync();
    }

    /// <summary>
    /// Finds the stay now in the room: status must be CheckedIn, and if more than one such row
    /// exists the latest check-in wins. Returns null for a vacant room or unknown id. Charges,
    /// damage and adjustment rows are loaded so a running bill can be shown without further
    /// queries.
    /// </summary>
    public async Task<RoomStay?> GetActiveStayByRoomIdAsync(int roomId)
    {
        return await _dbContext.RoomStays
            .Include(s => s.Room)
            .Include(s => s.GuestRegistration)
                .ThenInclude(r => r!.GuestProfile)
            .Include(s => s.ExtraCharges)
            .Include(s => s.DamageItems)
            .Include(s => s.AdjustmentItems)
            .Where(s => s.RoomId == roomId && s.Status == StayBillingStatus.CheckedIn)
            .OrderByDescending(s => s.ActualCheckInTime)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Loads a stay by id in any status, with the same related rows as the room lookup; returns
    /// null when no row matches.
    /// </summary>
    public async Task<RoomStay?> GetStayByIdAsync(long stayId)
    {
        return await _dbContext.RoomStays
            .Include(s => s.Room)
            .Include(s => s.GuestRegistration)
                .ThenInclude(r => r!.GuestProfile)
            .Include(s => s.ExtraCharges)
            .Include(s => s.DamageItems)
            .Include(s => s.AdjustmentItems)
            .FirstOrDefaultAsync(s => s.Id == stayId);
    }

    /// <summary>
    /// Opens a stay: validates room and registration, sets the daily rate, saves the stay with the
    /// room marked Occupied, and only afterwards books any advance and security deposit. Because
    /// that first save comes before the accounting step, an exception from the receipt or voucher
    /// leaves the stay checked in and the room occupied, and the exception reaches the caller.
    /// </summary>
    public async Task<RoomStay> CheckInGuestAsync(
        int roomId, 
        long guestRegistrationId, 
        decimal agreedDailyRate, 
        decimal advanceDeposit, 
        int estimatedDays, 
        int checkInUserId, 
        long? shiftId,
        List<StayExtraCharge>? initialCharges = null,
        bool hasSpecialConcession = false,
        string? concessionType = null,
        bool isFreeOfCost = false,
        decimal discountAmount = 0m,
        decimal amenityDiscountAmount = 0m,
        string? sanctioningOfficialName = null,
        string? sanctionOrderNumber = null,
        string? sanctionLetterImageBase64 = null,
        string? concessionRemarks = null,
        string paymentMode = "Cash",
        decimal securityDeposit = 0m,
        string? transactionReference = null)
    {
        var room = await _dbContext.Rooms.FindAsync(roomId);
        if (room == null) throw new ArgumentException("Room not found.", nameof(roomId));
        // Only an Occupied room is refused; a room in DirtyCleaning or any other status can still
        // be checked into.
        if (room.Status == RoomStatus.Occupied) throw new InvalidOperationException($"Room {room.RoomNumber} is already occupied.");

        // The profile is loaded for the guest name, mobile and city copied onto the room board and
        // the receipt.
        var guest = await _dbContext.GuestRegistrations
            .Include(r => r.GuestProfile)
            .FirstOrDefaultAsync(r => r.Id == guestRegistrationId);
        if (guest == null) throw new ArgumentException("Guest registration record not found.", nameof(guestRegistrationId));

        decimal dailyRate;
        // Free of cost forces 0 whatever rate was agreed. A concession keeps the agreed rate even
        // when it is 0, only raising negatives to 0. Otherwise a rate of 0 or less falls back to
        // the room's tariff: agreed 0 with a room rate of 1,500 gives 1,500, while agreed 1,200
        // gives 1,200.
        if (isFreeOfCost)
        {
            // Complimentary stay / courtesy - rent is free
            dailyRate = 0m;
        }
        else if (hasSpecialConcession)
        {
            // Special concession applies the custom discounted rate
            dailyRate = Math.Max(0m, agreedDailyRate);
        }
        else
        {
            // Falls back to room's regular assigned package/tariff rate
            dailyRate = agreedDailyRate > 0m ? agreedDailyRate : room.CurrentRatePerDay;
        }

        // Estimated days below 1 become 1, and the expected checkout is that many whole days after
        // now: estimatedDays 0 at 14:00 gives a one-day stay due at 14:00 the next day. Advance
        // and security are clamped to 0, while both discount amounts are stored as passed.
        var stay = new RoomStay
        {
            RoomId = roomId,
            GuestRegistrationId = guestRegistrationId,
            ActualCheckInTime = DateTime.Now,
            ExpectedCheckOutTime = DateTime.Now.AddDays(Math.Max(1, estimatedDays)),
            Status = StayBillingStatus.CheckedIn,
            AgreedDailyRate = dailyRate,
            NumberOfDaysStayed = Math.Max(1, estimatedDays),
            AdvancePaid = Math.Max(0m, advanceDeposit),
            SecurityDepositAmount = Math.Max(0m, securityDeposit),
            CheckInByUserId = checkInUserId,
            CheckInShiftId = shiftId,
            CreatedAt = DateTime.Now,
            
            // Save custom concession details
            HasSpecialConcession = hasSpecialConcession,
            ConcessionType = concessionType,
            IsFreeOfCost = isFreeOfCost,
            CheckInDiscountAmount = discountAmount,
            AmenityDiscountAmount = amenityDiscountAmount,
            SanctioningOfficialName = sanctioningOfficialName,
            SanctionOrderNumber = sanctionOrderNumber,
            SanctionLetterImageBase64 = sanctionLetterImageBase64,
            ConcessionRemarks = concessionRemarks,
            CheckInPaymentMode = paymentMode ?? "Cash",
            CheckInTransactionRef = transactionReference
        };

        // Initial charges join the stay's collection, so they are inserted with it, and their
        // TotalAmount values are added to the same running total that AddExtraChargeAsync
        // increases.
        if (initialCharges != null && initialCharges.Any())
        {
            foreach (var charge in initialCharges)
            {
                stay.ExtraCharges.Add(charge);
                stay.AdditionalChargesTotal += charge.TotalAmount;
            }
        }

        await _dbContext.RoomStays.AddAsync(stay);

        // Update room status
        room.Status = RoomStatus.Occupied;
        room.CurrentGuestName = guest.GuestProfile?.FullName;
        room.CurrentGuestCount = guest.TotalMembers;
        room.CurrentCheckInTime = stay.ActualCheckInTime;
        room.ExpectedCheckOutTime = stay.ExpectedCheckOutTime;
        room.CurrentRegistrationId = guest.Id;
        room.UpdatedAt = DateTime.Now;

        // Update guest registration
        guest.CheckInDateTime = stay.ActualCheckInTime;
        guest.ExpectedCheckOutDateTime = stay.ExpectedCheckOutTime;

        // One save covers the new stay, its charges, the room and the registration, and gives the
        // stay its generated Id, which the receipt and voucher below refer to.
        await _dbContext.SaveChangesAsync();

        // Summed from clamped values, so a negative argument adds nothing: advance 2,000 and
        // security 1,000 give 3,000, which becomes the single debit line of the voucher.
        var totalCheckInCash = Math.Max(0m, advanceDeposit) + Math.Max(0m, securityDeposit);
        if (totalCheckInCash > 0m)
        {
            // Accounting path, taken only when both services exist. The shift service is not
            // called here; the receipt and voucher carry the shift id instead.
            if (_billingService != null && _accountingService != null)
            {
                try
                {
                    var guestName = guest.GuestProfile?.FullName ?? "Guest";
                    var guestMobile = guest.GuestProfile?.MobileNumber;
                    var guestCity = guest.GuestProfile?.City;
                    PaymentMode receiptMode = ParsePaymentMode(paymentMode);

                    var cashLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "CASH_IN_HAND");
                    var bankLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.IsActive && l.GroupType == AccountGroupType.BankAccounts && (l.TallyGroupName == "Bank Accounts" || l.LedgerCode.StartsWith("BANK_")));
                    // Non-cash modes debit the first active bank ledger found; cash, or no bank
                    // ledger, debits CASH_IN_HAND, and if that is missing too the id falls back to
                    // 1.
                    int debitAccountId = (receiptMode != PaymentMode.Cash && bankLedger != null) ? bankLedger.Id : (cashLedger?.Id ?? 1);

                    var advanceLiabilityLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "LIAB_ROOM_ADV");
                    // The liability ledger is created on first use and saved at once, because the
                    // voucher lines need its database Id; later calls find it by code.
                    if (advanceLiabilityLedger == null)
                    {
                        advanceLiabilityLedger = new AccountLedger
                        {
                            LedgerCode = "LIAB_ROOM_ADV",
                            LedgerName = "Guest Room Advance Deposit",
                            LedgerNameHindi = "अग्रिम कमरा जमा देयता",
                            GroupType = AccountGroupType.CurrentLiabilities,
                            TallyGroupName = "Current Liabilities",
                            IsSystemLedger = true,
                            OpeningBalance = 0m,
                            IsDebitOpening = false,
                            CurrentBalance = 0m
                        };
                        await _dbContext.AccountLedgers.AddAsync(advanceLiabilityLedger);
                        await _dbContext.SaveChangesAsync();
                    }
                    int advanceLiabilityAccountId = advanceLiabilityLedger.Id;

                    // Distinct separate Refundable Security Deposit Liability Ledger (LIAB_SECURITY_DEP)
                    var securityDepLiabilityLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "LIAB_SECURITY_DEP");
                    // Security deposits credit their own liability ledger, created and saved the
                    // same way, so at checkout they can be cleared separately from the advance.
                    if (securityDepLiabilityLedger == null)
                    {
                        securityDepLiabilityLedger = new AccountLedger
                        {
                            LedgerCode = "LIAB_SECURITY_DEP",
                            LedgerName = "Guest Refundable Security Deposit",
                            LedgerNameHindi = "प्रतिदेय सुरक्षा अमानत (धरोहर)",
                            GroupType = AccountGroupType.CurrentLiabilities,
                            TallyGroupName = "Current Liabilities",
                            TallyLedgerName = "Guest Security Deposit Account",
                            IsSystemLedger = true,
                            OpeningBalance = 0m,
                            IsDebitOpening = false,
                            CurrentBalance = 0m
                        };
                        await _dbContext.AccountLedgers.AddAsync(securityDepLiabilityLedger);
                        await _dbContext.SaveChangesAsync();
                    }
                    int securityDepLiabilityAccountId = securityDepLiabilityLedger.Id;

                    // Receipt heads are optional: a missing head leaves the line's head id null
                    // instead of failing.
                    var roomAdvHead = await _dbContext.ReceiptHeads.FirstOrDefaultAsync(h => h.HeadCode == "REV_ROOM_ADV");
                    var roomSecHead = await _dbContext.ReceiptHeads.FirstOrDefaultAsync(h => h.HeadCode == "REV_SECURITY_DEP");

                    // A line appears only for a positive amount, so the receipt total equals
                    // totalCheckInCash and the voucher debit below.
                    var receiptLines = new List<ReceiptLineItem>();
                    if (advanceDeposit > 0m)
                    {
                        receiptLines.Add(new ReceiptLineItem
                        {
                            Particulars = $"Room Advance Deposit - Room {room.RoomNumber} ({stay.NumberOfDaysStayed} Day(s), Reg: {guest.RegistrationNumberFormatted})",
                            Amount = advanceDeposit,
                            ReceiptHeadMasterId = roomAdvHead?.Id
                        });
                    }
                    if (securityDeposit > 0m)
                    {
                        receiptLines.Add(new ReceiptLineItem
                        {
                            Particulars = $"Refundable Security Deposit - Room {room.RoomNumber} (Reg: {guest.RegistrationNumberFormatted})",
                            Amount = securityDeposit,
                            ReceiptHeadMasterId = roomSecHead?.Id
                        });
                    }

                    // The primary head is RoomAdvance whenever any advance was paid, and
                    // SecurityDeposit only for a security-only collection. Without a transaction
                    // reference one is built from the room number.
                    var depositReceipt = await _billingService.IssueReceiptAsync(
                        payerName: guestName,
                        payerMobile: guestMobile,
                        payerAddress: guestCity,
                        primaryHeadType: advanceDeposit > 0m ? BillingHeadType.RoomAdvance : BillingHeadType.SecurityDeposit,
                        paymentMode: receiptMode,
                        transactionRef: string.IsNullOrWhiteSpace(transactionReference) ? $"ROOM-{room.RoomNumber}-ADV" : transactionReference,
                        lineItems: receiptLines,
                        issuedByUserId: checkInUserId,
                        shiftId: shiftId,
                        roomStayId: stay.Id,
                        narration: $"Advance & Security deposit collected at check-in for Room {room.RoomNumber} (Guest: {guestName}, Mode: {paymentMode}" + (string.IsNullOrWhiteSpace(transactionReference) ? "" : $", Ref: {transactionReference}") + ")"
                    );

                    // One debit of the whole collection to cash or bank, then one credit per
                    // deposit to its liability: a 3,000 debit against credits of 2,000 advance and
                    // 1,000 security, so the voucher balances.
                    var depositVoucherEntries = new List<VoucherEntryLine>();
                    depositVoucherEntries.Add(new VoucherEntryLine
                    {
                        AccountLedgerId = debitAccountId,
                        IsDebit = true,
                        Amount = totalCheckInCash,
                        LineNarration = $"Check-in collection ({paymentMode}{(string.IsNullOrWhiteSpace(transactionReference) ? "" : $" - {transactionReference}")}) from {guestName} for Room {room.RoomNumber}"
                    });

                    if (advanceDeposit > 0m)
                    {
                        depositVoucherEntries.Add(new VoucherEntryLine
                        {
                            AccountLedgerId = advanceLiabilityAccountId,
                            IsDebit = false,
                            Amount = advanceDeposit,
                            LineNarration = $"Room advance deposit for Room {room.RoomNumber} ({stay.NumberOfDaysStayed} Day(s))"
                        });
                    }
                    if (securityDeposit > 0m)
                    {
                        depositVoucherEntries.Add(new VoucherEntryLine
                        {
                            AccountLedgerId = securityDepLiabilityAccountId,
                            IsDebit = false,
                            Amount = securityDeposit,
                            LineNarration = $"Refundable security deposit for Room {room.RoomNumber} (Separate liability account)"
                        });
                    }

                    // The voucher cites the receipt number as its reference, tying the two
                    // documents together. Its narration holds "Stay #id," but not the settlement
                    // words that undo searches for, so undoing a checkout leaves this deposit
                    // voucher in place.
                    await _accountingService.CreateDoubleEntryVoucherAsync(
                        type: VoucherType.Receipt,
                        partyOrParticulars: guestName,
                        voucherDate: DateTime.Now,
                        refDocNo: depositReceipt.ReceiptNumberFormatted,
                        scannedDocPath: null,
                        narration: $"Room check-in advance & security deposit for Room {room.RoomNumber} (Stay #{stay.Id}, Mode: {paymentMode}" + (string.IsNullOrWhiteSpace(transactionReference) ? "" : $", Ref: {transactionReference}") + $", Receipt: {depositReceipt.ReceiptNumberFormatted})",
                        lines: depositVoucherEntries,
                        createdByUserId: checkInUserId,
                        shiftId: shiftId
                    );
                }
                catch (Exception)
                {
                    // Receipt or voucher failures are passed on to the caller
                    throw;
                }
            }
            else if (shiftId.HasValue)
            {
                try
                {
                    // Fallback when a service is missing: each positive deposit is posted to the
                    // shift under its own category, and any failure is ignored so the check-in
                    // still returns the stay.
                    if (advanceDeposit > 0m)
                        await _shiftService.RecordCollectionAsync(shiftId.Value, "RoomAdvance", advanceDeposit);
                    if (securityDeposit > 0m)
                        await _shiftService.RecordCollectionAsync(shiftId.Value, "SecurityDeposit", securityDeposit);
                }
                catch { }
            }
        }

        return stay;
    }

    /// <summary>
    /// Appends a charge to an in-house stay; a missing stay and a checked-out one get the same
    /// exception. The code is stored upper-case, and the daily-code sets at checkout and extension
    /// compare ignoring case. Quantities below 1 become 1.
    /// </summary>
    public async Task<StayExtraCharge> AddExtraChargeAsync(long stayId, string chargeCode, string chargeName, decimal unitRate, int quantity)
    {
        var stay = await _dbContext.RoomStays.FindAsync(stayId);
        if (stay == null || stay.Status != StayBillingStatus.CheckedIn)
            throw new InvalidOperationException("Active room stay required to append extra charges.");

        var charge = new StayExtraCharge
        {
            RoomStayId = stayId,
            ChargeCode = chargeCode.ToUpperInvariant(),
            ChargeName = chargeName,
            UnitRate = unitRate,
            Quantity = Math.Max(1, quantity),
            AddedAt = DateTime.Now
        };

        // The stay's running total grows by the charge's TotalAmount. The charge is added through
        // the DbSet with its RoomStayId, since the stay's charge collection is not loaded here,
        // and one save writes both.
        stay.AdditionalChargesTotal += charge.TotalAmount;
        
        await _dbContext.StayExtraCharges.AddAsync(charge);
        await _dbContext.SaveChangesAsync();

        return charge;
    }

    /// <summary>
    /// Closes a stay in two phases. First it sets billed days, charges, damage and adjustments,
    /// marks the stay CheckedOut and the room DirtyCleaning, and saves. Then it settles money: with
    /// both services it computes the bill, splits the security deposit, issues a receipt for any
    /// amount owed, records damage rows and posts one voucher whose type follows the sign of the
    /// balance; otherwise it posts the balance to the shift.
    /// </summary>
    public async Task<RoomStay> CheckOutAndSettleAsync(long stayId, List<StayDamageItem>? damageItems, string? damageRemarks, int checkOutUserId, long? shiftId, List<StayAdjustmentItem>? adjustmentItems = null, string? adjustmentRemarks = null, string paymentMode = "Cash", string? roomCheckedBy = null)
    {
        var stay = await _dbContext.RoomStays
            .Include(s => s.Room)
            .Include(s => s.ExtraCharges)
            .Include(s => s.DamageItems)
            .Include(s => s.AdjustmentItems)
            .FirstOrDefaultAsync(s => s.Id == stayId);
        if (stay == null || stay.Status != StayBillingStatus.CheckedIn)
            throw new InvalidOperationException("Active room stay required to process checkout.");

        // One timestamp serves as checkout time, damage and adjustment assessment time, room
        // update time and voucher date, so they all agree.
        var checkOutDateTime = DateTime.Now;
        stay.ActualCheckOutTime = checkOutDateTime;

        // Calculate actual days stayed (24-hour block rounded up, min 1 day)
        var timeDiff = checkOutDateTime - stay.ActualCheckInTime;
        // Billed days are 24-hour blocks from the actual check-in, rounded up, at least 1: in at
        // 10:00 and out at 12:00 two days later is 50 hours, 2.08 blocks, so 3 days; 23 hours is 1
        // day; exactly 48 hours is 2.
        int actualDays = (int)Math.Ceiling(timeDiff.TotalHours / 24.0);
        actualDays = Math.Max(1, actualDays);
        stay.NumberOfDaysStayed = actualDays;

        // Update additional daily charges (Parking, Extra Bed) quantities to actual stay duration if running late
        if (stay.ExtraCharges != null && stay.ExtraCharges.Any())
        {
            // Daily codes come from the charge master's Daily cycle plus a fixed list, compared
            // ignoring case. Their quantity becomes the billed days, so an early departure lowers
            // it just as a late one raises it; other charges keep their quantity. The total is
            // then rebuilt from rate times quantity, replacing the running total kept since
            // check-in.
            var dailyCycleCodes = (await _dbContext.AdditionalCharges
                .Where(c => c.BillingCycle == ChargeBillingCycle.Daily)
                .Select(c => c.ChargeCode)
                .ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            dailyCycleCodes.UnionWith(new[] { "EXTBED", "PARK_2W", "PARK_4W", "AC", "COOLER", "GEYSER" });

            foreach (var charge in stay.ExtraCharges)
            {
                if (dailyCycleCodes.Contains(charge.ChargeCode))
                {
                    charge.Quantity = actualDays;
                }
            }
            stay.AdditionalChargesTotal = stay.ExtraCharges.Sum(c => c.UnitRate * c.Quantity);
        }

        // Save Damage Items
        decimal totalDamage = 0m;
        if (damageItems != null && damageItems.Any())
        {
            // Only rows with a positive penalty are kept and linked to the stay; zero or negative
            // rows are dropped. The damage total is then overwritten, becoming 0 when no rows are
            // given.
            foreach (var dmg in damageItems.Where(x => x.PenaltyAmount > 0m))
            {
                dmg.RoomStayId = stayId;
                dmg.AssessedAt = checkOutDateTime;
                stay.DamageItems.Add(dmg);
                totalDamage += dmg.PenaltyAmount;
            }
        }
        stay.DamagePenaltyTotal = totalDamage;
        stay.DamageInspectionRemarks = damageRemarks;
        // A blank inspector keeps any name already stored, else a default team label; the same
        // name is then written as the damage inspector.
        stay.RoomCheckedBy = string.IsNullOrWhiteSpace(roomCheckedBy) ? (stay.RoomCheckedBy ?? "Counter/Housekeeping Team") : roomCheckedBy.Trim();
        stay.DamageInspectedBy = stay.RoomCheckedBy;

        // Save Adjustment Items and Discount Concession Opening Ledger Rows
        if (adjustmentItems != null && adjustmentItems.Any())
        {
            decimal totalAdjustments = 0m;
            // Adjustments follow the damage rule: only positive amounts count, and the total is
            // reset to 0 when none are passed.
            foreach (var adjItem in adjustmentItems.Where(x => x.Amount > 0m))
            {
                adjItem.RoomStayId = stayId;
                adjItem.AssessedAt = checkOutDateTime;
                stay.AdjustmentItems.Add(adjItem);
                totalAdjustments += adjItem.Amount;
            }
            stay.SettlementAdjustmentTotal = totalAdjustments;
        }
        else
        {
            stay.SettlementAdjustmentTotal = 0m;
        }
        stay.SettlementAdjustmentRemarks = adjustmentRemarks;

        // Update status to checked out
        stay.Status = StayBillingStatus.CheckedOut;
        stay.CheckOutByUserId = checkOutUserId;
        stay.CheckOutShiftId = shiftId;

        // Update Room Status to DirtyCleaning
        if (stay.Room != null)
        {
            // The room is released for cleaning and its guest fields cleared; UndoCheckOutAsync
            // refuses to reopen the stay once the room is occupied by another registration.
            stay.Room.Status = RoomStatus.DirtyCleaning;
            stay.Room.CurrentGuestName = null;
            stay.Room.CurrentGuestCount = null;
            stay.Room.CurrentCheckInTime = null;
            stay.Room.ExpectedCheckOutTime = null;
            stay.Room.CurrentRegistrationId = null;
            stay.Room.UpdatedAt = checkOutDateTime;
        }

        // The checkout is stored before any accounting runs. A later failure, which the catch
        // below rethrows, leaves the stay checked out without a receipt or voucher.
        await _dbContext.SaveChangesAsync();

        // The balance as the stay entity reports it after the save. The shift fallback at the end
        // uses this value; the accounting branch replaces it with its own figure.
        decimal actualBalanceDue = stay.BalanceDueAtCheckout;

        // Record the actual check-out time on the guest registration
        var checkoutRegistration = await _dbContext.GuestRegistrations
            .Include(r => r.GuestProfile)
            .FirstOrDefaultAsync(r => r.Id == stay.GuestRegistrationId);
        if (checkoutRegistration != null)
        {
            checkoutRegistration.ExpectedCheckOutDateTime = stay.ActualCheckOutTime;
            await _dbContext.SaveChangesAsync();
        }

        // Accounting & Receipt coordination
        var guestName = checkoutRegistration?.GuestProfile?.FullName ?? "Guest";
        var guestMobile = checkoutRegistration?.GuestProfile?.MobileNumber;
        var guestCity = checkoutRegistration?.GuestProfile?.City;
        var roomNumber = stay.Room?.RoomNumber ?? "";
        var paymentModeEnum = ParsePaymentMode(paymentMode);

        if (_billingService != null && _accountingService != null)
        {
            try
            {
                var cashLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "CASH_IN_HAND");
                var bankLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.IsActive && l.GroupType == AccountGroupType.BankAccounts && (l.TallyGroupName == "Bank Accounts" || l.LedgerCode.StartsWith("BANK_")));
                // Same ledger choice as check-in: bank for non-cash modes when an active bank
                // ledger exists, otherwise cash, otherwise id 1.
                int debitAccountId = (paymentModeEnum != PaymentMode.Cash && bankLedger != null) ? bankLedger.Id : (cashLedger?.Id ?? 1);

                var revRoomLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "INC_ROOM_RENT");
                // Room rent is credited through this split map by the allocation helper further
                // down; the INC_ROOM_RENT ledger only serves as the fallback for damage income
                // when INC_DMG_RECOVER is missing.
                var splitMap = await _dbContext.EnsureRoomRentHeadLedgersAsync();
                var revDamageLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "INC_DMG_RECOVER");
                int roomRevenueAccountId = revRoomLedger?.Id ?? 1;
                int damageRevenueAccountId = revDamageLedger?.Id ?? roomRevenueAccountId;

                var revAmenityLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "INC_AMENITIES");
                // Amenity income, discount expense and both deposit liabilities are each created
                // on first use and saved at once, so their Ids exist before any voucher line
                // refers to them.
                if (revAmenityLedger == null)
                {
                    revAmenityLedger = new AccountLedger
                    {
                        LedgerCode = "INC_AMENITIES",
                        LedgerName = "Amenities & Services Income",
                        LedgerNameHindi = "अतिरिक्त सुविधा आय",
                        GroupType = AccountGroupType.DirectIncome,
                        TallyGroupName = "Direct Incomes",
                        IsSystemLedger = true,
                        OpeningBalance = 0m,
                        IsDebitOpening = false,
                        CurrentBalance = 0m
                    };
                    await _dbContext.AccountLedgers.AddAsync(revAmenityLedger);
                    await _dbContext.SaveChangesAsync();
                }
                int revAmenityLedgerId = revAmenityLedger.Id;

                var discountLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "EXP_DISCOUNT");
                if (discountLedger == null)
                {
                    discountLedger = new AccountLedger
                    {
                        LedgerCode = "EXP_DISCOUNT",
                        LedgerName = "Discounts & Concessions Allowed",
                        LedgerNameHindi = "छूट व रियायत व्यय",
                        GroupType = AccountGroupType.IndirectExpense,
                        TallyGroupName = "Indirect Expenses",
                        IsSystemLedger = true,
                        OpeningBalance = 0m,
                        IsDebitOpening = true,
                        CurrentBalance = 0m
                    };
                    await _dbContext.AccountLedgers.AddAsync(discountLedger);
                    await _dbContext.SaveChangesAsync();
                }
                int discountExpenseLedgerId = discountLedger.Id;

                var advanceLiabilityLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "LIAB_ROOM_ADV");
                if (advanceLiabilityLedger == null)
                {
                    advanceLiabilityLedger = new AccountLedger
                    {
                        LedgerCode = "LIAB_ROOM_ADV",
                        LedgerName = "Guest Room Advance Deposit",
                        LedgerNameHindi = "अग्रिम कमरा जमा देयता",
                        GroupType = AccountGroupType.CurrentLiabilities,
                        TallyGroupName = "Current Liabilities",
                        IsSystemLedger = true,
                        OpeningBalance = 0m,
                        IsDebitOpening = false,
                        CurrentBalance = 0m
                    };
                    await _dbContext.AccountLedgers.AddAsync(advanceLiabilityLedger);
                    await _dbContext.SaveChangesAsync();
                }
                int advanceLiabilityAccountId = advanceLiabilityLedger.Id;

                var securityDepLiabilityLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "LIAB_SECURITY_DEP");
                if (securityDepLiabilityLedger == null)
                {
                    securityDepLiabilityLedger = new AccountLedger
                    {
                        LedgerCode = "LIAB_SECURITY_DEP",
                        LedgerName = "Guest Refundable Security Deposit",
                        LedgerNameHindi = "प्रतिदेय सुरक्षा अमानत (धरोहर)",
                        GroupType = AccountGroupType.CurrentLiabilities,
                        TallyGroupName = "Current Liabilities",
                        TallyLedgerName = "Guest Security Deposit Account",
                        IsSystemLedger = true,
                        OpeningBalance = 0m,
                        IsDebitOpening = false,
                        CurrentBalance = 0m
                    };
                    await _dbContext.AccountLedgers.AddAsync(securityDepLiabilityLedger);
                    await _dbContext.SaveChangesAsync();
                }
                int securityDepLiabilityAccountId = securityDepLiabilityLedger.Id;

                var roomSettleHead = await _dbContext.ReceiptHeads.FirstOrDefaultAsync(h => h.HeadCode == "REV_ROOM_SETTLE");
                var amenityHead = await _dbContext.ReceiptHeads.FirstOrDefaultAsync(h => h.HeadCode == "REV_AMENITY");
                var damageHead = await _dbContext.ReceiptHeads.FirstOrDefaultAsync(h => h.HeadCode == "REV_DAMAGE");

                // Snapshots of the stay's deposits and damage total; all settlement figures below
                // are derived from these and the stay's charge totals.
                decimal advancePaid = stay.AdvancePaid;
                decimal securityPaid = stay.SecurityDepositAmount;
                decimal totalDamageFines = stay.DamagePenaltyTotal;

                // Net calculations: Only collect actual net balance due
                decimal discountAmount = 0m;
                // Concession value over the billed days. A free stay counts the room's current
                // tariff, or the agreed rate when the room is not loaded: 1,500 over 3 days gives
                // 4,500. Otherwise the check-in discount is treated as a per-day amount: 200 over
                // 3 days gives 600.
                if (stay.IsFreeOfCost)
                {
                    discountAmount = (stay.Room?.CurrentRatePerDay ?? stay.AgreedDailyRate) * stay.NumberOfDaysStayed;
                }
                else if (stay.CheckInDiscountAmount > 0m)
                {
                    discountAmount = stay.CheckInDiscountAmount * stay.NumberOfDaysStayed;
                }

                // Gross rent adds the concession back onto RoomChargesTotal, and the concession
                // plus any settlement adjustments is then subtracted, so rent is credited gross
                // and the concession debited to expense. Example: rent 3,000, concession 600,
                // extras 400, no damage, adjustment 100 give gross 3,600, deductions 700 and a
                // bill of 3,300. A bill that would go negative becomes 0.
                decimal totalGrossCharges = stay.RoomChargesTotal + discountAmount;
                decimal totalExtraCharges = stay.AdditionalChargesTotal;
                decimal totalManualAdj = discountAmount + stay.SettlementAdjustmentTotal;
                decimal totalBillAmount = Math.Max(0m, (totalGrossCharges + totalExtraCharges + totalDamageFines) - totalManualAdj);

                decimal totalDepositsPaid = advancePaid + securityPaid;
                // When the accounting branch runs, this figure replaces the value read from
                // BalanceDueAtCheckout above. It is the total bill minus both deposits, and
                // the receipt lines, the voucher lines and the voucher type below all follow its
                // sign. Example: a bill of 5,000 with an advance of 3,000 and security of 1,000
                // gives 1,000 to collect. A bill of 3,500 with the same deposits gives -500, which
                // is a refund.
                actualBalanceDue = totalBillAmount - totalDepositsPaid;

                // Calculate advance/security breakdown adjustment and refund at checkout
                decimal securityAdjustedAmount = 0m;
                decimal securityRefundAmount = 0m;

                // Security covers only what the advance leaves unpaid. A bill of 3,500 with an
                // advance of 3,000 leaves 500, so 500 of a 1,000 security is adjusted and 500
                // refunded; a bill at or below the advance refunds all security; a remainder of
                // 1,000 or more uses it all.
                decimal balanceBeforeClearance = totalBillAmount - advancePaid;

                if (securityPaid > 0m)
                {
                    if (balanceBeforeClearance <= 0m)
                    {
                        securityAdjustedAmount = 0m;
                        securityRefundAmount = securityPaid;
                    }
                    else if (balanceBeforeClearance < securityPaid)
                    {
                        securityAdjustedAmount = balanceBeforeClearance;
                        securityRefundAmount = securityPaid - balanceBeforeClearance;
                    }
                    else
                    {
                        securityAdjustedAmount = securityPaid;
                        securityRefundAmount = 0m;
                    }
                }

                stay.SecurityDepositAdjusted = securityAdjustedAmount;
                stay.SecurityDepositRefunded = securityRefundAmount;

                // This saves the security split before any receipt or voucher is issued. An
                // exception in the receipt or voucher steps is rethrown by the catch below, but
                // the split stays stored either way.
                await _dbContext.SaveChangesAsync();

                // Stays null unless money is owed; the damage records and voucher reference use
                // its number when one exists.
                OfficialReceipt? settlementReceipt = null;
                if (actualBalanceDue > 0m)
                {
                    var receiptLines = new List<ReceiptLineItem>();
                    // Receipt lines split the amount owed in a set order: damage first, then
                    // extras, then the rest as room settlement, each capped by what remains. Owing
                    // 1,000 with damage 300 and extras 400 gives 300, 400 and 300; owing 250 with
                    // damage 300 gives a single 250 damage line. The lines add up to the amount
                    // owed.
                    decimal remainingBalanceToBreakdown = actualBalanceDue;

                    if (totalDamageFines > 0m && remainingBalanceToBreakdown > 0m)
                    {
                        decimal fineMapped = Math.Min(remainingBalanceToBreakdown, totalDamageFines);
                        receiptLines.Add(new ReceiptLineItem
                        {
                            Particulars = $"Damage Penalty Recovery - Room {roomNumber}",
                            Amount = fineMapped,
                            ReceiptHeadMasterId = damageHead?.Id
                        });
                        remainingBalanceToBreakdown -= fineMapped;
                    }

                    if (totalExtraCharges > 0m && remainingBalanceToBreakdown > 0m)
                    {
                        decimal chargesMapped = Math.Min(remainingBalanceToBreakdown, totalExtraCharges);
                        receiptLines.Add(new ReceiptLineItem
                        {
                            Particulars = $"Additional Amenities (Parking / Extra Bed) - Room {roomNumber}",
                            Amount = chargesMapped,
                            ReceiptHeadMasterId = amenityHead?.Id
                        });
                        remainingBalanceToBreakdown -= chargesMapped;
                    }

                    if (remainingBalanceToBreakdown > 0m)
                    {
                        receiptLines.Add(new ReceiptLineItem
                        {
                            Particulars = $"Room Stay Settlement - Room {roomNumber} ({stay.NumberOfDaysStayed} Day(s), Reg: {checkoutRegistration?.RegistrationNumberFormatted})",
                            Amount = remainingBalanceToBreakdown,
                            ReceiptHeadMasterId = roomSettleHead?.Id
                        });
                    }

                    // The reference is fixed per room. The RoomRentSettlement head type is what
                    // UndoCheckOutAsync uses to find and cancel this receipt.
                    settlementReceipt = await _billingService.IssueReceiptAsync(
                        payerName: guestName,
                        payerMobile: guestMobile,
                        payerAddress: guestCity,
                        primaryHeadType: BillingHeadType.RoomRentSettlement,
                        paymentMode: paymentModeEnum,
                        transactionRef: $"ROOM-{roomNumber}-SETTLE",
                        lineItems: receiptLines,
                        issuedByUserId: checkOutUserId,
                        shiftId: shiftId,
                        roomStayId: stay.Id,
                        narration: $"Checkout settlement balance collected for Room {roomNumber} (Stay #{stay.Id}, Guest: {guestName})"
                    );
                }

                // Each damage row goes to the damage ledger. The settlement meets damages first, so
                // the rows count as recovered up to the bill, in order.
                decimal damageRecoverable = Math.Min(totalDamageFines, totalBillAmount);
                // Example: damage rows of 300 and 200 with a bill of 400 record 300 and 100
                // recovered. Rows are recorded even when no receipt was issued, with a null
                // receipt number, as when the deposits covered the bill.
                foreach (var dmg in stay.DamageItems)
                {
                    decimal recovered = Math.Min(dmg.PenaltyAmount, damageRecoverable);
                    damageRecoverable -= recovered;
                    await _billingService.RecordDamageAssessmentAsync("RoomCheckout", roomNumber, guestName, guestMobile, dmg.ItemDamaged, dmg.PenaltyAmount, recovered, checkOutUserId, stay.Id, recoveryReceiptNo: settlementReceipt?.ReceiptNumberFormatted);
                }

                // A voucher is posted when any amount is involved; a stay with no bill, deposits
                // or concessions gets none.
                if (totalBillAmount > 0m || advancePaid > 0m || securityPaid > 0m || totalManualAdj > 0m)
                {
                    // Debits: both deposits cleared in full, the concession, and any amount
                    // collected. Credits: gross rent, extras, damage and any refund. Example:
                    // gross 3,600, extras 400, concession 700 and deposits 4,000 give a bill of
                    // 3,300 and a refund of 700, so debits are 4,000 plus 700 and credits 3,600
                    // plus 400 plus 700, both 4,700.
                    var voucherEntries = new List<VoucherEntryLine>();

                    if (advancePaid > 0m)
                    {
                        voucherEntries.Add(new VoucherEntryLine
                        {
                            AccountLedgerId = advanceLiabilityAccountId,
                            IsDebit = true,
                            Amount = advancePaid,
                            LineNarration = $"Advance deposit adjusted to checkout bill for Room {roomNumber} ({checkoutRegistration?.RegistrationNumberFormatted})"
                        });
                    }
                    if (securityPaid > 0m)
                    {
                        voucherEntries.Add(new VoucherEntryLine
                        {
                            AccountLedgerId = securityDepLiabilityAccountId,
                            IsDebit = true,
                            Amount = securityPaid,
                            LineNarration = $"Refundable security deposit liability cleared/settled at checkout for Room {roomNumber} ({checkoutRegistration?.RegistrationNumberFormatted})"
                        });
                    }

                    if (totalManualAdj > 0m)
                    {
                        voucherEntries.Add(new VoucherEntryLine
                        {
                            AccountLedgerId = discountExpenseLedgerId,
                            IsDebit = true,
                            Amount = totalManualAdj,
                            LineNarration = $"Discount and concession allowed for Room {roomNumber} ({stay.NumberOfDaysStayed} Day(s))"
                        });
                    }
                    if (actualBalanceDue > 0m)
                    {
                        voucherEntries.Add(new VoucherEntryLine
                        {
                            AccountLedgerId = debitAccountId,
                            IsDebit = true,
                            Amount = actualBalanceDue,
                            LineNarration = $"Settlement balance collected from {guestName} for Room {roomNumber}"
                        });
                    }

                    if (totalGrossCharges > 0m)
                    {
                        // Rent credit lines come from the allocation helper with the split map and
                        // the gross amount, not from a single ledger line.
                        voucherEntries.AddRange(Core.Helpers.RoomRentAllocationHelper.BuildSplitLines(
                            splitMap,
                            totalGrossCharges,
                            isDebit: false,
                            lineNarration: $"Room rent income for Room {roomNumber} ({stay.NumberOfDaysStayed} Day(s))"));
                    }
                    if (totalExtraCharges > 0m)
                    {
                        voucherEntries.Add(new VoucherEntryLine
                        {
                            AccountLedgerId = revAmenityLedgerId,
                            IsDebit = false,
                            Amount = totalExtraCharges,
                            LineNarration = $"Amenities and additional services income for Room {roomNumber} ({stay.NumberOfDaysStayed} Day(s))"
                        });
                    }
                    if (totalDamageFines > 0m)
                    {
                        voucherEntries.Add(new VoucherEntryLine
                        {
                            AccountLedgerId = damageRevenueAccountId,
                            IsDebit = false,
                            Amount = totalDamageFines,
                            LineNarration = $"Damage penalty recovery for Room {roomNumber}"
                        });
                    }

                    // A negative balance is a refund. It is credited to the cash ledger whatever
                    // the payment mode, and also posted to the shift's refunds with errors
                    // ignored. The narration names only the security part: a bill of 2,000 with
                    // advance 3,000 and security 1,000 refunds 2,000, of which 1,000 is security.
                    if (actualBalanceDue < 0m)
                    {
                        decimal refundAmt = Math.Abs(actualBalanceDue);
                        int refundLedgerId = cashLedger?.Id ?? 1;
                        voucherEntries.Add(new VoucherEntryLine
                        {
                            AccountLedgerId = refundLedgerId,
                            IsDebit = false,
                            Amount = refundAmt,
                            LineNarration = $"Checkout refund paid to {guestName} for Room {roomNumber} (Security deposit refund: ₹{securityRefundAmount:N2})"
                        });

                        if (shiftId.HasValue)
                        {
                            try { await _shiftService.RecordCollectionAsync(shiftId.Value, "Refund", refundAmt); } catch { }
                        }
                    }

                    // Type follows the sign: Receipt when money is collected, Payment for a
                    // refund, Journal when deposits exactly meet the bill. Without a receipt the
                    // reference is REF-STAY-#id or SETTLE-STAY-#id, and each narration holds "Stay
                    // #id" followed by "," or ")", which are the formats UndoCheckOutAsync
                    // searches for.
                    var voucherType = actualBalanceDue > 0m ? VoucherType.Receipt : (actualBalanceDue < 0m ? VoucherType.Payment : VoucherType.Journal);
                    string settleRef = settlementReceipt?.ReceiptNumberFormatted ?? (actualBalanceDue < 0m ? $"REF-STAY-#{stay.Id}" : $"SETTLE-STAY-#{stay.Id}");
                    string settlementNarration = actualBalanceDue > 0m
                        ? $"Checkout settlement balance collected for Room {roomNumber} (Stay #{stay.Id}, Receipt: {settleRef})"
                        : (actualBalanceDue < 0m
                            ? $"Checkout settlement with refund (₹{Math.Abs(actualBalanceDue):N2}, Security refund: ₹{securityRefundAmount:N2}) for Room {roomNumber} (Stay #{stay.Id})"
                            : $"Checkout settlement & deposit adjustment for Room {roomNumber} (Stay #{stay.Id})");

                    await _accountingService.CreateDoubleEntryVoucherAsync(
                        type: voucherType,
                        partyOrParticulars: guestName,
                        voucherDate: checkOutDateTime,
                        refDocNo: settleRef,
                        scannedDocPath: null,
                        narration: settlementNarration,
                        lines: voucherEntries,
                        createdByUserId: checkOutUserId,
                        shiftId: shiftId
                    );
                }
            }
            catch (Exception)
            {
                // Receipt or voucher failures are passed on to the caller
                throw;
            }
        }
        else if (shiftId.HasValue)
        {
            // Shift ledger income registration
            try
            {
                // Fallback when a service is missing: the entity's balance is posted as a room
                // settlement or as a refund; a zero balance posts nothing and errors are ignored.
                if (actualBalanceDue > 0m)
                    await _shiftService.RecordCollectionAsync(shiftId.Value, "RoomSettlement", actualBalanceDue);
                else if (actualBalanceDue < 0m)
                    await _shiftService.RecordCollectionAsync(shiftId.Value, "Refund", Math.Abs(actualBalanceDue));
            }
            catch { }
        }

        return stay;
    }

    /// <summary>
    /// Moves an in-house stay to another room without touching money or billed days. The target may
    /// be occupied only when it is the stay's own room, so re-labelling a bed in the same room
    /// passes and leaves that room occupied.
    /// </summary>
    public async Task<RoomStay> ShiftRoomAsync(long stayId, int newRoomId, string newBedLabel, string shiftingReason, int shiftedByUserId)
    {
        var stay = await _dbContext.RoomStays
            .Include(s => s.Room)
            .Include(s => s.GuestRegistration)
                .ThenInclude(r => r!.GuestProfile)
            .FirstOrDefaultAsync(s => s.Id == stayId);
        if (stay == null)
            throw new ArgumentException("Active stay record not found.", nameof(stayId));
        if (stay.Status != StayBillingStatus.CheckedIn)
            throw new InvalidOperationException("Only active stays can be shifted.");

        var newRoom = await _dbContext.Rooms
            .Include(r => r.RoomType)
            .FirstOrDefaultAsync(r => r.Id == newRoomId);
        if (newRoom == null)
            throw new ArgumentException("Target room not found.", nameof(newRoomId));

        if (newRoom.Status == RoomStatus.Occupied && newRoom.Id != stay.RoomId)
            throw new InvalidOperationException($"Target room {newRoom.RoomNumber} is already occupied.");

        var oldRoom = stay.Room;
        // Captured before the stay's room changes, for PreviousRoomNumber; empty when the room was
        // not loaded.
        var oldRoomNumber = oldRoom?.RoomNumber ?? string.Empty;

        // 1. Update old room status to DirtyCleaning
        if (oldRoom != null && oldRoom.Id != newRoom.Id)
        {
            oldRoom.Status = RoomStatus.DirtyCleaning;
            oldRoom.CurrentGuestName = null;
            oldRoom.CurrentGuestCount = null;
            oldRoom.CurrentCheckInTime = null;
            oldRoom.ExpectedCheckOutTime = null;
            oldRoom.CurrentRegistrationId = null;
            oldRoom.UpdatedAt = DateTime.Now;
        }

        // 2. Update new room to Occupied
        newRoom.Status = RoomStatus.Occupied;
        newRoom.CurrentGuestName = stay.GuestRegistration?.GuestProfile?.FullName;
        // Head count falls back to 1 when the registration is missing; check-in and expected
        // checkout times carry over from the stay unchanged.
        newRoom.CurrentGuestCount = stay.GuestRegistration?.TotalMembers ?? 1;
        newRoom.CurrentCheckInTime = stay.ActualCheckInTime;
        newRoom.ExpectedCheckOutTime = stay.ExpectedCheckOutTime;
        newRoom.CurrentRegistrationId = stay.GuestRegistrationId;
        newRoom.UpdatedAt = DateTime.Now;

        // 3. Update stay record
        stay.RoomId = newRoom.Id;
        stay.BedLabel = newBedLabel;
        stay.PreviousRoomNumber = oldRoomNumber;
        stay.ShiftingReason = shiftingReason;
        stay.ShiftedAt = DateTime.Now;

        // Reset daily tariff to the new room's current rate, unless the stay is complimentary or has a concession
        if (!stay.IsFreeOfCost && !stay.HasSpecialConcession)
            stay.AgreedDailyRate = newRoom.CurrentRatePerDay;

        // One save writes the old room, the new room and the stay together.
        await _dbContext.SaveChangesAsync();
        return stay;
    }

    /// <summary>
    /// Sets any status with no check against the room's current stay; returns false only when the
    /// room id is unknown.
    /// </summary>
    public async Task<bool> UpdateRoomCleaningStatusAsync(int roomId, RoomStatus newStatus)
    {
        var room = await _dbContext.Rooms.FindAsync(roomId);
        if (room == null) return false;

        room.Status = newStatus;
        room.UpdatedAt = DateTime.Now;
        await _dbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Every CheckedIn stay with room type, guest profile and extra charges, ordered by room number
    /// text as on the room board.
    /// </summary>
    public async Task<List<RoomStay>> GetActiveInHouseStaysAsync()
    {
        return await _dbContext.RoomStays
            .Include(s => s.Room)
                .ThenInclude(r => r.RoomType)
            .Include(s => s.GuestRegistration)
                .ThenInclude(r => r!.GuestProfile)
            .Include(s => s.ExtraCharges)
            .Where(s => s.Status == StayBillingStatus.CheckedIn)
            .OrderBy(s => s.Room.RoomNumber)
            .ToListAsync();
    }

    /// <summary>
    /// Sends the whole amount to one deposit kind: "SecurityDeposit" in any letter case goes to
    /// security, any other type, null included, to advance. For instance 1,000 with
    /// "securitydeposit" calls the main overload with advance 0 and security 1,000.
    /// </summary>
    public async Task<(RoomStay Stay, OfficialReceipt? Receipt)> ExtendStayAndCollectDepositAsync(
        long stayId, int additionalDays, DateTime? newExpectedCheckOutTime, decimal depositAmount, string depositType, 
        string paymentMode, string transactionRef, int userId, long? shiftId, string? remarks = null)
    {
        bool isSecurity = string.Equals(depositType, "SecurityDeposit", StringComparison.OrdinalIgnoreCase);
        return await ExtendStayAndCollectDepositAsync(
            stayId, additionalDays, newExpectedCheckOutTime, 
            isSecurity ? 0m : depositAmount, 
            isSecurity ? depositAmount : 0m, 
            paymentMode, transactionRef, userId, shiftId, remarks);
    }

    /// <summary>
    /// Extends an in-house stay, takes more deposit, or both. Date changes, charge rescaling and
    /// deposit totals are made on the tracked entities and written by the save at the end, after
    /// any receipt and voucher.
    /// </summary>
    public async Task<(RoomStay Stay, OfficialReceipt? Receipt)> ExtendStayAndCollectDepositAsync(
        long stayId, int additionalDays, DateTime? newExpectedCheckOutTime, decimal advanceDeposit, decimal securityDeposit, 
        string paymentMode, string transactionRef, int userId, long? shiftId, string? remarks = null)
    {
        var stay = await _dbContext.RoomStays
            .Include(s => s.Room)
                .ThenInclude(r => r!.RoomType)
            .Include(s => s.GuestRegistration)
                .ThenInclude(r => r!.GuestProfile)
            .Include(s => s.ExtraCharges)
            .FirstOrDefaultAsync(s => s.Id == stayId);
        if (stay == null)
            throw new ArgumentException("Room stay record not found.", nameof(stayId));
        if (stay.Status != StayBillingStatus.CheckedIn)
            throw new InvalidOperationException("Can only extend stay or collect deposit for an active in-house guest (already checked-in, not checked-out).");

        // Update checkout times and duration
        if (newExpectedCheckOutTime.HasValue && newExpectedCheckOutTime.Value > stay.ExpectedCheckOutTime)
        {
            stay.ExpectedCheckOutTime = newExpectedCheckOutTime.Value;
            var timeDiff = stay.ExpectedCheckOutTime - stay.ActualCheckInTime;
            stay.NumberOfDaysStayed = Math.Max(1, (int)Math.Ceiling(timeDiff.TotalHours / 24.0));
        }
        else if (additionalDays > 0)
        {
            stay.ExpectedCheckOutTime = stay.ExpectedCheckOutTime.AddDays(additionalDays);
            stay.NumberOfDaysStayed += additionalDays;
        }

        // If days changed, scale linked datewise charge items in the given stay so invoices/settlement remain temporally consistent
        if (additionalDays > 0 && stay.ExtraCharges != null && stay.ExtraCharges.Any())
        {
            var dailyChargeCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "EXTBED", "PARK_2W", "PARK_4W", "AC", "COOLER", "GEYSER", "WATER"
            };
            foreach (var charge in stay.ExtraCharges)
            {
                if (dailyChargeCodes.Contains(charge.ChargeCode) || charge.Quantity == stay.NumberOfDaysStayed - additionalDays)
                {
                    charge.Quantity = stay.NumberOfDaysStayed;
                }
            }
            stay.AdditionalChargesTotal = stay.ExtraCharges.Sum(c => c.UnitRate * c.Quantity);
        }

        // Update associated room checkout
        if (stay.Room != null)
        {
            // Room and registration copy the new expected checkout so the board and the
            // registration match the stay.
            stay.Room.ExpectedCheckOutTime = stay.ExpectedCheckOutTime;
            stay.Room.UpdatedAt = DateTime.Now;
        }

        // Update guest registration checkout
        if (stay.GuestRegistration != null)
        {
            stay.GuestRegistration.ExpectedCheckOutDateTime = stay.ExpectedCheckOutTime;
        }

        OfficialReceipt? depositReceipt = null;

        // Negative deposits become 0; a zero total skips the receipt and voucher, and the method
        // then returns a null receipt.
        advanceDeposit = Math.Max(0m, advanceDeposit);
        securityDeposit = Math.Max(0m, securityDeposit);
        decimal totalDepositCollected = advanceDeposit + securityDeposit;

        // The deposits are added to the stay before the receipt is attempted. They are saved with
        // the receipt, or at the end; a failing receipt or voucher step is passed on to the caller.
        if (advanceDeposit > 0m)
        {
            stay.AdvancePaid += advanceDeposit;
        }
        if (securityDeposit > 0m)
        {
            stay.SecurityDepositAmount += securityDeposit;
        }

        if (totalDepositCollected > 0m && _billingService != null && _accountingService != null)
        {
            try
            {
                var guest = stay.GuestRegistration;
                var guestName = guest?.GuestProfile?.FullName ?? "In-House Guest";
                var guestMobile = guest?.GuestProfile?.MobileNumber;
                var guestCity = guest?.GuestProfile?.City;
                
                var roomNumber = stay.Room?.RoomNumber ?? "";
                var regFormat = guest?.RegistrationNumberFormatted ?? $"Stay#{stay.Id}";
                PaymentMode receiptMode = ParsePaymentMode(paymentMode);

                var cashLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "CASH_IN_HAND");
                var bankLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.IsActive && l.GroupType == AccountGroupType.BankAccounts && (l.TallyGroupName == "Bank Accounts" || l.LedgerCode.StartsWith("BANK_")));
                // Same bank-or-cash choice as check-in, with id 1 as the last fallback.
                int debitAccountId = (receiptMode != PaymentMode.Cash && bankLedger != null) ? bankLedger.Id : (cashLedger?.Id ?? 1);

                var advanceLiabilityLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "LIAB_ROOM_ADV");
                // Missing liability ledgers are not created here; their ids fall back to 1.
                int advanceLiabilityAccountId = advanceLiabilityLedger?.Id ?? 1;

                var securityDepLiabilityLedger = await _dbContext.AccountLedgers.FirstOrDefaultAsync(l => l.LedgerCode == "LIAB_SECURITY_DEP");
                int securityDepLiabilityAccountId = securityDepLiabilityLedger?.Id ?? 1;

                var roomAdvHead = await _dbContext.ReceiptHeads.FirstOrDefaultAsync(h => h.HeadCode == "REV_ROOM_ADV");
                var roomSecHead = await _dbContext.ReceiptHeads.FirstOrDefaultAsync(h => h.HeadCode == "REV_SECURITY_DEP");

                // Advance lines note added days and remarks, security lines note remarks; only
                // positive amounts get a line, so the receipt equals the voucher's debit.
                var receiptLines = new List<ReceiptLineItem>();
                if (advanceDeposit > 0m)
                {
                    receiptLines.Add(new ReceiptLineItem
                    {
                        Particulars = $"Running/Additional Stay Advance Deposit - Room {roomNumber} (Reg: {regFormat})" + 
                                      (additionalDays > 0 ? $" [Ext: +{additionalDays} Day(s)]" : "") + 
                                      (string.IsNullOrWhiteSpace(remarks) ? "" : $" [{remarks}]"),
                        Amount = advanceDeposit,
                        ReceiptHeadMasterId = roomAdvHead?.Id
                    });
                }
                if (securityDeposit > 0m)
                {
                    receiptLines.Add(new ReceiptLineItem
                    {
                        Particulars = $"Additional Refundable Security Deposit - Room {roomNumber} (Reg: {regFormat})" + 
                                      (string.IsNullOrWhiteSpace(remarks) ? "" : $" [{remarks}]"),
                        Amount = securityDeposit,
                        ReceiptHeadMasterId = roomSecHead?.Id
                    });
                }

                // The reference defaults to ROOM-number-DEP, and the primary head is RoomAdvance
                // whenever any advance is collected.
                depositReceipt = await _billingService.IssueReceiptAsync(
                    payerName: guestName,
                    payerMobile: guestMobile,
                    payerAddress: guestCity,
                    primaryHeadType: advanceDeposit > 0m ? BillingHeadType.RoomAdvance : BillingHeadType.SecurityDeposit,
                    paymentMode: receiptMode,
                    transactionRef: string.IsNullOrWhiteSpace(transactionRef) ? $"ROOM-{roomNumber}-DEP" : transactionRef,
                    lineItems: receiptLines,
                    issuedByUserId: userId,
                    shiftId: shiftId,
                    roomStayId: stay.Id,
                    narration: $"In-house deposit collected for Room {roomNumber} (Guest: {guestName}, Mode: {paymentMode}" + (string.IsNullOrWhiteSpace(transactionRef) ? "" : $", Ref: {transactionRef}") + ")"
                );

                // Balanced like check-in: one debit of the total to cash or bank, one credit per
                // deposit kind to its liability.
                var depositVoucherEntries = new List<VoucherEntryLine>();
                depositVoucherEntries.Add(new VoucherEntryLine
                {
                    AccountLedgerId = debitAccountId,
                    IsDebit = true,
                    Amount = totalDepositCollected,
                    LineNarration = $"In-house deposit ({paymentMode}{(string.IsNullOrWhiteSpace(transactionRef) ? "" : $" - {transactionRef}")}) from {guestName} for Room {roomNumber}"
                });

                if (advanceDeposit > 0m)
                {
                    depositVoucherEntries.Add(new VoucherEntryLine
                    {
                        AccountLedgerId = advanceLiabilityAccountId,
                        IsDebit = false,
                        Amount = advanceDeposit,
                        LineNarration = $"Running stay advance deposit for Room {roomNumber}" + (additionalDays > 0 ? $" (+{additionalDays} days)" : "")
                    });
                }
                if (securityDeposit > 0m)
                {
                    depositVoucherEntries.Add(new VoucherEntryLine
                    {
                        AccountLedgerId = securityDepLiabilityAccountId,
                        IsDebit = false,
                        Amount = securityDeposit,
                        LineNarration = $"Additional refundable security deposit for Room {roomNumber} (Separate liability account)"
                    });
                }

                // The narration holds "Stay #id," but not the settlement words, so undoing a
                // checkout leaves this deposit voucher in place.
                await _accountingService.CreateDoubleEntryVoucherAsync(
                    type: VoucherType.Receipt,
                    partyOrParticulars: guestName,
                    voucherDate: DateTime.Now,
                    refDocNo: depositReceipt.ReceiptNumberFormatted,
                    scannedDocPath: null,
                    narration: $"In-house guest deposit for Room {roomNumber} (Stay #{stay.Id}, Mode: {paymentMode}" + (string.IsNullOrWhiteSpace(transactionRef) ? "" : $", Ref: {transactionRef}") + $", Receipt: {depositReceipt.ReceiptNumberFormatted})",
                    lines: depositVoucherEntries,
                    createdByUserId: userId,
                    shiftId: shiftId
                );
            }
            catch (Exception) { throw; }
        }

        // Writes the extension, charge quantities and deposit totals, and is the only save in this
        // method when no receipt is issued.
        await _dbContext.SaveChangesAsync();
        return (stay, depositReceipt);
    }

    /// <summary>
    /// Stays checked out on today's local calendar date, newest first; DateTime.Today uses the same
    /// local clock as checkout's DateTime.Now, and this is the window UndoCheckOutAsync allows.
    /// </summary>
    public async Task<List<RoomStay>> GetTodayCheckedOutStaysAsync()
    {
        var today = DateTime.Today;
        return await _dbContext.RoomStays
            .Include(s => s.Room)
                .ThenInclude(r => r!.RoomType)
            .Include(s => s.GuestRegistration)
                .ThenInclude(g => g!.GuestProfile)
            .Include(s => s.ExtraCharges)
            .Include(s => s.DamageItems)
            .Include(s => s.AdjustmentItems)
            .Where(s => s.Status == StayBillingStatus.CheckedOut && s.ActualCheckOutTime.HasValue && s.ActualCheckOutTime.Value.Date == today)
            .OrderByDescending(s => s.ActualCheckOutTime)
            .ToListAsync();
    }

    /// <summary>
    /// Reverses a checkout made today: cancels its settlement receipts and vouchers, reverses shift
    /// totals, removes checkout damage and adjustment rows, and reopens stay and room. Direct
    /// entity changes are written by the final save.
    /// </summary>
    public async Task<RoomStay> UndoCheckOutAsync(long stayId, int userId, string undoReason)
    {
        var stay = await _dbContext.RoomStays
            .Include(s => s.Room)
            .Include(s => s.GuestRegistration)
                .ThenInclude(g => g!.GuestProfile)
            .Include(s => s.ExtraCharges)
            .Include(s => s.DamageItems)
            .Include(s => s.AdjustmentItems)
            .FirstOrDefaultAsync(s => s.Id == stayId);

        if (stay == null)
            throw new InvalidOperationException("Room stay record not found.");

        if (stay.Status != StayBillingStatus.CheckedOut)
            throw new InvalidOperationException("Only checked-out room stays can be undone.");

        // Verify it was checked out today
        if (stay.ActualCheckOutTime == null || stay.ActualCheckOutTime.Value.Date != DateTime.Today)
            throw new InvalidOperationException("Check-out can only be undone on the same day it was performed.");

        // The room may be in any state except occupied by another registration; an occupied room
        // still pointing at this registration passes.
        if (stay.Room != null && stay.Room.Status == RoomStatus.Occupied && stay.Room.CurrentRegistrationId != stay.GuestRegistrationId)
            throw new InvalidOperationException($"Cannot undo check-out because Room {stay.Room.RoomNumber} has already been allotted to another guest.");

        // 1. Cancel settlement receipts and vouchers
        var receipts = await _dbContext.Receipts
            .Where(r => r.RoomStayId == stay.Id && r.PrimaryHeadType == BillingHeadType.RoomRentSettlement && !r.IsCancelled)
            .ToListAsync();

        // Receipt numbers gathered here let vouchers whose reference is a cancelled receipt number
        // be matched below.
        var cancelledReceiptNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in receipts)
        {
            cancelledReceiptNumbers.Add(r.ReceiptNumberFormatted);
            if (_billingService != null)
            {
                await _billingService.CancelReceiptAsync(r.Id, $"Check-out undone on same day: {undoReason}", userId);
            }
            else
            {
                r.IsCancelled = true;
                r.CancellationReason = $"Check-out undone on same day: {undoReason}";
                r.CancelledAt = DateTime.Now;
            }
        }

        // A voucher is matched either by a reference prefix or receipt number, or by narration
        // text that includes the stay id. References and narration are matched on the exact stay
        // id, so longer stay ids that begin with the same digits are not matched.
        var vouchers = await _dbContext.AccountingVouchers
            .Include(v => v.Entries!)
            .Where(v => !v.IsCancelled &&
                        ((v.ReferenceDocumentNo != null && (
                            v.ReferenceDocumentNo == $"SETTLE-STAY-#{stay.Id}" ||
                            v.ReferenceDocumentNo == $"REF-STAY-#{stay.Id}" ||
                            cancelledReceiptNumbers.Contains(v.ReferenceDocumentNo!)
                        )) ||
                        (v.Narration != null && (v.Narration!.Contains($"Stay #{stay.Id},") || v.Narration!.Contains($"Stay #{stay.Id})")) && (
                            v.Narration!.Contains("Checkout settlement") ||
                            v.Narration!.Contains("checkout settlement") ||
                            v.Narration!.Contains("Checkout settlement with refund")
                        ))))
            .ToListAsync();

        // Without the accounting service a voucher is only flagged, and no cancellation time is
        // set on it.
        foreach (var v in vouchers)
        {
            if (_accountingService != null)
            {
                await _accountingService.CancelVoucherAsync(v.Id, $"Check-out undone on same day: {undoReason}", userId);
            }
            else
            {
                v.IsCancelled = true;
                v.CancellationReason = $"Check-out undone on same day: {undoReason}";
            }
        }

        // 2. Reverse shift ledger collections
        if (stay.CheckOutShiftId != null)
        {
            // Shift totals are adjusted directly only while the checkout shift is still open; a
            // closed shift is left as is and errors are ignored. This runs before the damage and
            // adjustment totals are reset below, while the stay still holds its checkout totals,
            // and each shift total is clamped at 0.
            try
            {
                var shift = await _dbContext.UserShifts.FindAsync(stay.CheckOutShiftId.Value);
                if (shift != null && shift.Status == ShiftStatus.Open)
                {
                    var balanceDue = stay.BalanceDueAtCheckout;
                    if (balanceDue > 0m)
                    {
                        shift.TotalRoomSettlementCollected = Math.Max(0m, shift.TotalRoomSettlementCollected - balanceDue);
                    }
                    else if (balanceDue < 0m)
                    {
                        shift.TotalRefundsPaid = Math.Max(0m, shift.TotalRefundsPaid - Math.Abs(balanceDue));
                    }
                }
            }
            catch { }
        }

        // 3. Remove checkout damage items and adjustments
        if (stay.DamageItems != null && stay.DamageItems.Any())
        {
            _dbContext.StayDamageItems.RemoveRange(stay.DamageItems);
        }
        // Damage rows and the damage penalty ledger rows for this stay are removed, then the
        // damage total and inspection fields are reset, so a later checkout starts from no damage.
        _dbContext.DamagePenaltyLedgers.RemoveRange(await _dbContext.DamagePenaltyLedgers.Where(d => d.RoomStayId == stay.Id).ToListAsync());
        stay.DamagePenaltyTotal = 0m;
        stay.DamageInspectionRemarks = null;
        stay.DamageInspectedBy = null;

        if (stay.AdjustmentItems != null && stay.AdjustmentItems.Any())
        {
            // Adjustment rows go the same way, and the security split is zeroed, since the next
            // checkout computes a new one.
            _dbContext.StayAdjustmentItems.RemoveRange(stay.AdjustmentItems);
        }
        stay.SettlementAdjustmentTotal = 0m;
        stay.SettlementAdjustmentRemarks = null;

        stay.SecurityDepositAdjusted = 0m;
        stay.SecurityDepositRefunded = 0m;

        // 4. Restore stay and room to Occupied/CheckedIn status
        stay.Status = StayBillingStatus.CheckedIn;
        // Clearing checkout time, user and shift lets the stay be checked out again and keeps it
        // out of today's checked-out list.
        stay.ActualCheckOutTime = null;
        stay.CheckOutByUserId = null;
        stay.CheckOutShiftId = null;

        // Recalculate stay duration
        int expectedDays = (int)Math.Max(1, Math.Ceiling((stay.ExpectedCheckOutTime - stay.ActualCheckInTime).TotalHours / 24.0));
        stay.NumberOfDaysStayed = expectedDays;

        // Recalculate daily additional charges to stay duration
        if (stay.ExtraCharges != null && stay.ExtraCharges.Any())
        {
            // Daily charges go back to the planned day count using the same code rule as checkout,
            // and the total is rebuilt from rate times quantity.
            var dailyCycleCodes = (await _dbContext.AdditionalCharges
                .Where(c => c.BillingCycle == ChargeBillingCycle.Daily)
                .Select(c => c.ChargeCode)
                .ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            dailyCycleCodes.UnionWith(new[] { "EXTBED", "PARK_2W", "PARK_4W", "AC", "COOLER", "GEYSER" });

            foreach (var charge in stay.ExtraCharges)
            {
                if (dailyCycleCodes.Contains(charge.ChargeCode))
                {
                    charge.Quantity = expectedDays;
                }
            }
            stay.AdditionalChargesTotal = stay.ExtraCharges.Sum(c => c.UnitRate * c.Quantity);
        }

        // Update Room Status to Occupied
        if (stay.Room != null)
        {
            // The room is occupied again even if it was cleaned or given another free status since
            // checkout.
            stay.Room.Status = RoomStatus.Occupied;
            stay.Room.CurrentGuestName = stay.GuestRegistration?.GuestProfile?.FullName;
            stay.Room.CurrentGuestCount = stay.GuestRegistration?.TotalMembers ?? 1;
            stay.Room.CurrentCheckInTime = stay.ActualCheckInTime;
            stay.Room.ExpectedCheckOutTime = stay.ExpectedCheckOutTime;
            stay.Room.CurrentRegistrationId = stay.GuestRegistrationId;
            stay.Room.UpdatedAt = DateTime.Now;
        }

        // Restore Registration status
        if (stay.GuestRegistration != null)
        {
            stay.GuestRegistration.ExpectedCheckOutDateTime = stay.ExpectedCheckOutTime;
        }

        // One save writes the status, removals, recalculated figures, room and registration, plus
        // any receipt or voucher flags set when a service was missing.
        await _dbContext.SaveChangesAsync();
        return stay;
    }
}
