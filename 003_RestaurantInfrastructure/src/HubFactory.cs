using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Restaurant.Infrastructure;

/// <summary>Lets <c>dotnet ef migrations add</c> build a SQLite model without a file existing on disk.</summary>
public class HubFactory : IDesignTimeDbContextFactory<HubDb>
{
    public HubDb CreateDbContext(string[] args)
    {
        // The file name is a placeholder; building the model does not create or open it.
        var opts = new DbContextOptionsBuilder<HubDb>().UseSqlite("Data Source=design.db").Options;
        return new HubDb(opts);
    }
}
