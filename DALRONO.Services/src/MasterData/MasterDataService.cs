/*
 * Maintains the lodging master data through one database context: room categories, rooms,
 * additional charges, shop leases with tenant history, and bulk rate changes with a log.
 * Future-dated room rates and shop rents are held as pending values with an applicable date. The
 * room and shop read methods first call ApplyPendingRateRevisionsAsync, so any value that has
 * fallen due is promoted before data is returned. Rooms with stays, reservation allocations or
 * halls are soft-disabled on delete, and the rest are physically removed. Rooms can be exported as
 * an Excel template and imported back; the import matches or creates categories, then inserts or
 * updates rooms keyed by room number.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.MasterData;

public class MasterDataService : IMasterDataService
{
    /// <summary>
    /// The single context shared by every method. Entities loaded in one call stay tracked, so a
    /// later SaveChangesAsync on the same context also writes any changes made to them.
    /// </summary>
    private readonly DALRONODbContext _dbContext;

    public MasterDataService(DALRONODbContext dbContext)
    {
        _dbContext = dbContext;
    }

    // --- Room Type Master ---
    public async Task<List<RoomType>> GetRoomTypesAsync()
    {
        // Loads every room type, inactive ones included, and orders them by daily base rate in
        // memory after the query, not in the database.
        return (await _dbContext.RoomTypes.ToListAsync())
            .OrderBy(r => r.BaseRatePerDay)
            .ToList();
    }

    public async Task<RoomType?> GetRoomTypeByIdAsync(int id)
    {
        // FindAsync returns an instance the context already tracks if there is one; otherwise it
        // queries by key. It returns null when no row has that Id.
        return await _dbContext.RoomTypes.FindAsync(id);
    }

    public async Task<RoomType> SaveRoomTypeAsync(RoomType roomType)
    {
        // An Id of zero marks a new record. Any other Id updates the stored row found by key; if
        // no row has that Id, nothing is written and the argument is still returned.
        if (roomType.Id == 0)
        {
            await _dbContext.RoomTypes.AddAsync(roomType);
        }
        else
        {
            var existing = await _dbContext.RoomTypes.FindAsync(roomType.Id);
            if (existing != null)
            {
                // Only the editable fields are copied onto the tracked row, so the key and any
                // field not listed here keep their stored values.
                existing.Name = roomType.Name;
                existing.NameHindi = roomType.NameHindi;
                existing.BaseRatePerDay = roomType.BaseRatePerDay;
                existing.DefaultSecurityDeposit = roomType.DefaultSecurityDeposit;
                existing.DefaultBedCapacity = roomType.DefaultBedCapacity;
                existing.MaxExtraBeds = roomType.MaxExtraBeds;
                existing.IsActive = roomType.IsActive;
                existing.Description = roomType.Description;
            }
        }
        await _dbContext.SaveChangesAsync();
        // Returns the object passed in. On the insert path, the save fills in its Id; on the
        // update path it is the caller's copy, not the tracked row.
        return roomType;
    }

    /// <summary>
    /// Deletion is refused while any room, active or soft-disabled, still points to the type. That
    /// case returns false just as a missing Id does, so the caller cannot tell the two apart.
    /// </summary>
    public async Task<bool> DeleteRoomTypeAsync(int id)
    {
        // Check if any rooms are assigned to this type
        var hasRooms = await _dbContext.Rooms.AnyAsync(r => r.RoomTypeId == id);
        if (hasRooms) return false; // Cannot delete if in use

        var roomType = await _dbContext.RoomTypes.FindAsync(id);
        if (roomType == null) return false;

        _dbContext.RoomTypes.Remove(roomType);
        await _dbContext.SaveChangesAsync();
        return true;
    }

    // --- Room Management ---
    public async Task<List<Room>> GetRoomsAsync(int? roomTypeId = null, RoomStatus? status = null)
    {
        // Due future rates are promoted before reading, so the returned rooms show the rate in
        // force today. This call can itself save changes.
        await ApplyPendingRateRevisionsAsync();

        // Only active rooms are listed. Soft-deleted rooms stay hidden here but can still be found
        // through GetRoomByIdAsync and GetRoomByNumberAsync, which do not filter on IsActive.
        var query = _dbContext.Rooms
            .Include(r => r.RoomType)
            .Where(r => r.IsActive)
            .AsQueryable();

        // Each filter is added only when its argument has a value, so null for both lists every
        // active room.
        if (roomTypeId.HasValue)
            query = query.Where(r => r.RoomTypeId == roomTypeId.Value);

        if (status.HasValue)
            query = query.Where(r => r.Status == status.Value);

        // Sort by custom DisplayOrder index first (nulls/zeros last), then by room number
        return await query
            .OrderBy(r => r.DisplayOrder > 0 ? r.DisplayOrder : 999999)
            .ThenBy(r => r.RoomNumber)
            .ToListAsync();
    }

    /// <summary>
    /// Unlike GetRoomsAsync, there is no IsActive filter here, so a soft-deleted room is still
    /// returned with its type loaded.
    /// </summary>
    public async Task<Room?> GetRoomByIdAsync(int id)
    {
        await ApplyPendingRateRevisionsAsync();

        return await _dbContext.Rooms
            .Include(r => r.RoomType)
            .FirstOrDefaultAsync(r => r.Id == id);
    }

    public async Task<Room?> GetRoomByNumberAsync(string roomNumber)
    {
        // Blank or whitespace input returns null before any database work, so no rate promotion
        // runs in that case.
        if (string.IsNullOrWhiteSpace(roomNumber)) return null;
        await ApplyPendingRateRevisionsAsync();

        // Compares lower-cased stored numbers with the trimmed, lower-cased input, so " 101a "
        // finds "101A". Spaces stored inside the room number itself are not trimmed, and the first
        // match is returned.
        return await _dbContext.Rooms
            .Include(r => r.RoomType)
            .FirstOrDefaultAsync(r => r.RoomNumber.ToLower() == roomNumber.Trim().ToLower());
    }

    public async Task<Room> SaveRoomAsync(Room room)
    {
        // The timestamp is set on the incoming object, which is the object inserted for a new
        // room; the update path sets its own timestamp on the tracked row.
        room.UpdatedAt = DateTime.Now;

        // A rate counts as a future revision only when its applicable date falls after today. A
        // date of today or earlier, or no date at all, means the rate takes effect at once.
        bool isFutureRevision = room.RateApplicableDate.HasValue && room.RateApplicableDate.Value.Date > DateTime.Today;

        if (room.Id == 0)
        {
            // For a new room with a future date, the entered rate becomes the pending rate.
            // Today's rate falls back to the category's base rate when that base is above zero.
            // For example, entering 900 with next week's date on a type whose base is 700 stores
            // current 700 and pending 900; with no usable type, the room starts at 900 with 900
            // pending.
            if (isFutureRevision)
            {
                room.PendingRatePerDay = room.CurrentRatePerDay;
                if (room.RoomTypeId > 0)
                {
                    var roomType = await _dbContext.RoomTypes.FindAsync(room.RoomTypeId);
                    if (roomType != null && roomType.BaseRatePerDay > 0)
                    {
                        room.CurrentRatePerDay = roomType.BaseRatePerDay;
                    }
                }
            }
            else
            {
                // An immediate rate needs no schedule, so any pending values the caller supplied
                // are discarded.
                room.PendingRatePerDay = null;
                room.RateApplicableDate = null;
            }
            await _dbContext.Rooms.AddAsync(room);
        }
        else
        {
            // When no room has this Id, no field is changed and the final save writes nothing for
            // this room.
            var existing = await _dbContext.Rooms.FindAsync(room.Id);
            if (existing != null)
            {
                // Rate fields are not copied in this block; they are set below depending on
                // whether the change is scheduled.
                existing.RoomNumber = room.RoomNumber;
                existing.RoomTypeId = room.RoomTypeId;
                existing.DisplayOrder = room.DisplayOrder;
                existing.Floor = room.Floor;
                existing.BlockWing = room.BlockWing;
                existing.BedCapacity = room.BedCapacity;
                existing.IsFunctionHall = room.IsFunctionHall;
                existing.Status = room.Status;
                existing.IsActive = room.IsActive;
                existing.Remarks = room.Remarks;
                existing.UpdatedAt = DateTime.Now;

                if (isFutureRevision)
                {
                    // Preserve existing CurrentRatePerDay and queue the new pending rate
                    var currentEntry = _dbContext.Entry(existing);
                    // The pending rate prefers a positive PendingRatePerDay from the caller and
                    // otherwise uses the CurrentRatePerDay the caller entered. For example,
                    // pending null and current 1200 queues 1200.
                    decimal pendingValue = room.PendingRatePerDay.HasValue && room.PendingRatePerDay.Value > 0
                        ? room.PendingRatePerDay.Value
                        : room.CurrentRatePerDay;
                    
                    // If this context had already changed the tracked row's rate before this call,
                    // the value read from the database is restored, so a scheduled change never
                    // alters today's rate.
                    if (currentEntry.Property(r => r.CurrentRatePerDay).IsModified)
                    {
                        var originalRate = currentEntry.Property(r => r.CurrentRatePerDay).OriginalValue;
                        existing.CurrentRatePerDay = originalRate;
                    }
                    
                    // Queuing replaces any earlier pending rate and date on the row, so only one
                    // revision is held at a time.
                    existing.PendingRatePerDay = pendingValue;
                    existing.RateApplicableDate = room.RateApplicableDate;
                }
                else
                {
                    // Normal immediate update
                    existing.CurrentRatePerDay = room.CurrentRatePerDay;
                    // Clearing the schedule stops an older pending rate from overwriting this
                    // immediate rate later.
                    existing.PendingRatePerDay = null;
                    existing.RateApplicableDate = null;
                }
            }
        }
        await _dbContext.SaveChangesAsync();
        // As with room types, the argument is returned rather than the tracked row.
        return room;
    }

    public async Task<bool> DeleteRoomAsync(int id)
    {
        var room = await _dbContext.Rooms.FindAsync(id);
        // A missing room, or one whose status is Occupied, cannot be deleted and yields false.
        if (room == null || room.Status == RoomStatus.Occupied) return false;

        // Check if room has active check-ins (blocking condition)
        var hasActiveStay = await _dbContext.RoomStays.AnyAsync(s => s.RoomId == id && s.Status == StayBillingStatus.Active);
        if (hasActiveStay) return false;

        // Check if room has ANY historical allocations (check-ins, reservations)
        bool hasHistory = await _dbContext.RoomStays.AnyAsync(s => s.RoomId == id);
        // Reservation allocations and halls are queried only when no stay exists, and the hall
        // query runs only if no allocation is found.
        if (!hasHistory)
        {
            hasHistory = await _dbContext.ReservationRoomAllocations.AnyAsync(a => a.RoomId == id) || await _dbContext.Halls.AnyAsync(h => h.RoomId == id);
        }

        if (hasHistory)
        {
            // Soft delete to satisfy foreign key constraints and preserve financial history!
            room.IsActive = false;
            room.UpdatedAt = DateTime.Now;
        }
        else
        {
            // Safe to permanently remove (no historical receipts or stays)
            _dbContext.Rooms.Remove(room);
        }

        await _dbContext.SaveChangesAsync();
        // True covers both outcomes, soft-disable and physical removal, so the result does not say
        // which one happened.
        return true;
    }

    /// <summary>
    /// Applies the rules of DeleteRoomAsync to a batch and saves once at the end. It returns how
    /// many rooms were removed or disabled, how many were skipped as occupied, and one message per
    /// skipped room.
    /// </summary>
    public async Task<(int DeletedCount, int SkippedOccupied, List<string> Errors)> DeleteSelectedRoomsAsync(IEnumerable<int> roomIds)
    {
        var errors = new List<string>();
        int deleted = 0;
        int skippedOccupied = 0;

        // Duplicate Ids are collapsed so each room is handled once. Ids with no matching room are
        // ignored and appear in none of the counts; for example, [5, 5, 9] with no room 9 handles
        // only room 5.
        var targetIds = roomIds.Distinct().ToList();
        if (!targetIds.Any())
        {
            return (0, 0, errors);
        }

        var roomsToTouch = await _dbContext.Rooms
            .Where(r => targetIds.Contains(r.Id))
            .ToListAsync();

        foreach (var room in roomsToTouch)
        {
            // Either an Occupied status or an active stay marks the room as occupied. Unlike
            // DeleteRoomAsync, the room is skipped with a message instead of failing the whole
            // call.
            if (room.Status == RoomStatus.Occupied || await _dbContext.RoomStays.AnyAsync(s => s.RoomId == room.Id && s.Status == StayBillingStatus.Active))
            {
                skippedOccupied++;
                errors.Add($"Room {room.RoomNumber} is currently occupied and was skipped.");
                continue;
            }

            bool hasHistory = await _dbContext.RoomStays.AnyAsync(s => s.RoomId == room.Id);
            if (!hasHistory)
            {
                hasHistory = await _dbContext.ReservationRoomAllocations.AnyAsync(a => a.RoomId == room.Id) || await _dbContext.Halls.AnyAsync(h => h.RoomId == room.Id);
            }

            // Soft-disabled and physically removed rooms both increase the deleted count.
            if (hasHistory)
            {
                // Soft-disable to preserve historical integrity
                room.IsActive = false;
                room.UpdatedAt = DateTime.Now;
                deleted++;
            }
            else
            {
                // Permanently remove if no history exists
                _dbContext.Rooms.Remove(room);
                deleted++;
            }
        }

        // One save after the loop writes every disable and removal together.
        await _dbContext.SaveChangesAsync();
        return (deleted, skippedOccupied, errors);
    }

    public async Task<(int DeletedCount, int SkippedOccupied, List<string> Errors)> DeleteAllRoomsAsync()
    {
        // Only active rooms are passed on, so rooms disabled earlier are not processed again and
        // are never physically removed by this call.
        var allRoomIds = await _dbContext.Rooms
            .Where(r => r.IsActive)
            .Select(r => r.Id)
            .ToListAsync();

        return await DeleteSelectedRoomsAsync(allRoomIds);
    }

    /// <summary>
    /// Promotes every room rate and shop rent whose applicable date is today or earlier. It returns
    /// how many values actually changed.
    /// </summary>
    public async Task<int> ApplyPendingRateRevisionsAsync()
    {
        int promotedCount = 0;
        var today = DateTime.Today;

        // 1. Promote Rooms
        var dueRooms = await _dbContext.Rooms
            .Where(r => r.RateApplicableDate != null && r.RateApplicableDate.Value.Date <= today)
            .ToListAsync();

        foreach (var room in dueRooms)
        {
            // Only a positive pending rate replaces the current one and is counted. A missing or
            // zero pending rate still has its schedule cleared, so the row is not picked up again.
            if (room.PendingRatePerDay.HasValue && room.PendingRatePerDay.Value > 0)
            {
                room.CurrentRatePerDay = room.PendingRatePerDay.Value;
                promotedCount++;
            }
            room.PendingRatePerDay = null;
            room.RateApplicableDate = null;
            room.UpdatedAt = DateTime.Now;
        }

        // 2. Promote Shops
        var dueShops = await _dbContext.Shops
            .Where(s => s.RentApplicableDate != null && s.RentApplicableDate.Value.Date <= today)
            .ToListAsync();

        foreach (var shop in dueShops)
        {
            // Shops follow the same rule: a positive pending rent becomes MonthlyRent, and the
            // schedule is cleared either way.
            if (shop.PendingMonthlyRent.HasValue && shop.PendingMonthlyRent.Value > 0)
            {
                shop.MonthlyRent = shop.PendingMonthlyRent.Value;
                promotedCount++;
            }
            shop.PendingMonthlyRent = null;
            shop.RentApplicableDate = null;
            shop.UpdatedAt = DateTime.Now;
        }

        // The save is skipped when nothing was due, so the usual call from a read path costs two
        // queries and no write.
        if (dueRooms.Any() || dueShops.Any())
        {
            await _dbContext.SaveChangesAsync();
        }

        return promotedCount;
    }

    /// <summary>
    /// Builds an in-memory workbook with a Rooms sheet for data entry and an Available Categories
    /// reference sheet, and returns it as .xlsx bytes.
    /// </summary>
    public async Task<byte[]> GenerateRoomImportTemplateAsync()
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("Rooms");

        // Header columns
        string[] columns = {
            "Room Number *",
            "Room Type *",
            "Room Index",
            "Floor",
            "Block / Wing",
            "Daily Rate (₹)",
            "Bed Capacity",
            "Remarks"
        };

        // The eight headers match the indexed layout that ImportRoomsFromExcelAsync reads. The
        // third header contains "Index", which is how the importer recognises that Room Index sits
        // in column C.
        for (int i = 0; i < columns.Length; i++)
        {
            var cell = ws.Cell(1, i + 1);
            cell.Value = columns[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(13, 110, 253);
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }

        // Add sample rows using Room Types from database
        var roomTypes = await _dbContext.RoomTypes.Where(rt => rt.IsActive).ToListAsync();
        
        // The first four active room types, in the order the database returns them, supply the
        // sample names, rates and bed counts. Positions without a type use built-in sample values,
        // so a database with two active types yields rows for two real types and two fallback
        // ones.
        var stdNonAc = roomTypes.Count > 0 ? roomTypes[0].Name : "Standard Non-AC";
        var deluxeAc = roomTypes.Count > 1 ? roomTypes[1].Name : "Deluxe AC Room";
        var suiteAc = roomTypes.Count > 2 ? roomTypes[2].Name : "Super Deluxe Family";
        var dormitory = roomTypes.Count > 3 ? roomTypes[3].Name : "Community Dormitory Hall";

        decimal rateStd = roomTypes.Count > 0 ? roomTypes[0].BaseRatePerDay : 350;
        decimal rateDlx = roomTypes.Count > 1 ? roomTypes[1].BaseRatePerDay : 850;
        decimal rateSui = roomTypes.Count > 2 ? roomTypes[2].BaseRatePerDay : 1400;
        decimal rateDorm = roomTypes.Count > 3 ? roomTypes[3].BaseRatePerDay : 2500;

        int capStd = roomTypes.Count > 0 ? roomTypes[0].DefaultBedCapacity : 2;
        int capDlx = roomTypes.Count > 1 ? roomTypes[1].DefaultBedCapacity : 2;
        int capSui = roomTypes.Count > 2 ? roomTypes[2].DefaultBedCapacity : 4;
        int capDorm = roomTypes.Count > 3 ? roomTypes[3].DefaultBedCapacity : 15;

        var sampleRows = new[]
        {
            new { RoomNo = "101", Type = stdNonAc, Index = 1, Floor = "Ground Floor", Block = "Main Block", Rate = rateStd, Beds = capStd, Remarks = "Near reception" },
            new { RoomNo = "102", Type = stdNonAc, Index = 2, Floor = "Ground Floor", Block = "Main Block", Rate = rateStd, Beds = capStd, Remarks = "Garden view" },
            new { RoomNo = "201", Type = deluxeAc, Index = 3, Floor = "1st Floor", Block = "Main Block", Rate = rateDlx, Beds = capDlx, Remarks = "Attached bath with geyser" },
            new { RoomNo = "202", Type = deluxeAc, Index = 4, Floor = "1st Floor", Block = "East Wing", Rate = rateDlx, Beds = capDlx, Remarks = "AC room with balcony" },
            new { RoomNo = "301", Type = suiteAc, Index = 5, Floor = "2nd Floor", Block = "Main Block", Rate = rateSui, Beds = capSui, Remarks = "Family room with 4 beds" },
            new { RoomNo = "D-01", Type = dormitory, Index = 6, Floor = "Ground Floor", Block = "Annexe", Rate = rateDorm, Beds = capDorm, Remarks = "Dormitory with lockers" }
        };

        // Data starts in row 2 because row 1 holds the headers, which the importer skips.
        int currentRow = 2;
        foreach (var sample in sampleRows)
        {
            ws.Cell(currentRow, 1).SetValue(sample.RoomNo);
            ws.Cell(currentRow, 2).SetValue(sample.Type);
            ws.Cell(currentRow, 3).SetValue(sample.Index);
            ws.Cell(currentRow, 4).SetValue(sample.Floor);
            ws.Cell(currentRow, 5).SetValue(sample.Block);
            ws.Cell(currentRow, 6).SetValue(sample.Rate);
            ws.Cell(currentRow, 7).SetValue(sample.Beds);
            ws.Cell(currentRow, 8).SetValue(sample.Remarks);

            // Style row cells
            for (int colIdx = 1; colIdx <= 8; colIdx++)
            {
                ws.Cell(currentRow, colIdx).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                ws.Cell(currentRow, colIdx).Style.Border.OutsideBorderColor = XLColor.LightGray;
            }
            currentRow++;
        }

        ws.Columns().AdjustToContents(12, 40);

        // Add a second sheet for valid categories reference
        var catWs = workbook.Worksheets.Add("Available Categories");
        // These columns follow the order the importer reads from the category sheet: English name,
        // Hindi name, rate, bed capacity.
        catWs.Cell(1, 1).SetValue("Category Name (English)");
        catWs.Cell(1, 2).SetValue("श्रेणी नाम (हिंदी)");
        catWs.Cell(1, 3).SetValue("Default Rate (₹)");
        catWs.Cell(1, 4).SetValue("Default Bed Capacity");

        for (int i = 1; i <= 4; i++)
        {
            var headerCell = catWs.Cell(1, i);
            headerCell.Style.Font.Bold = true;
            headerCell.Style.Fill.BackgroundColor = XLColor.FromArgb(25, 135, 84);
            headerCell.Style.Font.FontColor = XLColor.White;
            headerCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }

        int catRow = 2;
        foreach (var rt in roomTypes)
        {
            catWs.Cell(catRow, 1).SetValue(rt.Name);
            catWs.Cell(catRow, 2).SetValue(rt.NameHindi);
            catWs.Cell(catRow, 3).SetValue(rt.BaseRatePerDay);
            catWs.Cell(catRow, 4).SetValue(rt.DefaultBedCapacity);

            for (int colIdx = 1; colIdx <= 4; colIdx++)
            {
                catWs.Cell(catRow, colIdx).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                catWs.Cell(catRow, colIdx).Style.Border.OutsideBorderColor = XLColor.LightGray;
            }
            catRow++;
        }

        // Add instructions below the categories list
        catRow += 2;
        // Two blank rows separate the category list from the instructions. The heading contains
        // the phrase the importer checks for, and every instruction starts with a digit, so
        // reading this sheet back does not create categories from these lines.
        catWs.Cell(catRow, 1).SetValue("HOW TO USE THIS TEMPLATE (निर्देश):");
        catWs.Cell(catRow, 1).Style.Font.Bold = true;
        // Merging columns A to D lets the long text span the width of the table.
        catWs.Range(catRow, 1, catRow, 4).Merge().Style.Fill.BackgroundColor = XLColor.LightYellow;

        var instructions = new[]
        {
            "1. Room Number is mandatory. Enter your room numbers in column A (e.g. 101, 102, G-01).",
            "2. NEW ROOM CATEGORIES: You can enter ANY custom category name in Column B ('Room Type') or add new rows in this sheet! The system will automatically create and register any new categories.",
            "3. ROOM INDEX (Column C): Sets the custom display order of rooms on the Room Board and all selection lists (1, 2, 3...).",
            "4. Floor & Block/Wing are optional (default to 'Ground Floor' and 'Main Block' if left blank).",
            "5. If 'Daily Rate' or 'Bed Capacity' is left blank (or 0), the system automatically applies the category's standard rate and bed capacity.",
            "6. If a room number already exists, the system safely updates its category, rate, index, and remarks without duplicates.",
            "7. Save this Excel file (.xlsx) and upload it using the 'Upload Rooms from Excel' button in Rooms Master."
        };

        foreach (var inst in instructions)
        {
            catRow++;
            catWs.Cell(catRow, 1).SetValue(inst);
            catWs.Range(catRow, 1, catRow, 4).Merge();
            catWs.Cell(catRow, 1).Style.Font.Italic = true;
        }
        catWs.Columns().AdjustToContents(20, 50);

        // The workbook is saved into a memory stream and copied into a byte array, so nothing is
        // written to disk.
        using var ms = new MemoryStream();
        workbook.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Reads rooms from an uploaded workbook. If a category sheet exists, it creates categories
    /// from it first, then inserts or updates one room per row, keyed by room number. Returns rows
    /// processed, new and updated counts, and errors; errors are filled only when the workbook has
    /// no sheet or no data rows.
    /// </summary>
    public async Task<(int TotalProcessed, int NewCount, int UpdatedCount, List<string> Errors)> ImportRoomsFromExcelAsync(Stream fileStream)
    {
        var errors = new List<string>();
        int newCount = 0;
        int updatedCount = 0;

        using var workbook = new XLWorkbook(fileStream);
        // A sheet named Rooms in any letter case is preferred. Otherwise the first sheet is used,
        // so a single-sheet file works under any sheet name.
        var ws = workbook.Worksheets.FirstOrDefault(w => w.Name.Equals("Rooms", StringComparison.OrdinalIgnoreCase)) ?? workbook.Worksheets.FirstOrDefault();
        
        if (ws == null)
        {
            errors.Add("No worksheets found in the Excel workbook.");
            return (0, 0, 0, errors);
        }

        // All room types, inactive included, are loaded once. This list then serves as the lookup
        // cache for both sheets, and newly created types are appended to it.
        var roomTypes = await _dbContext.RoomTypes.ToListAsync();

        // Process the dedicated "Available Categories" sheet first (if present)
        var catWs = workbook.Worksheets.FirstOrDefault(w => w.Name.Equals("Available Categories", StringComparison.OrdinalIgnoreCase) || 
                                                            w.Name.Equals("Categories", StringComparison.OrdinalIgnoreCase) ||
                                                            w.Name.Equals("Room Types", StringComparison.OrdinalIgnoreCase));
        if (catWs != null)
        {
            // RangeUsed gives null for an empty sheet, and Skip(1) drops the header row.
            var catRows = catWs.RangeUsed()?.RowsUsed()?.Skip(1);
            if (catRows != null)
            {
                foreach (var row in catRows)
                {
                    var catName = row.Cell(1).GetString()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(catName)) continue;

                    // Skip sheet instructions if inadvertently added
                    if (catName.StartsWith("HOW TO USE", StringComparison.OrdinalIgnoreCase) || 
                        catName.Contains("HOW TO USE", StringComparison.OrdinalIgnoreCase) ||
                        catName.Contains("निर्देश", StringComparison.OrdinalIgnoreCase) ||
                        catName.Contains("template", StringComparison.OrdinalIgnoreCase) ||
                        char.IsDigit(catName[0])) continue;

                    // Rate stays 0 unless the cell holds a positive number. Bed capacity stays 2
                    // unless the cell holds a positive whole number.
                    var catHindi = row.Cell(2).GetString()?.Trim() ?? "";
                    decimal rate = 0;
                    if (row.Cell(3).TryGetValue<decimal>(out var r) && r > 0) rate = r;
                    int beds = 2;
                    if (row.Cell(4).TryGetValue<int>(out var b) && b > 0) beds = b;

                    // Matching is case-insensitive against either name, so a row naming an
                    // existing type in Hindi creates nothing. Existing types are never updated
                    // from this sheet.
                    var existing = roomTypes.FirstOrDefault(rt => 
                        rt.Name.Equals(catName, StringComparison.OrdinalIgnoreCase) ||
                        rt.NameHindi.Equals(catName, StringComparison.OrdinalIgnoreCase));

                    if (existing == null)
                    {
                        // A new type without a usable rate gets 500 per day, and a blank Hindi
                        // name copies the English one.
                        var newCat = new RoomType
                        {
                            Name = catName,
                            NameHindi = string.IsNullOrWhiteSpace(catHindi) ? catName : catHindi,
                            BaseRatePerDay = rate > 0 ? rate : 500m,
                            DefaultBedCapacity = beds > 0 ? beds : 2,
                            IsActive = true,
                            Description = "Created from Excel Category Sheet"
                        };
                        // Each new type is saved at once so it has a database Id before any room
                        // row refers to it.
                        await _dbContext.RoomTypes.AddAsync(newCat);
                        await _dbContext.SaveChangesAsync();
                        roomTypes.Add(newCat);
                    }
                }
            }
        }

        // Default fallback category
        var defaultRoomType = roomTypes.FirstOrDefault(rt => rt.IsActive) ?? roomTypes.FirstOrDefault();

        // Pre-fetch existing rooms to avoid N+1 queries
        var existingRooms = await _dbContext.Rooms.ToListAsync();

        // Reads data rows from the room sheet, skipping the header. A sheet with no used range
        // returns the no-data error, and no rooms are changed.
        var rows = ws.RangeUsed()?.RowsUsed()?.Skip(1);
        if (rows == null)
        {
            errors.Add("The uploaded Excel sheet contains no data rows.");
            return (0, 0, 0, errors);
        }

        // Check column structure layout (support both legacy 7-column and new 8-column indexed layout)
        var headerCell3 = ws.Cell(1, 3).GetString()?.Trim() ?? "";
        // The text of header cell C picks the layout. If it contains Index, Order, Seq or the
        // listed Hindi term, the sheet has eight columns with the index in C; otherwise every
        // later field sits one column to the left. For example, "Room Index" selects the indexed
        // layout, while "Floor" puts the rate in column E.
        bool hasIndexCol = headerCell3.Contains("Index", StringComparison.OrdinalIgnoreCase) ||
                           headerCell3.Contains("Order", StringComparison.OrdinalIgnoreCase) ||
                           headerCell3.Contains("अनुक्रम", StringComparison.OrdinalIgnoreCase) ||
                           headerCell3.Contains("Seq", StringComparison.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            var roomNumber = row.Cell(1).GetString()?.Trim() ?? "";
            // Rows without a room number are skipped silently and are not counted.
            if (string.IsNullOrWhiteSpace(roomNumber)) continue;

            var typeName = row.Cell(2).GetString()?.Trim() ?? "";
            // A purely numeric type value, such as 3, is treated as blank, so the row falls
            // through to matching by rate and beds.
            if (int.TryParse(typeName, out _)) typeName = ""; // Prevent mapping index to name

            int roomIndex = 0;
            string floor = "";
            string blockWing = "";
            decimal rate = 0;
            int bedCapacity = 0;
            string remarks = "";

            if (hasIndexCol)
            {
                // Only positive numbers are taken for index, rate and beds. A blank, zero or text
                // cell leaves the value at 0, so defaults are applied further down.
                if (row.Cell(3).TryGetValue<int>(out var idx) && idx > 0) roomIndex = idx;
                floor = row.Cell(4).GetString()?.Trim() ?? "";
                blockWing = row.Cell(5).GetString()?.Trim() ?? "";
                if (row.Cell(6).TryGetValue<decimal>(out var rateVal) && rateVal > 0) rate = rateVal;
                if (row.Cell(7).TryGetValue<int>(out var beds) && beds > 0) bedCapacity = beds;
                remarks = row.Cell(8).GetString()?.Trim() ?? "";
            }
            else
            {
                floor = row.Cell(3).GetString()?.Trim() ?? "";
                blockWing = row.Cell(4).GetString()?.Trim() ?? "";
                if (row.Cell(5).TryGetValue<decimal>(out var rateVal) && rateVal > 0) rate = rateVal;
                if (row.Cell(6).TryGetValue<int>(out var beds) && beds > 0) bedCapacity = beds;
                remarks = row.Cell(7).GetString()?.Trim() ?? "";
            }

            RoomType? resolvedCategory;
            // A named type is resolved in three steps: an exact match on either name, then a
            // substring match in either direction on the English name, then creation of a new
            // type.
            if (!string.IsNullOrWhiteSpace(typeName))
            {
                // Strict or partial match on name strings
                var match = roomTypes.FirstOrDefault(rt => 
                    rt.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase) ||
                    rt.NameHindi.Equals(typeName, StringComparison.OrdinalIgnoreCase));
                
                if (match != null) 
                {
                    resolvedCategory = match;
                }
                else
                {
                    // The first type whose name contains the value, or is contained in it, wins.
                    // So "Deluxe" matches "Deluxe AC Room", and a short value like "AC" takes
                    // whichever type containing those letters comes first in the list.
                    var partialMatch = roomTypes.FirstOrDefault(rt => 
                        rt.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0 || 
                        typeName.IndexOf(rt.Name, StringComparison.OrdinalIgnoreCase) >= 0);
                    
                    if (partialMatch != null) 
                    {
                        resolvedCategory = partialMatch;
                    }
                    else
                    {
                        // Automatically create a brand new room category from the Excel sheet!
                        resolvedCategory = new RoomType
                        {
                            Name = typeName,
                            NameHindi = typeName,
                            BaseRatePerDay = rate > 0 ? rate : 500m,
                            DefaultBedCapacity = bedCapacity > 0 ? bedCapacity : 2,
                            IsActive = true,
                            Description = "Auto-created from Excel Room Import"
                        };
                        // The new type takes the row's rate and beds, or 500 and 2 when they are
                        // zero. The save below also writes any rooms added or changed by earlier
                        // rows, since the same context tracks them.
                        await _dbContext.RoomTypes.AddAsync(resolvedCategory);
                        await _dbContext.SaveChangesAsync(); // Save immediately so new category is registered
                        roomTypes.Add(resolvedCategory); // Add to list cache for subsequent rows
                    }
                }
            }
            else
            {
                // Without a type name, a type with the same base rate and bed capacity is
                // preferred, then one with the same rate, then the default type. The last fallback
                // is an unsaved type whose Id is 0. For example, rate 850 with beds 0 takes the
                // first type priced 850 unless one priced 850 also has capacity 0.
                resolvedCategory = roomTypes.FirstOrDefault(rt => rt.BaseRatePerDay == rate && rt.DefaultBedCapacity == bedCapacity) ?? 
                         roomTypes.FirstOrDefault(rt => rt.BaseRatePerDay == rate) ?? 
                         defaultRoomType ?? new RoomType { Name = "Standard Non-AC", BaseRatePerDay = 250m };
            }

            // Finalize defaults for rate and bed capacity
            if (rate <= 0) rate = resolvedCategory.BaseRatePerDay;
            // Zero values are filled from the resolved type, so a row with a blank rate for a type
            // priced 700 stores 700.
            if (bedCapacity <= 0) bedCapacity = resolvedCategory.DefaultBedCapacity;
            if (string.IsNullOrWhiteSpace(floor)) floor = "Ground Floor";
            if (string.IsNullOrWhiteSpace(blockWing)) blockWing = "Main Block";

            // Detect Function Hall status based on keywords in Category or Remarks
            var combinedText = $"{resolvedCategory.Name} {roomNumber} {remarks}".ToLowerInvariant();
            // Any listed word found in the lower-cased type name, room number or remarks marks the
            // room as a function hall. For example, the template's fallback category "Community
            // Dormitory Hall" contains "hall", so its rooms are flagged.
            bool isFunctionHall = combinedText.Contains("hall") || 
                                  combinedText.Contains("हॉल") || 
                                  combinedText.Contains("parisar") || 
                                  combinedText.Contains("परिसर") || 
                                  combinedText.Contains("banquet") || 
                                  combinedText.Contains("सभागार");

            // Check if room already exists using cached list
            var existing = existingRooms.FirstOrDefault(r => r.RoomNumber.Equals(roomNumber, StringComparison.OrdinalIgnoreCase));

            // The lookup covers inactive rooms too, and an update does not change IsActive, so a
            // soft-disabled room stays hidden after import.
            if (existing != null)
            {
                // Update existing
                existing.RoomTypeId = resolvedCategory.Id;
                // Index, remarks and the function-hall flag are overwritten only when the row
                // supplies them, and the flag can be set here but never cleared. Rate and beds are
                // always replaced, and the new rate applies immediately while any pending revision
                // is left as it was.
                if (roomIndex > 0) existing.DisplayOrder = roomIndex;
                existing.Floor = floor;
                existing.BlockWing = blockWing;
                existing.CurrentRatePerDay = rate;
                existing.BedCapacity = bedCapacity;
                if (isFunctionHall) existing.IsFunctionHall = true;
                if (!string.IsNullOrWhiteSpace(remarks)) existing.Remarks = remarks;
                existing.UpdatedAt = DateTime.Now;
                updatedCount++;
            }
            else
            {
                // Insert new
                var newRoom = new Room
                {
                    RoomNumber = roomNumber,
                    RoomTypeId = resolvedCategory.Id,
                    DisplayOrder = roomIndex,
                    Floor = floor,
                    BlockWing = blockWing,
                    CurrentRatePerDay = rate,
                    BedCapacity = bedCapacity,
                    IsFunctionHall = isFunctionHall,
                    Status = RoomStatus.Vacant,
                    IsActive = true,
                    Remarks = string.IsNullOrWhiteSpace(remarks) ? null : remarks,
                    UpdatedAt = DateTime.Now
                };
                await _dbContext.Rooms.AddAsync(newRoom);
                // Because the new room joins the cache, a room number repeated later in the same
                // sheet updates this room instead of inserting a duplicate, and that later row
                // counts as an update.
                existingRooms.Add(newRoom); // Update cache
                newCount++;
            }
        }

        // Write all room rows to SQLite in a single optimized transaction
        await _dbContext.SaveChangesAsync();

        // The total counts only rows that produced an insert or an update; skipped blank rows are
        // not included.
        return (newCount + updatedCount, newCount, updatedCount, errors);
    }

    // --- Additional Charges Master ---
    public async Task<List<AdditionalChargeMaster>> GetChargesAsync()
    {
        // Returns all charges, inactive ones included, in alphabetical order of name.
        return await _dbContext.AdditionalCharges
            .OrderBy(c => c.ChargeName)
            .ToListAsync();
    }

    public async Task<AdditionalChargeMaster?> GetChargeByIdAsync(int id)
    {
        return await _dbContext.AdditionalCharges.FindAsync(id);
    }

    public async Task<AdditionalChargeMaster> SaveChargeAsync(AdditionalChargeMaster charge)
    {
        // Follows the same insert-or-update pattern as room types: Id zero inserts; otherwise the
        // listed fields are copied onto the stored row if it exists.
        if (charge.Id == 0)
        {
            await _dbContext.AdditionalCharges.AddAsync(charge);
        }
        else
        {
            var existing = await _dbContext.AdditionalCharges.FindAsync(charge.Id);
            if (existing != null)
            {
                existing.ChargeCode = charge.ChargeCode;
                existing.ChargeName = charge.ChargeName;
                existing.ChargeNameHindi = charge.ChargeNameHindi;
                existing.DefaultRate = charge.DefaultRate;
                existing.BillingCycle = charge.BillingCycle;
                existing.IsMandatory = charge.IsMandatory;
                existing.IsActive = charge.IsActive;
                existing.Description = charge.Description;
            }
        }
        await _dbContext.SaveChangesAsync();
        return charge;
    }

    public async Task<bool> DeleteChargeAsync(int id)
    {
        var charge = await _dbContext.AdditionalCharges.FindAsync(id);
        if (charge == null) return false;

        // The row is removed whenever it exists; false means only that the Id was not found.
        _dbContext.AdditionalCharges.Remove(charge);
        await _dbContext.SaveChangesAsync();
        return true;
    }

    // --- Shops / Tenant Master (Universal Lease Management) ---
    public async Task<List<ShopMaster>> GetShopsAsync()
    {
        // Due rent revisions are applied before listing, so MonthlyRent shows the rent in force
        // today.
        await ApplyPendingRateRevisionsAsync();

        var shops = await _dbContext.Shops
            .Where(s => s.IsActive)
            .OrderBy(s => s.ShopNumber)
            .ToListAsync();

        foreach (var shop in shops)
        {
            // Occupancy is corrected on the loaded shops. A blank tenant, or the vacant marker
            // written by CheckOutShopTenantAsync, means vacant. A named tenant on a shop flagged
            // vacant is flagged occupied, unless its remarks contain the lowercase phrase "checked
            // out". These entities are tracked, so the next save on this context writes the
            // corrections; this method does not save them.
            if (string.IsNullOrWhiteSpace(shop.TenantName) || shop.TenantName.Trim() == "[Vacant / खाली]")
            {
                shop.IsOccupied = false;
            }
            else if (!shop.IsOccupied && !string.IsNullOrWhiteSpace(shop.TenantName) && 
                     shop.TenantName.Trim() != "[Vacant / खाली]" &&
                     shop.Remarks?.Contains("checked out") != true)
            {
                shop.IsOccupied = true;
            }
        }

        return shops;
    }

    public async Task<ShopMaster?> GetShopByIdAsync(int id)
    {
        await ApplyPendingRateRevisionsAsync();
        // Unlike GetShopsAsync, no occupancy correction is made here, and inactive shops are
        // returned too.
        return await _dbContext.Shops.FindAsync(id);
    }

    public async Task<ShopMaster> SaveShopAsync(ShopMaster shop)
    {
        shop.UpdatedAt = DateTime.Now;

        // As for rooms, only an applicable date after today makes the rent a scheduled revision.
        bool isFutureRevision = shop.RentApplicableDate.HasValue && shop.RentApplicableDate.Value.Date > DateTime.Today;

        if (shop.Id == 0)
        {
            // A new shop with a future date keeps the entered rent as both MonthlyRent and the
            // pending rent. Rooms differ here, since they fall back to a category rate.
            if (isFutureRevision)
            {
                shop.PendingMonthlyRent = shop.MonthlyRent;
            }
            else
            {
                shop.PendingMonthlyRent = null;
                shop.RentApplicableDate = null;
            }
            await _dbContext.Shops.AddAsync(shop);
        }
        else
        {
            var existing = await _dbContext.Shops.FindAsync(shop.Id);
            if (existing != null)
            {
                // IsOccupied is not copied, so saving a shop never changes its occupancy flag.
                // Rent fields are handled below.
                existing.ShopNumber = shop.ShopNumber;
                existing.ShopName = shop.ShopName;
                existing.ShopNameHindi = shop.ShopNameHindi;
                existing.Location = shop.Location;
                existing.TenantName = shop.TenantName;
                existing.TenantMobile = shop.TenantMobile;
                existing.TenantAadhaarOrId = shop.TenantAadhaarOrId;
                existing.TenantAddress = shop.TenantAddress;
                existing.SecurityDeposit = shop.SecurityDeposit;
                existing.AgreementStartDate = shop.AgreementStartDate;
                existing.AgreementEndDate = shop.AgreementEndDate;
                existing.CurrentOutstandingBalance = shop.CurrentOutstandingBalance;
                existing.IsActive = shop.IsActive;
                existing.Remarks = shop.Remarks;
                existing.UpdatedAt = DateTime.Now;

                if (isFutureRevision)
                {
                    // Preserve existing MonthlyRent and queue the new pending rent
                    var currentEntry = _dbContext.Entry(existing);
                    // The pending rent prefers a positive PendingMonthlyRent and otherwise uses
                    // the entered MonthlyRent.
                    decimal pendingValue = shop.PendingMonthlyRent.HasValue && shop.PendingMonthlyRent.Value > 0
                        ? shop.PendingMonthlyRent.Value
                        : shop.MonthlyRent;
                    
                    // As for rooms, a rent already changed in this context is reset to its stored
                    // value, so only the pending rent moves.
                    if (currentEntry.Property(s => s.MonthlyRent).IsModified)
                    {
                        var originalRent = currentEntry.Property(s => s.MonthlyRent).OriginalValue;
                        existing.MonthlyRent = originalRent;
                    }
                    
                    existing.PendingMonthlyRent = pendingValue;
                    existing.RentApplicableDate = shop.RentApplicableDate;
                }
                else
                {
                    // Normal immediate update
                    existing.MonthlyRent = shop.MonthlyRent;
                    // Clearing the schedule keeps an older pending rent from replacing this rent
                    // later.
                    existing.PendingMonthlyRent = null;
                    existing.RentApplicableDate = null;
                }
            }
        }
        await _dbContext.SaveChangesAsync();
        return shop;
    }

    public async Task<bool> DeleteShopAsync(int id)
    {
        var shop = await _dbContext.Shops.FindAsync(id);
        if (shop == null) return false;

        // The shop row is removed whenever it exists; false means only that the Id was not found.
        _dbContext.Shops.Remove(shop);
        await _dbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Records the current tenancy as a history entry and resets the shop to vacant, saving both in
    /// one call. It throws ArgumentException when the shop Id is unknown.
    /// </summary>
    public async Task<ShopTenantHistory> CheckOutShopTenantAsync(int shopId, DateTime checkOutDate, decimal securityDepositRefunded, string? remarks, string? userName = null)
    {
        var shop = await _dbContext.Shops.FindAsync(shopId);
        if (shop == null) throw new ArgumentException("Shop not found", nameof(shopId));

        // The snapshot is taken before the shop fields are cleared below, so the history keeps the
        // outgoing tenant, rent, deposit and outstanding balance. A negative refund is stored as
        // 0, and a missing user name is recorded as System Administrator.
        var history = new ShopTenantHistory
        {
            ShopId = shopId,
            TenantName = shop.TenantName,
            TenantMobile = shop.TenantMobile,
            TenantAadhaarOrId = shop.TenantAadhaarOrId,
            TenantAddress = shop.TenantAddress,
            MonthlyRent = shop.MonthlyRent,
            SecurityDeposit = shop.SecurityDeposit,
            AgreementStartDate = shop.AgreementStartDate,
            AgreementEndDate = shop.AgreementEndDate,
            CheckOutDate = checkOutDate.Date,
            OutstandingBalanceAtCheckOut = shop.CurrentOutstandingBalance,
            SecurityDepositRefunded = Math.Max(0, securityDepositRefunded),
            CheckOutRemarks = remarks,
            CheckOutByUserName = userName ?? "System Administrator",
            CreatedAt = DateTime.Now
        };

        await _dbContext.ShopTenantHistories.AddAsync(history);

        // Clear the tenant details on the shop unit and mark it as VACANT
        shop.IsOccupied = false;
        // This marker tenant name is the value that GetShopsAsync treats as vacant.
        shop.TenantName = "[Vacant / खाली]";
        shop.TenantMobile = string.Empty;
        shop.TenantAadhaarOrId = string.Empty;
        shop.TenantAddress = string.Empty;
        // The remark contains "checked out", which GetShopsAsync also looks for. It also embeds
        // the previous tenant's name and the check-out date.
        shop.Remarks = $"Previous tenant '{history.TenantName}' checked out on {checkOutDate:dd-MMM-yyyy}. Remarks: {remarks}";
        // Balance and deposit are zeroed after being copied into the history entry. MonthlyRent
        // and any pending rent stay on the shop.
        shop.CurrentOutstandingBalance = 0;
        shop.SecurityDeposit = 0;
        shop.UpdatedAt = DateTime.Now;

        await _dbContext.SaveChangesAsync();
        return history;
    }

    /// <summary>
    /// Installs a new tenant on a shop, first closing the previous tenancy into history if
    /// requested. It throws ArgumentException when the shop is not found.
    /// </summary>
    public async Task<ShopMaster> ReassignShopTenantAsync(
        int shopId, 
        string newTenantName, 
        string? newTenantMobile, 
        string? newTenantAadhaar, 
        string? newTenantAddress, 
        decimal monthlyRent, 
        decimal securityDeposit, 
        DateTime agreementStart, 
        DateTime? agreementEnd, 
        string? remarks,
        bool checkOutOldTenant = true,
        DateTime? checkOutDate = null,
        decimal oldDepositRefunded = 0m,
        string? checkOutRemarks = null,
        string? userName = null)
    {
        var shop = await _dbContext.Shops.FindAsync(shopId);
        if (shop == null) throw new ArgumentException("Shop not found", nameof(shopId));

        // If checking out old tenant, create history entry for completed tenancy
        if (checkOutOldTenant && !string.IsNullOrWhiteSpace(shop.TenantName) && shop.IsOccupied)
        {
            // History is written only when checkOutOldTenant is true, a tenant name exists and the
            // shop is flagged occupied. So a shop already vacated by CheckOutShopTenantAsync gets
            // no second entry. The check-out date defaults to today, and a negative refund becomes
            // 0.
            var history = new ShopTenantHistory
            {
                ShopId = shopId,
                TenantName = shop.TenantName,
                TenantMobile = shop.TenantMobile,
                TenantAadhaarOrId = shop.TenantAadhaarOrId,
                TenantAddress = shop.TenantAddress,
                MonthlyRent = shop.MonthlyRent,
                SecurityDeposit = shop.SecurityDeposit,
                AgreementStartDate = shop.AgreementStartDate,
                AgreementEndDate = shop.AgreementEndDate,
                CheckOutDate = checkOutDate?.Date ?? DateTime.Today,
                OutstandingBalanceAtCheckOut = shop.CurrentOutstandingBalance,
                SecurityDepositRefunded = Math.Max(0, oldDepositRefunded),
                CheckOutRemarks = checkOutRemarks ?? "Tenancy transferred to new tenant",
                CheckOutByUserName = userName ?? "System Administrator",
                CreatedAt = DateTime.Now
            };
            await _dbContext.ShopTenantHistories.AddAsync(history);
        }

        // Update shop unit details for new tenant
        shop.TenantName = newTenantName.Trim();
        // A null mobile or ID becomes an empty string, while a null address stays null.
        shop.TenantMobile = (newTenantMobile ?? string.Empty).Trim();
        shop.TenantAadhaarOrId = (newTenantAadhaar ?? string.Empty).Trim();
        shop.TenantAddress = newTenantAddress?.Trim();
        // A negative rent or deposit is stored as 0.
        shop.MonthlyRent = Math.Max(0, monthlyRent);
        // Any scheduled rent revision is dropped, so it cannot later overwrite the rent agreed
        // with the new tenant.
        shop.PendingMonthlyRent = null;
        shop.RentApplicableDate = null;
        shop.SecurityDeposit = Math.Max(0, securityDeposit);
        shop.AgreementStartDate = agreementStart.Date;
        // Without an end date, the agreement runs one calendar year from the start date.
        shop.AgreementEndDate = agreementEnd?.Date ?? agreementStart.Date.AddYears(1); // default to 1 year from start if unset
        
        // Reset financial tracking for the new renter to a clean slate
        shop.CurrentOutstandingBalance = 0;
        shop.IsOccupied = true;
        // Remarks are replaced, which also removes any checked-out note left by an earlier
        // check-out.
        shop.Remarks = remarks;
        shop.UpdatedAt = DateTime.Now;

        await _dbContext.SaveChangesAsync();
        return shop;
    }

    public async Task<List<ShopTenantHistory>> GetShopTenantHistoryAsync(int shopId)
    {
        // Newest check-outs come first; entries with the same check-out date are ordered by
        // creation time, newest first.
        return await _dbContext.ShopTenantHistories
            .Where(h => h.ShopId == shopId)
            .OrderByDescending(h => h.CheckOutDate)
            .ThenByDescending(h => h.CreatedAt)
            .ToListAsync();
    }

    // --- Global Bulk Rate Updates ---
    public async Task<GlobalRateHistory> ApplyGlobalRateUpdateAsync(string targetType, string adjustmentType, decimal adjustmentValue, int? specificTypeId, string appliedBy, DateTime? applicableDate = null)
    {
        // Returns the log entry it saves. The entry is written even when targetType matches none
        // of the three branches, with zero records and an empty description.
        int recordsAffected = 0;
        string description = "";

        DateTime effDate = applicableDate ?? DateTime.Today;
        // An effective date after today schedules rooms and shops as pending values; today, a past
        // date or no date applies the change at once.
        bool isFuture = effDate.Date > DateTime.Today;

        if (string.Equals(targetType, "Rooms", StringComparison.OrdinalIgnoreCase))
        {
            var roomsQuery = _dbContext.Rooms.AsQueryable().Where(r => r.IsActive);
            
            // A positive type Id limits the room change to that category; null or zero targets
            // every active room.
            if (specificTypeId.HasValue && specificTypeId.Value > 0)
            {
                roomsQuery = roomsQuery.Where(r => r.RoomTypeId == specificTypeId.Value);
            }

            // Query the rooms first so we can iterate and properly save changes via SaveChangesAsync
            var roomsToUpdate = await roomsQuery.ToListAsync();
            foreach (var room in roomsToUpdate)
            {
                // The new rate is computed from today's rate, not from any pending one, then
                // rounded to two decimals and floored at 0. For example, 800 with Percentage 12.5
                // gives 900, a flat -50 gives 750, and Percentage -150 gives 0.
                decimal newRate = CalculateNewRate(room.CurrentRatePerDay, adjustmentType, adjustmentValue);
                decimal finalRate = Math.Max(0, Math.Round(newRate, 2));
                
                if (isFuture)
                {
                    // Scheduling overwrites any pending rate already queued on the room.
                    room.PendingRatePerDay = finalRate;
                    room.RateApplicableDate = effDate.Date;
                }
                else
                {
                    room.CurrentRatePerDay = finalRate;
                    room.PendingRatePerDay = null;
                    room.RateApplicableDate = null;
                }
                
                room.UpdatedAt = DateTime.Now;
                recordsAffected++;
            }

            // Category base rates change only for immediate updates. With no type filter, every
            // room type, inactive ones included, is adjusted.
            if (!isFuture)
            {
                // Also update the base rates of the RoomTypes themselves if applied to a whole category or all
                var typesToUpdate = await _dbContext.RoomTypes.ToListAsync();
                foreach (var rt in typesToUpdate)
                {
                    if (!specificTypeId.HasValue || specificTypeId.Value == 0 || rt.Id == specificTypeId.Value)
                    {
                        decimal newBase = CalculateNewRate(rt.BaseRatePerDay, adjustmentType, adjustmentValue);
                        rt.BaseRatePerDay = Math.Max(0, Math.Round(newBase, 2));
                    }
                }
            }

            string adjString = adjustmentType == "Percentage" ? $"{adjustmentValue}%" : $"₹{adjustmentValue}";
            description = isFuture
                ? $"Scheduled update for {recordsAffected} rooms by {adjString} effective from {effDate:dd/MM/yyyy}"
                : $"Updated {recordsAffected} rooms by {adjString} (Immediate effect)";
        }
        else if (string.Equals(targetType, "Shops", StringComparison.OrdinalIgnoreCase))
        {
            // This always covers all active shops; specificTypeId does not apply to shops.
            var shopsToUpdate = await _dbContext.Shops.Where(s => s.IsActive).ToListAsync();
            foreach (var shop in shopsToUpdate)
            {
                decimal newRent = CalculateNewRate(shop.MonthlyRent, adjustmentType, adjustmentValue);
                decimal finalRent = Math.Max(0, Math.Round(newRent, 2));
                
                if (isFuture)
                {
                    shop.PendingMonthlyRent = finalRent;
                    shop.RentApplicableDate = effDate.Date;
                }
                else
                {
                    shop.MonthlyRent = finalRent;
                    shop.PendingMonthlyRent = null;
                    shop.RentApplicableDate = null;
                }
                
                shop.UpdatedAt = DateTime.Now;
                recordsAffected++;
            }

            string adjString = adjustmentType == "Percentage" ? $"{adjustmentValue}%" : $"₹{adjustmentValue}";
            description = isFuture
                ? $"Scheduled update for {recordsAffected} shops monthly rent by {adjString} effective from {effDate:dd/MM/yyyy}"
                : $"Updated {recordsAffected} shops monthly rent by {adjString} (Immediate effect)";
        }
        else if (string.Equals(targetType, "Charges", StringComparison.OrdinalIgnoreCase))
        {
            // Charges include inactive ones and always change at once. This branch ignores the
            // effective date, which is only recorded in the log.
            var chargesToUpdate = await _dbContext.AdditionalCharges.ToListAsync();
            foreach (var charge in chargesToUpdate)
            {
                decimal newCharge = CalculateNewRate(charge.DefaultRate, adjustmentType, adjustmentValue);
                charge.DefaultRate = Math.Max(0, Math.Round(newCharge, 2));
                recordsAffected++;
            }

            string adjString = adjustmentType == "Percentage" ? $"{adjustmentValue}%" : $"₹{adjustmentValue}";
            description = $"Updated {recordsAffected} additional charges by {adjString}";
        }

        // Record this bulk operation in the rate history log
        var history = new GlobalRateHistory
        {
            AppliedAt = DateTime.Now,
            ApplicableDate = effDate,
            AppliedBy = appliedBy,
            TargetType = targetType,
            AdjustmentType = adjustmentType,
            AdjustmentValue = adjustmentValue,
            RecordsAffected = recordsAffected,
            Description = description
        };

        // One save writes the rate changes and the log entry together.
        await _dbContext.GlobalRateHistories.AddAsync(history);
        await _dbContext.SaveChangesAsync();

        return history;
    }

    public async Task<List<GlobalRateHistory>> GetGlobalRateHistoryAsync()
    {
        // Only the 50 most recent entries by AppliedAt are returned.
        return await _dbContext.GlobalRateHistories
            .OrderByDescending(h => h.AppliedAt)
            .Take(50)
            .ToListAsync();
    }

    /// <summary>
    /// Percentage, in any letter case, adds that percent of the current value; any other adjustment
    /// type adds the value as a flat amount. For example, 1000 at -10 percent gives 900, and 1000
    /// with a flat 150 gives 1150.
    /// </summary>
    private static decimal CalculateNewRate(decimal current, string adjustmentType, decimal value)
    {
        if (string.Equals(adjustmentType, "Percentage", StringComparison.OrdinalIgnoreCase))
        {
            return current + (current * (value / 100m));
        }
        else
        {
            return current + value;
        }
    }
}
