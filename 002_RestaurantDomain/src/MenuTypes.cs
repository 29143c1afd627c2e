namespace Restaurant.Domain;

using System.Text.Json.Serialization;

/// <summary>
/// PriceMinor is in minor units, e.g. 1250 for 12.50 in a two-decimal currency.
/// </summary>
public record DishInput(
    string Category,
    string Name,
    long PriceMinor,
    bool Available,
    string Unit = "piece",
    int? PortionGrams = null,
    int? PriceBaseGrams = null);

/// <summary>
/// Unlike DishInput, PriceBaseGrams here is never null and defaults to 100, so every view carries a
/// gram base.
/// </summary>
public record DishView(
    Guid Id,
    string Category,
    string Name,
    long PriceMinor,
    bool Available,
    string? ImageHash = null,
    string Unit = "piece",
    int? PortionGrams = null,
    int PriceBaseGrams = 100,
    // null for dishes with no saved recipe; omitted from JSON when null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? RecipeVersionId = null,
    // The customer-visible modifier groups of this dish's recipe version;
    // null when there is no saved recipe. Omitted from JSON when null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    List<PublishedModifierGroup>? Modifiers = null);

/// <summary>
/// A folder in the menu folder tree. This is a separate dimension from
/// <see cref="DishView.Category"/>. <see cref="DishCount"/> counts the dishes
/// in this folder; <see cref="SubfolderCount"/> counts its direct child folders.
/// </summary>
public record MenuFolderView(
    Guid Id,
    string Path,
    string Name,
    string? ParentPath,
    int Sort,
    int DishCount,
    int SubfolderCount);

public record MenuFolderInput(string Name, string? ParentPath = null, int Sort = 0);

/// <summary>
/// Every field is nullable, but Name has no default and must be passed, even as null.
/// </summary>
public record MenuFolderEdit(string? Name, string? ParentPath = null, int? Sort = null);
