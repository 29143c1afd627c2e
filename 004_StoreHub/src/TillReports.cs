using System.Text.Json;
using Restaurant.Domain;
using Restaurant.Infrastructure;

static class TillReports
{
    public sealed record ReportPayment(Guid OrderId, string Method, long AmountMinor, long TenderedMinor);
    public sealed record ReportLine(string Name, string Unit, int Quantity, long WeightGrams, long AmountMinor);
    public static object Empty(string code) => new
    {
        code,
        generatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        lastZReportAt = (object?)null,
        sales = 0,
        revenueMinor = 0L,
        payments = Array.Empty<object>(),
        items = Array.Empty<object>(),
        message = "Открытых кассовых смен и сохранённых продаж пока нет."
    };
    public static List<ReportPayment> PaymentRows(LocalOrder order)
    {
        var split = Payments.Read(order);
        if (split.Count > 0)
            return split.Select(x => new ReportPayment(order.Id, x.Method, x.AmountMinor, x.TenderedMinor)).ToList();
        // Any method other than Card or Cash, including null, is reported as Cash.
        var method = order.PaymentMethod is "Card" or "Cash" ? order.PaymentMethod! : "Cash";
        // Without a recorded tender, the amount tendered is taken to equal the total, so no change
        // is implied.
        return [new(order.Id, method, order.TotalMinor, order.TenderedMinor ?? order.TotalMinor)];
    }
    public static List<ReportLine> Lines(LocalOrder order)
    {
        try
        {
            var lines = JsonSerializer.Deserialize<List<SaleLine>>(order.LinesJson) ?? [];
            // kg weights are scaled by 10 to grams, so WeightMinor 150 for kg gives 1500 g; gram
            // lines pass through and other units report 0.
            return lines.SelectMany(x => new[] { new ReportLine(x.Name, x.Unit, x.Quantity, x.Unit == "kg" ? (x.WeightMinor ?? 0) * 10 : x.Unit == "gram" ? x.WeightMinor ?? 0 : 0, Money.DishLine(x)) }
                .Concat((x.Modifiers ?? []).Where(m => m.Quantity > 0)
                .Select(m => new ReportLine(m.Name, "piece", m.Quantity * Money.Portions(x), 0, checked(m.PriceMinor * (m.Quantity - m.Free) * Money.Portions(x)))))).ToList();
        }
        catch (JsonException) { return []; }
    }
}
