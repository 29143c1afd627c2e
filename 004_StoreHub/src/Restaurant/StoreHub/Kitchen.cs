/*
 * Builds the plain-text kitchen ticket for a stored order. It reads the order's sale lines from
 * JSON, turns each into an amount, name, kitchen modifiers and guest comment, and then fills a
 * fixed template with the header, ready time, guest and send time.
 */
using System.Text.Json;
using Restaurant.Domain;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

/// <summary>
/// Кухонный бон — без сумм оплаты: кухня видит состав, время готовности и комментарии гостя.
/// </summary>
public static class Kitchen
{
    /// <summary>
    /// Converts Unix seconds to the machine's local time zone, so the ready time and the sent time
    /// both print in local clock time.
    /// </summary>
    private static string Local(long unix, string format)
        => DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString(format);

    /// <param name="simulated">true — принтер не подключён: в шапку бона добавляется пометка эмулятора.</param>
    public static string Ticket(LocalOrder order, string restaurant, bool simulated = false, string note = "")
    {
        // A JSON null gives an empty list, which leaves the ticket body blank.
        var lines = JsonSerializer.Deserialize<List<SaleLine>>(order.LinesJson) ?? [];
        var body = string.Join("\n", lines.Select(l =>
            $"{Money.Amount(l)} · {l.Name}{string.Concat(ModifierMath.Kitchen(l.Modifiers).Select(m => "\n    " + m))}"
            + (string.IsNullOrWhiteSpace(l.Comment) ? "" : $"\n  ↳ {l.Comment}")));
        // An order with no ReadyAtUnix prints "as soon as possible" instead of a time.
        var ready = order.ReadyAtUnix is { } r ? Local(r, "HH:mm, dd.MM") : "как можно скорее";
        var emul = simulated ? "ЭМУЛЯТОР ПЕЧАТИ · ПРИНТЕР НЕ ПОДКЛЮЧЁН\n" : "";
        // Only the first eight characters of the order id are printed. A blank note falls back to
        // the not-a-receipt line.
        return $"""
            {emul}ЗАКАЗ НА КУХНЮ
            {restaurant}
            Заказ {order.Id.ToString()[..8]}
            ГОТОВНОСТЬ: {ready}
            Гость: {(string.IsNullOrWhiteSpace(order.Customer) ? "—" : order.Customer)}
            --------------------------------
            {body}
            --------------------------------
            Передано: {Local(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "HH:mm, dd.MM")}
            {(string.IsNullOrWhiteSpace(note) ? "Не является чеком об оплате." : note)}
            """;
    }
}
