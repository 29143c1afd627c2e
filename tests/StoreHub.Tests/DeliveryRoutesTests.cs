using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Restaurant.Domain;
using Restaurant.Infrastructure;

namespace StoreHub.Tests;

/// <summary>Delivery drafts, commit, statuses and address suggestions through HTTP, signed in with an open shift.</summary>
[Collection("hub")]
public class DeliveryRoutesTests(HubApp hub) : IClassFixture<HubApp>
{
    /// <summary>
    /// A fresh id per run. The menu that Till writes and every order line in this class use the
    /// same value.
    /// </summary>
    static readonly Guid Soup = Guid.NewGuid();
    /// <summary>
    /// Default coordinates that Draft sends. The first test expects the latitude to come back as
    /// the string "55.758".
    /// </summary>
    const double Lat = 55.758, Lon = 37.6125;

    /// <summary>
    /// Replaces the stored menu with a version-1 snapshot holding only the soup at 35000, then
    /// signs in and opens a shift. The open-shift answer is not checked here.
    /// </summary>
    async Task<HttpClient> Till()
    {
        await hub.Db(db => { var s = db.State.Single(); s.MenuJson = JsonSerializer.Serialize(new MenuSnapshot(1, [new DishView(Soup, "Супы", "Борщ", 35000, true)])); s.MenuVersion = 1; });
        var http = await hub.SignedInClient();
        await http.PostAsJsonAsync("/shifts/open", new ShiftInput(Guid.NewGuid()));
        return http;
    }
    static async Task<JsonElement> Ok(HttpResponseMessage r)
    {
        // Puts the status code and raw body into the failure message, so a refused call shows the
        // route's error text.
        Assert.True(r.IsSuccessStatusCode, $"{r.StatusCode}: {await r.Content.ReadAsStringAsync()}");
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }
    /// <summary>
    /// Posts a one-line order for a single soup and returns the id from the answer.
    /// </summary>
    static async Task<Guid> Order(HttpClient http) =>
        (await Ok(await http.PostAsJsonAsync("/orders", new OrderInput(Guid.NewGuid(), [new LineInput(Soup, 1)])))).GetProperty("id").GetGuid();
    /// <summary>
    /// Defaults to a Moscow courier address with street and coordinates. The phone goes out with
    /// spaces around it, and the tests expect it back trimmed. Named parameters let each case
    /// change one field.
    /// </summary>
    static Task<HttpResponseMessage> Draft(HttpClient http, Guid order, string type = "Courier", string address = "Москва, ул Тверская, д 7",
        string? street = "ул Тверская", double? lat = Lat, double? lon = Lon, long? deferUntilUnix = null, string? addressSearchId = null, object? courier = null) =>
        http.PostAsJsonAsync("/delivery/drafts", new { orderId = order, deliveryType = type, address, street, resolvedLatitude = lat, resolvedLongitude = lon,
            phone = " +7 900 000-00-01 ", deferUntilUnix, addressSearchId, courier });
    /// <summary>
    /// Reads through a HubDb taken from a new scope, which is disposed once the read returns.
    /// </summary>
    T Db<T>(Func<HubDb, T> read) { using var scope = hub.Services.CreateScope(); return read(scope.ServiceProvider.GetRequiredService<HubDb>()); }
    /// <summary>
    /// Returns only the status code, so callers can assert 200 or 409 for a transition.
    /// </summary>
    static async Task<HttpStatusCode> Status(HttpClient http, Guid order, string to) =>
        (await http.PostAsJsonAsync($"/delivery/orders/{order}/status", new { toStatus = to })).StatusCode;

    /// <summary>An order with a delivery of the type staged, paid in cash and, when asked, committed.</summary>
    async Task<(HttpClient Http, Guid Order)> Paid(string type = "Courier", bool commit = true)
    {
        var http = await Till();
        var order = await Order(http);
        await Ok(await Draft(http, order, type));
        // 35000 matches the soup's price in Till; this cash payment gives the delivery the Cash
        // payment method that later asserts expect.
        await Ok(await http.PostAsJsonAsync($"/orders/{order}/cash", new CashInput(Guid.NewGuid(), 35000)));
        // Skipped when commit is false, so a test can commit with its own body or use pickup-close
        // instead.
        if (commit) await Ok(await http.PostAsJsonAsync("/delivery/orders", new { orderId = order, comment = "Домофон 12" }));
        return (http, order);
    }

    [Fact]
    public async Task Courier_draft_stages_the_picked_address_on_the_order()
    {
        var http = await Till();
        var order = await Order(http);
        // Sends a courier card with a provider and one label/value fact.
        var draft = await Ok(await Draft(http, order, courier: new { provider = "Yandex", facts = new[] { new { label = "Курьер", value = "Иван" } } }));
        // The answer echoes the staged fields: the phone with its spaces trimmed and the latitude
        // as a string.
        Assert.Equal(("Courier", "ул Тверская", "55.758", "+7 900 000-00-01"), (draft.GetProperty("deliveryType").GetString(),
            draft.GetProperty("street").GetString(), draft.GetProperty("latitude").GetString(), draft.GetProperty("phone").GetString()));
        // A second draft for the same order returns the same id, so drafting again updates the
        // staged delivery in place.
        var again = await Ok(await Draft(http, order, address: "Москва, ул Тверская, д 9"));
        Assert.Equal(draft.GetProperty("id").GetGuid(), again.GetProperty("id").GetGuid());
        // The second draft sent courier null, yet the row below still holds the provider and facts
        // from the first one.
        var saved = Db(db => db.DeliveryOrders.Single(x => x.OrderId == order));
        // The facts are stored as a JSON array of key/value pairs, and the address is the one from
        // the latest draft.
        Assert.Equal((Security.TenantA, "Москва, ул Тверская, д 9", "Yandex", "Planned", KeyValuePair.Create("Курьер", "Иван")), (saved.TenantId, saved.Address,
            saved.Courier, saved.CourierState, Assert.Single(JsonSerializer.Deserialize<KeyValuePair<string, string>[]>(saved.CourierFacts!)!)));
    }

    [Fact]
    public async Task Draft_refuses_outside_Moscow_beyond_14_days_an_unknown_type_a_foreign_search_and_a_bad_courier_card()
    {
        var http = await Till();
        var order = await Order(http);
        // One refusal per rule: St Petersburg coordinates with no street, a deferral of 15 days
        // against a 14-day limit, the type "Drone", a search id "search-1", the provider "Uber",
        // and a fact value ending in a newline.
        var refusals = new[]
        {
            await Draft(http, order, street: null, lat: 59.9357, lon: 30.3259),
            await Draft(http, order, deferUntilUnix: DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 15 * 86400),
            await Draft(http, order, type: "Drone"),
            await Draft(http, order, addressSearchId: "search-1"),
            await Draft(http, order, courier: new { provider = "Uber" }),
            await Draft(http, order, courier: new { provider = "Yandex", facts = new[] { new { label = "Курьер", value = "Иван\n" } } }),
        };
        // Reads the "error" text of each answer, keeping the order of the array so the indexes
        // below match.
        var errors = await Task.WhenAll(refusals.Select(async x => (x.StatusCode, (await x.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString())));
        Assert.All(errors, x => Assert.Equal(HttpStatusCode.BadRequest, x.StatusCode));
        // Only the first three messages are checked for wording. The rest are only checked to be
        // 400.
        Assert.Contains("Москве", errors[0].Item2); Assert.Contains("14 дней", errors[1].Item2); Assert.Contains("Тип получения", errors[2].Item2);
        // A draft for an order id that doesn't exist answers 404 rather than 400.
        Assert.Equal(HttpStatusCode.NotFound, (await Draft(http, Guid.NewGuid())).StatusCode);
        // None of the refused drafts left a delivery row behind.
        Assert.False(Db(db => db.DeliveryOrders.Any(x => x.OrderId == order)));
    }

    [Fact]
    public async Task Pickup_draft_takes_the_restaurant_as_pickup_point_without_coordinates()
    {
        var http = await Till();
        var order = await Order(http);
        var at = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
        // Pickup with an empty address and a deferral an hour ahead. Draft still sends its default
        // street and coordinates here.
        var draft = await Ok(await Draft(http, order, "Pickup", "", deferUntilUnix: at));
        // Street and latitude come back null despite being sent, while the deferral time is kept
        // as given.
        Assert.Equal((JsonValueKind.Null, JsonValueKind.Null, at), (draft.GetProperty("street").ValueKind, draft.GetProperty("latitude").ValueKind, draft.GetProperty("deferUntilUnix").GetInt64()));
        Assert.Equal("Ресторан", Db(db => db.DeliveryOrders.Single(x => x.OrderId == order).PickupPoint));
    }

    [Fact]
    public async Task Commit_queues_the_delivery_for_the_cloud_with_its_payment_method()
    {
        // Paid stops before the commit, so the commit call below is the first one.
        var (http, order) = await Paid(commit: false);
        var entry = await Ok(await http.PostAsJsonAsync("/delivery/orders", new { orderId = order, comment = "Домофон 12" }));
        // Cash comes from the cash payment in Paid. A committed courier delivery starts as
        // WaitingForCourier.
        Assert.Equal(("Cash", "WaitingForCourier", "Домофон 12"), (entry.GetProperty("paymentMethod").GetString(), entry.GetProperty("status").GetString(), entry.GetProperty("comment").GetString()));
        var id = entry.GetProperty("id").GetGuid();
        // The outbox row is keyed by the delivery id and holds the serialized LocalDeliveryOrder.
        var queued = JsonSerializer.Deserialize<LocalDeliveryOrder>(Db(db => db.Outbox.Single(x => x.ResourceId == id)).Json)!;
        Assert.Equal((order, "Cash", "Домофон 12", "+7 900 000-00-01"), (queued.OrderId, queued.PaymentMethod, queued.Comment, queued.Phone));
        // A second commit queues what it sends, not what the first one did.
        await Ok(await http.PostAsJsonAsync("/delivery/orders", new { orderId = order, phone = "+7 900 000-00-02", comment = "Домофон 12" }));
        // Single still holds after the second commit, so the same outbox row is rewritten with the
        // new phone.
        Assert.Equal("+7 900 000-00-02", JsonSerializer.Deserialize<LocalDeliveryOrder>(Db(db => db.Outbox.Single(x => x.ResourceId == id)).Json)!.Phone);
        // Committing an unknown order answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsJsonAsync("/delivery/orders", new { orderId = Guid.NewGuid() })).StatusCode);
    }

    [Fact]
    public async Task Status_follows_the_transitions_and_requeues_the_operation()
    {
        var (http, order) = await Paid();
        // Another delivery of the restaurant, waiting out a back-off (at 10 attempts the sync leaves it alone), is made due too.
        var (_, other) = await Paid();
        // Sets 10 attempts and a next attempt at long.MaxValue on the other delivery's outbox row.
        await hub.Db(db => { var op = db.Outbox.Single(x => x.ResourceId == db.DeliveryOrders.Single(d => d.OrderId == other).Id); (op.Attempts, op.NextAttemptUnix) = (10, long.MaxValue); });
        Assert.Equal(HttpStatusCode.OK, await Status(http, order, "OnWay"));
        // After the status change, the other delivery's row is due again: its NextAttemptUnix is
        // back to 0.
        Assert.Equal(0, Db(db => db.Outbox.Single(x => x.ResourceId == db.DeliveryOrders.Single(d => d.OrderId == other).Id).NextAttemptUnix));
        // OnWay to Ready is refused with 409, matching the "OnWay", "Ready" row of
        // Transition_rules.
        Assert.Equal(HttpStatusCode.Conflict, await Status(http, order, "Ready"));
        Assert.Equal(HttpStatusCode.OK, await Status(http, order, "Delivered"));
        var (delivery, op) = Db(db => { var d = db.DeliveryOrders.Single(x => x.OrderId == order); return (d, db.Outbox.Single(x => x.ResourceId == d.Id)); });
        // Reaching Delivered stamps ClosedAtUnix on the delivery.
        Assert.NotNull(delivery.ClosedAtUnix);
        // The requeued outbox JSON carries the new status and keeps the payment method.
        Assert.Equal(("Delivered", "Cash"), (JsonSerializer.Deserialize<LocalDeliveryOrder>(op.Json)!.Status, JsonSerializer.Deserialize<LocalDeliveryOrder>(op.Json)!.PaymentMethod));
    }

    [Fact]
    public async Task Problem_closes_the_delivery_with_its_reason_once()
    {
        var (http, order) = await Paid();
        // A comment of only whitespace is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/delivery/orders/{order}/problem", new { isProblem = true, comment = " " })).StatusCode);
        var problem = await Ok(await http.PostAsJsonAsync($"/delivery/orders/{order}/problem", new { isProblem = true, comment = " Не открывают " }));
        // The stored reason is trimmed, and the status becomes Problem.
        Assert.Equal(("Problem", "Не открывают"), (problem.GetProperty("status").GetString(), problem.GetProperty("comment").GetString()));
        // A second problem report on the same delivery answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync($"/delivery/orders/{order}/problem", new { isProblem = true, comment = "ещё" })).StatusCode);
    }

    [Fact]
    public async Task Pickup_close_delivers_a_pickup_and_refuses_a_courier_order()
    {
        // A pickup order is closed without a commit.
        var (http, pickup) = await Paid("Pickup", commit: false);
        // Closing a pickup moves it straight to Delivered.
        Assert.Equal("Delivered", (await Ok(await http.PostAsync($"/delivery/orders/{pickup}/pickup-close", null))).GetProperty("status").GetString());
        // Closing it a second time answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsync($"/delivery/orders/{pickup}/pickup-close", null)).StatusCode);
        var (_, courier) = await Paid(commit: false);
        // pickup-close on a courier order answers 400 rather than 409.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync($"/delivery/orders/{courier}/pickup-close", null)).StatusCode);
    }

    [Fact]
    public async Task Address_suggestions_offer_the_branch_history_without_an_online_token()
    {
        var http = await Till();
        await Ok(await Draft(http, await Order(http), address: "ул Остоженка, д 3"));
        // The lower-case query finds the address staged by the draft above.
        var found = await http.GetFromJsonAsync<JsonElement>("/delivery/address-suggestions?query=остоженка");
        var item = Assert.Single(found.EnumerateArray());
        // The whole address comes back in the street field, with source "history".
        Assert.Equal(("ул Остоженка, д 3", "history"), (item.GetProperty("street").GetString(), item.GetProperty("source").GetString()));
    }

    /// <summary>
    /// Each row gives from, to, the pickup flag and whether the move is allowed. Preparing to Ready
    /// is allowed for courier orders but not for pickup orders, which go to ReadyForPickup instead.
    /// </summary>
    [Theory]
    [InlineData("New", "Preparing", false, true)]
    [InlineData("Preparing", "Ready", false, true)]
    [InlineData("Preparing", "Ready", true, false)]
    [InlineData("Preparing", "ReadyForPickup", true, true)]
    [InlineData("ReadyForPickup", "Closed", false, false)]
    [InlineData("WaitingForCourier", "OnWay", false, true)]
    [InlineData("OnWay", "Ready", false, false)]
    [InlineData("Delivered", "Cancelled", false, false)]
    [InlineData("Lost", "New", false, false)]
    public void Transition_rules(string from, string to, bool pickup, bool allowed) => Assert.Equal(allowed, Program.ValidTransition(from, to, pickup));
}

/// <summary>The courier routes and the delivery push against the stand-in Cloud, on its seed menu.</summary>
[Collection("hub")]
public sealed class DeliveryCloudTests : IAsyncLifetime
{
    /// <summary>
    /// A fixed dish id for the orders in this class. Unlike Soup, this test does not write it into
    /// the menu.
    /// </summary>
    static readonly Guid Borsch = Guid.Parse("d1000000-0000-0000-0000-000000000001");
    Microsoft.AspNetCore.Builder.WebApplication cloud = null!;
    /// <summary>
    /// Port 0 lets the system choose a free port; Urls.First below gives the bound address to the
    /// hub. The token is shared with HubApp.
    /// </summary>
    public async Task InitializeAsync() => cloud = await Restaurant.CloudStandIn.CloudApp.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json"), HubApp.Token);
    public async Task DisposeAsync() => await cloud.DisposeAsync();

    [Fact]
    public async Task Courier_offer_and_dispatch_for_a_paid_courier_order_only_and_the_commit_reaches_the_cloud()
    {
        using var hub = new HubApp { CloudUrl = cloud.Urls.First() };
        var http = await hub.SignedInClient();
        using var scope = hub.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<HubDb>();
        // Polls up to 100 times at 100 ms, 10 s in all, until LastSyncUnix is non-zero.
        // AsNoTracking makes each poll read the row again.
        for (var i = 0; i < 100 && db.State.AsNoTracking().Single().LastSyncUnix == 0; i++) await Task.Delay(100); // the first pass has ended
        await http.PostAsJsonAsync("/shifts/open", new ShiftInput(Guid.NewGuid()));
        async Task<Guid> Order(string type)
        {
            var id = (await (await http.PostAsJsonAsync("/orders", new OrderInput(Guid.NewGuid(), [new LineInput(Borsch, 1)]))).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
            (await http.PostAsJsonAsync("/delivery/drafts", new { orderId = id, deliveryType = type, address = "Москва, ул Арбат, д 10", street = "ул Арбат" })).EnsureSuccessStatusCode();
            return id;
        }
        // Runs one sync pass on this test's HubDb, so the push can be checked right after the
        // commit.
        Task Pass() => Restaurant.StoreHub.SyncWorker.RunOnceAsync(db, hub.Services.GetRequiredService<IHttpClientFactory>(), hub.Services.GetRequiredService<Restaurant.StoreHub.WriteGate>(), default);
        YandexOfferRequest Offer(Guid order) => new(order, new("Анна", "+79000000001", "ул Арбат, д 10", "Москва", 55.7513, 37.595));
        // Three orders: a courier order and a pickup order that get paid below, and a courier
        // order left unpaid.
        var (courier, pickup, unpaid) = (await Order("Courier"), await Order("Pickup"), await Order("Courier"));
        foreach (var id in new[] { courier, pickup })
            (await http.PostAsJsonAsync($"/orders/{id}/cash", new CashInput(Guid.NewGuid(), 35000, Guid.Parse("cf100000-0000-0000-0000-000000000001"), 1))).EnsureSuccessStatusCode();
        // Task.WhenAll keeps input order: the pickup and the unpaid courier order are refused with
        // 409, and an unknown order gets 404.
        Assert.Equal([HttpStatusCode.Conflict, HttpStatusCode.Conflict, HttpStatusCode.NotFound], await Task.WhenAll(new[] { pickup, unpaid, Guid.NewGuid() }
            .Select(async x => (await http.PostAsJsonAsync("/delivery/yandex/offers", Offer(x))).StatusCode)));
        // The first offer from the answer is the one dispatched.
        var offer = (await (await http.PostAsJsonAsync("/delivery/yandex/offers", Offer(courier))).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("offers")[0];
        var dispatch = await http.PostAsJsonAsync("/delivery/yandex/dispatch", new YandexDispatchRequest(courier, offer.GetProperty("offerId").GetString()!));
        Assert.Equal(HttpStatusCode.OK, dispatch.StatusCode);
        Assert.Equal("accepted", (await http.GetFromJsonAsync<JsonElement>($"/delivery/yandex/{courier}")).GetProperty("status").GetString());
        // The list of courier requests holds just this one.
        Assert.Single((await http.GetFromJsonAsync<JsonElement>("/delivery/yandex")).EnumerateArray());

        (await http.PostAsJsonAsync("/delivery/orders", new { orderId = courier, comment = "" })).EnsureSuccessStatusCode();
        await Pass();
        var sent = Assert.Single(cloud.Services.GetRequiredService<Restaurant.CloudStandIn.CloudStore>().Deliveries.Values);
        Assert.Equal((courier.ToString(), "Cash"), (sent["OrderId"]!.ToString(), sent["PaymentMethod"]!.ToString()));
        // After the commit and the pass, the order can no longer be re-drafted: 409.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("/delivery/drafts", new { orderId = courier, deliveryType = "Courier", address = "x", street = "y" })).StatusCode);
    }
}
