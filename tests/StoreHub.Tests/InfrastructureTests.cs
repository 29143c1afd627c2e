/*
 * Tests for infrastructure that needs no database server: salted password hashing and
 * verification, a fixed hex digest, and the Cloud EF Core model built by the design-time factory
 * on the Npgsql provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Restaurant.Infrastructure;

namespace StoreHub.Tests;

public class InfrastructureTests
{
    [Fact]
    public void Security_hashes_a_password_and_verifies_it()
    {
        var stored = Security.Password("4711");
        // Two hashes of the same PIN differ, so Password salts each call, yet Verify still accepts
        // the PIN.
        Assert.NotEqual(stored, Security.Password("4711"));
        Assert.True(Security.Verify("4711", stored));
        Assert.False(Security.Verify("4712", stored));
        // Hash is deterministic and returns uppercase hex.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Security.Hash("abc"));
    }

    [Fact]
    public void CloudFactory_builds_the_cloud_model_offline()
    {
        // The model is read through IDesignTimeModel, so no connection is opened.
        using var db = new CloudFactory().CreateDbContext([]);
        var model = db.GetService<IDesignTimeModel>().Model;
        var sale = model.FindEntityType(typeof(Sale))!;
        Assert.Equal("Sales", sale.GetTableName());
        var index = Assert.Single(sale.GetIndexes());
        Assert.Equal(("IX_Sales_TenantId_BranchId_TerminalId_Sequence", false), (index.GetDatabaseName(), index.IsUnique));
        // PublishedRecipe has a four-part composite primary key.
        Assert.Equal(4, model.FindEntityType(typeof(PublishedRecipe))!.FindPrimaryKey()!.Properties.Count);
        Assert.Equal("Npgsql.EntityFrameworkCore.PostgreSQL", db.Database.ProviderName);
    }
}
