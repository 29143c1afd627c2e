/*
 * Records a cash payment against an order through a POST endpoint, with the client's command id
 * making retries idempotent. A request first passes replay, order, status, amount, pending-intent
 * and open-shift checks, then acquires a payment claim before opening a transaction. Inside the
 * transaction it adds the payment part, an optional outbox row, possible order completion and the
 * command record, all saved together. Receipt dispatch and customer printing run only after
 * commit, and only when the order ended up Paid.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

public partial class Program {
    static void MapCashPayment() {
        app.MapPost("/api/orders/{id:guid}/pay-cash", Cash); }
    static async Task<IResult> Cash(
    CashInput input,
    Guid id,
    HubDb db,
    HttpContext c,
    PaymentProviders providers,
    FiscalReceipts receipts,
    ReceiptPrinting slips,
    IHttpClientFactory clients,
    CancellationToken ct) {
        if (input.CommandId == Guid.Empty) return Results.BadRequest();
        // The route id is part of the hash, so reusing a command id for another order or another
        // body fails the match below.
        var hash = Security.Hash(JsonSerializer.Serialize(input) + id);
        var prior = await db.Commands.FindAsync([input.CommandId]);
        if (prior is not null) {
            var replay = await db.Orders.FindAsync(prior.ResourceId);
            // A retry with the same command id, the same hash and an order that still exists
            // returns the current order view; any mismatch returns Conflict instead of paying
            // twice.
            return prior.Kind == "cash" && prior.Hash == hash && replay is not null
                ? Results.Ok(Payments.OrderView(replay))
                : Results.Conflict();
        }
        var o = await db.Orders.FindAsync(id);
        if (o is null) return Results.NotFound();
        var refused = await GroupOrderAccess.RefusePayment(db, o);
        if (refused is not null) return refused;
        if (o.Status is not ("Draft" or "Deferred")) return Results.Conflict(new { error = "Заказ уже завершён" });
        // Accepts amounts from 1 through 1,000,000,000 minor units.
        if (input.TenderedMinor <= 0 || input.TenderedMinor > 1_000_000_000L)
            return Results.BadRequest(new { error = "Введите положительную сумму наличных" });
        if (await db.PaymentIntents.AnyAsync(x => x.OrderId == o.Id && (x.Status == "Unknown" || x.Status == "Pending")))
            return Results.Conflict(new { error = "По заказу есть неподтверждённый платёж. Сначала выполните сверку." });
        var cashier = (Account)c.Items["account"]!;
        var shift = await db.Shifts.SingleOrDefaultAsync(x => x.CashierId == cashier.Id && x.ClosedUnix == null);
        if (shift is null) return Results.Conflict(new { error = "Откройте смену" });
        var remaining = Payments.Remaining(o);
        if (remaining <= 0) return Results.Conflict(new { error = "Заказ уже оплачен" });
        // With 750 remaining and 1000 tendered, 750 is recorded while 1000 stays on the part as
        // tendered.
        var recorded = Math.Min(input.TenderedMinor, remaining);
        var cashSelection = providers.Select(db, input.PaymentTypeId, "Cash", input.ExpectedCatalogRevision);
        receipts.CheckCashAmount(recorded, remaining);
        receipts.Prepare(db, o, cashier.Username);
        var cashClaim = await GroupOrderAccess.AcquirePaymentClaim(
            db, clients, o, input.CommandId, "Cash", recorded, cashSelection, ct);
        if (cashClaim.Failure is not null) return cashClaim.Failure;
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The order is loaded again inside the transaction because of the awaits since the first
        // load.
        o = await db.Orders.FindAsync([id], ct);
        if (o is null) return Results.NotFound();
        o.ShiftId = shift.Id;
        Payments.Add(o, new PaymentPart("Cash", recorded, input.TenderedMinor, null, cashSelection.Snapshot));
        // An outbox row is written only when the claim returned an id.
        if (cashClaim.ClaimId is { } claimId)
            db.GroupPaymentOutbox.Add(new GroupPaymentOutbox {
                ClaimId = claimId, OrderId = o.Id, Method = "Cash",
                AmountMinor = recorded, TenderedMinor = input.TenderedMinor,
                Status = "Commit", LocalRevision = o.Revision,
                CreatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        if (Payments.FinishIfCovered(db, o, input.CommandId, tenant, branch, null))
            receipts.Enqueue(db, o, receipts.Prepare(db, o, cashier.Username));
        db.Commands.Add(new Command {
            Id = input.CommandId, Kind = "cash", Hash = hash, ResourceId = id
        });
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // These steps run after commit, so the payment is already stored when they start.
        if (o.Status == "Paid") {
            await receipts.DispatchAsync(db, o.Id);
            await slips.PrintCustomerAsync(db, o, cashier.Username, ct);
        }
        return Results.Ok(Payments.OrderView(o));
    }
}
