/*
 * Resolves a card payment intent whose terminal outcome was left Unknown or Pending, as either
 * approved or declined, and returns the updated payment view. Each call is idempotent per
 * CommandId: the first call records a Command with a hash of its input, and a later call with the
 * same id and hash only re-reads the current state. An approval adds a card payment part to the
 * order and may close the order and queue a fiscal receipt. Any group-payment outbox claim tied to
 * the intent is also updated. Receipt dispatch and customer slip printing run only after the
 * transaction commits.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Restaurant;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

public partial class Program
{
    private sealed partial class BranchScope
    {
        internal static async Task<IResult> ResolvePaymentIntentAsync(Guid intentId, ResolveInput input, Restaurant.Infrastructure.HubDb db, CancellationToken ct, HttpContext c, FiscalReceipts receipts, ReceiptPrinting slips)
        {
            if (input.CommandId == Guid.Empty)
                return Results.BadRequest();

            // The hash covers both the request body and the intent id, so reusing a CommandId for
            // another intent or with other fields gives a conflict.
            var hash = Security.Hash(JsonSerializer.Serialize(input) + intentId);

            var seen = await db.Commands.FindAsync([input.CommandId]);

            // Replay path: nothing is reapplied, and the intent and order are read as they stand
            // now.
            if (seen is not null)
            {
                if (seen.Kind != "resolve" || seen.Hash != hash)
                    return Results.Conflict();

                var closed = await db.PaymentIntents.AsNoTracking().SingleAsync(x => x.Id == intentId, ct);

                var orderClosed = await db.Orders.FindAsync([closed.OrderId]);

                return Results.Ok(Payments.View(closed, orderClosed!));
            }

            var intent = await db.PaymentIntents.SingleOrDefaultAsync(x => x.Id == intentId, ct);

            if (intent is null)
                return Results.NotFound();

            if (intent.Status is not ("Unknown" or "Pending"))
                return Results.Conflict(new { error = "Платёж уже имеет окончательный статус" });

            // Every early return below disposes the uncommitted transaction, so no partial change
            // is saved.
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            if (input.Approved)
            {
                var order = await db.Orders.SingleAsync(x => x.Id == intent.OrderId, ct);

                if (order.Status is not ("Draft" or "Deferred"))
                    return Results.Conflict(new { error = "Заказ уже завершён" });

                var cashier = (Account)c.Items["account"]!;

                var shift = await db.Shifts.SingleOrDefaultAsync(
                    x => x.CashierId == cashier.Id && x.ClosedUnix == null, ct);

                if (shift is null)
                    return Results.Conflict(new { error = "Откройте смену" });

                // The order is attributed to the resolving cashier's open shift.
                order.ShiftId = shift.Id;

                // For example, if 500 remains and the intent is for 700, the approval is refused.
                if (intent.AmountMinor > Payments.Remaining(order))
                    return Results.Conflict(
                        new { error = "Сумма неподтверждённого платежа превышает остаток заказа." });

                // An RRN from the request replaces any stored one. One of the two must be
                // non-blank.
                if (!string.IsNullOrWhiteSpace(input.Rrn))
                    intent.Rrn = input.Rrn.Trim();

                if (string.IsNullOrWhiteSpace(intent.Rrn))
                    return Results.BadRequest(
                        new { error = "Введите RRN подтверждённой операции с терминала." });

                Payments.Add(order, new PaymentPart("Card", intent.AmountMinor, intent.AmountMinor, intent.Rrn,
                    PaymentTypes.Snapshot(intent.TypeJson)));

                // A receipt is queued only when this payment fully covers the order, inside the
                // same transaction.
                if (Payments.FinishIfCovered(db, order, intent.CommandId, tenant, branch, intent.Rrn))
                    receipts.Enqueue(db, order, receipts.Prepare(db, order, cashier.Username));

                intent.Status = "Approved";
            }
            else
            {
                intent.Status = "Declined";
            }

            // The claim is looked up by the intent's group claim id, or by its own CommandId when
            // it has none.
            var claim = await db.GroupPaymentOutbox.SingleOrDefaultAsync(
                x => x.ClaimId == (intent.GroupClaimId ?? intent.CommandId), ct);

            if (claim is not null)
            {
                claim.Status = input.Approved ? "Commit" : "Declined";

                claim.Acknowledged = false;

                claim.Rrn = intent.Rrn;

                var order = await db.Orders.SingleAsync(x => x.Id == intent.OrderId, ct);

                // Stores the order revision current at this point in the transaction, after any
                // payment added above.
                claim.LocalRevision = order.Revision;
            }
            
            intent.ResolvedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // The command is saved together with the resolution, so a retry takes the replay path.
            db.Commands.Add(new Command { Id = input.CommandId, Kind = "resolve", Hash = hash, ResourceId = intentId });

            await db.SaveChangesAsync(ct);

            await tx.CommitAsync(ct);
            
            // This runs after commit, so a failure here leaves the payment already recorded.
            var order2 = await db.Orders.FindAsync([intent.OrderId]);
            if (input.Approved && order2!.Status == "Paid")
            { await receipts.DispatchAsync(db, order2.Id); await slips.PrintCustomerAsync(db, order2, ((Account)c.Items["account"]!).Username, ct); }
            
            return Results.Ok(Payments.View(intent, order2!));
        }
    }

    private sealed partial class TerminalWarmup
    {
        public IServiceScopeFactory scopes;

        public ILogger log;
    }
}
