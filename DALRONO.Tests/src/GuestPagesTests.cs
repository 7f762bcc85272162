/*
 * Drives guest registration, search, edit, ajax lookups, ID verification and scanner endpoints
 * through a browser client on a fresh WebTestHost per test. Form builds one full registration form
 * that each test copies or tweaks, and Register posts it, asserts a redirect and returns its
 * target. Tests then check the rendered HTML or JSON text and read registrations and profiles back
 * through host.Db.
 */
using System.Net;
using Xunit;

namespace DALRONO.Tests
{
    public class GuestPagesTests
    {
        /// <summary>
        /// One image data URI reused for the photo and both ID scan fields.
        /// </summary>
        private const string Img = "data:image/png;base64,iVBORw0KGgo=";

        /// <summary>
        /// profileId defaults to 0 and is posted as ProfileId; member row 1 has a blank name and is
        /// dropped on save, so a registration from this form keeps two companions.
        /// </summary>
        private static Dictionary<string, string> Form(string mobile, string idNumber, long profileId = 0) => new()
        {
            ["ProfileId"] = profileId.ToString(), ["FullName"] = "Suresh Meena", ["FatherOrHusbandName"] = "Ram Kishan", ["Age"] = "44", ["Gender"] = "Male",
            ["MobileNumber"] = mobile, ["PermanentAddress"] = "Ward 7", ["City"] = "Dausa", ["State"] = "Rajasthan", ["IdType"] = "1", ["IdNumber"] = idNumber,
            ["PhotoBase64"] = Img, ["IdFrontScanBase64"] = Img, ["IdBackScanBase64"] = Img, ["ComingFrom"] = "Dausa", ["GoingTo"] = "Alwar",
            ["PurposeOfVisit"] = "Medical", ["VehicleType"] = "Four-Wheeler", ["VehicleNumber"] = "RJ29-CA-4321", ["MaleCount"] = "2",
            ["AccompanyingMembers[0].MemberName"] = "Kamla Devi", ["AccompanyingMembers[0].Relation"] = "Wife",
            ["AccompanyingMembers[1].MemberName"] = " ", ["AccompanyingMembers[1].Age"] = "25", // a blank row is dropped
            ["AccompanyingMembers[2].MemberName"] = "Rohit", ["AccompanyingMembers[2].Gender"] = "Male",
        };

        private static async Task<string> Register(HttpClient client, Dictionary<string, string> form, string page = "/Guest/Register")
        {
            var response = await WebTestHost.PostForm(client, page, "/Guest/Register", form);
            // Asserts a 302 Redirect; OriginalString keeps the relative Location exactly as the
            // server sent it.
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return response.Headers.Location!.OriginalString;
        }

        [Fact]
        public async Task Register_With_Companions_And_Vehicle_Then_Returning_Visits_Reuse_The_Profile()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            var details = await Register(client, Form("9414012345", "567812349012"));
            // Single() confirms that one registration was created; the projection pulls the member
            // names in saved order.
            var reg = host.Db(db => db.GuestRegistrations.OrderBy(r => r.Id).Select(r => new { r.Id, r.RegistrationNumberFormatted, r.GuestProfileId, r.VehicleNumber, Members = r.AccompanyingMembers.Select(m => m.MemberName).ToList() }).Single());
            // The registration number embeds the active financial year's code without its "FY "
            // prefix, so the first one reads REG/<year>/0001.
            var fy = host.Db(db => db.FinancialYears.Single(f => f.IsActive).YearCode).Replace("FY ", "");
            Assert.Equal($"/Guest/Details/{reg.Id}", details);
            Assert.Equal($"REG/{fy}/0001", reg.RegistrationNumberFormatted);
            Assert.Equal(new[] { "Kamla Devi", "Rohit" }, reg.Members);
            Assert.Equal("RJ29-CA-4321", reg.VehicleNumber);
            // The page is HTML-decoded before matching so encoded characters compare equal to the
            // plain values.
            var page = WebUtility.HtmlDecode(await client.GetStringAsync(details));
            Assert.Contains($"REG/{fy}/0001", page);
            Assert.Contains("Kamla Devi", page);

            // Second visit from the profile's own form; third with a new mobile but the same ID number.
            var again = await client.GetStringAsync($"/Guest/Register?profileId={reg.GuestProfileId}");
            // The profile's form carries the profile id in its ProfileId field, so posting it
            // links the visit to that profile.
            Assert.Contains($"name=\"ProfileId\" value=\"{reg.GuestProfileId}\"", again);
            await Register(client, Form("9414012345", "567812349012", reg.GuestProfileId), $"/Guest/Register?profileId={reg.GuestProfileId}");
            // A new mobile with the same ID number still matches the existing profile: one
            // profile, three visits, sequence numbers 1, 2 and 3.
            await Register(client, Form("9000000001", "567812349012"));
            Assert.Equal(1, host.Db(db => db.GuestProfiles.Count()));
            Assert.Equal(3, host.Db(db => db.GuestProfiles.Single().TotalVisitsCount));
            Assert.Equal(new long[] { 1, 2, 3 }, host.Db(db => db.GuestRegistrations.OrderBy(r => r.Id).Select(r => r.FySequenceNumber).ToArray()));
        }

        [Fact]
        public async Task A_Foreign_National_Registered_On_The_Page_Is_On_The_Police_Register_By_Nationality()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // The Nationality field is a text input prefilled with Indian.
            Assert.Matches("<input [^>]*type=\"text\"[^>]* name=\"Nationality\" value=\"Indian\"", await client.GetStringAsync("/Guest/Register"));
            var form = Form("9779800001", "567812349012");
            form["Nationality"] = "Nepali";
            await Register(client, form);
            // The police register filters by nationality, so the guest appears under Nepali and
            // not under Indian.
            Assert.Contains("Suresh Meena", await client.GetStringAsync("/Stock/PoliceRegister?nationality=Nepali"));
            Assert.DoesNotContain("Suresh Meena", await client.GetStringAsync("/Stock/PoliceRegister?nationality=Indian"));
        }

        [Fact]
        public async Task Index_Searches_And_Edit_Hands_Back_To_ReturnUrl()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            await Register(client, Form("9414012345", "567812349012"));
            // Reads id, formatted number and profile id in one query; Single() fails if more than
            // one registration exists.
            var (regId, regNo, profileId) = host.Db(db => db.GuestRegistrations.Select(r => new Tuple<long, string, long>(r.Id, r.RegistrationNumberFormatted, r.GuestProfileId)).Single());
            // Each query finds the guest: part of the name in lower case, a mobile prefix, an ID
            // number prefix and the full registration number.
            foreach (var query in new[] { "meena", "94140", "5678123", regNo })
                Assert.Contains("Suresh Meena", await client.GetStringAsync("/Guest/Index?query=" + Uri.EscapeDataString(query)));
            // An unknown registration id redirects with an error in the query string instead of
            // rendering the page.
            Assert.Contains("error=", (await client.GetAsync("/Guest/Details/999")).Headers.Location!.OriginalString);

            // Edit by profile loads the latest registration with its members.
            var returnUrl = "/Guest/Index?query=94140";
            var edit = $"/Guest/Edit?profileId={profileId}&returnUrl={Uri.EscapeDataString(returnUrl)}";
            var form = await client.GetStringAsync(edit);
            // Opening edit by profile selects the latest registration, shown by its id and its
            // companion's name.
            Assert.Contains($"name=\"RegistrationId\" value=\"{regId}\"", form);
            Assert.Contains("value=\"Kamla Devi\"", form);
            var fields = Form("9414012345", "567812349012", profileId);
            fields["RegistrationId"] = regId.ToString();
            fields["ReturnUrl"] = returnUrl;
            fields["City"] = "Lalsot";
            // Blanking member row 2's name drops that companion, leaving only the first.
            fields["AccompanyingMembers[2].MemberName"] = "";
            var response = await WebTestHost.PostForm(client, edit, "/Guest/Edit", fields);
            // After saving, the edit redirects to the posted ReturnUrl rather than to the details
            // page.
            Assert.Equal(returnUrl, response.Headers.Location!.OriginalString);
            Assert.Equal("Lalsot", host.Db(db => db.GuestProfiles.Single().City));
            Assert.Equal(new[] { "Kamla Devi" }, host.Db(db => db.GuestRegistrations.SelectMany(r => r.AccompanyingMembers).Select(m => m.MemberName).ToArray()));
        }

        [Fact]
        public async Task Ajax_Search_Profile_Details_And_QuickVerifyId()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            await Register(client, Form("9414012345", "567812349012"));
            var profileId = host.Db(db => db.GuestProfiles.Single().Id);
            // A mobile prefix search returns JSON whose lastRegNumber starts with REG/; an empty
            // query gives an empty results array.
            Assert.Contains("\"lastRegNumber\":\"REG/", await client.GetStringAsync("/Guest/SearchGuestsAjax?query=9414"));
            Assert.Contains("\"results\":[]", await client.GetStringAsync("/Guest/SearchGuestsAjax?query="));
            Assert.Contains("\"vehicleNumber\":\"RJ29-CA-4321\"", await client.GetStringAsync($"/Guest/GetGuestProfileDetailsAjax?profileId={profileId}"));
            Assert.Contains("Guest profile not found.", await client.GetStringAsync("/Guest/GetGuestProfileDetailsAjax?profileId=999"));

            // Posts straight to QuickVerifyId with idType 1 and returns the raw JSON text.
            async Task<string> Verify(string id) => await (await client.PostAsync("/Guest/QuickVerifyId", new FormUrlEncodedContent(new Dictionary<string, string> { ["idNumber"] = id, ["idType"] = "1" }))).Content.ReadAsStringAsync();
            // With verification switched off in the developer config, the answer carries the title
            // Locked.
            Assert.Contains("\"title\":\"Locked\"", await Verify("567812349012"));
            // Turns verification on in the developer config so the following calls take the verify
            // path.
            host.Db(db => { var c = db.DeveloperConfigs.Single(); c.IsAadhaarVerificationActive = true; c.AadhaarApiKey = "key"; c.AadhaarVerificationApiUrl = "http://127.0.0.1/verify"; return db.SaveChanges(); });
            // A spaced 12-digit number succeeds, while 11 digits is rejected with the length
            // message.
            Assert.Contains("\"success\":true", await Verify("5678 1234 9012"));
            Assert.Contains("must be 12 numeric digits", await Verify("56781234901"));
        }

        [Fact]
        public async Task Scanner_Endpoints_Give_The_Scanner_Service_Answers()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // On a machine without scanners the answer is exactly this JSON, with an empty list.
            Assert.Equal("{\"success\":false,\"scanners\":[]}", await client.GetStringAsync("/Guest/CheckAttachedScanners"));
            Assert.Contains("\"hasWiaScanner\":false", await client.GetStringAsync("/Guest/GetScannerDiagnostics"));
            var scan = await WebTestHost.PostForm(client, "/Guest/Register", "/Guest/ScanDocument", new() { ["target"] = "idBack" });
            // ScanDocument echoes the requested target along with the platform message.
            Assert.Contains("\"target\":\"idBack\",\"message\":\"Scanner integration is only supported on Windows workstations.\"", await scan.Content.ReadAsStringAsync());
            var launch = await WebTestHost.PostForm(client, "/Guest/Register", "/Guest/LaunchExternalScanner", new());
            Assert.Contains("\"success\":false", await launch.Content.ReadAsStringAsync());
        }
    }
}
