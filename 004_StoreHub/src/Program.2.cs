/*
 * Returns the receipt view for one paid order in the hub's own tenant and branch, combining line
 * and modifier totals, cash change, approved card details and the fiscal receipt's state into one
 * JSON result.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

public partial class Program
{
    static async Task<IResult> HandleAsync(Guid id, HubDb db)
    {
        // SingleAsync throws unless exactly one state row exists, and its tenant and branch scope
        // every lookup below.
        var state=await db.State.AsNoTracking().SingleAsync();
        var o=await db.Orders.SingleOrDefaultAsync(x=>x.Id==id&&x.TenantId==state.TenantId&&x.BranchId==state.BranchId);
        if(o==null) return Results.NotFound();
        if(o.Status!="Paid") return Results.Conflict();
        // The latest approved intent by CreatedUnix supplies RRN, auth code and slip, which stay
        // null when there is none.
        var intent=await db.PaymentIntents.AsNoTracking().Where(x=>x.OrderId==o.Id&&x.Status=="Approved").OrderBy(x=>x.CreatedUnix).LastOrDefaultAsync();
        var lines=JsonSerializer.Deserialize<List<SaleLine>>(o.LinesJson)!.Select(l=>new{l.DishId,l.Name,l.PriceMinor,l.Quantity,l.Unit,l.WeightMinor,l.BaseGrams,l.Comment,
            Amount=Money.Amount(l),Line=Money.Line(l),DishLine=Money.DishLine(l),Modifiers=(l.Modifiers??new List<SaleModifier>()).Where(m=>(m.Quantity>0||m.Default>0)&&(!m.Hidden||m.PriceMinor!=0))
            .Select(m=>new{m.Name,Quantity=m.Quantity*Money.Portions(l),Default=m.Quantity==0,m.PriceMinor,Total=checked(m.PriceMinor*(m.Quantity-m.Free)*Money.Portions(l))}).ToList()}).ToList();
        var payments=Payments.Read(o);
        // Change is tendered cash minus cash owed, floored at zero, so 1000 tendered for 850 gives
        // 150.
        var cash=payments.Where(x=>x.Method=="Cash").Sum(x=>x.TenderedMinor);var cashDue=payments.Where(x=>x.Method=="Cash").Sum(x=>x.AmountMinor);
        var rec=await db.FiscalReceipts.AsNoTracking().SingleOrDefaultAsync(x=>x.OrderId==o.Id&&x.TenantId==state.TenantId&&x.BranchId==state.BranchId);
        return Results.Ok(new{Receipt=rec?.Status=="Registered" ? "ФИСКАЛЬНЫЙ ЧЕК · АТОЛ" : rec?.Adapter=="atol-dto10" ? "ВЫДАЧА ЧЕКА НЕ ПОДТВЕРЖДЕНА" : "ТЕСТОВЫЙ ЧЕК — НЕ ФИСКАЛЬНЫЙ",
            Id=o.Id,Lines=lines,Total=o.TotalMinor,Needed=cash,Change=Math.Max(0,cash-cashDue),PaymentMethod=o.PaymentMethod,Parts=payments,Rrn=intent?.Rrn,Auth=intent?.AuthCode,Slip=intent?.Slip,
            Fiscal=FiscalReceipts.View(rec),Mode=rec?.Adapter??"Preview simulator; no printer connected"});
    }
}
