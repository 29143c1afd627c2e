/*
 * Defines the EF Core entities for ingredients, recipe drafts, numbered recipe versions, recipes
 * published per menu version and stock movements, and RecipeModel.Configure registers their keys,
 * unique indexes and concurrency tokens on a ModelBuilder. Every entity is scoped by TenantId, and
 * all but Ingredient are also scoped by BranchId.
 */
using Microsoft.EntityFrameworkCore;

namespace Restaurant.Infrastructure;//Ingredient
public class Ingredient
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "kg";
    public long CostMinorPerUnit { get; set; }
    public string AllergensJson { get; set; } = "[]";
    public long Revision { get; set; } = 1;
}
//Recipe
public class RecipeDraft
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid DishId { get; set; }
    public string Json { get; set; } = "";
    public long Revision { get; set; }
}
public class RecipeVersion
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid DishId { get; set; }
    public long Number { get; set; }
    public string Json { get; set; } = "";
    public long CreatedUnix { get; set; }
}
public class PublishedRecipe
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public long MenuVersion { get; set; }
    public Guid DishId { get; set; }
    public Guid RecipeVersionId { get; set; }
}
public class StockMovement
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid SourceId { get; set; }
    public Guid IngredientId { get; set; }
    public string Kind { get; set; } = "";
    public long QuantityMicros { get; set; }
    public string Note { get; set; } = "";
    public long CreatedUnix { get; set; }
    public string PayloadHash { get; set; } = "";
}
/// <summary>
/// Only RecipeDraft, PublishedRecipe and StockMovement get composite keys here; Ingredient and
/// RecipeVersion fall back to their Id property by EF convention. Because both Revision properties
/// are concurrency tokens, EF Core puts the loaded value into the update condition and SaveChanges
/// throws DbUpdateConcurrencyException when another writer changed it. StockMovement's key makes a
/// second movement for the same source and ingredient a key violation, and names must be unique per
/// tenant.
/// </summary>
public static class RecipeModel{public static void Configure(ModelBuilder b){b.Entity<Ingredient>().Property(x=>x.Revision).IsConcurrencyToken();b.Entity<Ingredient>().HasIndex(x=>new{x.TenantId,x.Name}).IsUnique();b.Entity<RecipeDraft>().HasKey(x=>new{x.TenantId,x.BranchId,x.DishId});b.Entity<RecipeDraft>().Property(x=>x.Revision).IsConcurrencyToken();b.Entity<RecipeVersion>().HasIndex(x=>new{x.TenantId,x.BranchId,x.DishId,x.Number}).IsUnique();b.Entity<PublishedRecipe>().HasKey(x=>new{x.TenantId,x.BranchId,x.MenuVersion,x.DishId});b.Entity<StockMovement>().HasKey(x=>new{x.TenantId,x.BranchId,x.SourceId,x.IngredientId});b.Entity<StockMovement>().HasIndex(x=>new{x.TenantId,x.BranchId,x.IngredientId,x.CreatedUnix});}}
