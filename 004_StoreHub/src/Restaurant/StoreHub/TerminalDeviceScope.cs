using Microsoft.EntityFrameworkCore;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

/// <summary>
/// Which till this hub is, and which devices that till may use.
/// </summary>
public static class TerminalDeviceScope
{
    /// <summary>
    /// The terminal id from the state row; null before enrolment or when the row is missing.
    /// </summary>
    public static Guid? Current(HubDb db) => db.State.AsNoTracking().Select(x => x.TerminalId).SingleOrDefault();

    /// <summary>
    /// A device without a terminal is shared by the branch; a bound one is seen only by its own till.
    /// </summary>
    public static bool Visible(Device device, Guid? terminal) => device.TerminalId is null || device.TerminalId == terminal;
}
