using Microsoft.EntityFrameworkCore;
using Restaurant.Devices;
using Restaurant.Domain;
using Restaurant.Infrastructure;

public partial class Program {
  private static async Task<IResult> CreateDeliveryDraft(DeliveryDraftInput input, HttpContext c, HubDb db) {
    if (input.CommandId == Guid.Empty) return Results.BadRequest();
    var cashier = (Account)c.Items["account"]!;
    string hash = Security.Hash($"{tenant}/{branch}/{cashier.Id}/{input.CommandId}");
    var previous = await db.Commands.FindAsync(input.CommandId);
    // A reused command id answers with the stored order only if both kind and hash match. The same
    // id from another cashier or for another command gets 409.
    if (previous != null) return previous.Kind == "delivery-draft" && previous.Hash == hash ? Results.Ok(await db.Orders.SingleOrDefaultAsync(x => x.Id == previous.ResourceId && x.TenantId == tenant && x.BranchId == branch)) : Results.Conflict();
    var shift = await db.Shifts.SingleOrDefaultAsync(x => x.CashierId == cashier.Id && x.ClosedUnix == null);
    if (shift == null) return Results.Conflict(new { error = "Сначала откройте кассовую смену." });
    var hub = await db.State.SingleAsync();
    // A draft starts with no lines, a total of 0 and revision 1, tied to the hub's current menu
    // version.
    var order = new LocalOrder { Id = Guid.NewGuid(), OpenedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), TenantId = tenant, BranchId = branch, ShiftId = shift.Id, MenuVersion = hub.MenuVersion, LinesJson = "[]", TotalMinor = 0, Revision = 1 };
    db.Orders.Add(order);
    db.Commands.Add(new() { Id = input.CommandId, Kind = "delivery-draft", Hash = hash, ResourceId = order.Id });
    // The order and its command record are saved in one call, so a replay finds either both or
    // neither.
    await db.SaveChangesAsync();
    return Results.Ok(order);
  }
  private static async Task<IResult> Shift(ShiftInput input, HubDb db, HttpContext c, Restaurant.Devices.IFiscalRegistrar fiscal) {
    if (input.CommandId == Guid.Empty) return Results.BadRequest();
    var prior = await db.Commands.FindAsync(input.CommandId);
    if (prior != null) return prior.Kind == "open-shift" ? Results.Ok(await db.Shifts.FindAsync(prior.ResourceId)) : Results.Conflict();
    if (input.OpeningCashMinor < 0 || input.OpeningCashMinor > 1_000_000_000) return Results.BadRequest(new { error = "Проверьте сумму денег в кассе" });
    var account = (Account)c.Items["account"]!;
    if (await db.Shifts.AnyAsync(x => x.CashierId == account.Id && x.ClosedUnix == null)) return Results.Conflict(new { error = "У вас уже открыта смена" });
    // The fiscal register must confirm before anything is stored. On failure nothing is saved, so
    // a retry with the same command id runs in full again.
    var fr = await fiscal.OpenShiftAsync(account.Username, c.RequestAborted);
    if (fr.Outcome != FiscalOutcome.Success) return Results.Conflict(new { error = "ККТ не открыла смену", digest = fr.Error ?? fr.Slip, print = fiscal.Kind });
    var unclaimed = await db.Shifts.SingleOrDefaultAsync(x => x.CashierId == null && x.ClosedUnix == null);
    // Taking over an unclaimed open shift keeps that shift's own opening cash. The amount sent
    // here applies only to a new shift.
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
}
