/*
 * Opening and closing the cashier's shift are each a driver callback passed to ReportAsync, along
 * with a report title and the cashier name. Opening reads the shift state first and acts on it,
 * while closing logs in and runs the close-shift report right away. Both steps finish with
 * CheckClosed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Restaurant.Devices;

/// <summary>
/// Фискализация и нефискальная печать через АТОЛ DTO 10.
/// </summary>
public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
    /// <summary>Открытие фискальной смены.</summary>
    public Task<FiscalResult> OpenShiftAsync(string cashierName, CancellationToken ct) =>
        ReportAsync(driver =>
        {
            Set(driver, "LIBFPTR_PARAM_DATA_TYPE", Constant(driver, "LIBFPTR_DT_SHIFT_STATE"));
            Call(driver, "queryData");
            // A missing state value throws rather than being treated as closed.
            dynamic shiftState = TryLong(driver, "LIBFPTR_PARAM_SHIFT_STATE")
                ?? throw new InvalidOperationException("АТОЛ не вернул состояние смены");
            if (shiftState == Constant(driver, "LIBFPTR_SS_EXPIRED"))
                throw new InvalidOperationException("Смена ККТ истекла");
            // If the shift is already open, the callback returns early and skips the login and
            // openShift.
            if (shiftState == Constant(driver, "LIBFPTR_SS_OPENED"))
                return;

            Login(driver, cashierName);
            Call(driver, "openShift");
            CheckClosed(driver);
        }, "ОТКРЫТИЕ СМЕНЫ", cashierName, ct);

    public Task<FiscalResult> CloseShiftAsync(string cashierName, CancellationToken ct) =>
        ReportAsync(driver =>
        {
            // Unlike opening, closing does not query the shift state before it runs the report.
            Login(driver, cashierName);
            Set(driver, "LIBFPTR_PARAM_REPORT_TYPE", Constant(driver, "LIBFPTR_RT_CLOSE_SHIFT"));
            Call(driver, "report");
            CheckClosed(driver);
        }, "ЗАКРЫТИЕ СМЕНЫ (Z)", cashierName, ct);
}
