/*
 * Positional record linking a named scheme's modifier groups to a list of dish ids.
 */
namespace Restaurant.Domain;

public record ModifierScheme(
    Guid Id,
    string Name,
    List<ModifierGroup> Groups,
    List<Guid> DishIds
);
