/*
 * Helpers that call methods of a device driver by name through reflection and convert what they
 * return. Call checks the driver's error code after each invocation and throws when it is nonzero.
 * The bool and long readers turn any failure into false or null.
 */
using System.Globalization;
using System.Reflection;

namespace Restaurant.Devices;

public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
    private static void Call(dynamic driver, string name)
    {
        driver.GetType().InvokeMember(
            name,
            BindingFlags.InvokeMethod,
            null,
            driver,
            null);
        // After every invoked method, a nonzero error code becomes an InvalidOperationException
        // carrying the driver's description and the code.
        var code = TryInt(driver, "errorCode");
        if (code != 0)
        {
            throw new InvalidOperationException(
                $"АТОЛ: {ErrorDescription(driver)} (код {code})");
        }
    }

    private static int TryInt(dynamic driver, string name) =>
        Convert.ToInt32(
            driver.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, driver, null),
            CultureInfo.InvariantCulture);

    private static bool TryBool(dynamic driver, string name)
    {
        try
        {
            return Convert.ToBoolean(
                driver.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, driver, null),
                CultureInfo.InvariantCulture);
        }
        catch
        {
            // Any exception while invoking or converting reads as false, so a failed query looks
            // the same as a false answer.
            return false;
        }
    }

    private static long? TryLong(dynamic driver, string constant)
    {
        try
        {
            return Convert.ToInt64(
                driver.getParamInt(Constant(driver, constant)),
                CultureInfo.InvariantCulture);
        }
        catch
        {
            // Null means the parameter could not be read or converted.
            return null;
        }
    }
}
