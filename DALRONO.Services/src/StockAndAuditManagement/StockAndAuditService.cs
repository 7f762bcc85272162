/*
 * Keeps a stock register of items and their inward, outward and write-off movements, and builds a
 * police guest arrival register with a CSV export. The three movement methods follow the same
 * steps: validate the quantity and the item, read the active financial year from the financial
 * year service, stamp a new transaction, change the tracked item's CurrentStockQuantity, then save
 * both with a single SaveChangesAsync. The police register loads registrations for a date range
 * and then their room stays in a second query. It groups the stays in memory and builds one entry
 * per registration that has a guest profile. The CSV export reuses that entry list unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.StockAndAuditManagement;

public class StockAndAuditService : IStockAndAuditService
{
    /// <summary>
    /// Every read and write goes through this context, so entity changes are tracked until the
    /// method's SaveChangesAsync call.
    /// </summary>
    private readonly DALRONODbContext _dbContext;
    /// <summary>
    /// Used only to fetch the active financial year whose Id is stamped on each new stock
    /// transaction.
    /// </summary>
    private readonly IFinancialYearService _fyService;

    public StockAndAuditService(DALRONODbContext dbContext, IFinancialYearService fyService)
    {
        _dbContext = dbContext;
        _fyService = fyService;
    }

    // 1. Stock Items Master CRUD
    public async Task<List<StockItemMaster>> GetStockItemsAsync(StockItemCategory? category = null, bool? lowStockOnly = null)
    {
        // Inactive items, including ones soft-deleted by DeleteStockItemAsync, never appear here
        // whatever the other filters are.
        var query = _dbContext.StockItems.Where(i => i.IsActive);

        if (category.HasValue)
        {
            query = query.Where(i => i.Category == category.Value);
        }

        // The query runs here. The low-stock filter below is applied to the loaded list in memory,
        // not in SQL; a null or false lowStockOnly returns every matching item.
        var items = await query.OrderBy(i => i.ItemName).ToListAsync();

        if (lowStockOnly == true)
        {
            items = items.Where(i => i.IsLowStock).ToList();
        }

        return items;
    }

    public async Task<StockItemMaster?> GetStockItemByIdAsync(int id)
    {
        // Returns the tracked entity or null, and unlike GetStockItemsAsync it also returns
        // inactive items.
        return await _dbContext.StockItems.FindAsync(id);
    }

    public async Task<StockItemMaster> SaveStockItemAsync(StockItemMaster item)
    {
        // An Id of 0 marks a new item, which is inserted with whatever CurrentStockQuantity the
        // caller supplied.
        if (item.Id == 0)
        {
            item.UpdatedAt = DateTime.Now;
            await _dbContext.StockItems.AddAsync(item);
        }
        else
        {
            // An update copies only the fields listed below, so ItemCode and CurrentStockQuantity
            // on an existing item are not changed here; stock levels change only through the
            // movement methods.
            var existing = await _dbContext.StockItems.FindAsync(item.Id);
            if (existing == null) throw new ArgumentException("Stock item not found");

            existing.ItemName = item.ItemName;
            existing.ItemNameHindi = item.ItemNameHindi;
            existing.Category = item.Category;
            existing.UnitOfMeasurement = item.UnitOfMeasurement;
            existing.StandardCostPrice = item.StandardCostPrice;
            existing.MinimumAlertQuantity = item.MinimumAlertQuantity;
            existing.StorageLocation = item.StorageLocation;
            existing.IsActive = item.IsActive;
            existing.Remarks = item.Remarks;
            existing.UpdatedAt = DateTime.Now;
        }

        await _dbContext.SaveChangesAsync();
        // On update this returns the caller's object as passed, not the tracked entity that was
        // saved.
        return item;
    }

    public async Task<(bool Success, string Message)> DeleteStockItemAsync(int id)
    {
        var item = await _dbContext.StockItems.FindAsync(id);
        if (item == null) return (false, "Stock item not found.");

        // Any transaction of any type that references the item blocks a hard delete, so its
        // transactions keep a valid StockItemId.
        var hasTransactions = await _dbContext.StockTransactions.AnyAsync(t => t.StockItemId == id);
        if (hasTransactions)
        {
            // A soft delete hides the item from GetStockItemsAsync and from the summary, and still
            // reports success.
            item.IsActive = false;
            item.UpdatedAt = DateTime.Now;
            await _dbContext.SaveChangesAsync();
            return (true, $"Stock item '{item.ItemName}' ({item.ItemCode}) has movement history and has been removed from active inventory while preserving audit logs.");
        }

        _dbContext.StockItems.Remove(item);
        await _dbContext.SaveChangesAsync();
        return (true, $"Stock item '{item.ItemName}' ({item.ItemCode}) has been permanently deleted.");
    }

    // 2. Inward, Outward and Write-Off Stock Register
    public async Task<StockTransaction> RecordStockInwardAsync(int stockItemId, int quantity, decimal unitPrice, string vendorName, string refInvoiceNo, string remarks, int handledByUserId)
    {
        // Zero or negative quantities are rejected before any database access.
        if (quantity <= 0) throw new ArgumentException("Quantity must be positive", nameof(quantity));

        var item = await _dbContext.StockItems.FindAsync(stockItemId);
        if (item == null) throw new ArgumentException("Stock item not found");

        // Without an active financial year the method throws before the stock quantity is touched,
        // so nothing is saved.
        var fy = await _fyService.GetActiveAsync();
        if (fy == null) throw new InvalidOperationException("No active Financial Year configured");

        // A unitPrice of zero or less falls back to the item's standard cost; for example, 0 with
        // a standard cost of 12.50 records 12.50. vendorName is trimmed without a null check,
        // while refInvoiceNo may be null.
        var txn = new StockTransaction
        {
            FinancialYearId = fy.Id,
            StockItemId = stockItemId,
            TransactionType = StockTransactionType.Inward,
            TransactionDate = DateTime.Now,
            Quantity = quantity,
            UnitPrice = unitPrice > 0 ? unitPrice : item.StandardCostPrice,
            SourceOrVendorName = vendorName.Trim(),
            InvoiceOrRefDocNo = refInvoiceNo?.Trim(),
            Remarks = remarks,
            HandledByUserId = handledByUserId
        };

        // The tracked item is changed in memory and saved together with the new transaction below;
        // for example, stock of 40 plus an inward 10 is saved as 50.
        item.CurrentStockQuantity += quantity;
        item.UpdatedAt = DateTime.Now;

        await _dbContext.StockTransactions.AddAsync(txn);
        await _dbContext.SaveChangesAsync();
        return txn;
    }

    public async Task<StockTransaction> RecordStockOutwardAsync(int stockItemId, int quantity, string targetRoomOrDept, string receiverName, string remarks, int handledByUserId)
    {
        if (quantity <= 0) throw new ArgumentException("Quantity must be positive", nameof(quantity));

        var item = await _dbContext.StockItems.FindAsync(stockItemId);
        if (item == null) throw new ArgumentException("Stock item not found");

        // Issuing exactly the available amount is allowed and leaves 0. Asking for 8 when 5 are
        // available throws and changes nothing.
        if (item.CurrentStockQuantity < quantity)
        {
            throw new InvalidOperationException($"Insufficient inventory. Available: {item.CurrentStockQuantity} {item.UnitOfMeasurement}, Requested: {quantity}");
        }

        var fy = await _fyService.GetActiveAsync();
        if (fy == null) throw new InvalidOperationException("No active Financial Year configured");

        // Outward movements always record the item's current standard cost as the unit price; no
        // caller price is taken.
        var txn = new StockTransaction
        {
            FinancialYearId = fy.Id,
            StockItemId = stockItemId,
            TransactionType = StockTransactionType.Outward,
            TransactionDate = DateTime.Now,
            Quantity = quantity,
            UnitPrice = item.StandardCostPrice,
            TargetRoomOrDepartment = targetRoomOrDept.Trim(),
            ReceiverOrIssuerName = receiverName.Trim(),
            Remarks = remarks,
            HandledByUserId = handledByUserId
        };

        item.CurrentStockQuantity -= quantity;
        item.UpdatedAt = DateTime.Now;

        await _dbContext.StockTransactions.AddAsync(txn);
        await _dbContext.SaveChangesAsync();
        return txn;
    }

    public async Task<StockTransaction> RecordStockWriteOffAsync(int stockItemId, int quantity, string damageReason, int handledByUserId)
    {
        if (quantity <= 0) throw new ArgumentException("Quantity must be positive", nameof(quantity));

        var item = await _dbContext.StockItems.FindAsync(stockItemId);
        if (item == null) throw new ArgumentException("Stock item not found");

        // Same guard as for outward issues, so a write-off can never drive the stock below zero.
        if (item.CurrentStockQuantity < quantity)
        {
            throw new InvalidOperationException($"Cannot write off more than available stock ({item.CurrentStockQuantity}).");
        }

        var fy = await _fyService.GetActiveAsync();
        if (fy == null) throw new InvalidOperationException("No active Financial Year configured");

        // The damage reason is stored in Remarks and must be non-null, since it is trimmed
        // directly.
        var txn = new StockTransaction
        {
            FinancialYearId = fy.Id,
            StockItemId = stockItemId,
            TransactionType = StockTransactionType.WriteOff,
            TransactionDate = DateTime.Now,
            Quantity = quantity,
            UnitPrice = item.StandardCostPrice,
            Remarks = damageReason.Trim(),
            HandledByUserId = handledByUserId
        };

        item.CurrentStockQuantity -= quantity;
        item.UpdatedAt = DateTime.Now;

        await _dbContext.StockTransactions.AddAsync(txn);
        await _dbContext.SaveChangesAsync();
        return txn;
    }

    public async Task<List<StockTransaction>> GetStockTransactionsAsync(int? stockItemId = null, StockTransactionType? type = null, DateTime? fromDate = null, DateTime? toDate = null)
    {
        var query = _dbContext.StockTransactions
            .Include(t => t.StockItem)
            .Include(t => t.FinancialYear)
            .AsQueryable();

        // A stockItemId of 0 or less is treated like null, meaning no item filter.
        if (stockItemId.HasValue && stockItemId.Value > 0)
        {
            query = query.Where(t => t.StockItemId == stockItemId.Value);
        }

        if (type.HasValue)
        {
            query = query.Where(t => t.TransactionType == type.Value);
        }

        if (fromDate.HasValue)
        {
            // The time part of fromDate is dropped, so the range starts at midnight of that day.
            query = query.Where(t => t.TransactionDate >= fromDate.Value.Date);
        }

        if (toDate.HasValue)
        {
            // toDate is made inclusive of its whole day; for example, 5 March 14:00 becomes 5
            // March 23:59:59.9999999.
            query = query.Where(t => t.TransactionDate <= toDate.Value.Date.AddDays(1).AddTicks(-1));
        }

        // Newest first, with the StockItem and FinancialYear navigations loaded for display.
        return await query.OrderByDescending(t => t.TransactionDate).ToListAsync();
    }

    public async Task<StockRegisterSummary> GetStockSummaryAsync()
    {
        // All three figures are computed in memory over active items only. The valuation uses the
        // standard cost, not transaction prices; for example, 10 × 25.00 plus 4 × 5.50 gives
        // 272.00.
        var activeItems = await _dbContext.StockItems.Where(i => i.IsActive).ToListAsync();
        return new StockRegisterSummary
        {
            TotalItemsCount = activeItems.Count,
            LowStockAlertsCount = activeItems.Count(i => i.IsLowStock),
            TotalStockValuation = activeItems.Sum(i => i.CurrentStockQuantity * i.StandardCostPrice)
        };
    }

    // 3. Police Guest Arrival Register
    public async Task<List<PoliceRegisterEntry>> GetPoliceArrivalRegisterAsync(DateTime date)
    {
        // A single day is a range whose start and end are the same date, with no nationality
        // filter.
        return await GetPoliceDateRangeRegisterAsync(date.Date, date.Date);
    }

    public async Task<List<PoliceRegisterEntry>> GetPoliceDateRangeRegisterAsync(DateTime fromDate, DateTime toDate, string? nationalityFilter = null)
    {
        var start = fromDate.Date;
        // The same inclusive end-of-day rule as the transaction filter, so a one-day range covers
        // 00:00 to the last tick of that day.
        var end = toDate.Date.AddDays(1).AddTicks(-1);

        // A registration matches by its check-in time, or by CreatedAt when it has never been
        // checked in, and it is ordered by whichever of the two was used.
        var regs = await _dbContext.GuestRegistrations
            .Include(r => r.GuestProfile)
            .Include(r => r.AccompanyingMembers)
            .Where(r => 
                (r.CheckInDateTime >= start && r.CheckInDateTime <= end) ||
                (r.CheckInDateTime == null && r.CreatedAt >= start && r.CreatedAt <= end))
            .OrderBy(r => r.CheckInDateTime ?? r.CreatedAt)
            .ToListAsync();

        // These ids feed the second query, which loads only the room stays of the registrations
        // found.
        var regIds = regs.Select(r => r.Id).ToList();

        // Ordering by check-in time and then Id makes FirstOrDefault below return the earliest
        // stay.
        var stays = await _dbContext.RoomStays
            .Include(s => s.Room)
            .Where(s => regIds.Contains(s.GuestRegistrationId))
            .OrderBy(s => s.ActualCheckInTime)
            .ThenBy(s => s.Id)
            .ToListAsync();

        // A registration can have several room stays; they are kept in check-in order. The first
        // stay gives the check-in time, the last checkout is used once every stay is checked out,
        // and all rooms are listed.
        var stayMap = stays.GroupBy(s => s.GuestRegistrationId).ToDictionary(g => g.Key, g => g.ToList());

        var entries = new List<PoliceRegisterEntry>();
        foreach (var r in regs)
        {
            var guest = r.GuestProfile;
            // A registration whose guest profile did not load is skipped and produces no entry.
            if (guest == null) continue;

            // A null or empty filter keeps every nationality, and the match ignores case.
            if (!string.IsNullOrEmpty(nationalityFilter) && !string.Equals(guest.Nationality, nationalityFilter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // When no stay is found, firstStay stays null and the entry falls back to the
            // registration's own times and a placeholder room label.
            stayMap.TryGetValue(r.Id, out var regStays);
            var firstStay = regStays?.FirstOrDefault();
            // For example, stays checked out at 10:00 and 12:00 give 12:00. If one stay has no
            // checkout yet, the result is null.
            var checkOutTime = regStays != null && regStays.Count > 0 && !regStays.Any(s => s.ActualCheckOutTime == null)
                ? regStays.Max(s => s.ActualCheckOutTime)
                : null;
            // Stays without a loaded Room are left out and repeated rooms are merged; for example,
            // two stays in 101 and one in 102 give "101, 102".
            var roomNumbers = regStays?.Where(s => s.Room != null).Select(s => s.Room!.RoomNumber).Distinct().ToList();

            // When no room is listed, the label is "Allotted" if the registration has a check-in
            // time and "Pending" if not. A missing father or husband name shows as "-".
            var entry = new PoliceRegisterEntry
            {
                RegistrationId = r.Id,
                RegistrationNumber = r.RegistrationNumberFormatted,
                GuestName = guest.FullName,
                FatherOrHusbandName = guest.FatherOrHusbandName ?? "-",
                Age = guest.Age,
                Gender = guest.Gender,
                Nationality = guest.Nationality,
                MobileNumber = guest.MobileNumber,
                PermanentAddress = guest.PermanentAddress,
                City = guest.City,
                State = guest.State,
                IdProofType = guest.IdType.ToString(),
                IdProofNumber = guest.IdNumber,
                ComingFrom = r.ComingFrom,
                GoingTo = r.GoingTo,
                PurposeOfVisit = r.PurposeOfVisit,
                VehicleNumber = r.VehicleNumber,
                LuggageCount = r.LuggageCount.ToString(),
                TotalMembers = r.TotalMembers,
                LocalReference = r.LocalReferenceOrContact,
                CheckInTime = firstStay?.ActualCheckInTime ?? r.CheckInDateTime ?? r.CreatedAt,
                CheckOutTime = checkOutTime,
                RoomNumber = roomNumbers is { Count: > 0 } ? string.Join(", ", roomNumbers) : (r.CheckInDateTime != null ? "Allotted" : "Pending"),
                PhotoBase64 = guest.PhotoBase64,
                AccompanyingMembersSummary = r.AccompanyingMembers.Select(m => $"{m.MemberName} ({m.RelationToMainGuest}, Age: {m.Age})").ToList()
            };

            entries.Add(entry);
        }

        return entries;
    }

    public async Task<string> ExportPoliceRegisterCsvAsync(DateTime fromDate, DateTime toDate)
    {
        // The export always covers every nationality, because no filter is passed.
        var entries = await GetPoliceDateRangeRegisterAsync(fromDate, toDate);
        var sb = new StringBuilder();
        // The column order here must match the value order in the row line below, field for field.
        sb.AppendLine("SNo,RegistrationNo,GuestName,FatherHusbandName,Age,Gender,Mobile,Nationality,Address,City,State,IDProofType,IDProofNo,ComingFrom,GoingTo,Purpose,VehicleNo,TotalMembers,AccompanyingMembers,RoomNo,CheckInTime,CheckOutTime");

        // Serial numbers start at 1 and follow the register's order, not the registration ids.
        int sno = 1;
        foreach (var e in entries)
        {
            var accompanyingMembers = string.Join(" | ", e.AccompanyingMembersSummary);
            // Text fields are wrapped in quotes with inner quotes doubled, while Age and
            // TotalMembers stay unquoted. Times use dd-MM-yyyy HH:mm, a missing checkout prints
            // "In-House", and members are joined with " | ".
            sb.AppendLine($"{sno},\"{EscapeCsv(e.RegistrationNumber)}\",\"{EscapeCsv(e.GuestName)}\",\"{EscapeCsv(e.FatherOrHusbandName)}\",{e.Age},\"{EscapeCsv(e.Gender)}\",\"{EscapeCsv(e.MobileNumber)}\",\"{EscapeCsv(e.Nationality)}\",\"{EscapeCsv(e.PermanentAddress)}\",\"{EscapeCsv(e.City)}\",\"{EscapeCsv(e.State)}\",\"{EscapeCsv(e.IdProofType)}\",\"{EscapeCsv(e.IdProofNumber)}\",\"{EscapeCsv(e.ComingFrom)}\",\"{EscapeCsv(e.GoingTo)}\",\"{EscapeCsv(e.PurposeOfVisit)}\",\"{EscapeCsv(e.VehicleNumber ?? "-")}\",{e.TotalMembers},\"{EscapeCsv(accompanyingMembers)}\",\"{EscapeCsv(e.RoomNumber)}\",\"{e.CheckInTime:dd-MM-yyyy HH:mm}\",\"{(e.CheckOutTime.HasValue ? e.CheckOutTime.Value.ToString("dd-MM-yyyy HH:mm") : "In-House")}\"");
            sno++;
        }

        return sb.ToString();
    }

    private static string EscapeCsv(string? val)
    {
        // Only quotes need doubling, because every caller wraps the value in quotes, so commas and
        // line breaks stay inside the field. For example, a"b becomes a""b, and null becomes an
        // empty string.
        return val?.Replace("\"", "\"\"") ?? "";
    }
}
