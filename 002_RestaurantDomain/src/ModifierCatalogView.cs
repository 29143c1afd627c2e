/*
 * Positional record holding a revision number with modifier item and scheme lists, shaped like the
 * input record.
 */
namespace Restaurant.Domain;

public record ModifierCatalogView(
    long Revision,
    List<ModifierItem> Items,
    List<ModifierScheme> Schemes
);
