/*
 * Immutable record of a sale modifier's ids, name, price and quantity, plus three optional
 * trailing values.
 */
using System.Text.Json.Serialization;

namespace Restaurant.Domain;

public record SaleModifier(
    Guid Id,
    Guid GroupId,
    string Name,
    long PriceMinor,
    int Quantity,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Default = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Free = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Hidden = false);
