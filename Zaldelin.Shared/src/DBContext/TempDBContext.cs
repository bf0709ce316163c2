/*
 * Entity Framework Core context over a SQLite file at a fixed application path, with five entity
 * sets each keyed on its Id. The parameterless constructor brings the schema up to date whenever
 * an instance is built, while the options constructor leaves the schema untouched.
 */
using Microsoft.EntityFrameworkCore;
using Zaldelin.Shared.Models;

namespace Zaldelin.Shared.DBContext;

public class TempDBContext : DbContext
{
    /// <summary>
    /// Evaluated once, when the type is first used, so every instance in the process shares the
    /// same file.
    /// </summary>
    private static readonly string DbPath = AppPaths.DatabaseFile;
    public DbSet<DeamonLogDB> WorkLogs { get; set; }
    public DbSet<User> Users { get; set; }
    public DbSet<Day> Days { get; set; }
    public DbSet<LogEntry> Logs { get; set; }
    public DbSet<Icon> Icons { get; set; }

    public TempDBContext()
    {
        // Apply EF migrations when the model defines any; otherwise create the schema directly.
        if (this.Database.GetMigrations().Any())
            this.Database.Migrate();
        else
            this.Database.EnsureCreated();
    }

    public TempDBContext(DbContextOptions<TempDBContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DeamonLogDB>().HasKey(p => new { p.Id });
        modelBuilder.Entity<User>().HasKey(p => new { p.Id });
        modelBuilder.Entity<Day>().HasKey(p => new { p.Id });
        modelBuilder.Entity<Zaldelin.Shared.Models.LogEntry>().HasKey(p => new { p.Id });
        modelBuilder.Entity<Icon>().HasKey(p => new { p.Id });
    }

    protected override void OnConfiguring(DbContextOptionsBuilder options)
        => options.UseSqlite($"Data Source={DbPath}");
}
