using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Restaurant.Devices;

/// <summary>
/// Терминал эквайринга-симулятор: возвращает квитанцию с выдуманными RRN и кодом
/// авторизации, чтобы по чеку нельзя было спутать с настоящей операцией. Сценарии:
/// approve — одобрено; decline — отказ; unknown — нет ответа от терминала.
/// </summary>
public sealed class SimulatedPaymentTerminal : IPaymentTerminal, ISettlementTerminal
{
    private readonly string _defaultScenario;
    private readonly int _latencyMs;

    public string Kind => "simulator";

    /// <summary>Первая строка квитанции-симулятора: по ней нельзя спутать выдуманный чек с банковским.</summary>
    public const string Banner = "ЭМУЛЯТОР ТЕРМИНАЛА · НЕ БАНКОВСКАЯ ОПЕРАЦИЯ";

    public SimulatedPaymentTerminal(string defaultScenario = "approve", int latencyMs = 400)
    {
        _defaultScenario = defaultScenario;
        _latencyMs = latencyMs;
    }

    public async Task<TerminalOutcome> PurchaseAsync(PaymentRequest request, CancellationToken ct)
    {
        // Cancellation during the delay throws before any outcome is produced.
        await Task.Delay(_latencyMs, ct);

        // A null request scenario falls back to the default; any value other than decline or
        // unknown is approved.
        var scenario = (request.SimulatorScenario ?? _defaultScenario).Trim().ToLowerInvariant();
        var amount = (request.AmountMinor / 100m).ToString("0.00");
        var stamp = DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm");

        return scenario switch
        {
            "decline" => new TerminalOutcome(
                PaymentOutcome.Declined, "116",
                Rrn: null, AuthCode: null,
                Slip(title: "ОТКАЗ", code: "116 НЕДОСТАТОЧНО СРЕДСТВ", amount, stamp, null, null)),

            "unknown" => new TerminalOutcome(
                PaymentOutcome.Unknown, "992",
                Rrn: null, AuthCode: null,
                Slip(title: "НЕТ ОТВЕТА ОТ ТЕРМИНАЛА", code: "992 ТРЕБУЕТСЯ СВЕРКА ИТОГОВ", amount, stamp, null, null)),

            _ => Approved(request, amount, stamp),
        };
    }

    /// <summary>Сверка итогов: без ответа (сценарий unknown) не выполнена, иначе итоги сведены.</summary>
    public async Task<TerminalOutcome> ReconcileAsync(CancellationToken ct)
    {
        await Task.Delay(_latencyMs, ct);
        var stamp = DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm");
        return _defaultScenario.Trim().ToLowerInvariant() == "unknown"
            ? new TerminalOutcome(PaymentOutcome.Unknown, "992", null, null, $"{Banner}\nСВЕРКА ИТОГОВ\nНЕТ ОТВЕТА ОТ ТЕРМИНАЛА\n{stamp}\n{Banner}")
            : new TerminalOutcome(PaymentOutcome.Approved, "000", null, null, $"{Banner}\nСВЕРКА ИТОГОВ\nИТОГИ СОВПАЛИ\nТЕРМИНАЛ: SIMULATOR\n{stamp}\n{Banner}");
    }

    private static TerminalOutcome Approved(PaymentRequest request, string amount, string stamp)
    {
        // Детерминированные выдуманные реквизиты: по ссылке операции всегда одни и те же.
        var ix = string.Concat(request.IntentId.ToString("N").Where(char.IsDigit)).PadRight(18, '7');
        // The first twelve characters form the RRN and the next six form the authorization code.
        var rrn = ix[..12];
        var auth = ix.Substring(12, 6);
        return new TerminalOutcome(
            PaymentOutcome.Approved, "000",
            rrn, auth,
            Slip("ОДОБРЕНО", "000 УСПЕШНО", amount, stamp, rrn, auth));
    }

    private static string Slip(string title, string code, string amount, string stamp, string? rrn, string? auth) =>
        $"{Banner}\n{title}\nПОКУПКА\nСУММА: {amount} RUB\nКОД ОТВЕТА: {code}\nRRN: {rrn ?? "—"}\nКОД АВТОРИЗАЦИИ: {auth ?? "—"}\nТЕРМИНАЛ: SIMULATOR\n{stamp}\n{Banner}";
}
