/*
 * Positional record for one modifier with a long price, Min, Max and Default counts, and a
 * HideIfDefault flag.
 */
namespace Restaurant.Domain;

public record PublishedModifier(
    Guid Id,
    string Name,
    long PriceMinor,
    int Min,
    int Max,
    int Default,
    bool HideIfDefault
);
