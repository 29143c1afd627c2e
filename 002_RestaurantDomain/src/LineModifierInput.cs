/*
 * Holds a modifier id and a quantity as an immutable, value-equal record.
 */
namespace Restaurant.Domain;

public record LineModifierInput(Guid ModifierId, int Quantity);
