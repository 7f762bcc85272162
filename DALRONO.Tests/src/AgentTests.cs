using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Security;
using DALRONO.Core.Entities;
using Xunit;

namespace DALRONO.Tests
{
    /// <summary>
    /// Runs the built Agent (DALRONO.Agent) as a process in a temp program folder against the cloud
    /// stand-in, three times: with a corrupt download, while a DALRONO.Web process runs, and alone;
    /// then once more against an update server that takes longer than 15 s to send its zip.
    /// </summary>
    public class AgentTests : IClassFixture<AgentTests.Runs>
    {
        /// <summary>
        /// xUnit builds this fixture once for the class, so all stages run before the first Fact
        /// and the Facts share one set of results.
        /// </summary>
        public class Runs : IDisposable
        {
            /// <summary>
            /// App ends with "/" because later paths are built by plain string concatenation.
            /// </summary>
            public string Root = Path.Combine(Path.GetTempPath(), "DALRONO_Agent_" + Guid.NewGuid().ToString("N")), App;
            public System.Text.StringBuilder CloudLog = new();
            public MachineLicense Before, After;
            public bool SecondExited, AppliedWithBadSha, BadZipKept, AppliedWhileWebRan, WebElsewhere, SlowZipDownloaded;
            /// <summary>
            /// This holds what a read handle opened before the stage-3 install still sees
            /// afterwards.
            /// </summary>
            public string HeldRead = "";
            readonly Process Cloud;

            public Runs()
            {
                App = Path.Combine(Root, "app") + "/";
                // The Agent's build output is found by swapping the project name in the tests' own
                // output path.
                string bin = AppContext.BaseDirectory, agentBin = bin.Replace("DALRONO.Tests", "DALRONO.Agent"), cloudDir = Path.Combine(Root, "cloud");
                foreach (var f in Directory.GetFiles(agentBin, "*", SearchOption.AllDirectories))
                {
                    string to = Path.Combine(App, Path.GetRelativePath(agentBin, f));
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Copy(f, to);
                }
                var l = new TcpListener(System.Net.IPAddress.Loopback, 0); l.Start();
                string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
                // The triple-dollar raw string keeps the JSON braces literal and needs {{{ }}} for
                // interpolation.
                File.WriteAllText(App + "appsettings.json", $$$"""{"LicenseClient":{"HeartbeatUrl":"{{{url}}}/api/app/license/heartbeat","TelemetryUrl":"{{{url}}}/api/app/telemetry/errors","UpdateManifestUrl":"{{{url}}}/api/app/updates/manifest"}}""");

                // Db points at the database file inside the copied app folder, which is the file
                // the Facts read back.
                using (var db = Db())
                {
                    DbInitializer.InitializeAsync(db, new HardwareFingerprintService()).Wait();
                    // Two unreported errors give the telemetry task exactly this much to send.
                    db.SystemErrorLogs.AddRange(new SystemErrorLog { Message = "agent-test-1" }, new SystemErrorLog { Message = "agent-test-2" });
                    db.SaveChanges();
                    // The licence row is snapshotted untracked so it can be compared with the row
                    // after all runs.
                    Before = db.MachineLicenses.AsNoTracking().First();
                }
                Zip(cloudDir + "/updates/DALRONO_Update_2.0.0.zip", "v2");

                Cloud = Process.Start(new ProcessStartInfo("dotnet", $"{bin.Replace("DALRONO.Tests", "stubs/CloudStandIn")}CloudStandIn.dll --urls {url} --contentRoot {cloudDir}") { RedirectStandardOutput = true })!;
                Cloud.OutputDataReceived += (_, e) => { lock (CloudLog) CloudLog.AppendLine(e.Data); };
                Cloud.BeginOutputReadLine();
                Until(() => { lock (CloudLog) return CloudLog.ToString().Contains("Now listening"); });

                string zipPath = App + "Updates/DALRONO_Update_2.0.0.zip", version = App + "Updates/current_version.txt";
                // Stage 1: a zip already exists under the 2.0.0 name, so the Agent skips
                // downloading it and goes straight to the hash check, which must fail and delete
                // it.
                Zip(zipPath, "tampered"); // a download that does not match the manifest's SHA-256
                var agent = Start(App + "DALRONO.Agent");
                // Both errors being marked shows the first pass reached telemetry; the update task
                // runs after it.
                Until(() => { using var db = Db(); return db.SystemErrorLogs.All(e => e.IsReportedToTelemetry); });
                var second = Start(App + "DALRONO.Agent");
                // A second Agent should meet the held mutex and exit; it is killed after 5 s so
                // the fixture cannot hang.
                if (!(SecondExited = second.WaitForExit(5000))) second.Kill();
                // The pause gives the first Agent's update task time to finish after telemetry.
                Thread.Sleep(2000);
                AppliedWithBadSha = File.Exists(version);
                BadZipKept = File.Exists(zipPath);
                agent.Kill(); agent.WaitForExit();

                // Stage 2 starts without a zip, so the Agent has to download the real release.
                File.Delete(zipPath);
                // A copy of sleep named DALRONO.Web is found by the Agent's process-name check;
                // the argument keeps it alive for 60 s.
                File.Copy("/bin/sleep", Root + "/DALRONO.Web");
                var web = Start(Root + "/DALRONO.Web", "60");
                agent = Start(App + "DALRONO.Agent");
                // The download should happen, but no install while the fake DALRONO.Web runs.
                Until(() => File.Exists(zipPath));
                Thread.Sleep(2000);
                AppliedWhileWebRan = File.Exists(version);
                agent.Kill(); agent.WaitForExit(); web.Kill(); web.WaitForExit();

                // The Agent waits for any DALRONO.Web on the machine, such as another developer's, seen before or while it runs.
                WebElsewhere = Process.GetProcessesByName("DALRONO.Web").Length > 0;
                // A file held open through the update, as a running process holds the libraries it loaded.
                File.WriteAllText(App + "DALRONO.Web.dll", "v1");
                // Stage 3: this read handle stays open through the install; because the Agent
                // moves a new file over the old one, the handle should still read "v1".
                using var held = File.OpenRead(App + "DALRONO.Web.dll");
                agent = Start(App + "DALRONO.Agent");
                // The stage ends when the version file appears, or when a DALRONO.Web process is
                // seen and the zip is present, since then no install will happen.
                Until(() => File.Exists(version) || (WebElsewhere |= Process.GetProcessesByName("DALRONO.Web").Length > 0) && File.Exists(zipPath));
                Thread.Sleep(WebElsewhere ? 2000 : 0);
                agent.Kill(); agent.WaitForExit();
                // The held handle is read only after the Agent is stopped.
                HeldRead = new StreamReader(held).ReadToEnd();
                using (var db = Db()) After = db.MachineLicenses.AsNoTracking().First();

                // A large update arrives slowly: the zip's last byte comes after 16 s.
                Zip(Root + "/slow.zip", "v3");
                // Stage 4: these bytes are served slowly, and the manifest hash is computed from
                // them so the check passes.
                byte[] slowZip = File.ReadAllBytes(Root + "/slow.zip");
                l = new TcpListener(System.Net.IPAddress.Loopback, 0); l.Start();
                string slowUrl = "http://127.0.0.1:" + ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
                var slow = WebApplication.Create(new[] { "--urls", slowUrl });
                slow.MapGet("/manifest", () => new { hasRelease = true, version = "3.0.0", downloadUrl = slowUrl + "/zip", sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(slowZip)) });
                // All bytes but the last are sent and flushed, then the server waits 16 s; the
                // download succeeds only because it has its own client with a longer timeout than
                // the 15 s one.
                slow.MapGet("/zip", async (Microsoft.AspNetCore.Http.HttpContext h) =>
                {
                    h.Response.ContentLength = slowZip.Length;
                    await h.Response.Body.WriteAsync(slowZip.AsMemory(0, slowZip.Length - 1));
                    await h.Response.Body.FlushAsync();
                    await Task.Delay(16000);
                    await h.Response.Body.WriteAsync(slowZip.AsMemory(slowZip.Length - 1));
                });
                slow.StartAsync().Wait();
                File.WriteAllText(App + "appsettings.json", File.ReadAllText(App + "appsettings.json").Replace(url + "/api/app/updates/manifest", slowUrl + "/manifest"));
                // A running DALRONO.Web blocks the install, so this stage checks only that the zip
                // arrives.
                web = Start(Root + "/DALRONO.Web", "60"); // only the download is looked at, not its install
                agent = Start(App + "DALRONO.Agent");
                // The assignment inside the condition records whether the zip appeared before
                // Until gave up.
                Until(() => SlowZipDownloaded = File.Exists(App + "Updates/DALRONO_Update_3.0.0.zip"));
                agent.Kill(); agent.WaitForExit(); web.Kill(); web.WaitForExit();
                slow.StopAsync().Wait();
            }

            /// <summary>
            /// Pooling is off so each context releases the database file when disposed, while the
            /// Agent also opens it.
            /// </summary>
            public DALRONODbContext Db() => new(new DbContextOptionsBuilder<DALRONODbContext>()
                .UseSqlite($"Data Source={App}Data/dalrono_dharamshala.db;Password={DatabaseConfig.GetDatabasePassword()};Pooling=False").Options);

            static Process Start(string file, string args = "") => Process.Start(file, args);

            /// <summary>
            /// Every entry gets the same text, including the excluded Data, Backups, Updates and
            /// Agent paths and one that escapes the app folder.
            /// </summary>
            static void Zip(string path, string text)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
                foreach (var e in new[] { "DALRONO.Web.dll", "Data/dalrono_dharamshala.db", "Backups/b.bak", "Updates/current_version.txt", "DALRONO.Agent.dll", "DALRONO.Agent", "../app-outside.txt" })
                    using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write(text);
            }

            static void Until(Func<bool> done)
            {
                // At most 300 polls of 100 ms, about 30 s; it returns without failing, and the
                // Facts then catch what did not happen.
                for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
            }

            public void Dispose()
            {
                Cloud.Kill();
                Cloud.WaitForExit();
                Directory.Delete(Root, true);
            }
        }

        readonly Runs r;
        public AgentTests(Runs runs) { SQLitePCL.Batteries_V2.Init(); r = runs; }

        [Fact]
        public void Refused_heartbeat_leaves_licence_row_untouched()
        {
            lock (r.CloudLog) Assert.Contains("/api/app/license/heartbeat - 200", r.CloudLog.ToString());
            Assert.Equal((r.Before.Status, r.Before.ValidationSignature, r.Before.LastVerifiedAt, r.Before.ExpiryDate),
                (r.After.Status, r.After.ValidationSignature, r.After.LastVerifiedAt, r.After.ExpiryDate));
        }

        [Fact]
        public void Pending_errors_are_sent_kept_and_marked_reported()
        {
            using var db = r.Db();
            // A set ReportedAt on every row shows the Agent saved the successful posts.
            Assert.All(db.SystemErrorLogs, e => Assert.NotNull(e.ReportedAt));
            string kept = File.ReadAllText(Path.Combine(r.Root, "cloud", "telemetry-reports.jsonl"));
            Assert.Contains("agent-test-1", kept);
            Assert.Contains("agent-test-2", kept);
        }

        /// <summary>
        /// This relies on the mutex taken at the Agent's start.
        /// </summary>
        [Fact]
        public void Second_agent_exits_at_once() => Assert.True(r.SecondExited);

        [Fact]
        public void Update_is_applied_only_with_valid_sha_and_no_web_running_and_keeps_excluded_paths()
        {
            Assert.False(r.AppliedWithBadSha);
            Assert.False(r.BadZipKept);
            Assert.False(r.AppliedWhileWebRan);
            Assert.True(r.SlowZipDownloaded);
            // Version 2.0.0 is expected only when no DALRONO.Web was seen in stage 3; otherwise no
            // install may have happened.
            Assert.Equal(r.WebElsewhere ? null : "2.0.0", File.Exists(r.App + "Updates/current_version.txt") ? File.ReadAllText(r.App + "Updates/current_version.txt") : null);
            Assert.Equal(r.WebElsewhere ? "v1" : "v2", File.ReadAllText(r.App + "DALRONO.Web.dll"));
            // The handle opened before the install must still read the old content.
            Assert.Equal("v1", r.HeldRead);
            // Excluded paths must not hold "v2"; "../app-outside.txt" resolves to a file beside
            // the app folder that the escape check keeps from being written.
            foreach (var kept in new[] { "Backups/b.bak", "Data/dalrono_dharamshala.db", "DALRONO.Agent.dll", "DALRONO.Agent", "../app-outside.txt" })
                Assert.False(File.Exists(r.App + kept) && File.ReadAllText(r.App + kept) == "v2", kept);
        }
    }
}
