using Microsoft.EntityFrameworkCore;

namespace Restaurant.Infrastructure;

/// <summary>
/// Reads of the hub database made by the delivery address suggestions.
/// </summary>
public static class HubDbReads
{
    /// <summary>
    /// The hub's single state row of this tenant, or null. The key names the document the caller then
    /// reads from <see cref="HubState.Data"/>; every such document lives in the one pulled branch config.
    /// </summary>
    public static Task<HubState?> LoadStateAsync(this HubDb db, Guid tenant, string key, CancellationToken ct) =>
        db.State.AsNoTracking().SingleOrDefaultAsync(x => x.TenantId == tenant, ct);

    /// <summary>
    /// The branch's last 200 delivery orders, most recently changed first.
    /// </summary>
    public static Task<List<LocalDeliveryOrder>> ReadRecentLocalDeliveryOrdersAsync(this HubDb db, Guid tenant, Guid branch, CancellationToken ct) =>
        db.DeliveryOrders.AsNoTracking().Where(x => x.TenantId == tenant && x.BranchId == branch)
            .OrderByDescending(x => x.UpdatedUnix).Take(200).ToListAsync(ct);
}
