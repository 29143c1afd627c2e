/*
 * Integration tests for the hub's payment routes on a PaymentsHub fixture that turns card payments
 * on. On the first Cashier call, the fixture seeds a one-dish menu at 35000, signs in and opens a
 * shift. Every test then shares that client and shift, and each test makes a fresh order through
 * Order. The tests cover the payment-type list, cash with change and replay, card approve, decline
 * and unknown with resolution by RRN, a shift report, and the worker that finishes a queued fiscal
 * receipt.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Restaurant.Domain;

namespace StoreHub.Tests;

/// <summary>The hub with cards on the simulated terminal, a one-dish menu, and a signed-in cashier with an open shift.</summary>
public class PaymentsHub : HubApp
{
    /// <summary>
    /// The only dish on this fixture's menu, priced at 35000.
    /// </summary>
    public static readonly Guid Soup = Guid.NewGuid();
    /// <summary>
    /// Lazy runs the seeding, sign-in and shift opening once. Every later Cashier call gets the
    /// same task and client.
    /// </summary>
    readonly Lazy<Task<HttpClient>> cashier;
    public PaymentsHub() => cashier = new(async () =>
    {
        await this.Db(db => db.State.Single().MenuJson = JsonSerializer.Serialize(new MenuSnapshot(1, [new DishView(Soup, "Супы", "Борщ", 35000, true)])));
        var http = await this.SignedInClient();
        (await http.PostAsJsonAsync("/shifts/open", new ShiftInput(Guid.NewGuid()))).EnsureSuccessStatusCode();
        return http;
    });
    /// <summary>
    /// Keeps the base settings and switches card payments on.
    /// </summary>
    protected override Dictionary<string, string> Settings() { var s = base.Settings(); s["CardPaymentsEnabled"] = "true"; return s; }
    public Task<HttpClient> Cashier() => cashier.Value;
}

[Collection("hub")]
public class PaymentRoutesTests(PaymentsHub hub) : IClassFixture<PaymentsHub>
{
    /// <summary>
    /// Fails with the response body as the message, then parses the body.
    /// </summary>
    static async Task<JsonElement> Ok(Task<HttpResponseMessage> call)
    {
        var r = await call;
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }
    /// <summary>
    /// Walks a property path and returns the last element's ToString. Numbers come back as their
    /// digits, which is why the asserts compare against strings like "0".
    /// </summary>
    static string Text(JsonElement e, params string[] path) => path.Aggregate(e, (x, p) => x.GetProperty(p)).ToString();

    /// <summary>
    /// Each call creates a new order for one soup (35000) on the shared client.
    /// </summary>
    async Task<(HttpClient Http, Guid Id)> Order()
    {
        var http = await hub.Cashier();
        var order = await Ok(http.PostAsJsonAsync("/orders", new OrderInput(Guid.NewGuid(), [new LineInput(PaymentsHub.Soup, 1)])));
        return (http, order.GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Payment_types_list_cash_and_card()
    {
        var types = await Ok((await hub.Cashier()).GetAsync("/payment-types"));
        // The catalogue is at revision 0, with Cash then Card, and both available.
        Assert.Equal("0", Text(types, "revision"));
        Assert.Equal(["Cash", "Card"], types.GetProperty("methods").EnumerateArray().Select(x => Text(x, "definition", "method")));
        Assert.All(types.GetProperty("methods").EnumerateArray(), x => Assert.True(x.GetProperty("available").GetBoolean()));
    }

    [Fact]
    public async Task Cash_gives_change_replays_the_same_answer_and_refuses_stale_types_and_a_second_payment()
    {
        var (http, id) = await Order();
        var stale = await http.PostAsJsonAsync($"/orders/{id}/cash", new CashInput(Guid.NewGuid(), 50000, PaymentTypes.CashId, 3));
        // The request names revision 3, which does not match the catalogue's revision 0, so it is
        // rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, stale.StatusCode);
        var pay = new CashInput(Guid.NewGuid(), 50000);
        var paid = await Ok(http.PostAsJsonAsync($"/orders/{id}/cash", pay));
        // 50000 against 35000 pays the order in full.
        Assert.Equal(("Paid", "0", "50000"), (Text(paid, "status"), Text(paid, "remaining"), Text(paid, "tenderedMinor")));
        // A replay of the same command returns byte-identical JSON.
        Assert.Equal(paid.GetRawText(), (await Ok(http.PostAsJsonAsync($"/orders/{id}/cash", pay))).GetRawText());
        // A new payment on a paid order is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync($"/orders/{id}/cash", new CashInput(Guid.NewGuid(), 50000))).StatusCode);
        var receipt = await Ok(http.GetAsync($"/orders/{id}/receipt"));
        // The change is 50000 − 35000 = 15000. Fiscal registration reports Simulated with a
        // positive document number.
        Assert.Equal(("15000", "Simulated"), (Text(receipt, "change"), Text(receipt, "fiscal", "status")));
        Assert.True(receipt.GetProperty("fiscal").GetProperty("fiscalDocumentNumber").GetInt64() > 0);
        // The paid sale waits in the outbox for the Cloud.
        var queued = false;
        // AsEnumerable brings the outbox rows into memory, so Contains runs on the JSON text in
        // .NET.
        await hub.Db(db => queued = db.Outbox.AsEnumerable().Any(x => x.Json.Contains(id.ToString())));
        Assert.True(queued);
    }

    [Fact]
    public async Task Card_approves_declines_and_an_unknown_result_is_resolved_with_an_rrn()
    {
        var (http, a) = await Order();
        var approved = await Ok(http.PostAsJsonAsync($"/orders/{a}/card", new CardInput(Guid.NewGuid(), "approve")));
        Assert.Equal(("Approved", "Paid"), (Text(approved, "status"), Text(approved, "order", "status")));
        // The RRN has exactly twelve digits.
        Assert.Matches("^[0-9]{12}$", Text(approved, "rrn"));

        var (_, b) = await Order();
        // 35001 is one more than the 35000 order total, so the request is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/orders/{b}/card", new CardInput(Guid.NewGuid(), "approve", 35001))).StatusCode);
        var declined = await Ok(http.PostAsJsonAsync($"/orders/{b}/card", new CardInput(Guid.NewGuid(), "decline")));
        // A decline leaves the whole 35000 outstanding.
        Assert.Equal(("Declined", "35000"), (Text(declined, "status"), Text(declined, "remaining")));
        var unknown = await Ok(http.PostAsJsonAsync($"/orders/{b}/card", new CardInput(Guid.NewGuid(), "unknown")));
        Assert.Equal("Unknown", Text(unknown, "status"));
        // An unconfirmed card payment blocks other payments, and an unpaid order has no receipt.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync($"/orders/{b}/cash", new CashInput(Guid.NewGuid(), 35000))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await http.GetAsync($"/orders/{b}/receipt")).StatusCode);
        var resolve = $"/payments/{unknown.GetProperty("id").GetGuid()}/resolve";
        // A whitespace-only RRN is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync(resolve, new ResolveInput(Guid.NewGuid(), true, " "))).StatusCode);
        // Confirming with a twelve-digit RRN approves the payment and marks the order Paid.
        var resolved = await Ok(http.PostAsJsonAsync(resolve, new ResolveInput(Guid.NewGuid(), true, "123456789012")));
        Assert.Equal(("Approved", "Paid"), (Text(resolved, "status"), Text(resolved, "order", "status")));
        var receipt = await Ok(http.GetAsync($"/orders/{b}/receipt"));
        Assert.Equal(("123456789012", "Simulated"), (Text(receipt, "rrn"), Text(receipt, "fiscal", "status")));
    }

    [Fact]
    public async Task Report_036_shows_the_shift_and_an_unknown_code_is_not_found()
    {
        var (http, id) = await Order();
        await Ok(http.PostAsJsonAsync($"/orders/{id}/cash", new CashInput(Guid.NewGuid(), 35000)));
        var report = await Ok(http.GetAsync("/reports/036"));
        Assert.Equal("036", Text(report, "code"));
        // The shift is shared with the other tests, so the count and total can be higher than this
        // single order.
        Assert.True(report.GetProperty("order_count").GetInt32() >= 1 && report.GetProperty("total_minor").GetInt64() >= 35000);
        // A report code the hub does not know returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/reports/999")).StatusCode);
    }

    [Fact]
    public async Task Worker_registers_a_receipt_left_queued()
    {
        var (http, id) = await Order();
        await Ok(http.PostAsJsonAsync($"/orders/{id}/cash", new CashInput(Guid.NewGuid(), 35000)));
        // As after a stop between the payment's commit and its dispatch.
        await hub.Db(db => db.FiscalReceipts.Where(x => x.OrderId == id).ExecuteUpdate(s => s.SetProperty(x => x.Status, "Queued").SetProperty(x => x.ResultJson, (string?)null)));
        // Polls up to 50 × 200 ms while the receipt is Queued or Processing.
        for (var i = 0; i < 50 && Text(await Ok(http.GetAsync($"/orders/{id}/receipt")), "fiscal", "status") is "Queued" or "Processing"; i++) await Task.Delay(200);
        Assert.Equal("Simulated", Text(await Ok(http.GetAsync($"/orders/{id}/receipt")), "fiscal", "status"));
    }
}
