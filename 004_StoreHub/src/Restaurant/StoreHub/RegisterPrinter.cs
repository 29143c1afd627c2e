/*
 * Returns the registered fiscal registrar only if it also supports non-fiscal printing, otherwise
 * null.
 */
using Restaurant.Devices;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

public static class RegisterPrinter
{
    public static INonFiscalPrinter? From(IServiceProvider services)
    {
        try { return services.GetService(typeof(IFiscalRegistrar)) as INonFiscalPrinter; }
        catch (Exception) { return null; }
    }
}
