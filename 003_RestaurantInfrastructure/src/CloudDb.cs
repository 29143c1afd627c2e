/*
 * Maps the cloud store's entity sets and sets the keys and indexes that are not left to EF Core's
 * defaults. Composite keys allow one row per tenant and branch, or per tenant. The recipe mapping
 * is added by RecipeModel.Configure on the same builder.
 */
using Microsoft.EntityFrameworkCore;

namespace Restaurant.Infrastructure.Data;

// ============================ CLOUD (Postgres) ============================

public class CloudDb : DbContext
{
    public CloudDb(DbContextOptions<CloudDb> options) : base(options) { }

    public DbSet<BranchConfig> BranchConfigs => Set<BranchConfig>();
    public DbSet<PaymentCatalog> PaymentCatalogs => Set<PaymentCatalog>();
    public DbSet<ModifierCatalog> ModifierCatalogs => Set<ModifierCatalog>();
    public DbSet<CloudDevice> Devices => Set<CloudDevice>();
    public DbSet<CloudTerminal> Terminals => Set<CloudTerminal>();
    public DbSet<CloudTerminalGroup> TerminalGroups => Set<CloudTerminalGroup>();
    public DbSet<CloudGroupOrder> GroupOrders => Set<CloudGroupOrder>();
    public DbSet<CloudGroupPayment> GroupPayments => Set<CloudGroupPayment>();
    public DbSet<UpdateRelease> UpdateReleases => Set<UpdateRelease>();
    public DbSet<Ingredient> Ingredients => Set<Ingredient>();
    public DbSet<RecipeDraft> RecipeDrafts => Set<RecipeDraft>();
    public DbSet<RecipeVersion> RecipeVersions => Set<RecipeVersion>();
    public DbSet<PublishedRecipe> PublishedRecipes => Set<PublishedRecipe>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Sale> Sales => Set<Sale>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // One config and one payment catalogue per branch; one modifier catalogue per tenant.
        b.Entity<BranchConfig>().HasKey(x => new { x.TenantId, x.BranchId });
        b.Entity<PaymentCatalog>().HasKey(x => new { x.TenantId, x.BranchId });
        b.Entity<ModifierCatalog>().HasKey(x => x.TenantId);
        // A group order row is unique per tenant, branch, group and order, so the same order id
        // may appear in several groups.
        b.Entity<CloudGroupOrder>().HasKey(x => new { x.TenantId, x.BranchId, x.GroupId, x.OrderId });
        // Group payments are keyed by ClaimId alone, with no tenant or branch in the key.
        b.Entity<CloudGroupPayment>().HasKey(x => x.ClaimId);
        // Each terminal numbers its own sales (migration TerminalSaleSequence), so the index is not unique.
        b.Entity<Sale>().HasIndex(x => new { x.TenantId, x.BranchId, x.TerminalId, x.Sequence });
        // Called last on the same builder, so its configuration becomes part of this model.
        RecipeModel.Configure(b);
    }
}
