/*
 * Immutable records for priced modifier items and the quantity options that reference them by
 * ModifierId.
 */
namespace Restaurant.Domain;

public record ModifierItem(Guid Id, string Name, long PriceMinor, bool Available = true, int Sort = 0);

public record ModifierOption(
    Guid ModifierId,
    int Min = 0,
    int Max = 1,
    int Default = 0,
    bool HideIfDefault = false);
