/*
 * Tracks split payments on a local order, kept as a JSON list in PaymentsJson. Once the payments
 * cover the order total, it marks the order paid and queues a sale event in the outbox. Add
 * appends one part and refreshes the order's summary fields. FinishIfCovered then sets the order
 * to paid, moves any linked delivery record forward and calls Sales.Enqueue, which takes the next
 * outbox sequence. Sales.State builds the till's view through Payments.OrderView, and
 * OrderMoney.Taken reports whether any payment data is present.
 */
using Microsoft.EntityFrameworkCore;
using Restaurant.Domain;
using Restaurant.Infrastructure;

internal static class Payments
{
    /// <summary>
    /// Malformed JSON or a JSON null gives an empty list, so Paid and Remaining treat unreadable
    /// payment data as nothing paid.
    /// </summary>
    public static List<PaymentPart> Read(LocalOrder order) { try { return System.Text.Json.JsonSerializer.Deserialize<List<PaymentPart>>(order.PaymentsJson) ?? new(); } catch (System.Text.Json.JsonException) { return new(); } }
    public static long Paid(LocalOrder order) => Read(order).Sum(x => x.AmountMinor);
    /// <summary>
    /// The result is clamped at zero, so a total of 500 with 700 paid gives 0, not -200.
    /// </summary>
    public static long Remaining(LocalOrder order) => Math.Max(0, order.TotalMinor - Paid(order));
    public static void Add(LocalOrder order, PaymentPart part)
    {
        var parts = Read(order); parts.Add(part);
        order.PaymentsJson = System.Text.Json.JsonSerializer.Serialize(parts);
        order.PaymentMethod = Summary(parts);
        // Only cash parts count toward TenderedMinor: cash tendered 500 plus a card part gives
        // 500.
        order.TenderedMinor = parts.Where(x => x.Method == "Cash").Sum(x => x.TenderedMinor);
        order.Revision++;
    }
    /// <summary>
    /// Card and Card gives "Card", Cash and Card gives "Mixed", and an empty list falls back to
    /// "Cash".
    /// </summary>
    public static string Summary(IEnumerable<PaymentPart> parts) { var methods = parts.Select(x => x.Method).Distinct().ToList(); return methods.Count == 0 ? "Cash" : methods.Count == 1 ? methods[0] : "Mixed"; }
    public static bool FinishIfCovered(HubDb db, LocalOrder order, Guid commandId, Guid tenant, Guid branch, string rrn)
    {
        // An underpaid order is put back to Draft, whatever its earlier status was, and nothing
        // else is changed.
        if (Paid(order) < order.TotalMinor) { order.Status = "Draft"; return false; }
        order.Status = "Paid"; order.PaymentCommandId = commandId; order.SoldUnix = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var delivery = db.DeliveryOrders.SingleOrDefault(x => x.OrderId == order.Id && x.TenantId == tenant && x.BranchId == branch);
        if (delivery != null)
        {
            delivery.Status = delivery.DeliveryType == "Pickup" ? "ReadyForPickup" : "WaitingForCourier";
            // The new status is stored with the sale time as its key. If the stored timestamps
            // cannot be read, the catch resets them to an empty object, and the new entry is not
            // recorded.
            try { var timestamps = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, long>>(delivery.StatusTimestampsJson) ?? new(); timestamps[delivery.Status] = order.SoldUnix.Value; delivery.StatusTimestampsJson = System.Text.Json.JsonSerializer.Serialize(timestamps); }
            catch { delivery.StatusTimestampsJson = "{}"; }
            delivery.UpdatedUnix = order.SoldUnix.Value;
            delivery.Revision++;
        }
        // Enqueue reads SoldUnix, which must already be set above.
        Sales.Enqueue(db, order, tenant, branch, rrn);
        return true;
    }
    public static object OrderView(LocalOrder order) => new { order.Id, order.TenantId, order.BranchId, order.ShiftId, order.MenuVersion, order.LinesJson, order.TotalMinor, order.Status, order.PaymentCommandId, order.TenderedMinor, order.SoldUnix, order.PaymentMethod, order.PaymentsJson, order.Revision, order.ReadyAtUnix, order.FireAtUnix, order.Customer, order.KitchenPrintedUnix, order.KitchenTicket, order, Parts = Read(order), Paid = Paid(order), Remaining = Remaining(order) };
    /// <summary>
    /// With no order, the parts list is empty and both amounts are zero.
    /// </summary>
    public static object View(PaymentIntent intent, LocalOrder? order) => new { intent.Id, intent.Status, intent.Code, intent.Rrn, intent.AuthCode, intent.Slip, intent.Terminal, intent.AmountMinor, order, Parts = order == null ? new List<PaymentPart>() : Read(order), Paid = order == null ? 0 : Paid(order), Remaining = order == null ? 0 : Remaining(order) };
}
internal static class Sales
{
    /// <summary>What a till screen needs: the menu, the branch's active staff, the signed-in cashier's open shift and the recent orders.</summary>
    public static async Task<IResult> State(HubDb db, HttpContext c)
    {
        var account = (Account)c.Items["account"]!;
        var state = await db.State.AsNoTracking().SingleAsync();
        // Only the signed-in cashier's unclosed shift is used. If there is none, shiftId is null.
        var shift = await db.Shifts.AsNoTracking().SingleOrDefaultAsync(x => x.CashierId == account.Id && x.ClosedUnix == null);
        var shiftId = shift?.Id;
        // Returns at most the 200 most recently opened orders.
        var orders = await db.Orders.AsNoTracking().Where(x => x.Status == "Draft" || x.Status == "Deferred" || x.ShiftId == shiftId)
            .OrderByDescending(x => x.OpenedUnix).Take(200).ToListAsync();
        return Results.Ok(new { Menu = System.Text.Json.JsonSerializer.Deserialize<MenuSnapshot>(state.MenuJson), Staff = await db.Staff.AsNoTracking().Where(x => x.BranchId == state.BranchId && x.Status == "Active").Select(x => new { x.Id, x.Username, x.DisplayName, x.Role }).ToListAsync(), Shift = shift, Orders = orders.Select(Payments.OrderView) });
    }
    public static void Enqueue(HubDb db, LocalOrder order, Guid tenant, Guid branch, string rrn)
    {
        // The sequence is one past the highest existing outbox sequence, or 1 when the outbox is
        // empty.
        var sequence = (db.Outbox.Max(x => (long?)x.Sequence) ?? 0) + 1; var id = Guid.NewGuid();
        var lines = System.Text.Json.JsonSerializer.Deserialize<List<SaleLine>>(order.LinesJson)!;
        var payments = Payments.Read(order);
        // The first matching test wins. Any line with modifiers gives 7. Otherwise any line with a
        // variant gives 6. Otherwise any payment with a Type gives 5. Otherwise the mode is 4.
        var mode = lines.Any(x => x.Modifiers != null) ? 7 : lines.Any(x => x.Variant != null) ? 6 : payments.Any(x => x.Type != null) ? 5 : 4;
        var evt = new SaleEvent(mode, id, tenant, branch, sequence, order.Id, order.ShiftId, order.MenuVersion, lines, order.TotalMinor, DateTimeOffset.FromUnixTimeSeconds(order.SoldUnix!.Value), "RUB", "integer-kopecks-v2", order.PaymentMethod, rrn, payments);
        db.Outbox.Add(new Outbox { Sequence = sequence, EventId = id, Json = System.Text.Json.JsonSerializer.Serialize(evt) });
    }
}
internal static class OrderMoney
{
    public static bool Taken(LocalOrder o)
    {
        // Blank payment text counts as nothing taken.
        if (string.IsNullOrWhiteSpace(o.PaymentsJson)) return false;
        try
        {
            using var d = System.Text.Json.JsonDocument.Parse(o.PaymentsJson);
            // Only an empty array means nothing taken. Any other JSON value, or text that cannot
            // be parsed, counts as taken, which is the opposite of how Payments.Read treats bad
            // data.
            return d.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array || d.RootElement.GetArrayLength() > 0;
        }
        catch (System.Text.Json.JsonException) { return true; }
    }
}
