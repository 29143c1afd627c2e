namespace Restaurant.Domain;

/// <summary>
/// A recipe's stored value: the batch size, the output unit, the lines and components,
/// the three prep documents (technology, serving, storage), and the optional row
/// and trial tables.
/// </summary>
public record RecipeSnapshot(
    long BatchMicros, string OutputUnit, List<RecipeItem> Items,
    List<RecipeComponent> Components, string Technology, string Serving, string Storage,
    List<RecipeRow>? Rows = null, List<RecipeTrial>? Trials = null);
