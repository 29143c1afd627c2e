/*
 * Integration tests that drive the hub's shift, order and kitchen routes over HTTP on a shared
 * HubApp. Till seeds the hub database once with a two-dish menu and two kitchen places, then signs
 * in with the demo cashier's PIN. Both places print to one device that points at an in-process TCP
 * listener. The listener queues each connection's text, and NewTickets drains that queue. Tests
 * share the fixture and may run in any order, so the helpers reuse an open shift, and assertions
 * allow for state left by earlier tests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Restaurant.Domain;
using Restaurant.Infrastructure;

namespace StoreHub.Tests;

/// <summary>Shifts, orders and the kitchen through HTTP, signed in as the demo cashier, with a loopback kitchen printer.</summary>
[Collection("hub")]
public sealed class OrderRoutesTests(HubApp hub) : IClassFixture<HubApp>
{
    /// <summary>
    /// Soup is a piece dish and Juice is weighed. Till puts both into the hub menu.
    /// </summary>
    static readonly Guid Soup = Guid.NewGuid(), Juice = Guid.NewGuid();
    /// <summary>
    /// The queue is static, so tickets from every test land in it. Tests call NewTickets(0) first
    /// to discard leftovers.
    /// </summary>
    static readonly ConcurrentQueue<string> Tickets = new();
    /// <summary>
    /// Port 0 lets the OS choose a free port. Till reads it back into the printer Device.
    /// </summary>
    static readonly TcpListener Printer = Listen();

    static TcpListener Listen()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // A fire-and-forget loop that accepts printer connections for the life of the test
        // process.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await l.AcceptTcpClientAsync();
                var bytes = new MemoryStream();
                // CopyToAsync returns only when the hub closes the connection, so each connection
                // becomes exactly one ticket.
                await c.GetStream().CopyToAsync(bytes);
                // Code page 866 comes from CodePagesEncodingProvider, not the base runtime.
                // Decoding with it turns the printer bytes into Cyrillic text the tests can
                // search.
                Tickets.Enqueue(CodePagesEncodingProvider.Instance.GetEncoding(866)!.GetString(bytes.ToArray()));
            }
        });
        return l;
    }

    /// <summary>Signed-in client on a hub whose state holds a two-dish menu (one weighed) and two kitchen places on one printer.</summary>
    async Task<HttpClient> Till()
    {
        var http = hub.CreateClient();
        using (var scope = hub.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<HubDb>();
            // Seeding runs only when no device exists yet, so later Till calls reuse the same
            // menu, places and printer.
            if (!db.Devices.Any())
            {
                var device = new Device { Id = Guid.NewGuid(), Name = "Кухня", Host = "127.0.0.1", Port = ((IPEndPoint)Printer.LocalEndpoint).Port };
                db.Devices.Add(device);
                // The hub keeps a single state row. Its menu JSON and version are overwritten
                // here.
                var state = db.State.Single();
                // Juice costs 20000 per 1000 g in kg units. A weightMinor of 50 is 50 steps of 10
                // g (0.5 kg), which prices at 10000.
                state.MenuJson = JsonSerializer.Serialize(new MenuSnapshot(1, [new(Soup, "Горячее", "Борщ", 35000, true),
                    new(Juice, "Напитки", "Сок", 20000, true, Unit: "kg", PriceBaseGrams: 1000)]));
                state.MenuVersion = 1;
                // Places pick lines by category name. Both name the same device, so both tickets
                // reach the one listener.
                state.ConfigJson = JsonSerializer.Serialize(new { kitchenPlaces = new[] {
                    new { id = "hot", name = "Горячий цех", printerId = device.Id, categories = new[] { "Горячее" } },
                    new { id = "bar", name = "Бар", printerId = device.Id, categories = new[] { "Напитки" } } } });
                db.SaveChanges();
            }
        }
        var cashiers = await http.GetFromJsonAsync<JsonElement>("/auth/cashiers");
        // The sign-in uses the id of the account named test-cashier from the hub's cashier list.
        var id = cashiers.EnumerateArray().First(x => x.GetProperty("username").GetString() == "test-cashier").GetProperty("id").GetGuid();
        var login = await (await http.PostAsJsonAsync("/auth/pin-login", new { accountId = id, password = HubApp.Pin })).Content.ReadFromJsonAsync<JsonElement>();
        // Every later request on this client carries the bearer token from the PIN login.
        http.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("token").GetString());
        return http;
    }

    static async Task<JsonElement> Json(HttpResponseMessage r, HttpStatusCode expected = HttpStatusCode.OK)
    {
        // The response body goes into the failure message, so a wrong status shows the hub's
        // error.
        Assert.True(r.StatusCode == expected, $"{r.StatusCode}: {await r.Content.ReadAsStringAsync()}");
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    static async Task<Guid> Shift(HttpClient http)
    {
        // Opens a shift with 5000. If the open is refused because one already stands, the open
        // shift's id is read from /state instead.
        var open = await http.PostAsJsonAsync("/shifts/open", new ShiftInput(Guid.NewGuid(), 5000));
        return open.IsSuccessStatusCode ? (await Json(open)).GetProperty("id").GetGuid()
            : (await http.GetFromJsonAsync<JsonElement>("/state")).GetProperty("shift").GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Ensures a shift, then orders soups and 0.5 kg of juice. With the default two soups, that is
    /// 70000 + 10000.
    /// </summary>
    static async Task<JsonElement> Order(HttpClient http, int soups = 2)
    {
        await Shift(http);
        return await Json(await http.PostAsJsonAsync("/orders", new OrderInput(Guid.NewGuid(), [new(Soup, soups), new(Juice, 1, 50)])));
    }

    /// <summary>
    /// Sends the whole line set each time. Only the soup count varies, and revision is the revision
    /// the caller expects the order to have.
    /// </summary>
    static Task<HttpResponseMessage> Edit(HttpClient http, JsonElement order, Guid command, long revision, int soups) =>
        http.PutAsJsonAsync($"/orders/{order.GetProperty("id")}", new { commandId = command, revision, lines = new object[] {
            new { dishId = Soup, quantity = soups }, new { dishId = Juice, quantity = 1, weightMinor = 50 } } });

    static async Task<string[]> NewTickets(int count)
    {
        // Waits up to 50 × 100 ms for at least count tickets, then drains the whole queue. The
        // result can hold more than count, and NewTickets(0) returns at once.
        for (var i = 0; i < 50 && Tickets.Count < count; i++) await Task.Delay(100);
        var taken = new List<string>();
        while (Tickets.TryDequeue(out var t)) taken.Add(t);
        return [.. taken];
    }

    [Fact]
    public async Task Open_shift_replay_answers_the_same_shift_and_a_second_open_is_refused()
    {
        var http = await Till();
        var current = (await http.GetFromJsonAsync<JsonElement>("/state")).GetProperty("shift");
        // Closes any shift an earlier test left open, so the open below starts with no shift.
        if (current.ValueKind == JsonValueKind.Object)
            await Json(await http.PostAsJsonAsync($"/shifts/{current.GetProperty("id")}/close", new CloseShiftInput(true, true)));
        var input = new ShiftInput(Guid.NewGuid(), 5000);
        var first = await Json(await http.PostAsJsonAsync("/shifts/open", input));
        // Posting the same input again, with the same command id, answers the same shift instead
        // of a conflict.
        var replay = await Json(await http.PostAsJsonAsync("/shifts/open", input));
        Assert.Equal(first.GetProperty("id").GetGuid(), replay.GetProperty("id").GetGuid());
        // A new command while a shift is open is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("/shifts/open", new ShiftInput(Guid.NewGuid()))).StatusCode);
    }

    [Fact]
    public async Task Create_prices_from_the_menu_and_a_replayed_command_answers_the_same_order()
    {
        var http = await Till();
        await Shift(http);
        var input = new OrderInput(Guid.NewGuid(), [new(Soup, 2), new(Juice, 1, 50)]);
        var order = await Json(await http.PostAsJsonAsync("/orders", input));
        // 2 × 350.00 + 0.5 kg × 200.00/kg
        Assert.Equal((70000 + 10000, "Draft"), (order.GetProperty("totalMinor").GetInt64(), order.GetProperty("status").GetString()));
        // Re-posting the same command returns the existing order rather than creating another.
        Assert.Equal(order.GetProperty("id").GetGuid(), (await Json(await http.PostAsJsonAsync("/orders", input))).GetProperty("id").GetGuid());
        // A dish missing from the menu is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/orders", new OrderInput(Guid.NewGuid(), [new(Guid.NewGuid(), 1)]))).StatusCode);
        var state = await http.GetFromJsonAsync<JsonElement>("/state");
        // /state exposes the two seeded dishes and lists the new order.
        Assert.Equal(2, state.GetProperty("menu").GetProperty("dishes").GetArrayLength());
        Assert.Contains(state.GetProperty("orders").EnumerateArray(), x => x.GetProperty("id").GetGuid() == order.GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Edit_checks_revision_and_command()
    {
        var http = await Till();
        var order = await Order(http);
        var command = Guid.NewGuid();
        // A new order starts at revision 1. Editing it to 3 soups gives revision 2 and 3 × 35000 +
        // 10000.
        var edited = await Json(await Edit(http, order, command, 1, 3));
        Assert.Equal((2, 105000 + 10000), (edited.GetProperty("revision").GetInt64(), edited.GetProperty("totalMinor").GetInt64()));
        // Replaying the same command answers revision 2, even though the revision it sends is now
        // stale.
        Assert.Equal(2, (await Json(await Edit(http, order, command, 1, 3))).GetProperty("revision").GetInt64());
        // The same command with different lines conflicts. So does a new command that sends the
        // stale revision 1.
        Assert.Equal(HttpStatusCode.Conflict, (await Edit(http, order, command, 1, 4)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Edit(http, order, Guid.NewGuid(), 1, 4)).StatusCode);
    }

    [Fact]
    public async Task Cancel_is_refused_once_paid_and_defer_schedules_the_fire_time()
    {
        var http = await Till();
        var paid = await Order(http);
        // Pays 100000 in cash against the 80000 order.
        await Json(await http.PostAsJsonAsync($"/orders/{paid.GetProperty("id")}/cash", new CashInput(Guid.NewGuid(), 100000)));
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsync($"/orders/{paid.GetProperty("id")}/cancel", null)).StatusCode);
        var open = await Order(http);
        // A ready time of Unix second 1, long past, is rejected with 400. The order stays open and
        // can then be cancelled.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/orders/{open.GetProperty("id")}/defer", new DeferInput(Guid.NewGuid(), 1, 0, ""))).StatusCode);
        Assert.Equal("Cancelled", (await Json(await http.PostAsync($"/orders/{open.GetProperty("id")}/cancel", null))).GetProperty("status").GetString());

        var later = await Order(http);
        var ready = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
        // A 20-minute lead moves the fire time to ready − 20 × 60 = ready − 1200. The customer
        // name is trimmed.
        var deferred = await Json(await http.PostAsJsonAsync($"/orders/{later.GetProperty("id")}/defer", new DeferInput(Guid.NewGuid(), ready, 20, " Анна ")));
        Assert.Equal(("Deferred", ready - 1200, "Анна"), (deferred.GetProperty("status").GetString(), deferred.GetProperty("fireAtUnix").GetInt64(), deferred.GetProperty("customer").GetString()));
        // Deferring the cancelled order is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync($"/orders/{open.GetProperty("id")}/defer", new DeferInput(Guid.NewGuid(), ready, 0, ""))).StatusCode);
    }

    [Fact]
    public async Task Kitchen_prints_one_ticket_per_place_then_only_the_change()
    {
        var http = await Till();
        // Clears tickets that earlier tests left in the queue.
        await NewTickets(0);
        var order = await Order(http);
        var id = order.GetProperty("id");
        var plan = await http.GetFromJsonAsync<JsonElement>($"/orders/{id}/kitchen");
        // Before printing, the plan holds both places. The names are sorted because their order is
        // not fixed.
        Assert.Equal(["Бар", "Горячий цех"], plan.GetProperty("places").EnumerateArray().Select(x => x.GetProperty("name").GetString()).Order());

        var printed = await Json(await http.PostAsJsonAsync($"/orders/{id}/kitchen", new { commandId = Guid.NewGuid() }));
        Assert.Equal(2, printed.GetProperty("printed").GetArrayLength());
        var tickets = await NewTickets(2);
        Assert.Equal(2, tickets.Length);
        Assert.Contains(tickets, t => t.Contains("Горячий цех") && t.Contains("2 шт") && t.Contains("Борщ"));
        // The ledger knows what went out: a reprint sends nothing and the plan is empty.
        Assert.Empty((await Json(await http.PostAsync($"/orders/{id}/service-print", JsonContent.Create(new { commandId = Guid.NewGuid() })))).GetProperty("printed").EnumerateArray());
        Assert.Empty((await http.GetFromJsonAsync<JsonElement>($"/orders/{id}/kitchen")).GetProperty("places").EnumerateArray());

        await Json(await Edit(http, order, Guid.NewGuid(), (await http.GetFromJsonAsync<JsonElement>("/state")).GetProperty("orders").EnumerateArray()
            .Single(x => x.GetProperty("id").GetGuid() == id.GetGuid()).GetProperty("revision").GetInt64(), 3));
        // After the edit, only the hot-food place has new quantity, so only it prints. The POST
        // carries no body here.
        Assert.Equal(["Горячий цех"], (await Json(await http.PostAsync($"/orders/{id}/kitchen", null))).GetProperty("printed").EnumerateArray().Select(x => x.GetString()));
        var change = Assert.Single(await NewTickets(1));
        // The change ticket holds just the delta of 1 soup and carries the ДОЗАКАЗ marker.
        Assert.Contains("ДОЗАКАЗ", change); Assert.Contains("1 шт", change);
    }

    [Fact]
    public async Task Worker_prints_a_deferred_order_once_its_fire_time_has_passed()
    {
        var http = await Till();
        await NewTickets(0);
        var order = await Order(http);
        var id = order.GetProperty("id");
        // Ready in 60 s with a 5-minute lead puts the fire time 240 s in the past. The hub's
        // worker should therefore print on its next pass without any print call.
        await Json(await http.PostAsJsonAsync($"/orders/{id}/defer", new DeferInput(Guid.NewGuid(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60, 5, "")));
        var plan = await http.GetFromJsonAsync<JsonElement>($"/orders/{id}/kitchen");
        // Polls up to 100 × 200 ms until the plan reports a print time.
        for (var i = 0; i < 100 && plan.GetProperty("kitchenPrintedUnix").ValueKind == JsonValueKind.Null; i++)
            plan = await Task.Delay(200).ContinueWith(_ => http.GetFromJsonAsync<JsonElement>($"/orders/{id}/kitchen")).Unwrap();
        Assert.Equal(JsonValueKind.Number, plan.GetProperty("kitchenPrintedUnix").ValueKind);
        Assert.Contains("Борщ", plan.GetProperty("kitchenTicket").GetString());
        // The worker printed one ticket for each of the two places.
        Assert.Equal(2, (await NewTickets(2)).Length);
    }

    [Fact]
    public async Task Close_shift_is_refused_while_a_draft_stands_and_allowed_after()
    {
        var http = await Till();
        var order = await Order(http);
        var shift = order.GetProperty("shiftId");
        // Another cashier may not close this shift.
        var other = new Account { Id = Guid.NewGuid(), TenantId = Security.TenantA, BranchId = Security.BranchA, Username = "other-cashier", Role = "Cashier", PasswordHash = Security.Password("9999") };
        await hub.Db(db => db.Accounts.Add(other));
        var stranger = hub.CreateClient();
        stranger.DefaultRequestHeaders.Authorization = new("Bearer", await SignIn.Token(stranger, "/auth/pin-login", new { accountId = other.Id, password = "9999" }));
        // A cashier other than the shift's own gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.PostAsJsonAsync($"/shifts/{shift}/close", new CloseShiftInput(true))).StatusCode);
        // With a draft order open and the first flag false, the close is refused with 409. The
        // error mentions "заказы".
        var refused = await Json(await http.PostAsJsonAsync($"/shifts/{shift}/close", new CloseShiftInput(true)), HttpStatusCode.Conflict);
        Assert.Contains("заказы", refused.GetProperty("error").GetString());
        // Deferred orders need an explicit carry-over; an unconfirmed card payment blocks until resolved.
        var later = await Order(http);
        await Json(await http.PostAsJsonAsync($"/orders/{later.GetProperty("id")}/defer", new DeferInput(Guid.NewGuid(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600, 0, "")));
        // A deferred order with the first flag false is refused, and the error mentions
        // "отложенные".
        Assert.Contains("отложенные", (await Json(await http.PostAsJsonAsync($"/shifts/{shift}/close", new CloseShiftInput(false, true)), HttpStatusCode.Conflict)).GetProperty("error").GetString());
        // An intent in status Unknown is written straight into the database to simulate an
        // unconfirmed card payment on the order.
        var intent = new PaymentIntent { Id = Guid.NewGuid(), CommandId = Guid.NewGuid(), OrderId = later.GetProperty("id").GetGuid(), AmountMinor = 100, Status = "Unknown" };
        using (var scope = hub.Services.CreateScope()) { var db = scope.ServiceProvider.GetRequiredService<HubDb>(); db.PaymentIntents.Add(intent); db.SaveChanges(); }
        // Even with both flags set, the unresolved intent blocks the close, and the error mentions
        // "сверку".
        Assert.Contains("сверку", (await Json(await http.PostAsJsonAsync($"/shifts/{shift}/close", new CloseShiftInput(true, true)), HttpStatusCode.Conflict)).GetProperty("error").GetString());
        // Marking the intent Declined removes the block.
        using (var scope = hub.Services.CreateScope()) { var db = scope.ServiceProvider.GetRequiredService<HubDb>(); db.PaymentIntents.Single(x => x.Id == intent.Id).Status = "Declined"; db.SaveChanges(); }
        // With both flags set and no open intent, the close succeeds. closedUnix is set and /state
        // then shows no shift.
        var closed = await Json(await http.PostAsJsonAsync($"/shifts/{shift}/close", new CloseShiftInput(true, true)));
        Assert.Equal(JsonValueKind.Number, closed.GetProperty("closedUnix").ValueKind);
        Assert.Equal(JsonValueKind.Null, (await http.GetFromJsonAsync<JsonElement>("/state")).GetProperty("shift").ValueKind);
    }
}
