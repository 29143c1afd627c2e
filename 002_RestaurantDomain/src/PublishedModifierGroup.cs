/*
 * Positional record with the same group counts as ModifierGroup but holding PublishedModifier
 * items instead of options.
 */
namespace Restaurant.Domain;

public record PublishedModifierGroup(
    Guid Id,
    string Name,
    int Min,
    int Max,
    int FreeQuantity,
    List<PublishedModifier> Items
);
