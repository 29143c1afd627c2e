/*
 * Gets a driver object from the optional factory or, on Windows only, creates it from its
 * registered COM ProgId, then sets model, COM port and optional paths, applies them and opens the
 * device.
 */
using System.Text.Json;
using System.Runtime.InteropServices;

namespace Restaurant.Devices;

public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
    private AtolDto10Options dt;
    private Func<dynamic?>? du;

    private Connection Open()
    {
        // With a factory set, its result is used as is, even null; the ProgId lookup runs only
        // without one.
        dynamic? driver = du is null ? null : du();
        if (du is null)
        {
            if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("ДТО 10 доступен только на Windows"); }
            Type? type = Type.GetTypeFromProgID(dt.ProgId);
            driver = type is null ? throw new InvalidOperationException("Официальный АТОЛ ДТО 10 не зарегистрирован: " + dt.ProgId) : Activator.CreateInstance(type)!;
        }
        Connection connection = new(driver);
        dynamic instance = connection.Driver;
        try
        {
            if (dt.LibraryPath != null) { SetSingle(instance, "LIBFPTR_SETTING_LIBRARY_PATH", dt.LibraryPath); }
            SetSingle(instance, "LIBFPTR_SETTING_MODEL", Constant(instance, "LIBFPTR_MODEL_ATOL_AUTO"));
            SetSingle(instance, "LIBFPTR_SETTING_PORT", Constant(instance, "LIBFPTR_PORT_COM"));
            if (dt.ComFile != null) { SetSingle(instance, "LIBFPTR_SETTING_COM_FILE", dt.ComFile); }
            Call(instance, "applySingleSettings");
            Call(instance, "open");
			return connection;
        }
        catch
        {
            // Any failure during setup or open disposes the connection, so the caller never
            // receives it, and the original exception propagates.
            connection.Dispose();
            throw;
        }
    }
}
