/*
 * Holds one device model's descriptive settings as an immutable record, compared by value rather
 * than reference.
 */
namespace Restaurant.Infrastructure;

public sealed record DeviceModelProfile(
    string Code,
    string Manufacturer,
    string Model,
    string Kind,
    string Role,
    string Transport,
    string CodePage,
    int Port,
    int Columns,
    string Integration,
    string Note);
