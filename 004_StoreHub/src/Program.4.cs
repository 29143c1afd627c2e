/*
 * Handles cashier commands on the hub: creating an empty delivery draft, opening a shift, closing
 * a shift and creating an order from menu lines. The create handlers are idempotent by
 * client-supplied CommandId, storing a Command row with kind, optional hash and created resource
 * id, so a replay returns the stored resource and a mismatch returns 409. The cashier is read from
 * HttpContext.Items["account"], and both order handlers require that cashier to have an open
 * shift. Closing runs a chain of guards and device calls before marking the shift closed inside a
 * transaction.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Restaurant.Devices;
using Restaurant.Domain;
using Restaurant.Infrastructure;

public partial class Program {
  private static async Task<IResult> CreateDeliveryDraft(DeliveryDraftInput input, HttpContext c, HubDb db) {
    if (input.CommandId == Guid.Empty) return Results.BadRequest();
    var cashier = (Account)c.Items["account"]!;
    // The hash ties the command id to tenant, branch and cashier, so the same CommandId sent by
    // another cashier produces a different hash and gets 409.
    string hash = Security.Hash($"{tenant}/{branch}/{cashier.Id}/{input.CommandId}");
    var previous = await db.Commands.FindAsync(input.CommandId);
    // A matching replay reloads the order filtered by tenant and branch; if none matches,
    // SingleOrDefaultAsync yields null and the response is Ok with an empty body.
    if (previous != null) return previous.Kind == "delivery-draft" && previous.Hash == hash ? Results.Ok(await db.Orders.SingleOrDefaultAsync(x => x.Id == previous.ResourceId && x.TenantId == tenant && x.BranchId == branch)) : Results.Conflict();
    var shift = await db.Shifts.SingleOrDefaultAsync(x => x.CashierId == cashier.Id && x.ClosedUnix == null);
    if (shift == null) return Results.Conflict(new { error = "Сначала откройте кассовую смену." });
    var hub = await db.State.SingleAsync();
    // A delivery draft starts with an empty "[]" line list, a zero total and revision 1, and is
    // pinned to the hub's current menu version.
    var order = new LocalOrder { Id = Guid.NewGuid(), OpenedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), TenantId = tenant, BranchId = branch, ShiftId = shift.Id, MenuVersion = hub.MenuVersion, LinesJson = "[]", TotalMinor = 0, Revision = 1 };
    db.Orders.Add(order);
    // Order and command are added before one SaveChangesAsync, so both rows are written by the
    // same save.
    db.Commands.Add(new() { Id = input.CommandId, Kind = "delivery-draft", Hash = hash, ResourceId = order.Id });
    await db.SaveChangesAsync();
    return Results.Ok(order);
  }
  private static async Task<IResult> Shift(ShiftInput input, HubDb db, HttpContext c, Restaurant.Devices.IFiscalRegistrar fiscal) {
    if (input.CommandId == Guid.Empty) return Results.BadRequest();
    var prior = await db.Commands.FindAsync(input.CommandId);
    // Open-shift commands store no hash, so any replay of the id with kind "open-shift" returns
    // that shift whatever amount it carries.
    if (prior != null) return prior.Kind == "open-shift" ? Results.Ok(await db.Shifts.FindAsync(prior.ResourceId)) : Results.Conflict();
    // The opening cash must lie in 0 to 1,000,000,000 minor units inclusive; both ends are
    // accepted.
    if (input.OpeningCashMinor < 0 || input.OpeningCashMinor > 1_000_000_000) return Results.BadRequest(new { error = "Проверьте сумму денег в кассе" });
    var account = (Account)c.Items["account"]!;
    if (await db.Shifts.AnyAsync(x => x.CashierId == account.Id && x.ClosedUnix == null)) return Results.Conflict(new { error = "У вас уже открыта смена" });
    // The fiscal device is asked to open its shift before anything is written to the database; a
    // non-success outcome returns 409 with the device error or slip.
    var fr = await fiscal.OpenShiftAsync(account.Username, c.RequestAborted);
    if (fr.Outcome != FiscalOutcome.Success) return Results.Conflict(new { error = "ККТ не открыла смену", digest = fr.Error ?? fr.Slip, print = fiscal.Kind });
    // An open shift with no cashier is claimed rather than a new one created; on that path the
    // claimed shift keeps its own OpeningCashMinor and the input amount is not used.
    var unclaimed = await db.Shifts.SingleOrDefaultAsync(x => x.CashierId == null && x.ClosedUnix == null);
    if (unclaimed != null) {
      unclaimed.CashierId = account.Id; unclaimed.CashierName = account.Username; unclaimed.Revision++;
      db.Commands.Add(new() { Id = input.CommandId, Kind = "open-shift", ResourceId = unclaimed.Id }); await db.SaveChangesAsync(); return Results.Ok(unclaimed);
    }
    var shift = new Shift { Id = Guid.NewGuid(), TenantId = tenant, BranchId = branch, CashierId = account.Id, CashierName = account.Username, OpeningCashMinor = input.OpeningCashMinor, OpenedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
    db.Shifts.Add(shift);
    db.Commands.Add(new() { Id = input.CommandId, Kind = "open-shift", ResourceId = shift.Id });
    await db.SaveChangesAsync();
    return Results.Ok(shift);
  }
private static async Task<IResult> CloseShiftAsync(HubDb db, Guid id, CloseShiftInput? input, HttpContext c, IPaymentTerminal terminal, IFiscalRegistrar fiscal)
{
    var shift = await db.Shifts.FindAsync(id);
    if (shift == null) return Results.NotFound();
    var account = (Account)c.Items["account"]!;
    // Only the owning cashier may close; an unclaimed shift has a null CashierId, so it also gets
    // 403.
    if (shift.CashierId != account.Id) return Results.StatusCode(403);
    var drafts = await db.Orders.Where(x => x.ShiftId == id && x.Status == "Draft").ToListAsync();
    var draftIds = drafts.Select(d => d.Id).ToList();
    if (input!.CancelDraft)
    {
        // Cancelling drafts is refused if any draft has taken money per OrderMoney.Taken or has a
        // Pending or Unknown payment intent.
        var hasCardBeforeCancel = drafts.Any(OrderMoney.Taken);
        if (hasCardBeforeCancel || await db.PaymentIntents.AnyAsync(x => (x.Status == "Pending" || x.Status == "Unknown") && draftIds.Contains(x.OrderId))) return Results.Conflict(new { error = "В открытом заказе уже есть оплата. Дооплатите его перед закрытием смены — отменить такой заказ нельзя." });
    }
    else if (drafts.Count > 0) return Results.Conflict(new { error = "Перед закрытием завершите или явно отмените открытые и отложенные заказы" });
    // Without CarryDeferred, any Deferred order on the shift blocks closing.
    if (!input.CarryDeferred && await db.Orders.AnyAsync(x => x.ShiftId == id && x.Status == "Deferred")) return Results.Conflict(new { error = "Есть отложенные заказы. Подтвердите их перенос в следующую смену" });
    // Unlike the draft check above, this covers every order of the shift, not just drafts.
    if (await db.PaymentIntents.AnyAsync(x => (x.Status == "Unknown" || x.Status == "Pending") && db.Orders.Any(o => o.Id == x.OrderId && o.ShiftId == id))) return Results.Conflict(new { error = "Перед закрытием выполните сверку неподтверждённых платежей" });
    // Receipts from any adapter other than "simulator" must be Registered before the shift can
    // close.
    if (await db.FiscalReceipts.AnyAsync(x => x.Adapter != "simulator" && x.Status != "Registered" && db.Orders.Any(o => o.Id == x.OrderId && o.ShiftId == id))) return Results.Conflict(new { error = "Есть продажа без подтверждённого чека АТОЛ. Проверьте чек с администратором перед закрытием смены." });
    // Any Approved sber-upos payment on this shift blocks closing outright.
    if (await db.PaymentIntents.AnyAsync(x => x.Terminal == "sber-upos" && x.Status == "Approved" && db.Orders.Any(o => o.Id == x.OrderId && o.ShiftId == id))) return Results.Conflict(new { error = "Автоматическая сверка итогов Сбер UPOS ещё не подключена. Закрытие этой смены заблокировано; обратитесь к администратору." });
    // Terminal reconciliation runs only when CardPaymentsEnabled is set, the terminal implements
    // ISettlementTerminal and the shift has an Approved payment.
    if (app.Configuration.GetValue("CardPaymentsEnabled", false) && terminal is ISettlementTerminal settlement
        && await db.PaymentIntents.AnyAsync(x => x.Status == "Approved" && db.Orders.Any(o => o.Id == x.OrderId && o.ShiftId == id)))
    {
        var settlementResult = await settlement.ReconcileAsync(c.RequestAborted);
        if (settlementResult.Outcome != PaymentOutcome.Approved) return Results.Conflict(new { error = "Не удалось выполнить сверку итогов терминала", detail = settlementResult.Slip, kind = terminal.Kind });
    }
    // The device shift is closed only when no other open shift remains in the database.
    if (!await db.Shifts.AnyAsync(x => x.Id != id && x.ClosedUnix == null))
    {
        var fiscalClose = await fiscal.CloseShiftAsync(account.Username, c.RequestAborted);
        if (fiscalClose.Outcome != FiscalOutcome.Success) return Results.Conflict(new { error = "ККТ не закрыла смену", detail = fiscalClose.Error ?? fiscalClose.Slip, kind = fiscal.Kind });
    }
    // Draft cancellation and the shift close are committed together.
    await using var transaction = await db.Database.BeginTransactionAsync();
    if (input.CancelDraft) foreach (var d in drafts) { d.Status = "Cancelled"; d.Revision++; }
    // ClosedUnix is set only once, so a repeated close keeps the original time and does not bump
    // Revision.
    if (shift.ClosedUnix == null) { shift.ClosedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); shift.Revision++; }
    await db.SaveChangesAsync(); await transaction.CommitAsync();
    return Results.Ok(shift);
}
private static async Task<IResult> Draft(HttpContext c, HubDb db, OrderInput input)
{
    if (input.CommandId == Guid.Empty)
        return Results.BadRequest();
    // The hash covers the whole serialized input including its lines, so replaying the CommandId
    // with different lines returns 409.
    var hash = Security.Hash(JsonSerializer.Serialize(input));
    var prior = await db.Commands.FindAsync(input.CommandId);
    if (prior != null)
        return prior.Kind == "create-order" && prior.Hash == hash ? Results.Ok(await db.Orders.FindAsync(prior.ResourceId)) : Results.Conflict();
    var cashier = (Account)c.Items["account"]!;
    var shift = await db.Shifts.SingleOrDefaultAsync(x => x.CashierId == cashier.Id && x.ClosedUnix == null);
    if (shift is null)
        return Results.Conflict(new { v = "Откройте смену" });
    var state = await db.State.SingleAsync();
    var menu = JsonSerializer.Deserialize<MenuSnapshot>(state.MenuJson);
    // Submitted lines are checked against the menu snapshot stored in hub state, and the total is
    // computed from the returned lines via Money.Total.
    var lines = ValidateSnapshot(input.Lines, menu);
    var order = new LocalOrder { Id = Guid.NewGuid(), OpenedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), TenantId = tenant, BranchId = branch, ShiftId = shift.Id, MenuVersion = state.MenuVersion, LinesJson = JsonSerializer.Serialize(lines), TotalMinor = Money.Total(lines), Revision = 1 };
    db.Orders.Add(order);
    db.Commands.Add(new Command { Id = input.CommandId, Kind = "create-order", Hash = hash, ResourceId = order.Id });
    await db.SaveChangesAsync();
    return Results.Ok(order);
}
}
