/*
 * Prints a non-fiscal customer receipt for a sold order on an ESC/POS receipt printer, but only
 * when the fiscal mode is the simulator. PrintCustomerAsync picks an enabled receipt device
 * visible to the current terminal, reads the branch name from stored settings, builds the text
 * with CustomerText and sends it as one print job. CustomerText lays out fixed-width lines with
 * Row, Center and Rub, so labels and amounts fit the printer's column count. Failures are only
 * logged as warnings and never reach the caller.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Restaurant.Devices;
using Restaurant.Domain;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

public sealed class ReceiptPrinting(IConfiguration configuration, ILogger<ReceiptPrinting> logger)
{
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    public async Task PrintCustomerAsync(HubDb db, LocalOrder order, string cashier, CancellationToken ct)
    {
        try
        {
            if (FiscalSetup.Mode(configuration) != "simulator") return;
            var terminal = TerminalDeviceScope.Current(db);
            var devices = await db.Devices.AsNoTracking().Where(x => x.Enabled && x.Kind == "escpos" && x.Role == "receipt").ToListAsync(ct);
            // A terminal prints on its own counter only when its selector names it; the café's own
            // counter (no selector) keeps the whole-station rule.
            var device = devices.Where(x => TerminalDeviceScope.Visible(x, terminal)).OrderByDescending(x => x.TerminalId == terminal).FirstOrDefault();
            if (device is null) return;
            var state = await db.State.AsNoTracking().SingleAsync(ct);
            var branch = LocalSettings.Branch(state.ConfigJson, configuration["RestaurantName"] ?? "Ресторан");
            // A column count outside 24 to 64 falls back to 48.
            var printText = CustomerText(order, branch.Item1, cashier, device.Columns is >= 24 and <= 64 ? device.Columns : 48);
            var failure = "";
            var target = new PrinterTarget(device.Transport, device.Host, device.Port, device.CodePage, device.Columns, device.ModelCode);
            // The printer reports errors through the callback, which fills failure for the warning
            // below; the print itself runs with CancellationToken.None, so ct does not cancel it.
            var printed = await new EscPosReceiptPrinter(() => target, message => failure = message)
                .PrintAsync(new PrintJob("ЧЕК ПОКУПАТЕЛЮ", printText), CancellationToken.None);
            if (!printed) logger.LogWarning("Customer receipt for order {Order} was not printed: {Error}", order.Id, failure);
        }
        catch (Exception exception) { logger.LogWarning("Customer receipt for order {Order} was not printed: {Error}", order.Id, exception.Message); }
    }

    /// <summary>
    /// Amounts are kept in minor units, so 123456 becomes "1 234,56"; the Russian group separators
    /// (non-breaking spaces) are swapped for plain spaces.
    /// </summary>
    private static string Rub(long minor) => ((decimal)minor / 100).ToString("#,0.00", Ru)
        .Replace('\u00A0', ' ').Replace('\u202F', ' ');

    private static string Row(string left, string right, int width)
    {
        // The left text is cut so that at least one space still fits before the right text: with
        // width 10, left "Borscht soup" and right "5,00", left becomes "Borsc" followed by one
        // space.
        if (left.Length + right.Length + 1 > width) left = left[..Math.Max(0, width - right.Length - 1)];
        return left + new string(' ', Math.Max(1, width - left.Length - right.Length)) + right;
    }

    /// <summary>
    /// Only left padding is added, rounded down: text of length 10 at width 48 gets 19 spaces.
    /// </summary>
    private static string Center(string text, int width) => text.Length >= width
        ? text : new string(' ', (width - text.Length) / 2) + text;

    // The buyer's receipt: what was sold, what it cost, how it was paid.
    public static string CustomerText(LocalOrder order, string restaurant, string cashier, int width)
    {
        // A JSON null gives an empty list, so the receipt still prints its header and totals.
        var lines = JsonSerializer.Deserialize<List<SaleLine>>(order.LinesJson) ?? [];
        var methods = Payments.Read(order);
        var rule = new string('-', width);
        // An order with no sale time shows the current time.
        var when = DateTimeOffset.FromUnixTimeSeconds(order.SoldUnix ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds()).ToLocalTime();
        var sb = new StringBuilder();
        sb.AppendLine(Center(restaurant, width));
        sb.AppendLine(Center("ЧЕК · НЕ ФИСКАЛЬНЫЙ", width));
        sb.AppendLine(Row("Заказ " + order.Id.ToString()[..8], when.ToString("dd.MM.yyyy HH:mm", Ru), width));
        sb.AppendLine("Кассир: " + cashier);
        sb.AppendLine(rule);
        foreach (var line in lines)
        {
            sb.AppendLine(line.Name);
            var portions = Money.Portions(line);
            // A weighed line with a weight shows only its amount; other lines also show the unit
            // price.
            sb.AppendLine(Row($"  {Money.Amount(line)}" + (Money.Weighed(line.Unit) && line.WeightMinor > 0 ? "" : $" × {Rub(line.PriceMinor)}"), Rub(Money.DishLine(line)), width));
            // Modifiers are printed if added or present by default, and hidden ones only when they
            // carry a price.
            foreach (var addition in (line.Modifiers ?? []).Where(m => (m.Quantity > 0 || m.Default > 0) && (!m.Hidden || m.PriceMinor != 0)))
            {
                // Only the quantity above the free allowance is charged, for every portion: price
                // 5000, quantity 3, free 1, 2 portions gives 20000; an overflow throws and the
                // receipt is not printed.
                var additionPrice = checked(addition.PriceMinor * (addition.Quantity - addition.Free) * portions);
                // A quantity of zero means a default modifier was removed, printed as "БЕЗ:"; a
                // price that is not positive is left blank.
                sb.AppendLine(Row(addition.Quantity == 0 ? "  БЕЗ: " + addition.Name : "  + " + addition.Name + (addition.Quantity * portions > 1 ? " ×" + (addition.Quantity * portions) : ""), additionPrice > 0 ? Rub(additionPrice) : "", width));
            }
            if (!string.IsNullOrWhiteSpace(line.Comment)) sb.AppendLine("  " + line.Comment);
        }
        sb.AppendLine(rule);
        sb.AppendLine(Row("ИТОГО", Rub(order.TotalMinor), width));
        foreach (var part in methods) sb.AppendLine(Row(part.Type?.Name ?? (part.Method == "Card" ? "Банковская карта" : "Наличные"), Rub(part.AmountMinor), width));
        // change matters only for a cash part that was tendered more than it cost
        var change = methods.Where(x => x.Method == "Cash").Sum(x => x.TenderedMinor - x.AmountMinor);
        if (change > 0) sb.AppendLine(Row("Сдача", Rub(change), width));
        sb.AppendLine(rule);
        sb.AppendLine(Center("Спасибо!", width));
        return sb.ToString();
    }
}
