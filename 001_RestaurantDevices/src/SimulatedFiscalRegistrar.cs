/*
 * Simulates a fiscal registrar in memory. It keeps shift, document and per-shift receipt counters
 * under one lock, prints shift opening and closing reports, and registers sale or refund receipts
 * after an artificial delay. A scenario taken from the request, or else from the constructor,
 * selects rejection, no answer or success. Of these outcomes, only success advances the counters
 * and is stored, so asking again with the same receipt id returns the stored document. Registering
 * while no shift is open opens one automatically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Restaurant.Devices;

/// <summary>
/// Фискальный регистратор-симулятор. Печатает данные для выдуманной кассы, чтобы по чеку
/// нельзя было спутать с настоящим. Сценарии:
/// register — обычный чек; reject — «отказ ККТ»; unknown — «нет ответа».
/// </summary>
public sealed class SimulatedFiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
    /// <summary>
    /// Used when the request carries no scenario. After trimming and lowercasing, any value other
    /// than reject or unknown registers the receipt.
    /// </summary>
    private readonly string _defaultScenario;
    /// <summary>
    /// Every shift and receipt call waits this long with the caller's token. A cancellation during
    /// the wait throws before any counter changes.
    /// </summary>
    private readonly int _latencyMs;
    /// <summary>
    /// Guards every mutable field below. It is taken only around synchronous code and never held
    /// across an await.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Holds only successful registrations, keyed by receipt id, for replay and lookup.
    /// </summary>
    private readonly Dictionary<Guid, FiscalResult> _issued = [];
    /// <summary>
    /// Document counter shared by shift reports and receipts. It is incremented before use, so the
    /// first document is 1.
    /// </summary>
    private long _document;
    private long _shift;
    /// <summary>
    /// Reset to zero whenever a shift opens, whether explicitly or automatically.
    /// </summary>
    private long _receiptInShift;
    /// <summary>
    /// Null means no shift is open. Opening a shift sets it and closing clears it.
    /// </summary>
    private DateTimeOffset? _shiftOpenedAt;

    /// <summary>Ненастоящий номер ФН — заведомо не совпадает ни с одним реальным регистратором.</summary>
    private const string Drive = "9999078900000000";

    /// <summary>Первая строка чека-симулятора: по ней нельзя спутать выдуманный чек с настоящим.</summary>
    public const string Banner = "ЭМУЛЯТОР ККТ · НЕ ФИСКАЛЬНЫЙ ДОКУМЕНТ";

    public string Kind => "simulator";

    public SimulatedFiscalRegistrar(string defaultScenario = "register", int latencyMs = 250)
    {
        _defaultScenario = defaultScenario;
        _latencyMs = latencyMs;
    }

    /// <summary>На симуляторе нефискальные документы никуда не печатаются.</summary>
    public Task<string?> PrintNonFiscalAsync(string text, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    public async Task<FiscalResult> OpenShiftAsync(string cashierName, CancellationToken ct)
    {
        await Task.Delay(_latencyMs, ct);
        lock (_lock)
        {
            // A repeated opening leaves the shift number alone but still issues a report, which
            // consumes a document number.
            if (_shiftOpenedAt is not null) return Report("СМЕНА УЖЕ ОТКРЫТА", cashierName);
            _shift++;
            _receiptInShift = 0;
            _shiftOpenedAt = DateTimeOffset.Now;
            return Report("ОТЧЁТ ОБ ОТКРЫТИИ СМЕНЫ", cashierName);
        }
    }

    public async Task<FiscalResult> CloseShiftAsync(string cashierName, CancellationToken ct)
    {
        await Task.Delay(_latencyMs, ct);
        lock (_lock)
        {
            // Closing while already closed reports the last shift number.
            if (_shiftOpenedAt is null) return Report("СМЕНА УЖЕ ЗАКРЫТА", cashierName);
            var closed = Report("ОТЧЁТ О ЗАКРЫТИИ СМЕНЫ (Z)", cashierName);
            // The shift number is kept, so the next opening moves on to the following shift.
            _shiftOpenedAt = null;
            return closed;
        }
    }

    public async Task<FiscalResult> RegisterAsync(FiscalRequest request, CancellationToken ct)
    {
        await Task.Delay(_latencyMs, ct);
        lock (_lock)
        {
            // The stored result is returned without looking at the scenario. A receipt that once
            // succeeded stays successful even if the request now says reject.
            if (_issued.TryGetValue(request.ReceiptId, out var already))
                return already;
        }

        // The request's scenario wins over the default. For example, " Reject " becomes "reject".
        var scenario = (request.SimulatorScenario ?? _defaultScenario).Trim().ToLowerInvariant();
        // Reject and unknown return before any counter moves and store nothing, so a later retry
        // with the same id can still succeed.
        if (scenario == "reject")
            return new FiscalResult(
                FiscalOutcome.Rejected, "137",
                FiscalDocumentNumber: null, FiscalSign: null,
                FiscalDriveNumber: Drive,
                ShiftNumber: null, ReceiptNumber: null, RegisteredAt: null, UnsentDocuments: 0,
                Slip: Slip("ОТКАЗ ККТ", request), Error: "Смена превысила 24 часа");

        if (scenario == "unknown")
            return new FiscalResult(
                FiscalOutcome.Unknown, "992",
                FiscalDocumentNumber: null, FiscalSign: null,
                FiscalDriveNumber: Drive,
                ShiftNumber: null, ReceiptNumber: null, RegisteredAt: null, UnsentDocuments: 0,
                Slip: Slip("НЕТ ОТВЕТА ОТ ККТ", request), Error: "Регистратор не ответил");

        lock (_lock)
        {
            // Смена открывается автоматически: симулятор — площадка, не способ научить кассира жизни.
            if (_shiftOpenedAt is null)
            {
                _shift++;
                _receiptInShift = 0;
                _shiftOpenedAt = DateTimeOffset.Now;
            }

            // Example: an opening report takes document 1, then the first receipt of that shift
            // gets document 2 and receipt number 1.
            _document++;
            _receiptInShift++;
            var at = DateTimeOffset.Now;
            // «Фискальный признак» — детерминированный из заказа, чтобы касса показывала стабильное значение.
            var sign = (request.ReceiptId.GetHashCode() & int.MaxValue).ToString().PadLeft(10, '4');
            var result = new FiscalResult(
                FiscalOutcome.Success, "0",
                FiscalDocumentNumber: _document,
                FiscalSign: sign,
                FiscalDriveNumber: Drive,
                ShiftNumber: _shift,
                ReceiptNumber: _receiptInShift,
                RegisteredAt: at,
                UnsentDocuments: 0,
                Slip: Slip(request.Operation == FiscalOperation.Sale ? "ПРИХОД" : "ВОЗВРАТ ПРИХОДА", request,
                    fd: _document, sign: sign, at: at));
            _issued[request.ReceiptId] = result;
            return result;
        }
    }

    public Task<FiscalStatus> StatusAsync(CancellationToken ct)
    {
        // Only the open flag, the shift number and the opening time vary. The other arguments are
        // constant.
        lock (_lock) return Task.FromResult(new FiscalStatus(true, _shiftOpenedAt is not null, _shift, _shiftOpenedAt, Drive, null, 0, null));
    }

    public Task<FiscalResult?> LookupAsync(Guid receiptId, CancellationToken ct)
    {
        // Returns null for ids never registered, including receipts that were rejected or got no
        // answer.
        lock (_lock)
            return Task.FromResult(_issued.TryGetValue(receiptId, out var r) ? r : null);
    }

    /// <summary>Сменный отчёт без товарных строк: открытие/закрытие смены на симуляторе.</summary>
    private FiscalResult Report(string title, string? cashier)
    {
        // Called only under the lock from the shift methods. The sign is the document number
        // padded with '5', so document 7 gives "5555555557".
        _document++;
        var at = DateTimeOffset.Now;
        var sign = _document.ToString().PadLeft(10, '5');
        var slip =
            $"{Banner}\n{title}\nСМЕНА: {_shift}\nКАССИР: {cashier ?? "—"}\n" +
            $"ФН: {Drive}\nФД: {_document}\nФПД: {sign}\n{at:dd.MM.yyyy HH:mm}\n{Banner}";
        return new FiscalResult(
            FiscalOutcome.Success, "0",
            FiscalDocumentNumber: _document, FiscalSign: sign, FiscalDriveNumber: Drive,
            ShiftNumber: _shift, ReceiptNumber: null, RegisteredAt: at, UnsentDocuments: 0,
            Slip: slip);
    }

    /// <summary>Текст чека симулятора: строки, итог, оплата и реквизиты документа.</summary>
    private static string Slip(string title, FiscalRequest r, long? fd = null, string? sign = null, DateTimeOffset? at = null)
    {
        // Converts minor units to two decimals, so 12345 becomes "123.45", using the current
        // culture's separator.
        string Money(long v) => (v / 100m).ToString("0.00");
        var body = string.Join("\n", r.Lines.Select(l =>
            $"{l.Name}\n  {l.Quantity:0.###} {l.MeasurementUnit} x {Money(l.PriceMinor)} = {Money(l.SumMinor)}  {Vat(l.Vat)}"));
        return
            $"{Banner}\n{title}\n{body}\n" +
            $"Заказ {r.ReceiptId.ToString()[..8]}\n" +
            $"ИТОГ: {Money(r.TotalMinor)}\n" +
            $"НАЛИЧНЫМИ: {Money(r.Payment.CashMinor)}\n" +
            $"БЕЗНАЛИЧНЫМИ: {Money(r.Payment.CashlessMinor)}\n" +
            $"СНО: {Sno(r.TaxSystem)}\n" +
            $"КАССИР: {r.CashierName ?? "—"}\n" +
            $"ФН: {(fd is null ? "—" : Drive)}\n" +
            $"ФД: {fd?.ToString() ?? "—"}\n" +
            $"ФПД: {sign ?? "—"}\n" +
            $"{(at is null ? "—" : at.Value.ToString("dd.MM.yyyy HH:mm"))}\n" +
            $"{Banner}";
    }

    /// <summary>
    /// Any rate not listed prints as "БЕЗ НДС".
    /// </summary>
    private static string Vat(VatRate v) => v switch
    {
        VatRate.Vat20 => "НДС 20%",
        VatRate.Vat10 => "НДС 10%",
        VatRate.Vat0 => "НДС 0%",
        VatRate.Vat20Of120 => "НДС 20/120",
        VatRate.Vat10Of110 => "НДС 10/110",
        _ => "БЕЗ НДС",
    };

    /// <summary>
    /// Any tax system not listed prints as "ПСН".
    /// </summary>
    private static string Sno(TaxSystem t) => t switch
    {
        TaxSystem.Osn => "ОСН",
        TaxSystem.UsnIncome => "УСН доход",
        TaxSystem.UsnIncomeMinusExpense => "УСН доход-расход",
        TaxSystem.Esn => "ЕСХН",
        _ => "ПСН",
    };
}
