/*
 * Takes a card payment for an order and uses the request's command id to make repeats safe. A
 * repeated command with the same body returns the stored intent. A new command is checked against
 * the order, the cashier's open shift, the remaining amount and the group-payment claim. A Pending
 * intent and its command record are saved before the terminal is called. The terminal outcome, the
 * payment part and any fiscal receipt and group outbox entry are then written in one transaction.
 * After commit, a paid order has its receipt dispatched and the customer slip printed.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Restaurant.Devices;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

public static class PaymentAPI
{
    public static async Task<IResult> CreateCard(Guid id, CardInput input, HttpContext c, HubDb db, PaymentProviders providers, IHttpClientFactory clients, FiscalReceipts receipts, ReceiptPrinting slips, CancellationToken ct)
    {
        // The command id is the key for recognising repeats, so an empty one is refused.
        if (input.CommandId == Guid.Empty) return Results.BadRequest();
        // The hash covers the serialized input plus the order id. Reusing a command id with a
        // different body or order then fails the check below with Conflict.
        var hash = Security.Hash(JsonSerializer.Serialize(input) + id);
        var old = await db.Commands.FindAsync(input.CommandId);
        if (old is not null)
        {
            if (old.Kind != "card" || old.Hash != hash) return Results.Conflict();
            // SingleAsync throws if no intent carries this command id.
            var oldIntent = await db.PaymentIntents.AsNoTracking().SingleAsync(x => x.CommandId == input.CommandId);
            var oldOrder = await db.Orders.FindAsync(oldIntent.OrderId);
            return Results.Ok(Payments.View(oldIntent, oldOrder));
        }
        // Refuses only when cards are disabled and the chosen payment type is not external.
        if (!providers.CardsEnabled && !providers.External(db, input.PaymentTypeId)) return Results.Conflict(new { error = "Оплата через банковский терминал пока отключена. Выберите наличные." });
        var order = await db.Orders.FindAsync(id);
        if (order is null) return Results.NotFound();
        if (await GroupOrderAccess.RefusePayment(db, order) is { } refused) return refused;
        if (order.Status is not ("Draft" or "Deferred")) return Results.Conflict(new { error = "Заказ уже завершён" });
        var cashier = (Account)c.Items["account"]!;
        var shift = await db.Shifts.SingleOrDefaultAsync(x => x.CashierId == cashier.Id && x.ClosedUnix == null);
        if (shift is null) return Results.Conflict(new { error = "Откройте смену" });
        // The tracked change is saved with the intent at the SaveChangesAsync below.
        order.ShiftId = shift.Id;
        // Any Pending or Unknown intent blocks a new charge, so an unconfirmed terminal result
        // cannot lead to paying twice.
        var pending = await db.PaymentIntents.AnyAsync(x => x.OrderId == order.Id && (x.Status == "Unknown" || x.Status == "Pending"), ct);
        if (pending) return Results.Conflict(new { error = "По заказу есть неподтверждённый платёж. Сначала выполните сверку." });
        var remain = Payments.Remaining(order);
        // For example, with 1500 remaining, a null amount charges 1500 and 2000 is rejected.
        var cardAmount = input.AmountMinor ?? remain;
        if (cardAmount <= 0 || cardAmount > remain) return Results.BadRequest(new { error = "Сумма карты должна быть больше нуля и не превышать остаток" });
        var selected = providers.Select(db, input.PaymentTypeId, "Card", input.ExpectedCatalogRevision);
        var terminal = selected.Terminal;
        var reference = input.Reference?.Trim();
        // The trimmed reference is passed to the terminal only when its kind is external.
        if (reference?.Length > 40) return Results.BadRequest(new { error = "Номер чека терминала — не длиннее 40 символов" });
        var claim = await GroupOrderAccess.AcquirePaymentClaim(db, clients, order, input.CommandId, "Card", cardAmount, selected, ct);
        if (claim.Failure is { } refusedClaim) return refusedClaim;
        var intent = new PaymentIntent
        {
            Id = Guid.NewGuid(),
            OrderId = order.Id,
            CommandId = input.CommandId,
            AmountMinor = cardAmount,
            Status = "Pending",
            Terminal = terminal.Kind,
            TypeJson = selected.Snapshot is null ? null : JsonSerializer.Serialize(selected.Snapshot),
            CreatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        intent.GroupClaimId = claim.ClaimId;
        db.PaymentIntents.Add(intent);
        db.Commands.Add(new Command { Id = input.CommandId, Kind = "card", Hash = hash, ResourceId = intent.Id });
        // Committing here means a retry with this command id returns this intent instead of
        // starting a second purchase.
        await db.SaveChangesAsync(ct);
        // From here cancellation is ignored, so the terminal's answer is always recorded.
        ct = CancellationToken.None;

        TerminalOutcome result;
        try { result = await terminal.PurchaseAsync(new(intent.Id, intent.AmountMinor, "RUB", terminal.Kind == "external" ? reference : input.Scenario), ct); }
        catch { result = new(PaymentOutcome.Unknown, "no-answer", null, null, "Ответ терминала не подтверждён. Проверьте операцию перед повторной оплатой."); }
        await using var stateTx = await db.Database.BeginTransactionAsync(ct);
        // Reloads the intent inside the transaction before writing the terminal fields.
        intent = await db.PaymentIntents.SingleAsync(x => x.Id == intent.Id, ct);
        intent.Code = result.Code; intent.Rrn = result.Rrn; intent.AuthCode = result.AuthCode; intent.Slip = result.Slip;
        LocalOrder? paidOrder = null;
        if (result.Outcome == PaymentOutcome.Approved)
        {
            order = await db.Orders.SingleAsync(x => x.Id == order.Id, ct);
            // For a card, the tendered amount equals the charged amount.
            Payments.Add(order, new PaymentPart("Card", intent.AmountMinor, intent.AmountMinor, intent.Rrn, PaymentTypes.Snapshot(intent.TypeJson)));
            var hub = await db.State.AsNoTracking().SingleAsync(ct);
            // When this returns true, the fiscal receipt is prepared and enqueued in the same
            // transaction.
            if (Payments.FinishIfCovered(db, order, input.CommandId, hub.TenantId, hub.BranchId, intent.Rrn))
                receipts.Enqueue(db, order, receipts.Prepare(db, order, cashier.Username));
            intent.Status = "Approved";
        }
        else intent.Status = result.Outcome == PaymentOutcome.Declined ? "Declined" : "Unknown";
        // Approved maps to Commit and Declined to Declined. Anything else stays Unknown for the
        // group claim.
        if (claim.ClaimId is { } groupClaimId) db.GroupPaymentOutbox.Add(new()
        {
            ClaimId = groupClaimId, OrderId = order.Id, Method = "Card", AmountMinor = intent.AmountMinor,
            TenderedMinor = intent.AmountMinor, Rrn = intent.Rrn,
            Status = intent.Status switch { "Approved" => "Commit", "Declined" => "Declined", _ => "Unknown" },
            LocalRevision = (await db.Orders.SingleAsync(x => x.Id == order.Id, ct)).Revision,
            CreatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
        // Unknown intents get no ResolvedUnix and stay open for reconciliation.
        if (intent.Status != "Unknown") intent.ResolvedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await db.SaveChangesAsync(ct);
        await stateTx.CommitAsync(ct);
        // The order is re-read after commit. Receipt dispatch and slip printing run outside the
        // transaction and only for a Paid order.
        paidOrder = await db.Orders.FindAsync(order.Id);
        if (paidOrder?.Status == "Paid")
        {
            await receipts.DispatchAsync(db, paidOrder.Id);
            await slips.PrintCustomerAsync(db, paidOrder, cashier.Username, ct);
        }
        return Results.Ok(Payments.View(intent, paidOrder));
    }
}
