/*
 * Renders free-text room remarks in Hindi for display, using a fixed case-insensitive table of
 * English phrases and a word-level fallback. TranslateRemark keeps the Hindi part of
 * slash-separated bilingual text and returns text that is already Devanagari unchanged. Otherwise
 * it uses an exact table entry or splits on the first delimiter found. Pieces without an exact
 * entry go to TranslateKeywords, which substitutes phrases inside the text and uses single words
 * only when no phrase matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DALRONO.Services.Localization
{
    public static class RoomRemarkTranslator
    {
        /// <summary>
        /// Keys compare ignoring case, so "garden view" matches "Garden View"; some spellings, such
        /// as "First Floor" and "1st Floor", share one value.
        /// </summary>
        private static readonly Dictionary<string, string> StandardRemarksMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Garden View", "बगीचा दृश्य" },
            { "Garden & Mountain view", "बगीचा व पर्वत दृश्य" },
            { "Mountain View", "पर्वत दृश्य" },
            { "Private lawn access", "निजी लॉन पहुंच" },
            { "Lawn Facing", "लॉन / बगीचे की ओर" },
            { "Road Facing", "सड़क की ओर" },
            { "Street View", "सड़क दृश्य" },
            { "Front Complex", "मुख्य परिसर की ओर" },
            { "Front Arcade", "मुख्य फ्रंट आर्केड" },
            { "Near Temple", "मंदिर के समीप" },
            { "Temple Facing", "मंदिर की ओर" },
            { "Near Reception", "स्वागत कक्ष के समीप" },
            { "Near Lift", "लिफ्ट के समीप" },
            { "Lift Facing", "लिफ्ट की ओर" },
            { "Lift Access", "लिफ्ट सुविधा युक्त" },
            { "Near Stairs", "सीढ़ियों के समीप" },
            { "Corner Room", "कोने का कमरा" },
            { "Quiet Area", "शांत वातावरण" },
            { "Peaceful Area", "शांत व शांतप्रिय क्षेत्र" },
            { "Annexe Block", "अनेक्सी ब्लॉक" },
            { "Main Block", "मुख्य ब्लॉक" },
            { "Courtyard View", "आंगन दृश्य" },
            { "Ground Floor", "भूतल (निचली मंजिल)" },
            { "First Floor", "प्रथम तल" },
            { "1st Floor", "प्रथम तल" },
            { "Second Floor", "द्वितीय तल" },
            { "2nd Floor", "द्वितीय तल" },
            { "Third Floor", "तृतीय तल" },
            { "3rd Floor", "तृतीय तल" },
            { "Attached Bath", "संलग्न स्नानघर / शौचालय" },
            { "Attached Bathroom", "संलग्न शौचालय व स्नानघर" },
            { "Attach Bath", "संलग्न स्नानघर" },
            { "Common Bath", "साझा स्नानघर" },
            { "Common Toilet", "साझा शौचालय" },
            { "Western Toilet", "वेस्टर्न टॉयलेट" },
            { "Western WC", "वेस्टर्न कमोड" },
            { "Indian Toilet", "भारतीय शौचालय" },
            { "Hot Water Geyser", "गीज़र (गर्म पानी)" },
            { "Geyser Available", "गीज़र की सुविधा" },
            { "Geyser Included", "गीज़र सहित" },
            { "VIP Suite", "वीआईपी सुइट (विशिष्ट कक्ष)" },
            { "VIP Room", "वीआईपी कक्ष" },
            { "Deluxe Room", "डीलक्स कमरा" },
            { "Super Deluxe", "सुपर डीलक्स" },
            { "Family Suite", "पारिवारिक सुइट" },
            { "Dormitory Hall", "सामूहिक डॉर्मिटरी हॉल" },
            { "Double Bed", "डबल बेड (दोहरा पलंग)" },
            { "Single Bed", "एकल बेड (सिंगल पलंग)" },
            { "Triple Bed", "ट्रिपल बेड (3 पलंग)" },
            { "Four Bed", "चार बेड (4 पलंग)" },
            { "Extra Mattress Available", "अतिरिक्त गद्दे की सुविधा" },
            { "Spacious Room", "विशाल व खुला कमरा" },
            { "Spacious", "विशाल कमरा" },
            { "Big Room", "बड़ा कमरा" },
            { "Balcony", "बालकनी युक्त" },
            { "Balcony View", "बालकनी / छज्जा दृश्य" },
            { "With Balcony", "बालकनी सहित" },
            { "Airy & Ventilated", "हवादार व खुला" },
            { "Ventilated", "हवादार कमरा" },
            { "Cross Ventilation", "खुला व हवादार" },
            { "Sunny Room", "धूप युक्त कमरा" },
            { "Clean & Ready", "स्वच्छ व आवंटन हेतु तैयार" },
            { "Standard Room", "सामान्य कमरा" },
            { "Economy Room", "किफायती कमरा" },
            { "Air Conditioned", "वातानुकूलित (एसी)" },
            { "Non Air Conditioned", "बिना एसी (कूलर/पंखा)" },
            { "Fan Only", "केवल पंखा" },
            { "Cooler Available", "कूलर उपलब्ध" },
            { "With TV", "टीवी सहित" },
            { "Without TV", "बिना टीवी" },
            { "TV & AC", "टीवी व एसी युक्त" },
            { "No Smoking", "धूम्रपान निषेध" },
            { "Senior Citizen Friendly", "वरिष्ठ नागरिकों हेतु सुगम" },
            { "Wheelchair Accessible", "व्हीलचेयर सुगम" }
        };

        /// <summary>
        /// Matches any character in the Unicode Devanagari block U+0900–U+097F, which is how the
        /// code decides that text is already Hindi.
        /// </summary>
        private static readonly Regex DevanagariRegex = new Regex(@"[\u0900-\u097F]", RegexOptions.Compiled);

        public static string TranslateRemark(string? remark)
        {
            if (string.IsNullOrWhiteSpace(remark)) return string.Empty;

            var rawText = remark.Trim();

            // 1. Check if slash separated bilingual input exists (e.g. "Garden View / बगीचा दृश्य")
            if (rawText.Contains('/') && DevanagariRegex.IsMatch(rawText))
            {
                // The first part containing Devanagari is returned whole, so with several Hindi
                // parts only the leftmost is kept and the English parts are dropped.
                var parts = rawText.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var part in parts)
                {
                    if (DevanagariRegex.IsMatch(part)) return part;
                }
                return rawText;
            }

            // Devanagari text without a slash is treated as already translated and returned
            // trimmed but otherwise unchanged.
            if (DevanagariRegex.IsMatch(rawText)) return rawText;

            // 2. Exact match check
            if (StandardRemarksMap.TryGetValue(rawText, out var hiExact)) return hiExact;

            // 3. Comma / delimiters split translation
            var delimiters = new[] { ",", ";", "+", " and ", " & " };
            // Delimiters are tried in this order and only the first one present is used: "Corner
            // Room, Near Lift; Quiet Area" splits on "," alone, so "Near Lift; Quiet Area" goes to
            // TranslateKeywords as one piece.
            foreach (var d in delimiters)
            {
                if (rawText.Contains(d, StringComparison.OrdinalIgnoreCase))
                {
                    var items = rawText.Split(new[] { d }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var translatedItems = new List<string>();
                    foreach (var item in items)
                    {
                        // Pieces without an exact entry go through keyword substitution and may
                        // stay partly or wholly English.
                        if (StandardRemarksMap.TryGetValue(item, out var hiItem))
                        {
                            translatedItems.Add(hiItem);
                        }
                        else
                        {
                            translatedItems.Add(TranslateKeywords(item));
                        }
                    }
                    // Pieces split on " and " or " & " are rejoined with " व ", while ",", ";" and
                    // "+" pieces are all rejoined with ", ". For example, "Corner Room & Quiet
                    // Area" gives the two table values joined by " व ".
                    return string.Join(d.Trim() == "&" || d.Trim() == "and" ? " व " : ", ", translatedItems);
                }
            }

            // 4. Contextual keyword translation
            return TranslateKeywords(rawText);
        }

        /// <summary>
        /// Works in two passes: phrase substitution from the table, then single-word substitution
        /// only if the phrase pass changed nothing.
        /// </summary>
        private static string TranslateKeywords(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;

            if (StandardRemarksMap.TryGetValue(input, out var exact)) return exact;

            var result = input;
            // Replace keys case-insensitively, longest first
            foreach (var kvp in StandardRemarksMap.OrderByDescending(k => k.Key.Length))
            {
                // Longer keys go first, so "Balcony View" is replaced as one phrase before
                // "Balcony" can take part of it, and text already made Hindi no longer matches
                // shorter English keys. Regex.Escape makes each key match literally, and the
                // Contains test skips the regex for keys that are absent.
                if (result.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
                {
                    result = Regex.Replace(result, Regex.Escape(kvp.Key), kvp.Value, RegexOptions.IgnoreCase);
                }
            }

            // The comparison is against the whole original string, so one phrase match anywhere
            // turns off the word fallback: "Near Lift Large" keeps "Large" in English.
            if (result == input)
            {
                var generics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    {"Garden", "बगीचा"}, {"Mountain", "पर्वत"}, {"View", "दृश्य"},
                    {"Room", "कमरा"}, {"Suite", "सुइट"}, {"Bed", "बेड"}, {"Beds", "बेड"},
                    {"Bath", "स्नानघर"}, {"Floor", "तल"}, {"Ground", "भूतल"},
                    {"First", "प्रथम"}, {"Second", "द्वितीय"}, {"Third", "तृतीय"},
                    {"Near", "के पास"}, {"Lift", "लिफ्ट"}, {"Lawn", "लॉन"},
                    {"Facing", "की ओर"}, {"Quiet", "शांत"}, {"Clean", "स्वच्छ"},
                    {"Large", "विशाल"}, {"Small", "छोटा"}, {"VIP", "वीआईपी"},
                    {"Air", "हवादार"}, {"Road", "सड़क"}
                };
                foreach (var kvp in generics)
                {
                    // The \b word boundaries stop a key from matching inside a longer word, so
                    // "Bed" leaves "Beds" alone, and "Beds" has its own entry. Words are replaced
                    // in place, so English word order is kept and words without an entry stay in
                    // English.
                    result = Regex.Replace(result, @"\b" + kvp.Key + @"\b", kvp.Value, RegexOptions.IgnoreCase);
                }
            }
            return result;
        }
    }
}
