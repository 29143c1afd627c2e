using System;
using System.Threading;
using System.Threading.Tasks;

namespace Restaurant.Devices;

/// <summary>
/// Внешний эквайринговый терминал, не подключённый к кассе напрямую: оплату подтверждает
/// кассир, а программа только фиксирует результат. Ссылка на чек терминала берётся из поля
/// сценария, которое передаёт касса; пустая ссылка остаётся пустой.
/// </summary>
public sealed class ExternalCardTerminal : IPaymentTerminal
{
    public string Kind => "external";

    public Task<TerminalOutcome> PurchaseAsync(PaymentRequest request, CancellationToken ct)
    {
        // The scenario field carries the cashier's terminal receipt reference; blank input becomes
        // null and any other value is trimmed.
        var reference = string.IsNullOrWhiteSpace(request.SimulatorScenario)
            ? null
            : request.SimulatorScenario.Trim();
        // This terminal always reports approval, and the code "manual" marks the cashier's
        // confirmation in place of a bank response.
        return Task.FromResult(new TerminalOutcome(
            PaymentOutcome.Approved,
            "manual",
            Rrn: reference,
            AuthCode: null,
            Slip: Slip(request, reference)));
    }

    /// <summary>Квитанция об оплате, подтверждённой кассиром.</summary>
    private static string Slip(PaymentRequest request, string? reference)
    {
        // Amounts are in minor units: 5000 prints as "50.00".
        var amount = (request.AmountMinor / 100m).ToString("0.00");
        return
            $"ОПЛАТА НА ВНЕШНЕМ ТЕРМИНАЛЕ\n" +
            $"ПОДТВЕРЖДЕНА КАССИРОМ\n" +
            $"СУММА: {amount} RUB\n" +
            $"ЧЕК ТЕРМИНАЛА: {reference ?? "—"}\n" +
            $"{DateTimeOffset.Now:dd.MM.yyyy HH:mm}";
    }
}
