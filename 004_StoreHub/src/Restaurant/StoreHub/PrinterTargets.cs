/*
 * Turns the hub's enabled kitchen ESC/POS device for this till into a PrinterTarget, or null when
 * there is none.
 */
using Microsoft.EntityFrameworkCore;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

/// <summary>The kitchen printer of this till (moved from Program.9.cs's local Printer()).</summary>
public static class PrinterTargets
{
public static Restaurant.Devices.PrinterTarget? Load(IServiceScopeFactory scopes)
{
    using var scope = scopes.CreateScope(); var db = scope.ServiceProvider.GetRequiredService<HubDb>();
    var terminalId = TerminalDeviceScope.Current(db);
    // A device bound to this till sorts before a shared one, and ties go to the lowest Id. With no
    // terminal id, only shared devices match.
    var d = db.Devices.AsNoTracking().Where(x => x.Enabled && x.Kind == "escpos" && x.Role == "kitchen" && (x.TerminalId == null || (terminalId != null && x.TerminalId == terminalId))).OrderByDescending(x => x.TerminalId != null).ThenBy(x => x.Id).FirstOrDefault();
    return d == null ? null : new(d.Transport, d.Host, d.Port, d.CodePage, d.Columns, d.ModelCode);
}
}
