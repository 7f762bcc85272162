/*
 * Serves UI text in English or Hindi from one static table of keyed text pairs, which the static
 * constructor fills once. Every instance shares that table but keeps its own language code, and
 * SetLanguage and the CurrentLanguage setter normalize that code to "en" or "hi". Get, the indexer
 * and GetAllStrings each pick the English or Hindi half of a pair by that code. Get also runs
 * string.Format when arguments are passed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DALRONO.Core.Interfaces;

namespace DALRONO.Services.Localization
{
    /// <summary>
    /// Multi-language localization system providing English/Hindi UI translations.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        // Thread-safe directory storing (EnglishText, HindiText) keyed by identifier
        private static readonly ConcurrentDictionary<string, (string English, string Hindi)> Dictionary = new();
        /// <summary>
        /// Held per instance, unlike the shared table, so two instances can show different
        /// languages at the same time.
        /// </summary>
        private string _currentLanguage = "en";

        public string CurrentLanguage
        {
            get => _currentLanguage;
            // Any value other than a case-insensitive "hi" becomes "en": "HI" gives "hi", while
            // null, "en-US" or "fr" all give "en". Readers can therefore compare against exact
            // lowercase codes.
            set
            {
                // Restrict to supported language codes
                _currentLanguage = string.Equals(value, "hi", StringComparison.OrdinalIgnoreCase) ? "hi" : "en";
            }
        }

        /// <summary>
        /// Runs once, before the first instance is created or any static member is used, so the
        /// table is complete before any lookup.
        /// </summary>
        static LocalizationService()
        {
            InitializeDictionary();
        }

        /// <summary>
        /// Retrieves translated string for the specified key.
        /// If missing, returns the key itself (fail-safe display).
        /// </summary>
        public string Get(string key, params object[] args)
        {
            // This check must come before TryGetValue, which throws on a null key; null or empty
            // keys give an empty string rather than the key.
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            // Lookup is by exact, case-sensitive key: "save" misses the "Save" entry and falls
            // through to returning the key text itself.
            if (Dictionary.TryGetValue(key, out var entry))
            {
                // There is no fallback between languages here, because every entry stores both
                // texts.
                var text = CurrentLanguage == "hi" ? entry.Hindi : entry.English;
                // args is null only when a caller passes null explicitly. With no arguments the
                // text is returned as stored, so any braces in it are left untouched.
                if (args != null && args.Length > 0)
                {
                    // Every formatting exception is caught, for example a {1} placeholder with
                    // only one argument, and the raw text is returned instead. Example: text "Room
                    // {0}" with argument 101 gives "Room 101".
                    try
                    {
                        return string.Format(text, args);
                    }
                    catch
                    {
                        return text;
                    }
                }
                return text;
            }

            // Missing key - fail-safe with key name
            return key;
        }

        /// <summary>
        /// Indexer for quick access.
        /// </summary>
        public string this[string key] => Get(key);

        /// <summary>
        /// Gets all strings matching the currently active culture.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetAllStrings()
        {
            // A new dictionary is built on each call, so a later language change does not alter a
            // dictionary already returned; each key maps to one text in the current language.
            var result = new Dictionary<string, string>();
            foreach (var kvp in Dictionary)
            {
                result[kvp.Key] = CurrentLanguage == "hi" ? kvp.Value.Hindi : kvp.Value.English;
            }
            return result;
        }

        /// <summary>
        /// Sets the application language (e.g., "en" or "hi").
        /// </summary>
        public void SetLanguage(string langCode)
        {
            // Goes through the property setter, so the same normalization applies and an
            // unsupported code silently falls back to English.
            CurrentLanguage = langCode;
        }

        /// <summary>
        /// Uses indexer assignment rather than TryAdd, so a repeated key replaces the earlier pair
        /// instead of throwing; the last Add for a key wins.
        /// </summary>
        private static void Add(string key, string en, string hi)
        {
            Dictionary[key] = (en, hi);
        }

        /// <summary>
        /// Called only from the static constructor. Each call pairs the English and Hindi text
        /// under one key, and these keys are what Get and the indexer accept.
        /// </summary>
        private static void InitializeDictionary()
        {
            // Common Global App Strings
            Add("AppTitle", "Example Guest House, Lakeview", "उदाहरण अतिथि गृह, लेकव्यू");
            // This English value already contains both languages, so English mode shows a
            // bilingual subtitle.
            Add("AppSubtitle", "Management System / प्रबंधन प्रणाली", "प्रबंधन प्रणाली");
            Add("DeveloperBadge", "Developer Protected", "डेवलपर संरक्षित");

            // Main Navigation Menu
            Add("NavDashboard", "Live Dashboard", "लाइव डैशबोर्ड");
            Add("NavGuestReg", "Guest Registration", "यात्री पंजीकरण");
            Add("NavCheckIn", "Check-In / Allotment", "चेक-इन / कमरा आवंटन");
            Add("NavCheckOut", "Check-Out & Settlement", "चेक-आउट व निपटारा");
            Add("NavBookings", "Advance Bookings", "अग्रिम बुकिंग");
            Add("NavHallBookings", "Function & Event Halls", "उत्सव व हॉल बुकिंग");
            Add("NavGovtBookings", "Govt. Bookings", "शासकीय बुकिंग");
            Add("NavReceipts", "Receipts / Collection", "रसीद व आय संग्रह");
            Add("NavPayments", "Payment Vouchers", "भुगतान वाउचर");
            Add("NavShiftHandover", "Shift & Cash Handover", "शिफ्ट व रोकड़ हैंडओवर");
            Add("NavShopRent", "Shop Rent Management", "दुकान किराया प्रबंधन");
            Add("NavMasters", "Master Management", "मास्टर प्रबंधन");
            Add("NavFinancialYear", "Financial Year Master", "वित्तीय वर्ष मास्टर");
            Add("NavAccounts", "Accounting & Tally", "लेखा व टैली मैपिंग");
            Add("NavReports", "Registers & Reports", "रजिस्टर व रिपोर्ट");
            Add("NavStock", "Stock & Inventory", "स्टॉक व सामग्री");
            Add("NavDeveloperConfig", "Developer Settings", "डेवलपर सेटिंग्स");
            Add("NavBackup", "Backup & Restore", "बैकअप व रिस्टोर");

            // Common Form Actions & Buttons
            Add("Save", "Save Record", "सुरक्षित करें");
            Add("Update", "Update", "अपडेट करें");
            Add("Cancel", "Cancel", "रद्द करें");
            Add("Delete", "Delete", "हटाएं");
            Add("Edit", "Edit", "संपादित करें");
            Add("Search", "Search", "खोजें");
            Add("Clear", "Clear", "साफ करें");
            Add("Print", "Print", "प्रिंट निकालें");
            Add("ExportExcel", "Export to Excel", "एक्सेल में डाउनलोड करें");
            Add("ExportPdf", "Export to PDF", "पीडीएफ में डाउनलोड करें");
            Add("Back", "Back", "वापस");
            Add("Confirm", "Confirm", "पुष्टि करें");
            Add("Close", "Close", "बंद करें");
            Add("Refresh", "Refresh", "ताज़ा करें");
            Add("Select", "Select", "चुनें");

            // Room & Occupancy Statuses
            Add("StatusVacant", "Vacant", "खाली");
            Add("StatusOccupied", "Occupied", "भरा हुआ");
            Add("StatusReserved", "Reserved", "आरक्षित");
            Add("StatusCleaning", "Cleaning", "सफाई जारी");
            Add("StatusMaintenance", "Maintenance", "मरम्मत अधीन");

            // Guest KYC & Registration Forms
            Add("GuestName", "Guest Name", "यात्री का नाम");
            Add("FatherHusbandName", "Father's / Husband's Name", "पिता / पति का नाम");
            Add("MobileNumber", "Mobile Number", "मोबाइल नंबर");
            Add("Age", "Age", "आयु");
            Add("Gender", "Gender", "लिंग");
            Add("Male", "Male", "पुरुष");
            Add("Female", "Female", "महिला");
            Add("Child", "Child", "बच्चा");
            Add("Address", "Permanent Address", "स्थाई पता");
            Add("ComingFrom", "Coming From (Origin)", "कहाँ से आ रहे हैं");
            Add("GoingTo", "Going To (Destination)", "कहाँ जा रहे हैं");
            Add("PurposeOfVisit", "Purpose of Visit", "आने का उद्देश्य");
            Add("VehicleNumber", "Vehicle No.", "गाड़ी नंबर");
            Add("LuggageCount", "Luggage Count", "सामान की संख्या");
            Add("IdType", "ID Proof Type", "पहचान पत्र का प्रकार");
            Add("IdNumber", "ID Proof Number", "पहचान पत्र संख्या");
            Add("AadhaarVerification", "Aadhaar / ID Verification", "आधार / आईडी सत्यापन");
            Add("WebcamPhoto", "Capture Photo (Webcam)", "वेबकैम से फोटो लें");
            Add("ScanId", "Scan / Upload ID", "पहचान पत्र स्कैन करें");
            Add("PreviousRegId", "Previous Reg. ID", "पिछला पंजीकरण सं.");
            Add("NewRegId", "Current FY Reg. ID", "वर्तमान वर्ष पंजी. सं.");
            Add("TotalMembers", "Total Members", "कुल सदस्य");
            Add("RoomNumber", "Room No.", "कमरा नं.");
            Add("RoomType", "Room Type", "कमरा प्रकार");
            Add("Floor", "Floor", "मंजिल");
            Add("StayingSince", "Staying Since", "ठहरने का समय");
            Add("ExpectedCheckout", "Expected Checkout", "संभावित प्रस्थान");
            Add("DailyRate", "Daily Rate", "प्रतिदिन किराया");
            Add("AdvancePaid", "Advance Paid", "जमा अग्रिम राशि");
            Add("RoomCharges", "Room Charges", "कमरा प्रभार");
            Add("ExtraCharges", "Extra Charges", "अतिरिक्त प्रभार");
            Add("DamagePenalty", "Damage & Loss Penalty", "नुकसान / टूट-फूट जुर्माना");
            Add("TotalAmount", "Total Amount", "कुल देय राशि");
            Add("NetPayable", "Net Payable", "अंतिम भुगतान राशि");
            Add("RefundAmount", "Refund Amount", "वापसी योग्य राशि");
            Add("DamageRemarks", "Damage Inspection Remarks", "क्षति / टूट-फूट विवरण");

            // Shift & Cash Management
            Add("ShiftLogin", "Start Shift (Opening Balance)", "शिफ्ट प्रारंभ (शुरुआती नकद)");
            Add("ShiftHandover", "End Shift & Cash Handover", "शिफ्ट समाप्ति व नकद हैंडओवर");
            Add("OpeningCash", "Opening Cash Float", "शुरुआती रोकड़");
            Add("TotalCollection", "Total Cash Collection", "कुल नकद वसूली");
            Add("PhysicalCash", "Physical Cash Counted", "वास्तविक गिनी गई रोकड़");
            Add("CashDifference", "Difference (Short/Excess)", "रोकड़ अंतर (कमी/ज्यादती)");

            // FY & Developer Masters
            Add("ActiveFY", "Active Financial Year", "सक्रिय वित्तीय वर्ष");
            Add("DeveloperControlTitle", "Developer System Configuration", "डेवलपर सिस्टम कॉन्फ़िगरेशन");
            Add("DeveloperPasswordPrompt", "Enter Developer Master Password", "डेवलपर मास्टर पासवर्ड दर्ज करें");
            Add("MachineBindingId", "Machine Hardware Fingerprint", "मशीन हार्डवेयर फ़िंगरप्रिंट");
            // This label is display text only; nothing in this service reads or enforces it.
            Add("DatabaseSecurity", "Database Encryption (SQLCipher AES-256)", "डेटाबेस एन्क्रिप्शन (SQLCipher AES-256)");

            // Rate & Infrastructure Masters
            Add("RoomsMaster", "Rooms Master", "कमरा मास्टर");
            Add("RoomTypesMaster", "Room Categories / Types", "कमरा प्रकार / श्रेणियाँ");
            Add("ChargesMaster", "Additional Charges Master", "अतिरिक्त प्रभार मास्टर");
            Add("ShopsMaster", "Shop & Tenant Master", "दुकान व किरायेदार मास्टर");
            Add("GlobalRateUpdation", "Bulk / Global Rate Updation", "एकमुश्त / वैश्विक किराया संशोधन");
            Add("ApplyAdjustment", "Apply Rate Adjustment", "संशोधन लागू करें");
            Add("AdjustmentType", "Adjustment Type", "संशोधन प्रकार");
            Add("Percentage", "Percentage (+/- %)", "प्रतिशत (+/- %)");
            Add("FixedAmount", "Flat Amount (+/- ₹)", "एकमुश्त राशि (+/- ₹)");
            Add("TargetEntity", "Target Category", "लक्षित श्रेणी");

            // Shop Rent Management
            Add("TenantDetails", "Tenant Details", "किरायेदार विवरण");
            Add("MonthlyRent", "Monthly Rent", "मासिक किराया");
            Add("SecurityDeposit", "Security Deposit", "अमानत / धरोहर राशि");
            Add("AgreementPeriod", "Agreement Period", "अनुबंध अवधि");
            Add("BedCapacity", "Bed Capacity", "बिस्तर क्षमता");
        }
    }
}
