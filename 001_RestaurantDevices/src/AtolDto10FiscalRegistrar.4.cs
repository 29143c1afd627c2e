/*
 * Serializes use of one fiscal device through the shared gate: each operation waits on it, opens a
 * connection, drives the driver through dynamic calls and releases the gate in finally.
 * Registration goes through ReportAsync, which returns a result instead of throwing. Non-fiscal
 * printing returns null on success or a readable error text.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Restaurant.Devices;

public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
    public Task<FiscalResult> RegisterAsync(FiscalRequest request, CancellationToken ct)
        => ReportAsync(d => Register(d, request),
            request.Operation == FiscalOperation.Sale ? "ПРИХОД" : "ВОЗВРАТ ПРИХОДА",
            request.CashierName, ct, request);

    public async Task<string?> PrintNonFiscalAsync(string text, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            using var c = Open();
            dynamic i = c.Driver;
            Call(i, "beginNonfiscalDocument");
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                // An empty line becomes a single space so that blank lines in the text still
                // print.
                Set(i, "LIBFPTR_PARAM_TEXT", string.IsNullOrEmpty(line) ? " " : line);
                try { Set(i, "LIBFPTR_PARAM_TEXT_WRAP", Constant(i, "LIBFPTR_TW_WORDS")); }
                catch (InvalidOperationException) { /* параметра у этого драйвера нет */ }
                Call(i, "printText");
            }
            Call(i, "endNonfiscalDocument");
            return null;
        }
        catch (Exception e) { return Friendly(e); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// No lookup is performed; the result is always null.
    /// </summary>
    public Task<FiscalResult?> LookupAsync(Guid receiptId, CancellationToken ct)
        => Task.FromResult<FiscalResult?>(null);

    private async Task<FiscalResult> ReportAsync(Action<dynamic> action, string title,
        string cashier, CancellationToken ct, FiscalRequest? request = null)
    {
        await _gate.WaitAsync(ct);
        try
        {
            using var c = Open();
            dynamic i = c.Driver;
            action(i);
            return ReadResult(i, title, cashier, request);
        }
        catch (Exception e)
        {
            // Any exception, including one thrown while reading the result, yields an Unknown
            // outcome with code "992" and a slip stating that the result was not confirmed.
            return new FiscalResult(FiscalOutcome.Unknown, "992", null, null, null, null, null, null, 0,
                Slip: "РЕЗУЛЬТАТ ККТ НЕ ПОДТВЕРЖДЁН\n" + Friendly(e),
                Error: Friendly(e));
        }
        finally { _gate.Release(); }
    }
}
