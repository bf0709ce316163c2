/*
 * Builds contexts for EF design-time tooling through the options constructor, so no migration or
 * schema creation runs, and ignores the pending-model-changes warning that would otherwise be
 * raised.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Zaldelin.Shared.DBContext;

public class TempDBContextFactory : IDesignTimeDbContextFactory<TempDBContext>
{
    private static readonly string DbPath = AppPaths.DatabaseFile;

    public TempDBContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<TempDBContext>();
        optionsBuilder.UseSqlite($"Data Source={DbPath}")
            .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
        return new TempDBContext(optionsBuilder.Options);
    }
}
