using System.Net;
using System.Text.RegularExpressions;
using DALRONO.Infrastructure.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DALRONO.Tests
{
    /// <summary>
    /// The real web program, started through its own Program, on an encrypted database of its own
    /// and without a window. Beats the lifecycle watchdog as the layout's script does.
    /// </summary>
    public class WebTestHost : WebApplicationFactory<Program>
    {
        private readonly Action<IServiceCollection>? _services;
        private readonly bool _programDatabase;

        /// <param name="programDatabase">Keep the program's own database file (DatabaseConfig), which backups read.</param>
        public WebTestHost(Action<IServiceCollection>? services = null, bool programDatabase = false)
        {
            _services = services;
            _programDatabase = programDatabase;
        }

        public string DbPath { get; } = Path.Combine(Path.GetTempPath(), "DALRONO_Web_" + Guid.NewGuid().ToString("N"), "web.db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
            builder.UseSetting("OpenWindow", "false");
            if (!_programDatabase) builder.ConfigureServices(s => s.AddDbContext<DALRONODbContext>(o => o.UseSqlite($"Data Source={DbPath};Password=WebTest#1;")));
            if (_services != null) builder.ConfigureServices(_services);
        }

        public HttpClient Browser()
        {
            var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            client.PostAsync("/api/system/heartbeat", null).Wait();
            return client;
        }

        public T Db<T>(Func<DALRONODbContext, T> read)
        {
            using var scope = Services.CreateScope();
            return read(scope.ServiceProvider.GetRequiredService<DALRONODbContext>());
        }

        public async Task DbAsync(Func<DALRONODbContext, Task> work)
        {
            using var scope = Services.CreateScope();
            await work(scope.ServiceProvider.GetRequiredService<DALRONODbContext>());
        }

        /// <summary>GETs a page and posts its form back with the antiforgery token and the given fields.</summary>
        public static async Task<HttpResponseMessage> PostForm(HttpClient client, string formPage, string action, Dictionary<string, string> fields)
        {
            var html = await client.GetStringAsync(formPage);
            var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            fields["__RequestVerificationToken"] = token;
            return await client.PostAsync(action, new FormUrlEncodedContent(fields));
        }
    }
}
