/*
 * Gates payment of orders shared across a group of tills, using the terminal-group JSON kept in
 * the hub state row. RefusePayment is a local check. It returns null to let payment go ahead, or a
 * 409 result when the order is in conflict, when ownership can't be read, or when another terminal
 * owns the order. AcquirePaymentClaim repeats the ownership check more strictly and then asks the
 * cloud service for a payment claim. On success it returns the command id as the claim, and
 * otherwise a failure result. Both read state with no tracking and save nothing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

static class GroupOrderAccess
{
    /// <summary>
    /// A null result means payment may proceed. Orders with no positive group revision or no source
    /// terminal count as not shared and pass without reading state.
    /// </summary>
    public static async Task<IResult?> RefusePayment(HubDb db, LocalOrder order)
    {
        if (order.GroupConflict) return Results.Conflict(new { error = "Заказ изменился на другой кассе. Обновите список и проверьте его перед оплатой." });
        if (order.GroupRevision <= 0 || !order.GroupSourceTerminalId.HasValue) return null;
        // SingleOrDefaultAsync throws if more than one state row exists, so the hub is expected to
        // keep at most one.
        var state = await db.State.AsNoTracking().SingleOrDefaultAsync();
        if (state is null) return Results.Conflict(new { error = "Не удалось проверить принадлежность общего заказа. Оплата временно заблокирована." });
        try
        {
            using var doc = JsonDocument.Parse(state.TerminalGroupJson);
            // A shared order stays visible to every authenticated till, but only
            // its owning terminal may take money for it.
            var ownerId = doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("localTerminalId", out var id)
                && id.TryGetGuid(out var owner) ? owner : Guid.Empty;
            // A JSON null root, a missing localTerminalId or a non-Guid one all give Guid.Empty,
            // and that refuses payment rather than allowing it.
            if (ownerId == Guid.Empty || order.GroupSourceTerminalId != ownerId)
                return Results.Conflict(new { error = "Это общий заказ другой кассы. Он виден здесь, но оплатить его может касса-владелец." });
            return null;
        }
        catch (JsonException) { return Results.Conflict(new { error = "Не удалось проверить группу касс. Оплата временно заблокирована." }); }
    }

    /// <summary>
    /// Failure is null only when payment may proceed. Unlike RefusePayment, an ungrouped till (JSON
    /// null root) gets neither claim nor failure, while a shared order that is not yet synced is
    /// refused.
    /// </summary>
    public static async Task<(Guid? ClaimId, IResult? Failure)> AcquirePaymentClaim(HubDb db, IHttpClientFactory clients, LocalOrder order, Guid commandId, string method, long amount, SelectedPayment selected, CancellationToken ct)
    {
        var state = await db.State.AsNoTracking().SingleOrDefaultAsync(ct);
        if (state is null) return (null, Results.Conflict(new { error = "Не удалось проверить состояние кассы." }));
        // Any exception other than caller cancellation ends as a 503 rather than a 409. This
        // includes malformed group JSON and a failed HTTP call.
        try
        {
            using var group = JsonDocument.Parse(state.TerminalGroupJson);
            if (group.RootElement.ValueKind == JsonValueKind.Null) return (null, null);
            if (group.RootElement.ValueKind != JsonValueKind.Object
                || !group.RootElement.TryGetProperty("groupId", out var groupIdValue)
                || !groupIdValue.TryGetGuid(out var groupId))
                return (null, Results.Conflict(new { error = "Настройка группы касс повреждена. Общий заказ нельзя оплатить." }));
            if (order.GroupRevision <= 0 || order.GroupSourceTerminalId is null)
                return (null, Results.Conflict(new { error = "Заказ ещё синхронизируется между кассами. Подождите и обновите список." }));
            if (!group.RootElement.TryGetProperty("localTerminalId", out var localValue)
                || !localValue.TryGetGuid(out var localId)
                || order.GroupSourceTerminalId != localId)
                return (null, Results.Conflict(new { error = "Этот общий заказ принадлежит другой кассе." }));
            // A missing or non-integer leaderEpoch is sent as 0.
            var epoch = group.RootElement.TryGetProperty("leaderEpoch", out var epochValue) && epochValue.TryGetInt64(out var rawEpoch) ? rawEpoch : 0;
            var body = new GroupPaymentClaimInput(commandId, order.Id, order.GroupRevision, epoch, method, amount, selected.Snapshot, selected.CatalogRevision);
            // The request goes through the named "cloud" client, so its base address and handlers
            // come from that client's registration.
            using var response = await clients.CreateClient("cloud").PostAsJsonAsync($"/sync/group-orders/{order.Id}/payment-claim", body, ct);
            if (response.IsSuccessStatusCode) return (commandId, null);
            var message = "Главная касса или оплата заказа временно недоступна. Деньги пока не принимайте.";
            try
            {
                // When the body is a JSON object with a string error field, that text replaces the
                // default message. An unparseable body keeps the default.
                using var problem = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                if (problem.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String) message = error.GetString() ?? message;
            }
            catch (JsonException) { }
            return (null, Results.Conflict(new { error = message }));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return (null, Results.StatusCode(503)); }
    }
}
