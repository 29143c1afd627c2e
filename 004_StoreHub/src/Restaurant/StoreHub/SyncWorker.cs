using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Restaurant.Domain;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

/// <summary>
/// Keeps the hub and the Cloud in step: pulls what the hub only reads (menu and images, accounts, staff, devices, branch
/// config, payment types, this terminal and its group) and pushes what it records (sale events, delivery operations,
/// group payment claims, shared orders). A Cloud out of reach leaves the hub working, with the error on the state row.
/// </summary>
public partial class SyncWorker(IServiceScopeFactory scopes, IHttpClientFactory clients, WriteGate gate, IConfiguration config, ILogger<SyncWorker> log) : BackgroundService
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>The newest release the Cloud offers this platform, as of the last pull.</summary>
    internal static UpdateManifest? Latest;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var period = TimeSpan.FromSeconds(Math.Max(1, config.GetValue("SyncIntervalSeconds", 30)));
        while (!ct.IsCancellationRequested)
        {
            try { using var scope = scopes.CreateScope(); await RunOnceAsync(scope.ServiceProvider.GetRequiredService<HubDb>(), clients, gate, ct); }
            catch (Exception e) when (!ct.IsCancellationRequested) { log.LogWarning(e, "Cloud sync pass failed"); }
            try { await Task.Delay(period, ct); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// One pass: pull, then push. LastSyncUnix is the end of the last pass that went through; SyncError says why the last
    /// one did not (empty when it did).
    /// </summary>
    public static async Task RunOnceAsync(HubDb db, IHttpClientFactory clients, WriteGate gate, CancellationToken ct)
    {
        var error = "";
        try
        {
            var cloud = clients.CreateClient("cloud");
            var before = await db.Devices.AsNoTracking().Select(x => x.Id).ToListAsync(ct);
            var pulled = await cloud.GetFromJsonAsync<CloudSnapshot>("/sync/snapshot", Web, ct) ?? throw new InvalidDataException("пустой ответ");
            var known = await db.MenuImages.AsNoTracking().Select(x => new { x.DishId, x.Hash }).ToListAsync(ct);
            var images = new List<MenuImage>();
            foreach (var i in pulled.Images.Where(i => !known.Any(k => k.DishId == i.DishId && k.Hash == i.Hash)))
                images.Add(new MenuImage { DishId = i.DishId, Hash = i.Hash, ContentType = i.ContentType, Bytes = await cloud.GetByteArrayAsync($"/sync/menu/images/{i.DishId}", ct) });
            await Locked(gate, async () =>
            {
                var state = await db.State.SingleAsync(ct);
                state.MenuJson = JsonSerializer.Serialize(pulled.Menu); state.MenuVersion = pulled.Menu.Version;
                state.ConfigJson = pulled.Config.GetRawText(); state.ConfigRevision = pulled.ConfigRevision;
                state.PaymentTypesJson = JsonSerializer.Serialize(pulled.PaymentTypes); state.PaymentTypesRevision = pulled.PaymentTypesRevision;
                state.TerminalId = pulled.TerminalId; state.TerminalGroupJson = pulled.Group?.GetRawText() ?? "null";
                db.MenuImages.RemoveRange(await db.MenuImages.Where(x => !pulled.Images.Select(i => i.DishId).Contains(x.DishId)).ToListAsync(ct));
                await Upsert(db, images, x => x.DishId, ct);
                await Upsert(db, pulled.Accounts, x => x.Id, ct);
                await Upsert(db, pulled.Staff, x => x.Id, ct);
                // Devices follow the Cloud, except for what the till added, changed or removed while the pull was on its way.
                var devices = await db.Devices.ToListAsync(ct);
                db.Devices.RemoveRange(devices.Where(x => before.Contains(x.Id) && pulled.Devices.All(d => d.Id != x.Id)));
                foreach (var d in pulled.Devices)
                    if (devices.FirstOrDefault(x => x.Id == d.Id) is { } local) { if (d.Revision >= local.Revision) Copy(local, d); }
                    else if (!before.Contains(d.Id)) db.Devices.Add(Copy(new Device { Id = d.Id }, d));
                await db.SaveChangesAsync(ct);
            });
            await PushAsync(db, cloud, gate, ct);
            await PullUpdate(cloud, ct);
            await Updates.Report(cloud, ct);
        }
        catch (Exception e) when (!ct.IsCancellationRequested) { error = "Нет синхронизации с облаком: " + e.Message; }
        db.ChangeTracker.Clear();
        await Locked(gate, async () =>
        {
            var state = await db.State.SingleAsync(ct);
            state.SyncError = error;
            if (error == "") state.LastSyncUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await db.SaveChangesAsync(ct);
        });
    }

    static async Task PushAsync(HubDb db, HttpClient cloud, WriteGate gate, CancellationToken ct)
    {
        // Sale events go in Sequence order; the first one refused stops the rest, so the Cloud never sees a gap.
        foreach (var sale in await db.Outbox.Where(x => !x.Acknowledged && x.ResourceId == null).OrderBy(x => x.Sequence).ToListAsync(ct))
        {
            await Send(cloud, HttpMethod.Post, "/sync/sales", new StringContent(sale.Json, Encoding.UTF8, "application/json"), ct);
            await Locked(gate, async () => { sale.Acknowledged = true; await db.SaveChangesAsync(ct); });
        }
        // Delivery operations go one by one; a refused one waits longer each time and keeps the reason.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var op in await db.Outbox.Where(x => !x.Acknowledged && x.ResourceId != null && x.Attempts < 10 && x.NextAttemptUnix <= now).ToListAsync(ct))
        {
            var (sent, failure, answer) = (op.Json, (string?)null, (DeliveryAnswer?)null);
            try { answer = JsonSerializer.Deserialize<DeliveryAnswer>(await Send(cloud, HttpMethod.Put, $"/sync/delivery/orders/{op.ResourceId}", new StringContent(sent, Encoding.UTF8, "application/json"), ct), Web); }
            catch (HttpRequestException e) { failure = e.Message; }
            await Locked(gate, async () =>
            {
                await db.Entry(op).ReloadAsync(ct);
                // The Cloud's order id marks the delivery as handed over.
                if (failure is null && await db.DeliveryOrders.FindAsync([op.ResourceId], ct) is { } delivery) delivery.CloudOrderId ??= answer?.CloudOrderId;
                if (failure is null) { op.Acknowledged = op.Json == sent; op.LastError = null; }
                else { op.Attempts++; op.NextAttemptUnix = now + 30L * op.Attempts; op.LastError = failure; }
                await db.SaveChangesAsync(ct);
            });
        }
        // Group payment results: a commit or a decline releases the claim; an unknown outcome waits for its resolution.
        foreach (var claim in await db.GroupPaymentOutbox.Where(x => !x.Acknowledged && x.Status != "Unknown").OrderBy(x => x.CreatedUnix).ToListAsync(ct))
        {
            var (status, path) = (claim.Status, $"/sync/group-orders/{claim.OrderId}/payment-claim/{claim.ClaimId}/");
            await Send(cloud, HttpMethod.Post, status == "Commit" ? path + "commit" : path + "resolution", status == "Commit"
                ? JsonContent.Create(new GroupPaymentCommitInput(claim.TenderedMinor, claim.Rrn))
                : JsonContent.Create(new GroupPaymentResolutionInput(false, claim.TenderedMinor, claim.Rrn)), ct);
            await Locked(gate, async () => { await db.Entry(claim).ReloadAsync(ct); claim.Acknowledged = claim.Status == status; await db.SaveChangesAsync(ct); });
        }
        // Shared orders: local changes of the open shifts go to the terminal group, based on the group revision last seen.
        using var group = JsonDocument.Parse((await db.State.AsNoTracking().SingleAsync(ct)).TerminalGroupJson ?? "null");
        if (group.RootElement.ValueKind != JsonValueKind.Object) return;
        var epoch = group.RootElement.TryGetProperty("leaderEpoch", out var value) && value.TryGetInt64(out var number) ? number : 0;
        foreach (var o in await db.Orders.AsNoTracking().Where(x => x.Revision > x.GroupSyncedLocalRevision && !x.GroupConflict && x.Status != "GroupComplete"
            && db.Shifts.Any(s => s.Id == x.ShiftId && s.ClosedUnix == null)).ToListAsync(ct))
        {
            GroupOrderSnapshot? saved = null;
            try
            {
                saved = JsonSerializer.Deserialize<GroupOrderSnapshot>(await Send(cloud, HttpMethod.Post, "/sync/group-orders", JsonContent.Create(new GroupOrderInput(Guid.NewGuid(),
                    o.GroupRevision, o.Id, o.Status, o.LinesJson, o.TotalMinor, o.MenuVersion, o.ReadyAtUnix, o.FireAtUnix, o.Customer ?? "", epoch, o.PaymentsJson, o.ShiftId)), ct), Web);
            }
            catch (HttpRequestException x) when (x.StatusCode == HttpStatusCode.Conflict) { }
            await Locked(gate, async () =>
            {
                var order = await db.Orders.SingleAsync(x => x.Id == o.Id, ct);
                // A refused write means another till changed the order first: it waits for a refresh.
                if (saved is null) order.GroupConflict = true;
                else { order.GroupRevision = saved.Revision; order.GroupSourceTerminalId = saved.SourceTerminalId; order.GroupSyncedLocalRevision = o.Revision; }
                await db.SaveChangesAsync(ct);
            });
        }
    }

    /// <summary>
    /// The update the launcher should apply: the Cloud's newest release when it is newer than the running version, else
    /// null. Each call also asks the Cloud again, for the next one.
    /// </summary>
    public static object? ReportUpdateStatus(IHttpClientFactory clients)
    {
        _ = Task.Run(() => PullUpdate(clients.CreateClient("cloud"), default)).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        return Latest is { } m && Updates.Running is { } run && Program.IsNewerVersion(m.Version, run.Version)
            ? new { outcome = "available", m.Version, m.Mandatory, m.PackageUrl, m.Sha256, m.Signature, m.SizeBytes } : null;
    }

    static async Task PullUpdate(HttpClient cloud, CancellationToken ct)
    {
        using var update = await cloud.GetAsync($"/sync/updates?platform={System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier}", ct);
        Latest = update.StatusCode == HttpStatusCode.OK ? await update.Content.ReadFromJsonAsync<UpdateManifest>(Web, ct) : null;
    }

    static async Task<string> Send(HttpClient cloud, HttpMethod method, string path, HttpContent body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body };
        using var response = await cloud.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        return response.IsSuccessStatusCode ? text : throw new HttpRequestException($"{method} {path}: {(int)response.StatusCode} {text}", null, response.StatusCode);
    }

    static async Task Upsert<T>(HubDb db, List<T> rows, Func<T, Guid> id, CancellationToken ct) where T : class
    {
        foreach (var row in rows)
            if (await db.Set<T>().FindAsync([id(row)], ct) is { } found) db.Entry(found).CurrentValues.SetValues(row); else db.Add(row);
    }

    static async Task Locked(WriteGate gate, Func<Task> work)
    {
        await gate.Mutex.WaitAsync();
        try { await work(); } finally { gate.Mutex.Release(); }
    }

    sealed record CloudSnapshot(Guid TerminalId, JsonElement? Group, MenuSnapshot Menu, List<CloudImage> Images, List<Account> Accounts, List<StaffMember> Staff,
        List<CloudDevice> Devices, long ConfigRevision, JsonElement Config, long PaymentTypesRevision, List<PaymentTypeDefinition> PaymentTypes);
    sealed record CloudImage(Guid DishId, string Hash, string ContentType);
    sealed record DeliveryAnswer(Guid? CloudOrderId);

    /// <summary>
    /// Takes the cloud's copy of a device onto the local row (the id stays); returns the target.
    /// </summary>
    public static Device Copy(Device target, CloudDevice source)
    {
        target.TerminalId = source.TerminalId; target.Name = source.Name; target.Kind = source.Kind; target.Role = source.Role;
        target.Transport = source.Transport; target.Host = source.Host; target.Port = source.Port; target.CodePage = source.CodePage;
        target.Columns = source.Columns; target.ModelCode = source.ModelCode; target.Enabled = source.Enabled; target.Revision = source.Revision;
        return target;
    }
    /// <summary>
    /// The name of the branch this hub serves, as staff records carry it (StaffMember.BranchName): the name in the
    /// branch config the last pull stored, else RestaurantName, as on the receipts.
    /// </summary>
    public static string LocalBranchName(HubEnrollment? enrollment, IConfiguration config)
    {
        using var db = new HubDb(new DbContextOptionsBuilder<HubDb>().UseSqlite($"Data Source={HubPaths.Database(config)}").Options);
        return LocalSettings.Branch(db.State.AsNoTracking().Select(x => x.ConfigJson).SingleOrDefault(), config["RestaurantName"] ?? "Ресторан").Name;
    }
}

/// <summary>The process the launcher-facing /updates/status route describes.</summary>
public sealed record UpdateStartInput(int ProcessId, string? ProcessPath, string Version, string? ReleaseTag);

/// <summary>Tells the Cloud which version runs here, once per process; a Cloud out of reach hears it on a later sync pass.</summary>
public static class Updates
{
    internal static UpdateStartInput? Running;
    static UpdateStartInput? reported;

    public static async Task Start(IHttpClientFactory clients, UpdateStartInput input)
    {
        Running = input;
        try { await Report(clients.CreateClient("cloud"), CancellationToken.None); } catch (Exception) { }
    }

    internal static async Task Report(HttpClient cloud, CancellationToken ct)
    {
        if (Running is not { } run || run == reported) return;
        using var response = await cloud.PostAsJsonAsync("/sync/updates/started", run, ct);
        if (response.IsSuccessStatusCode) reported = run;
    }
}
