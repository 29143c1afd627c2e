using Microsoft.EntityFrameworkCore;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

/// <summary>
/// The till's device list and its ATOL setup. Global on purpose: inside namespace Restaurant.StoreHub the
/// name would hide the Restaurant.Devices namespace.
/// </summary>
public static class Devices
{
    /// <summary>The devices this till may use: shared ones and its own.</summary>
    public static async Task<IResult> List(HubDb db)
    {
        var terminal = TerminalDeviceScope.Current(db);
        return Results.Ok((await db.Devices.AsNoTracking().OrderBy(x => x.Name).ToListAsync()).Where(x => TerminalDeviceScope.Visible(x, terminal)));
    }

    public static IResult AtolSetup(IConfiguration config)
    {
        var dataDirectory = Path.GetDirectoryName(HubPaths.Database(config))!;
        return Results.Ok(new { setup = AtolSetupPreference.Read(dataDirectory) });
    }
}

/// <summary>
/// The ATOL setup chosen for this till in device-integration.json of the data folder (the file the hub
/// reads its device settings from): registrar mode and driver settings, without the operator password.
/// Null when there is no such file or it cannot be read.
/// </summary>
public sealed record AtolSetupPreference(string Mode, string ProgId, string? LibraryPath, int TimeoutSeconds, string? TaxSystem, string? VatRate)
{
    public static AtolSetupPreference? Read(string dataDirectory)
    {
        var file = Path.Combine(dataDirectory, "device-integration.json");
        if (!File.Exists(file)) return null;
        try
        {
            var c = new ConfigurationBuilder().AddJsonFile(file, optional: false, reloadOnChange: false).Build();
            return new(FiscalSetup.Mode(c), c["Atol:ProgId"] ?? "AddIn.Fptr10", c["Atol:LibraryPath"], c.GetValue("Atol:TimeoutSeconds", 70), c["Atol:TaxSystem"], c["Atol:VatRate"]);
        }
        catch (Exception e) when (e is InvalidDataException or FormatException or IOException) { return null; }
    }
}
