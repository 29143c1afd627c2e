using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Restaurant.Devices;

/// <summary>
/// АТОЛ через Драйвер ККТ 10.
/// </summary>
public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
    // Две операции не должны одновременно открывать порт или бить
    // по одному и тому же драйверу из разных потоков.
    private readonly static SemaphoreSlim _gate = new(1, 1);

    // ReleaseComObject сам не закрывает соединение: без close драйвер остается
    // «занятым».
    private sealed class Connection : IDisposable
    {
        private readonly object _driver;

        public Connection(dynamic driver) => _driver = driver;

        public dynamic Driver => _driver;

        public void Dispose()
        {
            try
            {
                // close is invoked by name through reflection so that a missing or failing member
                // lands in the catch and release still runs.
                _driver.GetType().InvokeMember(
                    "close", BindingFlags.InvokeMethod, null, _driver, null);
            }
            catch
            {
                // Уже закрыт/не удалось: COM всё равно нужно отпустить.
            }

            // Windows COM objects are released fully so the driver object is not left holding the
            // port. Other drivers fall back to Dispose.
            if (OperatingSystem.IsWindows() && Marshal.IsComObject(_driver))
            {
                Marshal.FinalReleaseComObject(_driver);
            }
            else if (_driver is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }

    private static string TryString(dynamic driver, string method, int parameter)
    {
        try
        {
            // Returns null on any failure, so callers must handle a missing value rather than an
            // exception.
            return Convert.ToString(driver.GetType().InvokeMember(
                method, BindingFlags.InvokeMethod, null, driver, new object[] { parameter }),
                CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    private static string ErrorDescription(dynamic driver)
    {
        try
        {
            return Convert.ToString(driver.GetType().InvokeMember(
                "errorDescription", BindingFlags.InvokeMethod, null, driver, null),
                CultureInfo.InvariantCulture) ?? "Ошибка АТОЛ";
        }
        catch
        {
            return "Ошибка АТОЛ";
        }
    }

    /// <summary>
    /// Reflection wraps driver faults in TargetInvocationException; the inner message is the
    /// driver's own text.
    /// </summary>
    private static string Friendly(Exception ex) => ex is
        TargetInvocationException inner && inner.InnerException != null
        ? inner.InnerException.Message
        : ex.Message;

    /// <summary>
    /// Asks the driver whether the open document reached the closed state and throws unless it did.
    /// A failed check is never treated as "device unavailable", so callers must not reissue the
    /// sale.
    /// </summary>
    private static void CheckClosed(dynamic driver)
    {
        // Иначе драйвер через порт не сообщает, принят ли документ: деньги
        // могли уже уйти, а ответ потерян — нельзя говорить «принтер недоступен»
        // и печатать снова.
        Call(driver, "checkDocumentClosed");
        // DOCUMENT_CLOSED is read only after checkDocumentClosed has run; reading it earlier would
        // report a stale state.
        var canCheck = Convert.ToBoolean(
            driver.getParamBool(Constant(driver, "LIBFPTR_PARAM_DOCUMENT_CLOSED")),
            CultureInfo.InvariantCulture);
        if (!canCheck)
        {
            throw new InvalidOperationException(
                "АТОЛ не подтвердил закрытие документа. Не повторяйте выдачу.");
        }
    }
}
