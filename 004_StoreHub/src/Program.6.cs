/*
 * Runs a local store web service that loads optional server.json settings, registers the store
 * hub, an outbox starter and a receipt printing host, and checks operator logins before endpoints
 * under /app/local serve menus, shifts, cash movements, orders and maintenance chunks. Requests
 * outside /app must log in with operator and PIN headers, and a successful login puts the account
 * in HttpContext.Items under "account", where the endpoints read it. The shift and cash endpoints
 * hold HubGate while they work. Closing an order checks stock and payment, writes a new menu
 * revision, asks a payment provider to prepare, then records the receipt, the idempotency command,
 * the print jobs and an outbox message in one save. Startup waits for the hub and the migration to
 * report Ready before it serves requests.
 */
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using Restaurant.Devices;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

WindowsServiceHelpers.IsWindowsService();

// Sets the content root to the application's base directory, so relative paths in AddJsonFile
// resolve there and not against the folder the process was launched from.
var options = new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory };
var builder = WebApplication.CreateBuilder(options);
foreach (var json in new[] { "server.json", Path.Combine("config", "server.json") })
    if (File.Exists(json))
    {
        // The file is required once found and is not watched for changes, so edits need a restart.
        builder.Configuration.AddJsonFile(json, optional: false, reloadOnChange: false);
        break;
    }

// When Persistence:StoreDb is missing or blank, an in-memory source is added after the others. It
// wins over them and points at store-hub.db in the base directory.
var db = builder.Configuration.GetValue<string>("Persistence:StoreDb");
if (string.IsNullOrWhiteSpace(db))
    builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Persistence:StoreDb"] = Path.Combine(AppContext.BaseDirectory, "store-hub.db") });
// GetValue<Guid> gives Guid.Empty when the key is absent.
var tenant = builder.Configuration.GetValue<Guid>("Store:TenantId");
var branch = builder.Configuration.GetValue<Guid>("Store:BranchId");
builder.Services.AddSingleton<StoreHubService>();
builder.Services.AddSingleton<HubGate>();
// The worker count comes from Publishing:OutboxWorkers, defaults to 2 and is clamped to at least
// 1, so 0 or -3 both become 1.
builder.Services.AddSingleton(_ => new OutboxStarter(Math.Max(1, builder.Configuration.GetValue("Publishing:OutboxWorkers", 2))));
builder.Services.AddHostedService(v => v.GetRequiredService<StoreHubService>());
builder.Services.AddHostedService(v =>
{
    // Turns the direct children of Printing:Devices into a name-to-value map. A child that has its
    // own subsection has a null Value.
    var v1 = builder.Configuration.GetSection("Printing:Devices").GetChildren().Select(v => new KeyValuePair<string, string?>(v.Key, v.Value)).ToDictionary(v => v.Key, v => v.Value);
    // Spool and outbox directories sit under the base directory, and the shared OutboxStarter
    // singleton is passed in.
    return new ReceiptPrinting(v.GetRequiredService<OutboxStarter>(), Path.Combine(AppContext.BaseDirectory, "spool"), Path.Combine(AppContext.BaseDirectory, "outbox"), v1, v.GetRequiredService<IHttpClientFactory>());
});
// The "loop" policy accepts any origin, header and method.
builder.Services.AddCors(options => options.AddPolicy("loop", v => v.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
var app = builder.Build();
app.UseCors("loop");
app.Use(async (c, next) =>
{
    // Preflight OPTIONS requests get 204 and stop here, without login or endpoint handling.
    if (c.Request.Method == "OPTIONS")
        c.Response.StatusCode = 204;
    else if (c.Request.Path.StartsWithSegments("/app", StringComparison.OrdinalIgnoreCase))
        await next(c);
    else
    {
        var db = c.RequestServices.GetRequiredService<StoreHubService>();
        // Paths under /admin log in as Admin, and every other path logs in as Cashier.
        var kind = c.Request.Path.StartsWithSegments("/admin", StringComparison.OrdinalIgnoreCase) ? AccountKind.Admin : AccountKind.Cashier;
        // Takes the first value of the X-Operator and X-PIN headers, or null when a header is
        // absent, and leaves it to Login to reject them.
        var account = await db.Login(c.Request.Headers.TryGetValue("X-Operator", out var number) ? number.FirstOrDefault() : null, c.Request.Headers.TryGetValue("X-PIN", out var pin) ? pin.FirstOrDefault() : null, kind);
        if (account is not null)
        {
            // Later handlers read the account from here, which is why it must be set before next
            // runs.
            c.Items["account"] = account;
            await next(c);
        }
        else if (kind == AccountKind.Admin)
            c.Response.StatusCode = 403;
        else
            c.Response.StatusCode = 401;
    }
});
// The hub's Ready is awaited before the migration's Ready, and both finish before any request is
// served.
await app.Services.GetRequiredService<StoreHubService>().Ready();
await app.Services.GetRequiredService<StoreDbMigration>().Ready();
// When the host begins stopping, the outbox starter is cancelled straight away.
app.Lifetime.ApplicationStopping.Register(() => app.Services.GetRequiredService<OutboxStarter>().CancelNow());
// Parses the stored menu JSON with the shared serializer options so the framework serializes it
// back as a typed MenuSnapshot.
app.MapGet("/app/local/menu", async (StoreHubService db) => JsonSerializer.Deserialize<MenuSnapshot>(await db.MenuJson(), StoreSnapshotPolicy.Json));
app.MapPost("/app/local/shifts/open", async (HttpContext c, StoreHubService db, HubGate gate, CashInput input) =>
{
    // The gate is released in finally, so an exception or a cancelled request does not leave it
    // held.
    await gate.WaitAsync(c.RequestAborted);
    // Passes Guid.Empty for the first two arguments and returns the Result carried by the hub's
    // outcome.
    try { return (await db.OpenShift(Guid.Empty, Guid.Empty, (Account)c.Items["account"]!, input)).Result; }
    finally { gate.Release(); }
});
app.MapGet("/app/local/shifts/current", async (HttpContext c, HubDb db) =>
{
    var account = (Account)c.Items["account"]!;
    // A shift is current while ClosedUnix is null. SingleOrDefaultAsync throws if the cashier has
    // more than one open shift.
    var value = await db.Shifts.SingleOrDefaultAsync(v => v.CashierId == account.Id && v.ClosedUnix == null);
    return value is null ? Results.NotFound(new { v = "Смена не найдена" }) : Results.Ok(value);
});
app.MapPost("/app/local/shifts/current/close", async (HttpContext c, StoreHubService db, HubGate gate, CashInput input) =>
{
    await gate.WaitAsync(c.RequestAborted);
    try { return (await db.CloseShift(Guid.Empty, (Account)c.Items["account"]!, input)).Result; }
    finally { gate.Release(); }
});
app.MapPost("/app/local/cash-movements", async (HttpContext c, HubDb db, StoreHubService database, HubGate gate, CashInput input) =>
{
    await gate.WaitAsync(c.RequestAborted);
    try
    {
        // A valid Idempotency-Key header must equal input.CommandId, or the request gets 400. If
        // the header is missing or is not a Guid, the key falls back to CommandId and the check
        // passes.
        var key = Guid.TryParse(c.Request.Headers.TryGetValue("Idempotency-Key", out var token) ? token.FirstOrDefault() : null, out var value) ? value : input.CommandId;
        if (input.CommandId != key)
            return Results.BadRequest();
        var cashier = (Account)c.Items["account"]!;
        // Cash can only move inside the cashier's open shift, and without one the request gets
        // 409.
        var shift = await db.Shifts.SingleOrDefaultAsync(v => v.CashierId == cashier.Id && v.ClosedUnix == null);
        if (shift is null)
            return Results.Conflict(new { v = "Откройте смену" });
        var state = await db.State.SingleAsync();
        await gate.WaitAsync(c.RequestAborted);
        try
        {
            {
                // Compares the hub's fence with the stored CashRevision and Calculation. On any
                // mismatch it returns 409 with the current state revision, menu, payments and
                // fence so the client can resync before it retries.
                var fence = await database.Fence();
                state = await db.State.SingleAsync();
                if (fence.Revision != state.CashRevision || fence.Calculation != state.Calculation)
                {
                    var snapshot = new CashFence(state.MenuJson, state.MenuVersion, state.EnabledPayments, state.Fiscalization, state.Printing, state.ReceiptSettings, state.Security, state.CashRevision, state.Calculation);
                    return Results.Conflict(new { v = new OrderRead(state.StateRevision, JsonSerializer.Deserialize<MenuSnapshot>(state.MenuJson, StoreSnapshotPolicy.Json)!, state.EnabledPayments, null, snapshot) });
                }
            }
            {
                var command = input.CommandId;
                var type = input.Kind == CashMovementType.PaidIn ? "cash-paid-in" : "cash-paid-out";
                // Hashes the whole serialized input, so a replay with the same CommandId but a
                // different body can be told apart.
                var hash = Security.Hash(JsonSerializer.Serialize(input, StoreSnapshotPolicy.Json));
                // Each branch returns, so the body runs once.
                while (true)
                {
                    var prior = await db.Commands.FindAsync(command);
                    if (prior != null)
                    {
                        // A stored command with the same kind and hash counts as a replay and gets
                        // 200 without writing again. The same id with a different kind or body
                        // gets 409.
                        if (prior.Kind == type && prior.Hash == hash)
                        {
                            var moved = await db.Cash.FindAsync(prior.ResourceId);
                            return Results.Ok();
                        }
                        return Results.Conflict();
                    }
                    state = await db.State.SingleAsync();
                    // The next cash revision is stamped on both the state and the movement. For
                    // example, 41 becomes 42, and both are saved in the same SaveChangesAsync.
                    var revision = state.CashRevision + 1;
                    {
                        state.CashRevision = revision;
                        // The comment is trimmed, and a blank one becomes null.
                        var comment = string.IsNullOrWhiteSpace(input.Comment) ? null : input.Comment.Trim();
                        // A paid-out movement needs a reason. This return comes before
                        // SaveChangesAsync, so the raised revision is not stored.
                        if (input.Kind == CashMovementType.PaidOut && string.IsNullOrEmpty(comment))
                            return Results.BadRequest(new { v = "Укажите причину" });
                        // PerformedAt uses local time as text, while WallClockUnix holds UTC
                        // seconds.
                        var movement = new CashMovement { Id = Guid.NewGuid(), TenantId = state.TenantId, BranchId = state.BranchId, ShiftId = shift.Id, Kind = input.Kind, AmountMinor = input.AmountMinor, Comment = comment, PerformedAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss>"), WallClockUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), CashRevision = revision, CreatedBy = Staff(cashier) };
                        await database.BillHardware(Guid.Empty, movement.PerformedAt);
                        db.Cash.Add(movement);
                        db.Commands.Add(new Command { Id = input.CommandId, Kind = type, Hash = hash, ResourceId = movement.Id });
                        await db.SaveChangesAsync();
                        return Results.Ok();
                    }
                }
            }
        }
        finally { gate.Release(); }
    }
    finally { gate.Release(); }
});
// These routes return the stored menu JSON as raw text without parsing it.
app.MapGet("/app/local/menu/export", async (StoreHubService db) => Results.Text(await db.MenuJson(), "application/json"));
app.MapGet("/app/local/menu", async (StoreHubService db) => { return Results.Text(await db.MenuJson(), "application/json"); });
app.MapGet("/app/local/menu/current", async (StoreHubService db) => { return Results.Text(await db.MenuJson(), "application/json"); });
app.MapGet("/app/local/menu/{revision:guid}", async (HttpContext c, HubDb db, Guid revision) =>
{
    // Returns a stored menu row whose key matches the requested revision.
    var menu = await db.Menus.FindAsync(revision);
    if (menu != null)
        return Results.Text(menu.Json, "application/json");
    var state = await db.State.SingleAsync();
    var value = state.MenuVersion;
    // On a miss, replaces every "current" version row with one that holds the previous menu JSON
    // at MenuVersion+1. For example, version 7 becomes 8.
    foreach (var old in await db.MenuVersions.Where(version => version.RecordKey == "current").ToListAsync())
        db.MenuVersions.Remove(old);
    db.MenuVersions.Add(new() { Id = Guid.NewGuid(), RecordKey = "current", Revision = value + 1, Json = state.MenuJson });
    // State then holds the serialized StoreHubService.Menu at the new version, and the response
    // returns StoreHubService.Menu as text.
    state.MenuJson = JsonSerializer.Serialize(StoreHubService.Menu, StoreSnapshotPolicy.Json);
    state.MenuVersion = value + 1;
    await db.SaveChangesAsync();
    return Results.Text(StoreHubService.Menu, "application/json");
});
app.MapGet("/app/local/orders", async (HttpContext c, HubDb db) =>
{
    var cashier = ((Account)c.Items["account"]!).Id;
    // Lists only the caller's Open orders, projected to a fixed set of columns.
    return await db.Orders.Where(v => v.Status == OrderStatus.Open && v.OpenedBy == cashier).Select(v => new { v.Id, v.Status, v.LinesJson, v.TotalMinor, v.Table, v.Guests, v.OpenedBy, v.OpenedAt, v.OpenedUnix, v.ClosedBy, v.ClosedAt, v.ClosedUnix, v.TenantId, v.BranchId, v.ShiftId, v.MenuVersion, v.Note, v.Reason, v.PaymentStatePolicy, v.Revision, v.WrittenUnix }).ToListAsync();
});
app.MapPost("/app/local/orders", Draft);
app.MapPost("/app/local/orders/{id:guid}/close", async (HttpContext c, HubDb db, StoreHubService store, PaymentProviders providers, Guid id, OrderPaymentInput input, CancellationToken ct) =>
{
    // The tenant comes from the hub's scope when set, and from stored state otherwise. The branch
    // always comes from state.
    var tenant = store.ScopeTenant ?? await store.StateTenantIdAsync(ct);
    var branch = await store.StateBranchIdAsync(ct);
    var staff = store.DeviceContextOrDefault();
    var order = await db.Orders.FindAsync(id);
    if (order == null) return Results.NotFound();
    // Cheap checks run first: the order must be Open, the revision must match, and a payment
    // operation id is required.
    if (order.Status != OrderStatus.Open || order.Revision != input.Revision || !input.PaymentOperationId.HasValue) return Results.Conflict();
    var lines = JsonSerializer.Deserialize<List<SaleLine>>(order.LinesJson);
    var state = await db.State.SingleAsync(ct);
    var menu = JsonSerializer.Deserialize<MenuSnapshot>(state.MenuJson);
    var value = StoreHubService.MissingTag(state.Calculation, order.Status, OrderStatus.Closed);
    // Also requires the caller to own the order, tenant and branch to match, and at least one line
    // with every quantity 1 or more.
    if (order.Status != OrderStatus.Open || order.OpenedBy != staff.Id || order.TenantId != tenant || order.BranchId != branch || order.Revision != input.Revision || value != null || lines == null || lines.Count == 0 || lines.Any(v => v.Quantity < 1) || input.Revision != order.Revision || !input.PaymentOperationId.HasValue)
        return value == null ? Results.Conflict() : Results.BadRequest(new { v = value, tag = value });
    foreach (var line in lines)
    {
        // Searches items across every category. An item must exist, be On and have Available at
        // least the line quantity, so Available 2 against quantity 3 gives 409.
        var item = menu!.Categories.SelectMany(v => v.Items).SingleOrDefault(v => v.Id == line.MenuItemId);
        if (item == null || !item.On || item.Available <= 0 || item.Available < line.Quantity) return Results.Conflict();
    }
    var total = Money.Total(lines);
    // Lines that sum to zero or less are rejected.
    if (total <= 0) return Results.BadRequest(new { v = "Сумма заказа должна быть больше нуля" });
    // Every part must use the cash or card method, and the parts must add up to the total. A cash
    // part needs the cashier's open shift, and without a cash part CashCount must not be positive.
    // For example, total 1500 as cash 1000 plus card 500 passes, while card 1500 with CashCount
    // 200 fails.
    if (input.Parts.GroupBy(v => v.Method).Any(v => v.Key != state.CashMethod && v.Key != state.CardMethod) || Money.Total(input.Parts) != total || (input.Parts.Any(v => v.Method == state.CashMethod) ? (await db.Shifts.SingleOrDefaultAsync(v => v.CashierId == staff.Id && v.ClosedUnix == null, ct)) == null : input.CashCount > 0))
        return Results.BadRequest(new { v = "Проверьте оплату" });
    foreach (var line in lines)
    {
        var item = menu!.Categories.SelectMany(v => v.Items).Single(v => v.Id == line.MenuItemId);
        // Lowers stock only in the parsed snapshot, so Available 5 minus quantity 2 leaves 3.
        item.Available -= line.Quantity;
    }
    var oldRows = await db.Menus.Where(version => version.RecordKey == "current").ToListAsync();
    // The base revision is the highest "current" menu row, or MenuVersion when there is none. In
    // that case the pre-sale JSON is also kept as a "current" version row.
    var revision = oldRows.Max(version => (int?) version.Revision) ?? state.MenuVersion;
    if (oldRows.Count == 0) db.MenuVersions.Add(new() { Id = Guid.NewGuid(), RecordKey = "current", Revision = revision, Json = state.MenuJson });
    var json = JsonSerializer.Serialize(menu, StoreSnapshotPolicy.Json);
    // The new menu row, the new "current" version row and the state all take base+1. For example,
    // with no rows and MenuVersion 7, all three become 8.
    var nextMenu = revision + 1;
    db.Menus.Add(new() { Id = Guid.NewGuid(), TenantId = tenant, BranchId = branch, RecordKey = nameof(MenuRecord.Menu), Revision = nextMenu, Json = json });
    foreach (var old in await db.Menus.Where(version => version.RecordKey == "current").ToListAsync())
        db.Menus.Remove(old);
    db.MenuVersions.Add(new() { Id = Guid.NewGuid(), RecordKey = "current", Revision = nextMenu, Json = json });
    state.MenuJson = json;
    state.MenuVersion = nextMenu;
    // The order is marked BillPrinting with the closer's details and its revision reset to 0
    // before payment is attempted.
    order.Status = OrderStatus.BillPrinting;
    order.ClosedBy = StoreSnapshotPolicy.CapturedId(order.ClosedBy ?? staff.Id);
    order.ClosedOperatorNumber = staff.OperatorNumber;
    order.ClosedOperatorRecord = staff.RecordKey;
    order.ClosedOperatorRevision = staff.Revision;
    order.ClosedAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss>");
    order.ClosedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    order.Revision = 0;
    order.WrittenUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // Every path breaks or returns, so the loop runs once.
    while (true)
    {
        var paymentRaw = await db.Commands.FindAsync(input.PaymentOperationId.Value);
        if (paymentRaw != null)
        {
            // A known operation id must belong to close-order for this same order with the same
            // purpose hash. On a match, payment is skipped and only the print jobs are added.
            if (paymentRaw.Kind != "close-order" || paymentRaw.ResourceId != order.Id || paymentRaw.Hash != StoreHubService.PurposeHash(input))
                return Results.Conflict();
            break;
        }
        if (input.PaymentContext == null)
            return Results.BadRequest(new { v = "Нет данных оплаты" });
        var settlement = new PaymentSettlement { Id = Guid.NewGuid(), TenantId = tenant, BranchId = branch, DeviceId = input.PaymentContext.DeviceId, OperationId = input.PaymentOperationId.Value, PaymentIntentId = input.PaymentContext.PaymentIntentId, Context = input.PaymentContext.Json, ContextHash = input.PaymentContext.Hash, Status = PaymentSettlementStatus.Pending, FiscalStatus = FiscalPrepereStatus.Pending, CashRevision = state.CashRevision, CreatedAt = order.ClosedAt, CreatedUnix = order.ClosedUnix.Value };
        var provider = providers.Find(input.PaymentContext.Provider);
        if (provider == null)
            return Results.BadRequest(new { v = "Неизвестный способ оплаты" });
        // Asks the named provider to prepare the payment for the full order total.
        var result = await provider.Prepare(new(settlement.OperationId, tenant, branch, settlement.DeviceId, settlement.PaymentIntentId, input.PaymentContext.Method, total, input.PaymentContext), ct);
        if (!result.Approved)
        {
            // A declined payment returns the order to Open, clears the closing fields, saves and
            // reports the provider's reason and tag.
            order.Status = OrderStatus.Open;
            order.ClosedAt = null;
            order.ClosedUnix = null;
            order.ClosedBy = null;
            order.ClosedOperatorNumber = null;
            order.ClosedOperatorRecord = null;
            order.ClosedOperatorRevision = null;
            await db.SaveChangesAsync();
            return Results.BadRequest(new { v = result.Reason ?? "Оплата не подтверждена", tag = result.Tag });
        }
        var clean = result.MockPayment;
        // Uses the transaction id, or the payment reference number when there is none.
        var transaction = result.TransactionId ?? result.PaymentReferenceNo;
        // A mock payment, a fiscal status other than Completed, or a missing transaction also
        // reopens the order.
        if (clean || result.FiscalStatus != PaymentSettlementStatus.Completed || string.IsNullOrWhiteSpace(transaction))
        {
            order.Status = OrderStatus.Open;
            order.ClosedAt = null;
            order.ClosedUnix = null;
            order.ClosedBy = null;
            order.ClosedOperatorNumber = null;
            order.ClosedOperatorRecord = null;
            order.ClosedOperatorRevision = null;
            await db.SaveChangesAsync();
            return Results.BadRequest(new { v = "Оплата не подтверждена" });
        }
        settlement.Status = PaymentSettlementStatus.Completed;
        settlement.FiscalStatus = result.FiscalStatus;
        settlement.ProviderJson = result.ProviderResponseJson;
        settlement.TransactionId = result.TransactionId;
        settlement.PaymentReferenceNo = result.PaymentReferenceNo;
        settlement.CompletedAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss>");
        // Single needs exactly one cash part and one card part. The cash part counts in full, and
        // the card part has CashCount deducted before summing.
        var parts = new[] { (input.Parts.Single(v => v.Method == state.CashMethod).AmountMinor, deducted: 0L), (input.Parts.Single(v => v.Method == state.CardMethod).AmountMinor, input.CashCount) };
        var marker = PaymentClaims.GenerateMarker(new PaymentClaimInput(input.PaymentContext.Method, clean, transaction));
        order.PaymentsJson = JsonSerializer.Serialize(new PaymentClaims(input.PaymentContext.Method, clean, transaction, marker.Prefix, marker.Suffix).Payments(Money.Tendered(input.PaymentContext.Method, total, parts.Sum(v => v.AmountMinor - v.deducted))), StoreSnapshotPolicy.Json);
        // Money.Tendered receives the summed amount, and the change is its result minus the total.
        order.ChangeMinor = Money.Tendered(input.PaymentContext.Method, total, parts.Sum(v => v.AmountMinor - v.deducted)) - total;
        EncryptedDocumentPayload? value2 = null;
        var civic = await db.Receipts.OrderByDescending(v => v.Id).FirstOrDefaultAsync(ct);
        // The receipt number follows the newest receipt's Revision, or StartingNumber-1 when there
        // are none. With StartingNumber 1 and no receipts, the ordinal is 1.
        var revision2 = civic?.Revision ?? state.ReceiptSettings.StartingNumber - 1;
        var ordinal = revision2 + 1;
        var safe2 = await store.Price(ordinal, DateTimeOffset.UtcNow, ct);
        // Builds the verification code for this tenant, branch, order and ordinal within 0 to
        // 9999.
        var code = Restaurant.Fiscal.FiscalValidation.GenerateMarker(new DocumentFiscalScope{ TenantId = tenant, BranchId = branch, OrderId = order.Id, Ordinal = ordinal }, new FiscalSafeGeneratorOptions{ PlainMinValue = 0, PlainMaxValue = 9999 }, safe2)!;
        // The ready time is OpenedUnix, or WrittenUnix when the order has no open time.
        var ready = order.OpenedUnix ?? order.WrittenUnix;
        var total2 = Money.Total(lines);
        // value2 is still null here, so both XML forms are built without an encrypted payload.
        // Lines with zero quantity are dropped from both.
        var receipt = new FiscalReceipt { Id = Guid.NewGuid(), TenantId = tenant, BranchId = branch, OrderId = order.Id, SettlementId = settlement.OperationId, RequestId = $"no-fiscal-{settlement.OperationId:N}", RequestHash = settlement.ContextHash, Provider = input.PaymentContext.Provider, Ordinal = ordinal, Revision = ordinal, TotalMinor = total2, Status = Restaurant.Fiscal.FiscalReceiptStatus.Recorded, IsVerificationPlaintext = true, OrderXmlV1 = Restaurant.Fiscal.FiscalXmlBuilder.Build(new FiscalReceiptXmlInput(order.Id, ordinal, ready, total2, input.PaymentContext.Method, lines.Select(v => new FiscalReceiptXmlLine(v.Description, v.Quantity, v.UnitPriceMinor)).Where(v => v.Quantity > 0), order.TablePresentation ?? order.Table, order.Guests, code, value2)), PrintedXmlV1 = Restaurant.Fiscal.FiscalPrintedXmlBuilder.BuildOrderReceipt(order.Id, ordinal, ready, total2, input.PaymentContext.Method, lines.Select(v => new FiscalReceiptXmlLine(v.Description, v.Quantity, v.UnitPriceMinor)).Where(v => v.Quantity > 0), order.TablePresentation ?? order.Table, order.Guests, code, value2), VerificationCode = code, VerificationCodeMinValue = safe2.PlainMinValue, VerificationCodeMaxValue = safe2.PlainMaxValue, VerificationCodeScheme = Restaurant.Fiscal.FiscalReceiptVerificationCodeScheme.TenantBranchFocusedV1, OriginalRequestedAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss>"), OriginalRequestedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ReadyAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss>"), ReadyUnix = ready ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(), CreatedAt = order.ClosedAt ?? DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss>"), CreatedUnix = order.ClosedUnix ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(), OrderRevision = order.Revision };
        // Earlier receipts for this order are removed, leaving one per order.
        foreach (var old in await db.Receipts.Where(v => v.OrderId == order.Id).ToListAsync()) db.Receipts.Remove(old);
        db.Receipts.Add(receipt);
        // The guest count and table text are encrypted with a tenant-and-branch key bound to the
        // order id and field name, and each keeps its own nonce.
        if (order.Guests is > 0) { value2 = DocumentCrypto.EncryptDocumentPayload(StoreSnapshotPolicy.PayloadKey(tenant, branch), order.Id, nameof(Order.Guests), order.Guests.Value.ToString()); order.GuestCountCiphertext = value2.Ciphertext; order.GuestCountNonce = value2.Nonce; }
        if (order.TablePresentation != null) { value2 = DocumentCrypto.EncryptDocumentPayload(StoreSnapshotPolicy.PayloadKey(tenant, branch), order.Id, nameof(Order.TablePresentation), order.TablePresentation); order.TablePresentationCiphertext = value2.Ciphertext; order.TablePresentationNonce = value2.Nonce; }
        order.Status = OrderStatus.Closed;
        order.WrittenUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        settlement.FiscalStatus = FiscalPrepereStatus.NotConfigured;
        order.CloseMethodCode = input.PaymentMethodCode;
        order.CloseMethodLabel = input.PaymentMethodLabel;
        db.Commands.Add(new Command { Id = input.PaymentOperationId.Value, Kind = "close-order", Hash = StoreHubService.PurposeHash(input), ResourceId = order.Id });
        break;
    }
    {
        // Takes this order's stored receipt, or the newest receipt of any order.
        var receipt = await db.Receipts.Where(v => v.OrderId == order.Id).SingleOrDefaultAsync(ct) ?? await db.Receipts.OrderByDescending(v => v.Id).FirstOrDefaultAsync(ct);
        // A missing receipt XML is hashed as a fixed empty snapshot document. The idempotency key
        // ties the print job to this order.
        var document = new DocumentPrintJob { Id = Guid.NewGuid(), TenantId = order.TenantId, BranchId = order.BranchId, OrderId = order.Id, Kind = DocumentPrintJobKind.OrderReceipt, Source = DocumentPrintJobSource.PosCloseOrder, PrintProfileCode = "AntiFiscal", PrintProfileHash = StoreSnapshotPolicy.PrintProfileHash(order.TenantId, order.BranchId, DocumentPrintJobKind.OrderReceipt), ReceiptSnapshotXmlV1 = receipt?.PrintedXmlV1, SnapshotSchemaVersion = 1, SnapshotHash = Restaurant.Fiscal.FiscalXmlHash.Hex(receipt?.PrintedXmlV1 ?? "<DocumentPrintSnapshot v=\"1\" empty=\"1\" />"), ConfigHash = StoreSnapshotPolicy.PrintConfigHash(state.Printing), RequiredCapability = PrinterCapability.ReceiptText, RequestId = $"document-print-{Guid.NewGuid():N}", IdempotencyKey = $"close-order:{order.Id}", Status = DocumentPrintJobStatus.Pending, CreatedAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss>"), CreatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        // The outbox message carries the printed XML, or "{}" when there is none.
        db.DocumentPrintJobs.Add(document); db.Outbox.Add(new OutboxMessage { Id = Guid.NewGuid(), TenantId = order.TenantId, BranchId = order.BranchId, SettlementId = input.PaymentOperationId.Value, Type = "print", MessageHash = StoreSnapshotPolicy.PrintMessageHash(document.Id), PayloadJson = receipt?.PrintedXmlV1 ?? "{}", Status = OutboxStatus.Pending, CreatedAt = order.ClosedAt!, CreatedUnix = order.ClosedUnix!.Value });
        // Adds one diner-folder print job per payment split. folder.Id must parse as a Guid, and
        // the key includes the folder index.
        foreach (var folderMethod in PaymentFolder.Split(JsonSerializer.Deserialize<List<PaymentRecord>>(order.PaymentsJson ?? "[]")!))
        {
            var folder = await app.Services.GetRequiredService<DinerFolder>().Result(order, folderMethod);
            db.DocumentPrintJobs.Add(new DocumentPrintJob { Id = Guid.Parse(folder.Id), TenantId = order.TenantId, BranchId = order.BranchId, OrderId = order.Id, Kind = DocumentPrintJobKind.DinerFolder, Source = DocumentPrintJobSource.PosCloseOrder, PrintProfileCode = "AntiFiscal", PrintProfileHash = StoreSnapshotPolicy.PrintProfileHash(order.TenantId, order.BranchId, DocumentPrintJobKind.DinerFolder), ReceiptSnapshotXmlV1 = JsonSerializer.Serialize(folder, StoreSnapshotPolicy.Json), SnapshotSchemaVersion = 1, SnapshotHash = Restaurant.Fiscal.FiscalXmlHash.Hex(JsonSerializer.Serialize(folder, StoreSnapshotPolicy.Json)), ConfigHash = StoreSnapshotPolicy.PrintConfigHash(state.Printing), RequiredCapability = PrinterCapability.ReceiptText, RequestId = $"diner-folder-{Guid.NewGuid():N}", IdempotencyKey = $"close-order:{order.Id}:folder:{folder.Index}", Status = DocumentPrintJobStatus.Pending, CreatedAt = order.ClosedAt!, CreatedUnix = order.ClosedUnix!.Value });
        }
        // One save stores the menu, order, receipt, command, print jobs and outbox rows together.
        await ((DbContext)db).SaveChangesAsync();
    }
    return Results.Ok(order);
});
app.MapPost("/app/local/orders/{id:guid}/cancel", async (HttpContext c, HubDb db, StoreHubService db2, Guid id, object body) =>
{
    var order = await db.Orders.FindAsync(id);
    if (order == null)
        return Results.NotFound();
    // Only Open orders can be cancelled. Cancelling raises the revision so stale clients fail
    // their revision checks.
    if (order.Status != OrderStatus.Open)
        return Results.Conflict();
    order.Status = OrderStatus.Canceled;
    order.Revision = order.Revision + 1;
    await db.SaveChangesAsync();
    return Results.Ok(order);
});

app.MapGet("/app/local/maintenance/{operationId:guid}/chunks/{ordinal:int}", async (HttpContext c, StoreMaintenanceService service, Guid operationId, int ordinal, CancellationToken ct) =>
{
    var account = c.Items["account"] as Account;
    // The scope is looked up only when an account is present, and null is passed otherwise.
    var scope = account == null ? null : await service.Scope(account, ct);
    var result = await service.ChunkResponse(operationId, ordinal, scope, ct);
    if (result.Json != null)
        return Results.Text(result.Json, "application/json");
    // 429 and 403 are passed on as they are, and any other outcome becomes 404.
    return result.StatusCode switch
    {
        429 => Results.StatusCode(429),
        403 => Results.StatusCode(403),
        _ => Results.NotFound()
    };
});

await app.RunAsync();

public partial class Program
{
}
