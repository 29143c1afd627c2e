/*
 * Immutable, value-compared record types that carry a device's printers, serial ports and driver
 * details, plus the result of a device check.
 */
namespace Restaurant.StoreHub;

public sealed record DriverPresence(
    string Id,
    string Name,
    bool Installed,
    string Message,
    string DownloadUrl);

/// <summary>
/// Each Drivers entry is a DriverPresence record.
/// </summary>
public sealed record DeviceEnvironment(
    bool Windows,
    string Architecture,
    string[] Printers,
    string[] SerialPorts,
    DriverPresence[] Drivers);

public sealed record DeviceCheck(
    bool Ok,
    string Stage,
    bool ConnectionChecked,
    string Message,
    long CheckedUnix);
