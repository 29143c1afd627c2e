using System.Text.Json;

namespace Restaurant.Devices;

/// <summary>
/// Касса АТОЛ через драйвер ДТО 10: COM-объект драйвера вызывается через <c>dynamic</c>,
/// константы <c>LIBFPTR_*</c> читаются по имени.
/// </summary>
public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
    /// <summary>
    /// Every rate not listed below, including future enum values, maps to the no-VAT code. A
    /// constant the driver does not expose surfaces as InvalidOperationException from Constant.
    /// </summary>
    private static int Tax(dynamic driver, VatRate rate)
    {
        string constant = rate switch
        {
            VatRate.Vat0 => "LIBFPTR_TAX_VAT0",
            VatRate.Vat10 => "LIBFPTR_TAX_VAT10",
            VatRate.Vat20 => "LIBFPTR_TAX_VAT20",
            VatRate.Vat10Of110 => "LIBFPTR_TAX_VAT110",
            VatRate.Vat20Of120 => "LIBFPTR_TAX_VAT120",
            _ => "LIBFPTR_TAX_NO", // «без НДС»
        };
        return (int)Constant(driver, constant);
    }

    /// <summary>Чтение константы драйвера ДТО 10 по имени (поле или свойство COM-объекта),
    /// приведённой к <c>int</c>.</summary>
    private static int Constant(dynamic driver, string name)
    {
        try
        {
            // GetField is included so the constant resolves whether the driver exposes it as a
            // field or a property.
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.GetField;
            // Any failure, whether a missing member or a non-numeric value, is rethrown with the
            // constant name so the log shows which one failed.
            return Convert.ToInt32(((Type)driver.GetType()).InvokeMember(name, flags, Type.DefaultBinder, driver, null), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception exception) { throw new InvalidOperationException($"ДТО 10 не вернул константу {name}", exception); }
    }

    /// <summary>Одиночная настройка драйвера: имя настройки читается из свойства драйвера,
    /// значение передаётся строкой в <c>setSingleSetting</c>.</summary>
    private static void SetSingle(dynamic driver, string name, object value)
    {
        // Unlike Constant, this reads the name only as a property and does not wrap failures. Both
        // strings use the invariant culture, so 1.5 is sent as "1.5" and never "1,5".
        driver.setSingleSetting(Convert.ToString(((Type)driver.GetType()).InvokeMember(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty, Type.DefaultBinder, driver, null), System.Globalization.CultureInfo.InvariantCulture), Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Параметр драйвера по имени константы <c>LIBFPTR_PARAM_*</c> — через <c>setParam</c>.</summary>
    private static void Set(dynamic driver, string name, object value)
    {
        // The constant is looked up by name on every call. An unknown name throws before setParam
        // runs.
        driver.setParam(Constant(driver, name), value);
    }
}
