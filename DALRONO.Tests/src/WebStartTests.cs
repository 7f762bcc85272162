/*
 * Checks what the web host does when running: dashboard figures and static assets, switching the
 * language, the error page and error logging, and reporting logged errors to a separately started
 * local process. It ends with the heartbeat, disconnect and exit endpoints and the watchdog that
 * stops the host after a disconnect.
 */
using System.Net;
using DALRONO.Infrastructure.Logging;
using DALRONO.Web.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DALRONO.Tests
{
    public class WebStartTests
    {
        [Fact]
        public async Task Home_Dashboard_Shows_Figures_From_The_Database()
        {
            using var host = new WebTestHost();
            var html = await host.Browser().GetStringAsync("/");
            Assert.Contains("Shri Soltemex Dharamshala Trust", html);
            // The dashboard must show the active financial year's code.
            Assert.Contains(host.Db(db => db.FinancialYears.Single(f => f.IsActive).YearCode), html);
            Assert.Contains("25,000.00", html); // opening cash in hand of the chart of accounts
            Assert.Contains("/lib/bootstrap/dist/css/bootstrap.min.css", html);
        }

        [Fact]
        public async Task SetLanguage_Switches_Every_Page_To_Hindi_And_Back()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            // Setting the language answers with a redirect; the next requests from the same client
            // show the chosen language.
            var toHindi = await WebTestHost.PostForm(client, "/", "/Home/SetLanguage", new() { ["lang"] = "hi" });
            Assert.Equal(HttpStatusCode.Redirect, toHindi.StatusCode);
            // Another page is checked after the switch, so the language holds across pages, not
            // only on the redirect target.
            Assert.Contains("लाइव डैशबोर्ड", WebUtility.HtmlDecode(await client.GetStringAsync("/Masters/Index")));
            await WebTestHost.PostForm(client, "/", "/Home/SetLanguage", new() { ["lang"] = "en" });
            Assert.Contains("Live Dashboard", await client.GetStringAsync("/"));
        }

        [Fact]
        public async Task Unknown_Error_Shows_Error_Page_And_Is_Logged()
        {
            // A service that fails when the Masters page asks for it.
            using var host = new WebTestHost(s => s.AddScoped<DALRONO.Core.Interfaces.IMasterDataService>(_ => throw new InvalidOperationException("simulated fault")));
            // The log count is read before the failing request, so exactly one new row can be
            // checked.
            var before = host.Db(db => db.SystemErrorLogs.Count());
            var response = await host.Browser().GetAsync("/Masters/Index");
            var html = await response.Content.ReadAsStringAsync();
            Assert.Contains("An error occurred while processing your request.", html);
            Assert.Equal(before + 1, host.Db(db => db.SystemErrorLogs.Count()));
        }

        [Fact]
        public async Task Failed_Save_Is_Logged_And_Reported_Once()
        {
            // Port 0 lets the operating system pick a free port. The listener is stopped so the
            // other process can bind to that port.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var cloudDir = Directory.CreateTempSubdirectory("DALRONO_Cloud_").FullName;
            // Starts a separate dotnet process from a sibling build folder, found by path
            // replacement. It listens on the chosen URL and writes reports under the temporary
            // folder.
            using var cloud = System.Diagnostics.Process.Start("dotnet", $"{AppContext.BaseDirectory.Replace("DALRONO.Tests", "stubs/CloudStandIn")}CloudStandIn.dll --urls {url} --contentRoot {cloudDir}");
            try
            {
                using var http = new HttpClient();
                // Polls up to 100 times, 300 ms apart, until a request gets any response.
                // ContinueWith turns a refused connection into false instead of an exception.
                for (int i = 0; i < 100 && !await http.GetAsync(url + "/api/app/updates/manifest").ContinueWith(t => t.IsCompletedSuccessfully); i++) await Task.Delay(300);
                using var host = new WebTestHost();
                // Points telemetry reports at the local process before the failing request is
                // made.
                host.Db(db => { db.DeveloperConfigs.Single().TelemetryCloudServerUrl = url + "/api/app/telemetry/errors"; return db.SaveChanges(); });
                // The room type was deleted in another tab, so the room's INSERT fails.
                var response = await WebTestHost.PostForm(host.Browser(), "/Masters/Index", "/Masters/SaveRoom", new() { ["RoomNumber"] = "901", ["RoomTypeId"] = "999" });
                Assert.Contains("An error occurred while processing your request.", await response.Content.ReadAsStringAsync());
                await host.DbAsync(db => new SystemErrorLogger(db).ReportPendingErrorsToTelemetryAsync()); // the next sync
                // The single logged error is marked as reported after the sync.
                Assert.True(host.Db(db => db.SystemErrorLogs.Single().IsReportedToTelemetry));
                // One line in the report file shows the error was sent only once.
                Assert.Single(File.ReadAllLines(Path.Combine(cloudDir, "telemetry-reports.jsonl")));
            }
            finally { cloud!.Kill(); }
        }

        [Fact]
        public async Task Heartbeat_Disconnect_And_Exit_Answer_And_The_Watchdog_Stops_A_Silent_Host()
        {
            using var host = new WebTestHost();
            var client = host.Browser();
            Assert.Contains("alive", await client.GetStringAsync("/api/system/heartbeat"));
            Assert.Contains("disconnect_recorded", await (await client.PostAsync("/api/system/disconnect", null)).Content.ReadAsStringAsync());
            var stopped = new TaskCompletionSource();
            // The stopping callback is registered before the wait, so the stop cannot be missed.
            host.Services.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>().ApplicationStopping.Register(() => stopped.TrySetResult());
            // After a disconnect, the 8-second lapse is reached within a few seconds.
            Assert.Same(stopped.Task, await Task.WhenAny(stopped.Task, Task.Delay(15000)));
            // A second host is started for the exit call, because the first one is already
            // stopping.
            Assert.Contains("shutting_down", await (await new WebTestHost().Browser().PostAsync("/api/system/exit", null)).Content.ReadAsStringAsync());
        }
    }
}
