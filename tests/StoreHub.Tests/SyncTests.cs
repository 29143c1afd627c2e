/*
 * Runs hubs against a CloudApp started on a loopback port from the seed.json beside the test
 * binaries. The tests check what a sync pass pulls and pushes, what happens when the cloud cannot
 * be reached, starting from an enrolment file, cloud-first device edits and shared group orders.
 * The nested Hub sets the sync interval to an hour, so its worker's start pass is the only
 * automatic one. Tests call Pass for every further pass and read results through Read or through
 * the cloud's CloudStore. Synced waits for that first pass to end, with either a sync time or an
 * error.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Restaurant.CloudStandIn;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

namespace StoreHub.Tests;

/// <summary>Cloud sync, enrolment and the Cloud-first routes, against the stand-in Cloud on a loopback port.</summary>
[Collection("hub")]
public sealed class SyncTests : IAsyncLifetime
{
    /// <summary>
    /// This is the terminal id the seeded cloud assigns to the hub's token; the first test expects
    /// it in HubState after syncing.
    /// </summary>
    static readonly Guid Terminal = Guid.Parse("7e000000-0000-0000-0000-000000000001");
    WebApplication cloud = null!;
    /// <summary>
    /// The cloud starts on port 0, so its real address is only known from the running app.
    /// </summary>
    string Url => cloud.Urls.First();
    CloudStore Store => cloud.Services.GetRequiredService<CloudStore>();

    /// <summary>
    /// IAsyncLifetime runs per test instance, so each test gets a fresh cloud and store.
    /// </summary>
    public async Task InitializeAsync() => cloud = await CloudApp.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json"), HubApp.Token);
    public async Task DisposeAsync() => await cloud.DisposeAsync();

    /// <summary>A hub whose worker makes one pass at start; tests run the next passes themselves.</summary>
    sealed class Hub : HubApp
    {
        readonly bool enrolled;
        public Hub(string cloudUrl, bool enrolled = false) { CloudUrl = cloudUrl; this.enrolled = enrolled; }
        /// <summary>
        /// Only an enrolled hub runs in Production, which covers starting from the file outside
        /// development.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder) { base.ConfigureWebHost(builder); if (enrolled) builder.UseEnvironment("Production"); }
        protected override Dictionary<string, string> Settings()
        {
            var s = base.Settings(); s["SyncIntervalSeconds"] = "3600";
            // With CloudUrl and HubToken removed, the enrolment file is the hub's only way to
            // reach the cloud.
            if (enrolled) { s.Remove("CloudUrl"); s.Remove("HubToken"); }
            return s;
        }
        /// <summary>
        /// Each read opens its own DI scope, so the HubDb is fresh and sees what the worker or a
        /// pass saved.
        /// </summary>
        public async Task<T> Read<T>(Func<HubDb, Task<T>> read) { using var scope = Services.CreateScope(); return await read(scope.ServiceProvider.GetRequiredService<HubDb>()); }
        /// <summary>
        /// Pass runs one sync pass with the hub's own HTTP client factory and WriteGate. The 0 it
        /// returns only lets it reuse Read.
        /// </summary>
        public Task Pass() => Read(async db => { await SyncWorker.RunOnceAsync(db, Services.GetRequiredService<IHttpClientFactory>(), Services.GetRequiredService<WriteGate>(), default); return 0; });
        /// <summary>The state row once the worker's first pass has ended.</summary>
        public async Task<HubState> Synced()
        {
            // This polls up to 100 times, 100 ms apart, so for about 10 s. The pass counts as
            // ended once LastSyncUnix is set or SyncError is non-empty.
            for (var i = 0; i < 100; i++, await Task.Delay(100))
                if (await Read(db => db.State.AsNoTracking().SingleAsync()) is { } s && (s.LastSyncUnix > 0 || s.SyncError != "")) return s;
            throw new TimeoutException("no sync pass");
        }
    }

    /// <summary>
    /// The event carries the given sequence and tenant, branch BranchA and total 35000. Passing a
    /// random tenant is what makes the cloud refuse it.
    /// </summary>
    static Outbox Sale(long sequence, Guid tenant) => new()
    {
        Sequence = sequence, EventId = Guid.NewGuid(),
        Json = JsonSerializer.Serialize(new SaleEvent(4, Guid.NewGuid(), tenant, Security.BranchA, sequence, Guid.NewGuid(), Guid.NewGuid(), 1, [], 35000, DateTimeOffset.UtcNow))
    };

    [Fact]
    public async Task A_pass_pulls_the_seed_and_pushes_sale_events_in_order_until_acknowledged()
    {
        using var hub = new Hub(Url);
        var state = await hub.Synced();
        Assert.Equal(("", Terminal), (state.SyncError, state.TerminalId));
        var menu = JsonSerializer.Deserialize<MenuSnapshot>(state.MenuJson)!;
        // The seed gives four dishes, at least one of them sold by kg.
        Assert.Equal(4, menu.Dishes.Count); Assert.Contains(menu.Dishes, d => d.Unit == "kg");
        // With no group assigned, TerminalGroupJson holds the JSON literal null.
        Assert.Equal("null", state.TerminalGroupJson);
        Assert.Equal("simulator", PaymentTypes.Read(state.PaymentTypesJson)[1].Provider);
        Assert.Equal(["anna", "test-cashier"], await hub.Read(db => db.Accounts.Select(x => x.Username).OrderBy(x => x).ToListAsync()));
        Assert.Equal(3, await hub.Read(db => db.Staff.CountAsync()));
        Assert.Equal("Кухня", (await hub.Read(db => db.Devices.SingleAsync())).Name);
        Assert.Equal(Store.Images.Single().Value.Bytes, (await hub.Read(db => db.MenuImages.SingleAsync())).Bytes);

        // A sale the Cloud refuses holds back the ones after it, so the Cloud never sees them out of order.
        var (refused, next) = (Sale(1, Guid.NewGuid()), Sale(2, Security.TenantA));
        await hub.Db(db => db.Outbox.AddRange(refused, next));
        await hub.Pass();
        // The pass records the cloud's 400 in SyncError, and not even sequence 2 reaches the
        // cloud.
        Assert.Contains("400", (await hub.Read(db => db.State.SingleAsync())).SyncError);
        Assert.Empty(Store.Sales);
        // Only the Json of event 1 is replaced; its sequence and event id stay the same.
        await hub.Db(db => db.Outbox.Find(1L)!.Json = Sale(1, Security.TenantA).Json);
        await hub.Pass(); await hub.Pass();
        Assert.Equal([1L, 2L], Store.Sales.Select(x => x.Sequence));
        // After both sends every row is acknowledged and SyncError is cleared.
        Assert.True(await hub.Read(db => db.Outbox.AllAsync(x => x.Acknowledged)));
        Assert.Equal("", (await hub.Read(db => db.State.SingleAsync())).SyncError);

        // The launcher hears of a release newer than the running version once a pass has pulled it.
        Store.Releases.Add(new UpdateRelease { Version = "99.0.0", Platform = System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier });
        await hub.Pass();
        var pending = (await hub.CreateClient().GetFromJsonAsync<JsonElement>("/updates/status")).GetProperty("pending");
        Assert.Equal(("available", "99.0.0"), (pending.GetProperty("outcome").GetString(), pending.GetProperty("version").GetString()));
    }

    [Fact]
    public async Task A_cloud_out_of_reach_is_recorded_the_till_keeps_working_and_device_changes_are_refused()
    {
        // Nothing listens on the free port, so every request of the pass fails to connect.
        using var hub = new Hub($"http://127.0.0.1:{HubApp.FreePort()}");
        var state = await hub.Synced();
        Assert.StartsWith("Нет синхронизации с облаком", state.SyncError);
        Assert.Equal(0, state.LastSyncUnix);
        var http = await hub.SignedInClient();
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/health")).StatusCode);
        var add = await http.PostAsJsonAsync("/devices", new { name = "Бар", kind = "escpos", role = "bar", transport = "network", host = "10.0.0.7" });
        // Adding a device needs the cloud, so the route answers 503 and nothing is saved locally.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, add.StatusCode);
        Assert.Equal(0, await hub.Read(db => db.Devices.CountAsync()));
    }

    [Fact]
    public async Task Enrolment_writes_the_file_and_the_hub_starts_from_it_outside_development()
    {
        var admin = new HttpClient { BaseAddress = new(Url) };
        // The admin client uses the same token the cloud was started with.
        admin.DefaultRequestHeaders.Authorization = new("Bearer", HubApp.Token);
        var issued = await (await admin.PostAsJsonAsync("/admin/enrollment-codes", new { name = "Касса 2" })).Content.ReadFromJsonAsync<JsonElement>();
        // The hub is not used until after the file is written; until then only its DataDirectory
        // is read, to build the output path.
        using var hub = new Hub("", enrolled: true);
        var file = Path.Combine(hub.DataDirectory, "hub-enrollment.json");
        await Enrollment.Run(["--enroll", issued.GetProperty("code").GetString()!, "--cloud", Url, "--name", "Касса 2", "--output", file]);
        var enrolment = Enrollment.Load(file)!;
        // The stored CloudUrl loses its trailing slash.
        Assert.Equal((Security.TenantA.ToString(), Url.TrimEnd('/')), (enrolment.TenantId, enrolment.CloudUrl));
        // The hub reaches the Cloud with the token from the file, as the terminal the code was issued for.
        var state = await hub.Synced();
        // The terminal id comes from the issued code, not from the seeded Terminal.
        Assert.Equal(("", issued.GetProperty("terminalId").GetGuid()), (state.SyncError, state.TerminalId));
        Assert.Equal("Касса 2", Store.Terminals.Single(x => x.Id == state.TerminalId).Name);
    }

    [Fact]
    public async Task Devices_are_added_edited_and_removed_in_the_cloud_first()
    {
        using var hub = new Hub(Url);
        await hub.Synced();
        var http = await hub.SignedInClient();
        var device = new { name = "Бар", kind = "escpos", role = "bar", transport = "network", host = "10.0.0.7" };
        var id = (await (await http.PostAsJsonAsync("/devices", device)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // The device appears in the cloud store as soon as the POST returns, without any sync
        // pass.
        Assert.Equal("10.0.0.7", Store.Devices.Single(x => x.Id == id).Host);
        (await http.PutAsJsonAsync($"/devices/{id}", device with { host = "10.0.0.8" })).EnsureSuccessStatusCode();
        // The edit raises the cloud revision from 1 to 2, and the local list shows the new host.
        Assert.Equal(("10.0.0.8", 2L), (Store.Devices.Single(x => x.Id == id).Host, Store.Devices.Single(x => x.Id == id).Revision));
        Assert.Contains("10.0.0.8", await http.GetStringAsync("/devices"));
        // Editing an id the cloud does not know gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.PutAsJsonAsync($"/devices/{Guid.NewGuid()}", device)).StatusCode);
        (await http.DeleteAsync($"/devices/{id}")).EnsureSuccessStatusCode();
        Assert.DoesNotContain(Store.Devices, x => x.Id == id);
        Assert.DoesNotContain("10.0.0.8", await http.GetStringAsync("/devices"));
    }

    [Fact]
    public async Task Shared_orders_are_pushed_claimed_and_refreshed_from_the_group()
    {
        // The first seeded terminal joins the first group before the hub starts, so its first pass
        // already sees a group.
        Store.Terminals[0].GroupId = Store.Groups[0].Id;
        using var hub = new Hub(Url);
        await hub.Synced();
        var (shift, order) = (Guid.NewGuid(), Guid.NewGuid());
        await hub.Db(db =>
        {
            db.Shifts.Add(new Shift { Id = shift, TenantId = Security.TenantA, BranchId = Security.BranchA, OpenedUnix = 1 });
            db.Orders.Add(new LocalOrder { Id = order, TenantId = Security.TenantA, BranchId = Security.BranchA, ShiftId = shift, LinesJson = "[]", TotalMinor = 35000, Revision = 1 });
        });
        await hub.Pass();
        // After a pass the local order carries GroupRevision 1 and this hub's terminal as its
        // source.
        Assert.Equal((1L, Terminal), await hub.Read(async db => { var o = await db.Orders.FindAsync(order); return (o!.GroupRevision, o.GroupSourceTerminalId!.Value); }));

        // The owning till claims the payment in the Cloud; a second claim waits until the first is committed.
        var clients = hub.Services.GetRequiredService<IHttpClientFactory>();
        // Cash is selected at catalogue revision 1 with no terminal.
        var cash = new SelectedPayment(new PaymentTypeSnapshot(PaymentTypes.CashId, "Наличные", "cash", null), 1, null!);
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        Assert.Equal(first, (await hub.Read(async db => await GroupOrderAccess.AcquirePaymentClaim(db, clients, (await db.Orders.FindAsync(order))!, first, "Cash", 20000, cash, default))).ClaimId);
        var refused = await hub.Read(async db => await GroupOrderAccess.AcquirePaymentClaim(db, clients, (await db.Orders.FindAsync(order))!, second, "Cash", 15000, cash, default));
        // While the first claim is still open, a second one gets 409.
        Assert.Equal(StatusCodes.Status409Conflict, (refused.Failure as IStatusCodeHttpResult)?.StatusCode);
        // The queued group payment is sent on the next pass. The cloud then marks it Committed and
        // clears the claim from the group order.
        await hub.Db(db => db.GroupPaymentOutbox.Add(new GroupPaymentOutbox { ClaimId = first, OrderId = order, Method = "Cash", AmountMinor = 20000, TenderedMinor = 20000 }));
        await hub.Pass();
        Assert.Equal("Committed", Store.GroupPayments.Single().Status);
        Assert.Null(Store.GroupOrders.Single().PaymentClaimId);

        // Another till of the group changes the order; this till's own change is then refused and waits for a refresh.
        var peer = new HttpClient { BaseAddress = new(Url) };
        peer.DefaultRequestHeaders.Authorization = new("Bearer", HubApp.Token);
        var code = (await (await peer.PostAsJsonAsync("/admin/enrollment-codes", new { groupId = Store.Groups[0].Id })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString();
        // The peer enrols into the same group and switches to its own hub key, so the cloud sees a
        // different terminal.
        var key = (await (await peer.PostAsJsonAsync("/auth/enroll", new { code })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("hubKey").GetString();
        peer.DefaultRequestHeaders.Authorization = new("Bearer", key);
        (await peer.PostAsJsonAsync("/sync/group-orders", new GroupOrderInput(Guid.NewGuid(), 1, order, "Draft", "[]", 47000, 1, null, null, "Пётр", 1))).EnsureSuccessStatusCode();
        // Raising the local Revision marks a local change to push. Because the cloud now holds the
        // peer's version, the pass sets GroupConflict instead.
        await hub.Db(db => db.Orders.Find(order)!.Revision++);
        await hub.Pass();
        Assert.True(await hub.Read(async db => (await db.Orders.FindAsync(order))!.GroupConflict));
        var http = await hub.SignedInClient();
        (await http.PostAsync($"/orders/{order}/refresh-shared", null)).EnsureSuccessStatusCode();
        var copy = await hub.Read(db => db.Orders.SingleAsync(x => x.Id == order));
        // After the refresh the order has the peer's total and customer, GroupRevision 2, the
        // conflict cleared, and a source terminal that is no longer this hub.
        Assert.Equal((47000L, "Пётр", 2L, false), (copy.TotalMinor, copy.Customer, copy.GroupRevision, copy.GroupConflict));
        Assert.NotEqual(Terminal, copy.GroupSourceTerminalId);
    }
}
