using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Restaurant.Infrastructure.Data;

namespace Restaurant.Infrastructure;

/// <summary>
/// Lets <c>dotnet ef migrations add</c> build a Postgres model without a live connection and without a host.
/// </summary>
public class CloudFactory : IDesignTimeDbContextFactory<CloudDb>
{
    public CloudDb CreateDbContext(string[] args)
    {
        // The connection string only lets the model build; migrations are generated offline and no
        // database is opened.
        var opts = new DbContextOptionsBuilder<CloudDb>()
            .UseNpgsql("Host=localhost;Database=restaurant;Username=restaurant")
            .Options;
        return new CloudDb(opts);
    }
}
