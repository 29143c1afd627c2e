/*
 * Positional records describing recipes: RecipeInput groups items and trials with an expected
 * revision, while RecipeComponent and RecipeRow carry per-ingredient names, units and costs.
 */
namespace Restaurant.Domain;

public record RecipeItem(Guid? IngredientId, Guid? RecipeVersionId, long GrossMicros, int ColdLossBp = 0, int HotLossBp = 0);
public record TrialMeasure(long GrossMicros, long NetMicros, long YieldMicros);
public record RecipeTrial(List<TrialMeasure> Measurements, string Note = "");

/// <summary>
/// Trials defaults to null rather than an empty list, so callers that omit it must null-check
/// before iterating.
/// </summary>
public record RecipeInput(long ExpectedRevision, long BatchMicros, List<RecipeItem> Items, string Technology = "", string Serving = "", string Storage = "", List<RecipeTrial> Trials = null);
public record RecipeComponent(Guid IngredientId, string Name, string Unit, long GrossMicros, long CostMinorPerUnit, List<string> Allergens);
public record RecipeRow(string Name, string Unit, long CostMinor);
