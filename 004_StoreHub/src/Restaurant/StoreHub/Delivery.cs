using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Restaurant.Domain;
using Restaurant.Infrastructure;

// The helpers the delivery routes of Program.cs call.
public partial class Program
{
    /// <summary>An address search a till has open, and the order it was started for.</summary>
    internal sealed record AddressSearch(Guid OrderId);
    /// <summary>What the route handlers keep between requests (a singleton): the address search each till has open.</summary>
    internal sealed class Handlers { public ConcurrentDictionary<string, AddressSearch> AddressSearches { get; } = new(); }
    internal static Handlers HandlerState(HttpContext http) => http.RequestServices.GetRequiredService<Handlers>();
    /// <summary>The till a request comes from: its signed-in session (the hash of its Authorization header).</summary>
    internal static string TillIdentity(HttpContext http) => Security.Hash(http.Request.Headers.Authorization.ToString());
    /// <summary>Inside the bounds of Moscow (New Moscow and Zelenograd included).</summary>
    internal static bool IsLikelyMoscow(double latitude, double longitude) => latitude is >= 55.14 and <= 56.02 && longitude is >= 36.80 and <= 37.97;
    /// <summary>
    /// Writes the delivery, as this request leaves it, into its Cloud operation at the delivery's next revision (the
    /// payment method and phone the commit sent stay) and queues the operation again; a new one joins the queue at its end.
    /// </summary>
    internal static async Task UseCommittedOutboxRevisionSqlAsync(HubDb db, Outbox operation)
    {
        var delivery = await db.DeliveryOrders.SingleAsync(x => x.Id == operation.ResourceId);
        var committed = JsonSerializer.Deserialize<LocalDeliveryOrder>(operation.Json)!;
        delivery.Revision++;
        delivery.UpdatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        operation.Json = JsonSerializer.Serialize(delivery with { PaymentMethod = committed.PaymentMethod, Phone = committed.Phone });
        operation.Acknowledged = false;
        if (db.Entry(operation).State != EntityState.Detached) return;
        operation.Sequence = (await db.SyncQueue.MaxAsync(x => (long?)x.Sequence) ?? 0) + 1;
        operation.EventId = Guid.NewGuid();
        db.SyncQueue.Add(operation);
    }
}

namespace Restaurant.StoreHub
{
    public static class Delivery
    {
        /// <summary>The pickup point a till named (trimmed), or null when it named none.</summary>
        public static string? PickupName(string? point) => string.IsNullOrWhiteSpace(point) ? null : point.Trim();
        /// <summary>The pickup point when the till names none: the restaurant itself.</summary>
        public static string PickupName() => "Ресторан";
    }

    /// <summary>Rules for the courier hand-off a till carries on a delivery draft.</summary>
    public static class DeliveryHandoff
    {
        /// <summary>Our own courier ("Internal", also when none is named) or Yandex, whose courier the Cloud books.</summary>
        public static bool ValidProvider(string? provider) => provider is null or "Internal" or "Yandex";
        /// <summary>The courier card holds labels and values only, with no control characters.</summary>
        public static bool ValidFacts(CourierInput? courier) => courier?.Facts is not { } facts
            || facts.All(x => x.Label is not null && x.Value is not null && !(x.Label + x.Value).Any(char.IsControl));
    }

    public static class CourierDispatchState
    {
        /// <summary>A courier is planned for the delivery but not yet asked for.</summary>
        public const string Planned = "Planned";
    }

    /// <summary>The Outbox as the Cloud sync queue.</summary>
    public static class SyncQueue
    {
        /// <summary>Makes every waiting delivery operation of this tenant due now (those with tries left), so those behind a failed push go with the one just queued.</summary>
        public static Task<int> UseOperationsEntrySqlAsync(this DbSet<Outbox> queue, Guid tenant) =>
            queue.GetService<ICurrentDbContext>().Context.Database.ExecuteSqlAsync(
                $"UPDATE Outbox SET NextAttemptUnix = 0 WHERE ResourceId IS NOT NULL AND Acknowledged = 0 AND json_extract(Json, '$.TenantId') = {tenant.ToString()}");
    }
}
