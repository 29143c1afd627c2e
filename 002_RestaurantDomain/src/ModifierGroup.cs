/*
 * Positional record for a named group with Min, Max and FreeQuantity counts and its options; the
 * record does not check their ranges.
 */
namespace Restaurant.Domain;

public record ModifierGroup(
    Guid Id,
    string Name,
    int Min,
    int Max,
    int FreeQuantity,
    List<ModifierOption> Options
);
