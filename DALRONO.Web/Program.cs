/*
 * Builds the web host by registering MVC, an in-memory session, the SQLite context on
 * DatabaseConfig's connection string, and the services. It then initializes the database in a
 * scope of its own before the pipeline is built. Once the host has started, it opens a desktop
 * window or the browser unless OpenWindow is false, and it serves until shut down.
 */
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Logging;
using DALRONO.Infrastructure.Security;
using DALRONO.Infrastructure.Services;
using DALRONO.Services.AccountingManagement;
using DALRONO.Services.BackupAndRestore;
using DALRONO.Services.BillingManagement;
using DALRONO.Services.Configuration;
using DALRONO.Services.FinancialYearManagement;
using DALRONO.Services.GuestManagement;
using DALRONO.Services.Licensing;
using DALRONO.Services.Localization;
using DALRONO.Services.MasterData;
using DALRONO.Services.ReservationManagement;
using DALRONO.Services.RoomStayManagement;
using DALRONO.Services.ShiftManagement;
using DALRONO.Services.StockAndAuditManagement;
using DALRONO.Services.TelemetryAndSecurity;
using DALRONO.Services.UserManagement;
using DALRONO.Web.Helpers;
using DALRONO.Web.Middleware;
using DALRONO.Web.Services;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using DALRONO.Web;

// Sets up the SQLite native provider, which must happen before DbInitializer opens any connection.
SQLitePCL.Batteries_V2.Init();

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllersWithViews();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession(o => o.Cookie.IsEssential = true);
// AddDbContext registers the context as scoped, so each request and each CreateScope gets its own
// instance.
builder.Services.AddDbContext<DALRONODbContext>(o => o.UseSqlite(DatabaseConfig.GetConnectionString()));

builder.Services.AddSingleton<IAppLifecycleManager, AppLifecycleManager>();
// One language for the whole program: Home/SetLanguage switches every page.
builder.Services.AddSingleton<ILocalizationService, LocalizationService>();
builder.Services.AddSingleton<IScannerService, WiaScannerService>();
builder.Services.AddSingleton<IDatabaseService, DatabaseService>();
builder.Services.AddSingleton<ISecurityService, SecurityService>();
builder.Services.AddScoped<IMachineFingerprintService, HardwareFingerprintService>();
builder.Services.AddScoped<ISystemErrorLogger, SystemErrorLogger>();
builder.Services.AddScoped<IMachineLicensingService, MachineLicensingService>();
builder.Services.AddScoped<IOnlineActivationService, OnlineActivationService>();
builder.Services.AddScoped<IAntiPiracyAndTelemetryService, AntiPiracyAndTelemetryService>();
builder.Services.AddScoped<IBackupRestoreService, BackupRestoreService>();
builder.Services.AddScoped<IFinancialYearService, FinancialYearService>();
builder.Services.AddScoped<IDeveloperConfigService, DeveloperConfigService>();
builder.Services.AddScoped<IMasterDataService, MasterDataService>();
builder.Services.AddScoped<IShiftService, ShiftService>();
builder.Services.AddScoped<IUserService, UserService>();
builder.Services.AddScoped<IGuestService, GuestService>();
builder.Services.AddScoped<IReservationService, ReservationService>();
builder.Services.AddScoped<IAccountingService, AccountingService>();
builder.Services.AddScoped<IBillingService, BillingService>();
builder.Services.AddScoped<IRoomStayService, RoomStayService>();
builder.Services.AddScoped<IStockAndAuditService, StockAndAuditService>();

var app = builder.Build();

// The context and the fingerprint service are scoped, so they are resolved from this scope, which
// is disposed once initialization finishes.
using (var scope = app.Services.CreateScope())
{
    var sp = scope.ServiceProvider;
    await DbInitializer.InitializeAsync(sp.GetRequiredService<DALRONODbContext>(), sp.GetRequiredService<IMachineFingerprintService>());
}
// The watchdog starts with the program, so a host that no page ever reaches stops by itself.
app.Services.GetRequiredService<IAppLifecycleManager>();

// Order matters here: the exception handler wraps everything after it, and session comes after
// routing and before the two custom middlewares and the controllers, so that all of them see it.
app.UseExceptionHandler("/Home/Error");
app.UseStaticFiles();
app.UseRouting();
app.UseSession();
app.UseMiddleware<GlobalExceptionMiddleware>();
app.UseMiddleware<LicenseActivationMiddleware>();
app.MapControllers();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

// The program's window (MainAppForm, run by Mono off Windows) shows the local URL; without it, the
// system browser does. Tests and tries start with OpenWindow=false.
if (app.Configuration.GetValue("OpenWindow", true))
    app.Lifetime.ApplicationStarted.Register(() =>
    {
        var url = app.Urls.First();
        // Looks for the desktop executable next to the program first, then in the sibling
        // project's Debug output; the result is null when neither exists.
        var window = new[] { AppContext.BaseDirectory, Path.Combine(app.Environment.ContentRootPath, "../DALRONO.Desktop/bin/Debug/net48") }
            .Select(dir => Path.Combine(dir, "DALRONO.Desktop.exe")).FirstOrDefault(File.Exists);
        // Both the URL and the web root are quoted, so paths with spaces pass as single arguments.
        var args = $"\"{url}\" \"{app.Environment.WebRootPath}\"";
        try
        {
            // On Windows the executable starts directly; elsewhere mono runs it, with the
            // executable's path as the first argument.
            if (window == null) DesktopLauncher.OpenBrowser(url);
            else Process.Start(OperatingSystem.IsWindows() ? window : "mono", OperatingSystem.IsWindows() ? args : $"\"{window}\" {args}");
        }
        catch (Exception ex)
        {
            // A failed launch is only logged, and the host keeps serving.
            app.Logger.LogWarning(ex, "Could not open a window; open {Url} in a browser.", url);
        }
    });

await app.RunAsync();

public partial class Program { }
