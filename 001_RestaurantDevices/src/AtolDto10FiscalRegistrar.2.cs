/*
 * Reports an ATOL fiscal registrar's shift state: under the gate it opens a driver connection,
 * queries the shift state and number, and maps them into a FiscalStatus, turning failures into a
 * status with a readable message.
 */
namespace Restaurant.Devices;

public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
    public async Task<FiscalStatus> StatusAsync(CancellationToken ct)
    {
        // Cancellation while waiting throws here, outside the try, so the gate is released only
        // once it was actually acquired.
        await _gate.WaitAsync(ct);
        try
        {
            using var c = Open();
            dynamic f = c.Driver;
            Set(f, "LIBFPTR_PARAM_DATA_TYPE", Constant(f, "LIBFPTR_DT_SHIFT_STATE"));
            Call(f, "queryData");
            var state = TryLong(f, "LIBFPTR_PARAM_SHIFT_STATE");
            var shiftNumber = TryLong(f, "LIBFPTR_PARAM_SHIFT_NUMBER");
            // Only expired, closed and opened are accepted; any other value falls to the catch
            // below.
            if (state != Constant(f, "LIBFPTR_SS_EXPIRED") && state != Constant(f, "LIBFPTR_SS_CLOSED") && state != Constant(f, "LIBFPTR_SS_OPENED"))
            {
                throw new InvalidOperationException("АТОЛ не вернул известное состояние смены");
            }
            // Expired yields false, true for the first two flags plus a close-the-shift message;
            // closed yields true, false; opened yields true, true.
            return new FiscalStatus(
                state != Constant(f, "LIBFPTR_SS_EXPIRED"),
                state != Constant(f, "LIBFPTR_SS_CLOSED"),
                shiftNumber,
                null,
                null,
                null,
                0,
                state == Constant(f, "LIBFPTR_SS_EXPIRED") ? "Смена ККТ истекла. Закройте её перед выдачей чеков." : null);
        }
        catch (Exception ex)
        {
            // Errors inside the try come back as an all-empty status instead of propagating.
            return new FiscalStatus(false, false, null, null, null, null, 0, Friendly(ex));
        }
        finally { _gate.Release(); }
    }
}
