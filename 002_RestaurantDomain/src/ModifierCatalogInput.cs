/*
 * Positional record pairing an expected revision with lists of modifier items and schemes; record
 * equality compares these lists by reference.
 */
namespace Restaurant.Domain;

public record ModifierCatalogInput(
    long ExpectedRevision,
    List<ModifierItem> Items,
    List<ModifierScheme> Schemes
);
