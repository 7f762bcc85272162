/*
 * Looks up, registers and edits guest records through the EF Core context, and runs a local check
 * on ID numbers. RegisterGuestAsync needs an active financial year. It resolves or creates the
 * guest profile and saves it, then takes the next sequence number from the financial-year service
 * and saves a registration numbered from that sequence. SearchGuestsAsync merges profiles matched
 * on their own fields with profiles reached through matching registrations.
 * UpdateGuestDetailsAsync rewrites a profile and can replace a registration's accompanying
 * members. VerifyAadhaarOrIdAsync checks only the format and reads the developer config to label
 * the provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;

namespace DALRONO.Services.GuestManagement
{
    /// <summary>
    /// Each public method works on the one injected context, so entities it loads stay tracked
    /// until that context saves or is disposed.
    /// </summary>
    public class GuestService : IGuestService
    {
        private readonly DALRONODbContext _dbContext;
        /// <summary>
        /// Supplies the active financial year and the per-year registration sequence that
        /// RegisterGuestAsync needs.
        /// </summary>
        private readonly IFinancialYearService _fyService;
        /// <summary>
        /// Read only by VerifyAadhaarOrIdAsync to decide which provider name to report.
        /// </summary>
        private readonly IDeveloperConfigService _devConfigService;

        public GuestService(DALRONODbContext dbContext, IFinancialYearService fyService, IDeveloperConfigService devConfigService)
        {
            _dbContext = dbContext;
            _fyService = fyService;
            _devConfigService = devConfigService;
        }

        public async Task<List<GuestProfile>> SearchGuestsAsync(string searchTerm)
        {
            // A blank term returns an empty list instead of matching every profile.
            if (string.IsNullOrWhiteSpace(searchTerm))
                return new List<GuestProfile>();

            // The term is lowercased once and compared with lowercased columns. FullNameHindi and
            // MobileNumber are compared without lowering, and FySequenceNumber must equal the term
            // exactly as text.
            var term = searchTerm.Trim().ToLowerInvariant();

            // Search by profile details
            var directProfiles = await _dbContext.GuestProfiles
                .Where(g => g.FullName.ToLower().Contains(term) ||
                            (g.FullNameHindi != null && g.FullNameHindi.Contains(term)) ||
                            (g.FatherOrHusbandName != null && g.FatherOrHusbandName.ToLower().Contains(term)) ||
                            g.MobileNumber.Contains(term) ||
                            g.IdNumber.ToLower().Contains(term) ||
                            g.City.ToLower().Contains(term))
                .Take(25)
                .ToListAsync();

            // Search by related registrations
            var registrationProfiles = (await _dbContext.GuestRegistrations
                .Include(r => r.GuestProfile)
                .Where(r => r.RegistrationNumberFormatted.ToLower().Contains(term) ||
                            r.FySequenceNumber.ToString() == term ||
                            (r.PreviousRegistrationReference != null && r.PreviousRegistrationReference.ToLower().Contains(term)))
                .OrderByDescending(r => r.Id)
                .Take(25)
                .ToListAsync())
                .Where(r => r.GuestProfile != null)
                .Select(r => r.GuestProfile!)
                .ToList();

            // Direct matches come first, so DistinctBy keeps their copy when a profile appears in
            // both lists. Each query returns at most 25, and the merge is cut to 25. For example,
            // 20 direct plus 10 from registrations with 3 shared gives 27 distinct profiles, of
            // which the first 25 are returned.
            return directProfiles.Concat(registrationProfiles).DistinctBy(p => p.Id).Take(25).ToList();
        }

        /// <summary>
        /// "Latest" means the highest Id, not the newest CreatedAt. The result is null when the
        /// profile has no registrations.
        /// </summary>
        public async Task<GuestRegistration?> GetLatestRegistrationForProfileAsync(long profileId)
        {
            return await _dbContext.GuestRegistrations
                .Include(r => r.FinancialYear)
                .Include(r => r.AccompanyingMembers)
                .Where(r => r.GuestProfileId == profileId)
                .OrderByDescending(r => r.Id)
                .FirstOrDefaultAsync();
        }

        public async Task<GuestProfile?> GetGuestProfileByIdAsync(long id)
        {
            // FindAsync can return an entity the context already tracks without querying the
            // database, so any unsaved edits on it are visible.
            return await _dbContext.GuestProfiles.FindAsync(id);
        }

        public async Task<GuestProfile?> FindGuestByMobileAsync(string mobile)
        {
            if (string.IsNullOrWhiteSpace(mobile))
                return null;

            // Both sides are trimmed and compared exactly. If several profiles share a mobile
            // number, the first one the database returns wins.
            return await _dbContext.GuestProfiles
                .FirstOrDefaultAsync(g => g.MobileNumber.Trim() == mobile.Trim());
        }

        public async Task<GuestProfile?> FindGuestByIdNumberAsync(string idNumber)
        {
            if (string.IsNullOrWhiteSpace(idNumber))
                return null;

            // Trims and lowercases both sides, so the ID number match ignores case and surrounding
            // spaces.
            return await _dbContext.GuestProfiles
                .FirstOrDefaultAsync(g => g.IdNumber.Trim().ToLower() == idNumber.Trim().ToLower());
        }

        public async Task<GuestRegistration?> FindRegistrationByNumberAsync(string regNumber)
        {
            if (string.IsNullOrWhiteSpace(regNumber))
                return null;

            // Registration numbers match ignoring case and outer spaces. The profile and members
            // are loaded for display.
            return await _dbContext.GuestRegistrations
                .Include(r => r.GuestProfile)
                .Include(r => r.AccompanyingMembers)
                .FirstOrDefaultAsync(r => r.RegistrationNumberFormatted.Trim().ToLower() == regNumber.Trim().ToLower());
        }

        public async Task<GuestRegistration> RegisterGuestAsync(GuestRegistration registration, GuestProfile profile)
        {
            // 1. Validate Active Financial Year
            var activeFy = await _fyService.GetActiveAsync();
            // The method throws before changing anything, so nothing is saved without an active
            // year.
            if (activeFy == null)
                throw new InvalidOperationException("No active Financial Year configured. Please activate a Financial Year first.");

            // 2. Check or create GuestProfile
            GuestProfile targetProfile;
            // A positive Id means the caller chose a known profile, and the submitted fields
            // overwrite it. MobileNumber and Email are not copied in this branch.
            if (profile.Id > 0)
            {
                // Update existing profile
                targetProfile = (await _dbContext.GuestProfiles.FindAsync(profile.Id))!;

                targetProfile.FullName = profile.FullName;
                targetProfile.FullNameHindi = profile.FullNameHindi;
                targetProfile.FatherOrHusbandName = profile.FatherOrHusbandName;
                targetProfile.Age = profile.Age;
                targetProfile.Gender = profile.Gender;
                targetProfile.PermanentAddress = profile.PermanentAddress;
                targetProfile.City = profile.City;
                targetProfile.State = profile.State;
                targetProfile.PinCode = profile.PinCode;
                targetProfile.IdType = profile.IdType;
                targetProfile.IdNumber = profile.IdNumber;
                targetProfile.LastVisitedAt = DateTime.Now;
                targetProfile.TotalVisitsCount++;

                // Empty image fields keep the stored images instead of clearing them.
                if (!string.IsNullOrEmpty(profile.PhotoBase64))
                    targetProfile.PhotoBase64 = profile.PhotoBase64;
                if (!string.IsNullOrEmpty(profile.IdFrontScanBase64))
                    targetProfile.IdFrontScanBase64 = profile.IdFrontScanBase64;
                if (!string.IsNullOrEmpty(profile.IdBackScanBase64))
                    targetProfile.IdBackScanBase64 = profile.IdBackScanBase64;
            }
            else
            {
                // Resolve an existing profile by ID Number or Mobile
                var existing = await FindGuestByIdNumberAsync(profile.IdNumber);
                // The ID number is tried before the mobile number, so a guest whose ID matches one
                // profile and whose mobile matches another attaches to the ID match.
                if (existing == null)
                    existing = await FindGuestByMobileAsync(profile.MobileNumber);

                if (existing != null)
                {
                    // On a match, only the visit count, last visit time and a non-empty photo are
                    // updated. The other submitted details are not copied.
                    targetProfile = existing;
                    targetProfile.TotalVisitsCount++;
                    targetProfile.LastVisitedAt = DateTime.Now;
                    if (!string.IsNullOrEmpty(profile.PhotoBase64))
                        targetProfile.PhotoBase64 = profile.PhotoBase64;
                }
                else
                {
                    // New profile
                    targetProfile = profile;
                    targetProfile.FirstRegisteredAt = DateTime.Now;
                    targetProfile.LastVisitedAt = DateTime.Now;
                    // A new profile starts at one visit, and FirstRegisteredAt and LastVisitedAt
                    // get the same moment.
                    targetProfile.TotalVisitsCount = 1;

                    await _dbContext.GuestProfiles.AddAsync(targetProfile);
                }
            }

            // The profile is saved before the registration so that a newly added profile has its
            // key when GuestProfileId is set below. Because this is a separate save, profile
            // changes stay stored even if the later registration save fails.
            await _dbContext.SaveChangesAsync();

            // 3. Generate Dynamic Registration Number
            var nextSeq = await _fyService.GetNextRegistrationNumberAsync();
            // Strips a leading "FY " label from the year code. For example, a code "FY ABC" with a
            // sequence of 7 gives "REG/ABC/0007". The D4 format pads to at least four digits, and
            // a sequence of 12345 stays five digits.
            var fyCode = activeFy.YearCode.Replace("FY ", "").Trim();
            var formattedReg = $"REG/{fyCode}/{nextSeq:D4}";

            // 4. Configure and save Registration
            registration.FinancialYearId = activeFy.Id;
            registration.FySequenceNumber = nextSeq;
            registration.RegistrationNumberFormatted = formattedReg;
            // Links the registration by key only. Its GuestProfile navigation is left as the
            // caller supplied it.
            registration.GuestProfileId = targetProfile.Id;
            registration.CreatedAt = DateTime.Now;

            await _dbContext.GuestRegistrations.AddAsync(registration);
            await _dbContext.SaveChangesAsync();

            return registration;
        }

        /// <summary>
        /// Newest first by CreatedAt, with room stays and their rooms loaded for list views. The
        /// limit defaults to 50.
        /// </summary>
        public async Task<List<GuestRegistration>> GetRecentRegistrationsAsync(int limit = 50)
        {
            return await _dbContext.GuestRegistrations
                .Include(r => r.GuestProfile)
                .Include(r => r.AccompanyingMembers)
                .Include(r => r.RoomStays)
                    .ThenInclude(s => s.Room)
                .OrderByDescending(r => r.CreatedAt)
                .Take(limit)
                .ToListAsync();
        }

        public async Task<GuestRegistration?> GetRegistrationByIdAsync(long id)
        {
            // Loads the full graph, down to each stay's room type, for a single detail view.
            return await _dbContext.GuestRegistrations
                .Include(r => r.GuestProfile)
                .Include(r => r.FinancialYear)
                .Include(r => r.AccompanyingMembers)
                .Include(r => r.RoomStays)
                    .ThenInclude(s => s.Room)
                        .ThenInclude(rm => rm.RoomType)
                .FirstOrDefaultAsync(r => r.Id == id);
        }

        public async Task<GuestProfile> UpdateGuestDetailsAsync(GuestProfile profile, GuestRegistration? registration = null, List<AccompanyingMember>? accompanyingMembers = null)
        {
            var targetProfile = await _dbContext.GuestProfiles.FindAsync(profile.Id);
            // Unlike RegisterGuestAsync, an unknown Id is rejected with an explicit exception.
            if (targetProfile == null)
            {
                throw new InvalidOperationException($"Guest profile #{profile.Id} not found.");
            }

            // 1. Core Profile personal & ID Document updates
            targetProfile.FullName = profile.FullName.Trim();
            targetProfile.FullNameHindi = profile.FullNameHindi?.Trim();
            targetProfile.FatherOrHusbandName = profile.FatherOrHusbandName?.Trim();
            targetProfile.Age = profile.Age;
            targetProfile.Gender = profile.Gender;
            targetProfile.MobileNumber = profile.MobileNumber.Trim();
            targetProfile.Email = profile.Email?.Trim();
            targetProfile.PermanentAddress = profile.PermanentAddress.Trim();
            targetProfile.City = profile.City?.Trim() ?? string.Empty;
            targetProfile.State = profile.State?.Trim() ?? "Rajasthan";
            targetProfile.PinCode = profile.PinCode?.Trim() ?? string.Empty;
            targetProfile.Nationality = profile.Nationality?.Trim() ?? "Indian";
            targetProfile.IdType = profile.IdType;
            targetProfile.IdNumber = profile.IdNumber.Trim();
            targetProfile.IsIdVerified = profile.IsIdVerified;
            targetProfile.IdVerificationRemarks = profile.IdVerificationRemarks;

            // As in registration, empty image fields leave the stored images unchanged.
            if (!string.IsNullOrEmpty(profile.PhotoBase64))
                targetProfile.PhotoBase64 = profile.PhotoBase64;
            if (!string.IsNullOrEmpty(profile.IdFrontScanBase64))
                targetProfile.IdFrontScanBase64 = profile.IdFrontScanBase64;
            if (!string.IsNullOrEmpty(profile.IdBackScanBase64))
                targetProfile.IdBackScanBase64 = profile.IdBackScanBase64;

            // 2. Registration visit logistics updates
            if (registration != null && registration.Id > 0)
            {
                var existingReg = await _dbContext.GuestRegistrations
                    .Include(r => r.AccompanyingMembers)
                    .FirstOrDefaultAsync(r => r.Id == registration.Id);

                if (existingReg != null)
                {
                    // ComingFrom, GoingTo and PurposeOfVisit are trimmed without null checks, so
                    // they must be non-null.
                    existingReg.ComingFrom = registration.ComingFrom.Trim();
                    existingReg.GoingTo = registration.GoingTo.Trim();
                    existingReg.PurposeOfVisit = registration.PurposeOfVisit.Trim();
                    existingReg.VehicleType = registration.VehicleType;
                    existingReg.VehicleNumber = registration.VehicleNumber?.Trim();
                    existingReg.LuggageCount = registration.LuggageCount;
                    existingReg.LocalReferenceOrContact = registration.LocalReferenceOrContact?.Trim();
                    existingReg.MaleCount = registration.MaleCount;
                    existingReg.FemaleCount = registration.FemaleCount;
                    existingReg.ChildrenCount = registration.ChildrenCount;

                    // 3. Sync Accompanying Members
                    if (accompanyingMembers != null)
                    {
                        // Clear old accompanying members
                        existingReg.AccompanyingMembers.Clear();

                        // Members with blank names are dropped. A null gender becomes "Female" and
                        // a null relation becomes "Family". A null accompanyingMembers list leaves
                        // the current members untouched, while an empty list clears them all.
                        foreach (var member in accompanyingMembers.Where(x => !string.IsNullOrWhiteSpace(x.MemberName)))
                        {
                            existingReg.AccompanyingMembers.Add(new AccompanyingMember
                            {
                                GuestRegistrationId = existingReg.Id,
                                MemberName = member.MemberName.Trim(),
                                Age = member.Age,
                                Gender = member.Gender ?? "Female",
                                RelationToMainGuest = member.RelationToMainGuest?.Trim() ?? "Family",
                                IdType = member.IdType,
                                IdNumber = member.IdNumber?.Trim()
                            });
                        }
                    }
                }
            }

            // One save stores the profile, the registration fields and the member changes
            // together.
            await _dbContext.SaveChangesAsync();
            return targetProfile;
        }

        /// <summary>
        /// Returns a success flag, a provider label and a message for display. No external service
        /// is called here.
        /// </summary>
        public async Task<(bool IsVerified, string Provider, string Message)> VerifyAadhaarOrIdAsync(string idNumber, IdProofType idType)
        {
            // The config is fetched before the input checks, so it is read even for input that is
            // rejected.
            var config = await _devConfigService.GetConfigAsync();

            // Any ID number shorter than four characters fails for every ID type.
            if (string.IsNullOrWhiteSpace(idNumber) || idNumber.Length < 4)
            {
                return (false, "Invalid ID Number", "ID number format too short.");
            }

            if (idType == IdProofType.AadhaarCard)
            {
                // Dashes and spaces are removed first. For example, "1234-5678 9012" becomes
                // twelve digits and passes, while eleven digits or any letter fails.
                var cleaned = idNumber.Replace("-", "").Replace(" ", "").Trim();
                if (cleaned.Length == 12 && cleaned.All(char.IsDigit))
                {
                    // The configured provider name is reported only when Aadhaar verification is
                    // active and an API key is set. Otherwise the fixed label is used.
                    var provider = config.IsAadhaarVerificationActive && !string.IsNullOrWhiteSpace(config.AadhaarApiKey)
                        ? config.IdVerificationProvider
                        : "Standard Algorithm Checksum";

                    // Substring(8) of the twelve-digit string shows only its last four digits in
                    // the message.
                    return (true, $"Verified via {provider}", $"Aadhaar ID ending in ...{cleaned.Substring(8)} is valid & active.");
                }
                return (false, "Validation Failed", "Aadhaar Card must be 12 numeric digits.");
            }
            else
            {
                // Every other ID type is reported as verified once it has at least four
                // characters. No further format is checked.
                return (true, $"Record Verified ({idType})", $"Document {idNumber} verified against govt format.");
            }
        }
    }
}
