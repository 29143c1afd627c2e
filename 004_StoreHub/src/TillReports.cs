/*
 * Builds per-cashier shift reports from locally stored orders. Build resolves the cashier's
 * current or latest shift, then flattens its paid orders into payment rows through PaymentRows and
 * into item rows through Lines. It shapes one of four report bodies from the same shared totals.
 * Empty is returned when the cashier has no shift at all. Every read is no-tracking, so building a
 * report changes nothing.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

static class TillReports
{
    public sealed record ReportPayment(Guid OrderId, string Method, long AmountMinor, long TenderedMinor);
    public sealed record ReportLine(string Name, string Unit, int Quantity, long WeightGrams, long AmountMinor);
    /// <summary>
    /// The zero report uses camelCase field names, unlike the snake_case bodies Build returns once
    /// a shift is found.
    /// </summary>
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
    /// <summary>
    /// Split payments recorded for the order take priority. Otherwise the order yields one row: any
    /// method other than Card or Cash is reported as Cash, and a missing tendered amount is taken
    /// as the total.
    /// </summary>
    public static List<ReportPayment> PaymentRows(LocalOrder order)
    {
        var split = Payments.Read(order);
        if (split.Count > 0)
            return split.Select(x => new ReportPayment(order.Id, x.Method, x.AmountMinor, x.TenderedMinor)).ToList();
        var method = order.PaymentMethod is "Card" or "Cash" ? order.PaymentMethod! : "Cash";
        return [new(order.Id, method, order.TotalMinor, order.TenderedMinor ?? order.TotalMinor)];
    }
    /// <summary>
    /// Each dish line yields its own row plus one row per modifier with positive quantity. Weight
    /// is filled only for kg lines (WeightMinor times 10, so 150 gives 1500) and gram lines (taken
    /// as is). For a modifier priced 50 with quantity 3, one free, on a line of 2 portions, the row
    /// has quantity 6 and amount 50 × 2 × 2 = 200. Malformed JSON gives no rows, but a checked
    /// overflow still throws.
    /// </summary>
    public static List<ReportLine> Lines(LocalOrder order)
    {
        try
        {
            var lines = JsonSerializer.Deserialize<List<SaleLine>>(order.LinesJson) ?? [];
            return lines.SelectMany(x => new[] { new ReportLine(x.Name, x.Unit, x.Quantity, x.Unit == "kg" ? (x.WeightMinor ?? 0) * 10 : x.Unit == "gram" ? x.WeightMinor ?? 0 : 0, Money.DishLine(x)) }
                .Concat((x.Modifiers ?? []).Where(m => m.Quantity > 0)
                .Select(m => new ReportLine(m.Name, "piece", m.Quantity * Money.Portions(x), 0, checked(m.PriceMinor * (m.Quantity - m.Free) * Money.Portions(x)))))).ToList();
        }
        catch (JsonException) { return []; }
    }
    public static async Task<IResult> Build(HubDb db,HttpContext c,string code){
 // The code is trimmed and upper-cased before matching, so surrounding spaces and letter case
 // don't matter. Any unlisted code gets 404.
 switch(code=code.Trim().ToUpperInvariant()){
 case "036":case "041":case "043":case "048":
 // The cashier comes from the account placed in HttpContext.Items. Without it the request fails
 // with 401.
 if(c.Items["account"] is not Account cashier)return HubErrors.Reply(c,401,"LOGIN_REQUIRED","Нужен вход","Войдите в кассу и повторите.");
 // Ordering by ClosedUnix == null descending puts open shifts first, then the most recently
 // opened. A closed shift is therefore reported only when the cashier has none open.
 var shift=await db.Shifts.AsNoTracking().Where(x=>x.CashierId==cashier.Id).OrderByDescending(x=>x.ClosedUnix==null).ThenByDescending(x=>x.OpenedUnix).FirstOrDefaultAsync();if(shift==null)return Results.Ok(TillReports.Empty(code));
 var orders=await db.Orders.AsNoTracking().Where(x=>x.ShiftId==shift.Id&&x.Status=="Paid").OrderBy(x=>x.SoldUnix).ToListAsync();
 // payment_count counts distinct orders per method. An order paid in two card parts counts once,
 // while both amounts add to total_minor.
 var payments=orders.SelectMany(o=>TillReports.PaymentRows(o)).ToList();var methodRows=payments.GroupBy(x=>x.Method).OrderBy(x=>x.Key).Select(g=>new{method=g.Key,payment_count=g.Select(x=>x.OrderId).Distinct().Count(),total_minor=g.Sum(x=>x.AmountMinor)}).ToList();
 // Items merge by name and unit across orders and sort by revenue, highest first. weight_grams is
 // summed only for gram and kg rows.
 var itemRows=orders.SelectMany(o=>TillReports.Lines(o)).GroupBy(x=>new{x.Name,x.Unit}).OrderByDescending(g=>g.Sum(x=>x.AmountMinor)).Select(g=>new{name=g.Key.Name,unit=g.Key.Unit,quantity=g.Sum(x=>x.Quantity),weight_grams=g.Key.Unit is "gram" or "kg"?g.Sum(x=>x.WeightGrams):0L,total_minor=g.Sum(x=>x.AmountMinor)}).ToList();
 // Draft orders are limited to this shift, but deferred orders are taken from every shift.
 var open=await db.Orders.AsNoTracking().Where(x=>x.ShiftId==shift.Id&&x.Status=="Draft").ToListAsync();var deferred=await db.Orders.AsNoTracking().Where(x=>x.Status=="Deferred").ToListAsync();
 // Counts payment intents still Pending or Unknown whose order belongs to this shift.
 var pending=await db.PaymentIntents.AsNoTracking().Where(x=>(x.Status=="Unknown"||x.Status=="Pending")&&db.Orders.Any(o=>o.Id==x.OrderId&&o.ShiftId==shift.Id)).CountAsync();
 // Every report body below repeats these header fields, and all the queries above run whichever
 // code was asked for.
 var model=new{code,generated_unix=DateTimeOffset.UtcNow.ToUnixTimeSeconds(),shift=new{id=shift.Id,opened_unix=shift.OpenedUnix,closed_unix=shift.ClosedUnix},order_count=orders.Count,total_minor=orders.Sum(x=>x.TotalMinor)};
 if(code=="041")return Results.Ok(new{model.code,model.generated_unix,model.shift,model.order_count,model.total_minor,payment_rows=methodRows,note="Операционный отчёт по сохранённым продажам кассовой смены. Налоговые ставки в текущем демо-контуре не заведены."});
 if(code=="043")return Results.Ok(new{model.code,model.generated_unix,model.shift,model.order_count,model.total_minor,rows=itemRows,note="Продажи сгруппированы по фактически сохранённым строкам оплаченных заказов."});
 // Discount and surcharge totals are fixed at zero with empty rows.
 if(code=="036")return Results.Ok(new{model.code,model.generated_unix,model.shift,model.order_count,model.total_minor,total_discount_minor=0L,total_surcharge_minor=0L,discount_rows=Array.Empty<object>(),surcharge_rows=Array.Empty<object>(),unknown_calculation=false,note="Модель продаж пока не хранит скидки и надбавки, поэтому цифры для этого отчёта не выдумываются."});
 // Code 048 falls through to here, adding open, deferred and pending figures. The opening cash and
 // cash in/out fields are always null.
 return Results.Ok(new{model.code,model.generated_unix,model.shift,model.order_count,model.total_minor,payment_rows=methodRows,open_order_count=open.Count,open_order_total_minor=open.Sum(x=>x.TotalMinor),deferred_order_count=deferred.Count,deferred_order_total_minor=deferred.Sum(x=>x.TotalMinor),pending_fiscal_count=pending,opening_cash_minor=(long?)null,cash_in_minor=(long?)null,cash_out_minor=(long?)null,note="Продажи и платежи сохранены. Отложенные заказы, перенесённые из предыдущей смены, остаются в сумме открытых заказов до оплаты. Начальный остаток смены и операции внесения или изъятия наличных пока не ведутся в модели кассы."});
 default:return Results.NotFound(new{detail="Неизвестный отчёт"});
 }
    }
}
