/*
 * EF Core context that maps the five entity types to tables, one DbSet each, and seeds two default
 * settings rows in the model.
 */
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;

namespace DALRONO.Infrastructure.Database;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) {}

    public DbSet<Location> Locations { get; set; } = null!;
    public DbSet<Visit> Visits { get; set; } = null!;
    public DbSet<Person> Persons { get; set; } = null!;
    public DbSet<Guest> Guests { get; set; } = null!;
    public DbSet<SystemSettingDef> SystemSettingsDef { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // These rows carry fixed Ids 1 and 2 and are part of the generated create script, which
        // DatabaseService rewrites to INSERT OR IGNORE so that rerunning the script keeps existing
        // rows.
        modelBuilder.Entity<SystemSettingDef>().HasData(
            new SystemSettingDef { Id = 1, Key = "DefaultLanguage", Value = "en" },
            new SystemSettingDef { Id = 2, Key = "ActiveTheme", Value = "dark" }
        );
    }
}
