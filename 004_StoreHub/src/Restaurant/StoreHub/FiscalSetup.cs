/*
 * Reads the fiscal mode from configuration, resolves the single serial port a real device is
 * reached through, and builds the matching registrar. Target gives the string that receipt rows
 * are tagged with and later compared against.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Restaurant.Devices;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

public static class FiscalSetup
{
    public static string Mode(IConfiguration c) =>
        (c["FiscalRegistrarMode"] ?? "simulator").Trim().ToLowerInvariant();

    /// <summary>
    /// Devices bound to this terminal win over shared visible ones. Exactly one must then remain,
    /// on the windows transport with a host from COM1 to COM9999, or it throws. The port is
    /// upper-cased, so com3 and COM3 name one target.
    /// </summary>
    public static string Target(IConfiguration c, HubDb db)
    {
        if (Mode(c) == "simulator") return "simulator";
        if (Mode(c) != "atol-dto10")
            throw new ArgumentException("Неизвестный режим ККТ. Обратитесь к администратору.");
        var terminal = TerminalDeviceScope.Current(db);
        var devices = db.Devices.AsNoTracking()
            .Where(x => x.Enabled && x.Kind == "atol-kkt" && x.Role == "fiscal")
            .ToList()
            .Where(x => TerminalDeviceScope.Visible(x, terminal))
            .ToList();
        var own = devices.Where(x => x.TerminalId == terminal && terminal is not null).ToList();
        if (own.Count > 0) devices = own;
        if (devices.Count != 1 || devices[0].Transport != "windows" ||
            !Regex.IsMatch(devices[0].Host, @"^COM[1-9][0-9]{0,3}$", RegexOptions.IgnoreCase))
            throw new ArgumentException("Выберите одну ККТ АТОЛ и её COM-порт в оборудовании этой кассы.");
        return devices[0].Host.ToUpperInvariant();
    }

    public static IFiscalRegistrar Create(IConfiguration c, HubDb db)
    {
        // Any other mode goes through Target, so an unknown mode or an unclear device throws here
        // as well.
        if (Mode(c) == "simulator")
            return new SimulatedFiscalRegistrar(c["FiscalScenario"] ?? "register", 250);
        return CreateAtol(c, Target(c, db));
    }

    /// <summary>
    /// Unset settings fall back to the AddIn.Fptr10 ProgId and a 70-second timeout.
    /// </summary>
    public static IFiscalRegistrar CreateAtol(IConfiguration c, string target) =>
        new AtolDto10FiscalRegistrar(new AtolDto10Options(
            c["Atol:ProgId"] ?? "AddIn.Fptr10", target, c["Atol:LibraryPath"],
            c["Atol:OperatorPassword"], c.GetValue("Atol:TimeoutSeconds", 70)));
}
