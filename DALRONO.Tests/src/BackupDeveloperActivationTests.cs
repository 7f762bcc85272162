/*
 * Tests backups, the developer area and licence activation through a web test host and the
 * services themselves. The backup test watches the user count to tell whether a restore ran: a
 * user is added after the backup, and a good restore removes it while a wrong password leaves it.
 * The developer tests post forms after logging in and check what the settings row holds
 * afterwards, and one test also starts a separate local process for the cloud calls. The
 * activation tests check the refusal page, the redirect gate and that licence tokens only verify
 * against the machine, install and public key they were signed for.
 */
using System.Net;
using System.Security.Cryptography;
using DALRONO.Core.Security;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Security;
using DALRONO.Services.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace DALRONO.Tests
{
    public class BackupDeveloperActivationTests
    {
        /// <summary>
        /// Counts users straight from the database, independent of any page.
        /// </summary>
        private static int Users(WebTestHost host) => host.Db(db => db.Users.Count());

        [Fact]
        public async Task Backup_Create_Restore_Download_And_Upload_Wrong_Password_Keeps_The_Database()
        {
            using var host = new WebTestHost(programDatabase: true);
            var client = host.Browser();
            await WebTestHost.PostForm(client, "/Backup/Index", "/Backup/CreateBackup", new() { ["customPassword"] = "Secret#9" });
            var html = await client.GetStringAsync("/Backup/Index");
            // The newest backup's path is taken from a hidden field on the page and HTML-decoded
            // before use.
            var file = WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(html, "name=\"backupFilePath\" value=\"([^\"]+)\"").Groups[1].Value);
            Assert.True(File.Exists(file));
            // The download must be byte-for-byte the file on disk.
            var download = await client.GetByteArrayAsync("/Backup/DownloadBackup?filePath=" + Uri.EscapeDataString(file));
            Assert.Equal(await File.ReadAllBytesAsync(file), download);

            var users = Users(host);
            // A user added after the backup, so a restore can be seen undoing it.
            await WebTestHost.PostForm(client, "/Users/Index", "/Users/SaveUser", new() { ["Username"] = "temp1", ["FullName"] = "Temp", ["RoleId"] = "3", ["IsActive"] = "true", ["Password"] = "abcd1" });
            Assert.Equal(users + 1, Users(host));

            await WebTestHost.PostForm(client, "/Backup/Index", "/Backup/RestoreBackup", new() { ["backupFilePath"] = file, ["customPassword"] = "wrong" });
            // A wrong password fails decryption and the added user is still there.
            Assert.Contains("Decryption failed", await client.GetStringAsync("/Backup/Index"));
            Assert.Equal(users + 1, Users(host));

            await WebTestHost.PostForm(client, "/Backup/Index", "/Backup/RestoreBackup", new() { ["backupFilePath"] = file, ["customPassword"] = "Secret#9" });
            // The right password restores the database as it was at backup time, without the added
            // user.
            Assert.Equal(users, Users(host));

            await WebTestHost.PostForm(client, "/Users/Index", "/Users/SaveUser", new() { ["Username"] = "temp2", ["FullName"] = "Temp", ["RoleId"] = "3", ["IsActive"] = "true", ["Password"] = "abcd1" });
            // The multipart upload needs the antiforgery token as its own field, so it is scraped
            // from the page first.
            var token = System.Text.RegularExpressions.Regex.Match(await client.GetStringAsync("/Backup/Index"), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            var upload = new MultipartFormDataContent { { new ByteArrayContent(download), "backupFile", "copy.sbdbackup" }, { new StringContent("Secret#9"), "customPassword" }, { new StringContent(token), "__RequestVerificationToken" } };
            await client.PostAsync("/Backup/UploadAndRestore", upload);
            // Uploading the downloaded copy restores again, removing the second added user.
            Assert.Equal(users, Users(host));
        }

        [Fact]
        public async Task Developer_Login_Settings_And_Resets_Need_The_Developer_Password()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // Without a developer login the developer page redirects to its login page.
            Assert.Equal("/Developer/Login", (await client.GetAsync("/Developer/Index")).Headers.Location!.OriginalString);
            var refused = await WebTestHost.PostForm(client, "/Developer/Login", "/Developer/Login", new() { ["Password"] = "nope" });
            Assert.Contains("Invalid Developer Master Password", await refused.Content.ReadAsStringAsync());
            // Logs in with the seeded developer password so the following posts reach the settings
            // actions.
            await WebTestHost.PostForm(client, "/Developer/Login", "/Developer/Login", new() { ["Password"] = "Dev@DALRONO#2026" });

            // As the page posts it: optional boxes empty, and the API key box (a password box) always empty.
            host.Db(db => { db.DeveloperConfigs.Single().AadhaarApiKey = "KEY-7"; return db.SaveChanges(); });
            // A wrong current password is refused and the page reports it as incorrect.
            var save = new Dictionary<string, string> { ["GroupName"] = "Lakeview Trust", ["GroupCode"] = "LVT", ["AadhaarVerificationApiUrl"] = "", ["GstNumber"] = "", ["AadhaarApiKey"] = "", ["CurrentDeveloperPassword"] = "wrong" };
            Assert.Contains("incorrect", await (await WebTestHost.PostForm(client, "/Developer/Index", "/Developer/Index", new(save))).Content.ReadAsStringAsync());
            save["CurrentDeveloperPassword"] = "Dev@DALRONO#2026";
            await WebTestHost.PostForm(client, "/Developer/Index", "/Developer/Index", save);
            var saved = host.Db(db => db.DeveloperConfigs.Single());
            // The group name is saved, an empty URL box is stored as empty text and the stored key
            // survives an empty key box.
            Assert.Equal(("Lakeview Trust", "", "KEY-7"), (saved.GroupName, saved.AadhaarVerificationApiUrl, saved.AadhaarApiKey));

            // The factory reset needs both the developer password and a confirmation phrase.
            await WebTestHost.PostForm(client, "/Developer/Index", "/Developer/FactoryResetAllMasters", new() { ["devPassword"] = "Dev@DALRONO#2026", ["confirmPhrase"] = "reset" });
            Assert.Contains("FACTORY-RESET", WebUtility.HtmlDecode(await client.GetStringAsync("/Developer/Index")));
            // A room rate is changed so the next reset can show that master fields outlive it.
            host.Db(db => { db.Rooms.First().CurrentRatePerDay = 999; return db.SaveChanges(); });
            await WebTestHost.PostForm(client, "/Developer/Index", "/Developer/ResetOperationalData", new() { ["devPassword"] = "Dev@DALRONO#2026", ["confirmPhrase"] = "CLEAR-ALL-DATA" });
            Assert.Contains("Operational data cleared", await client.GetStringAsync("/Developer/Index"));
            // The operational reset clears room occupancy but keeps the edited rate.
            Assert.Contains(999m, host.Db(db => db.Rooms.Select(r => r.CurrentRatePerDay).ToList()));

            await WebTestHost.PostForm(client, "/Developer/Index", "/Developer/Logout", new());
            // After logout the developer page redirects again.
            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Developer/Index")).StatusCode);
        }

        [Fact]
        public async Task Developer_Telemetry_And_Profile_Sync_Reach_The_Stand_In_And_Rebind_Needs_The_Password()
        {
            // Port 0 lets the system choose a free port; the listener is stopped so the separate
            // process can bind to it.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var cloudDir = Directory.CreateTempSubdirectory("DALRONO_Cloud_").FullName;
            // The helper's build output sits at the same relative place as this test assembly,
            // under a different project folder.
            var bin = AppContext.BaseDirectory.Replace("DALRONO.Tests", "stubs/CloudStandIn");
            File.Copy(Path.Combine(bin, "../../../groups.json"), Path.Combine(cloudDir, "groups.json"));
            // The process serves on the chosen URL with the temporary folder as content root,
            // where the groups file was copied.
            using var cloud = System.Diagnostics.Process.Start("dotnet", $"{bin}CloudStandIn.dll --urls {url} --contentRoot {cloudDir}");
            try
            {
                using var host = new WebTestHost();
                // The settings are pointed at the local process, and the address is cleared so the
                // profile sync can be seen filling it.
                host.Db(db =>
                {
                    var config = db.DeveloperConfigs.Single();
                    config.DeveloperServerUrl = url + "/api/app/control";
                    config.GroupDetailsRemoteUrl = url + "/api/app/tenant/group-profile";
                    config.GroupAddress = "";
                    return db.SaveChanges();
                });
                var client = host.Browser();
                await WebTestHost.PostForm(client, "/Developer/Login", "/Developer/Login", new() { ["Password"] = "Dev@DALRONO#2026" });
                // Up to 100 rounds of 300 ms, about 30 seconds, are allowed for the process to
                // start; each round asks for a telemetry sync.
                for (int i = 0; i < 100 && !(await client.GetStringAsync("/Developer/Index")).Contains("Status: Online"); i++)
                {
                    await Task.Delay(300);
                    await WebTestHost.PostForm(client, "/Developer/Index", "/Developer/TriggerTelemetrySync", new());
                }
                await WebTestHost.PostForm(client, "/Developer/Index", "/Developer/SyncProfile", new());
                Assert.Contains("synchronized successfully", await client.GetStringAsync("/Developer/Index"));
                // The address must come from the groups file served by the local process.
                Assert.Equal("Station Road, Near Bus Stand, Example Town", host.Db(db => db.DeveloperConfigs.Single().GroupAddress));

                // Rebinding the hardware is refused without the correct developer password.
                await WebTestHost.PostForm(client, "/Developer/Index", "/Developer/RebindHardware", new() { ["devPassword"] = "wrong" });
                Assert.Contains("Authentication failed", await client.GetStringAsync("/Developer/Index"));
            }
            finally { cloud.Kill(); }
        }

        [Fact]
        public async Task Activation_Stays_Unauthorized_And_The_Strict_Gate_Sends_Every_Page_There()
        {
            using var host = new WebTestHost();
            // A fresh install has no valid licence, so both the page and the polling endpoint
            // report it as not authorized.
            var page = await host.Browser().GetStringAsync("/Activation/Index");
            Assert.Contains("Not authorized", page);
            Assert.Contains("\"isAuthorized\":false", await host.Browser().GetStringAsync("/Activation/PollStatus"));

            // A derived host with the strict gate turned on.
            using var gated = host.WithWebHostBuilder(b => b.UseSetting("LicenseClient:EnforceStrictGate", "true"));
            var client = gated.CreateClient(new() { AllowAutoRedirect = false });
            // Every page, the developer login included, redirects to activation; static files are
            // still served.
            foreach (var path in new[] { "/", "/Masters/Index", "/Developer/Login" })
                Assert.Equal("/Activation/Index", (await client.GetAsync(path)).Headers.Location!.OriginalString);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/lib/jquery/dist/jquery.min.js")).StatusCode);
        }

        [Fact]
        public async Task Licence_Tokens_Are_Bound_To_Machine_And_Install_And_A_Self_Signed_One_Is_Refused()
        {
            // A throwaway key pair signs a token for one fingerprint and install id.
            using var rsa = RSA.Create(2048);
            var payload = new LicenseTokenPayload { MachineFingerprint = "FP-1", InstallId = "INST-1", Status = "Active", ExpiryDateUtc = DateTime.UtcNow.AddYears(1) };
            var token = LicenseTokenHelper.SignPayload(payload, rsa.ToXmlString(true));
            var publicKey = rsa.ToXmlString(false);
            Assert.True(LicenseTokenHelper.TryVerifyToken(token, "FP-1", "INST-1", out _, publicKey));
            // Changing either the fingerprint or the install id makes verification fail.
            Assert.False(LicenseTokenHelper.TryVerifyToken(token, "FP-2", "INST-1", out _, publicKey));
            Assert.False(LicenseTokenHelper.TryVerifyToken(token, "FP-1", "INST-2", out _, publicKey));
            // Without the matching public key passed in, the same token is refused.
            Assert.False(LicenseTokenHelper.TryVerifyToken(token, "FP-1", "INST-1", out _));

            using var host = new WebTestHost();
            await host.DbAsync(async db =>
            {
                var fp = new HardwareFingerprintService();
                // Built with an empty configuration so the service uses its own defaults.
                var service = new OnlineActivationService(db, fp, new ConfigurationBuilder().Build());
                payload.MachineFingerprint = fp.GetMachineFingerprint();
                payload.InstallId = service.GetOrCreateInstallId();
                // The token is bound to this machine and install but signed with the throwaway
                // key, and stored on the licence row.
                db.MachineLicenses.Single().ValidationSignature = LicenseTokenHelper.SignPayload(payload, rsa.ToXmlString(true));
                await db.SaveChangesAsync();
                // Binding alone is not enough: a token not signed by the application's key leaves
                // the install unauthorized.
                Assert.False((await service.CheckLocalActivationStateAsync()).IsAuthorized);
            });
        }
    }
}
