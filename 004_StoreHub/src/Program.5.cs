/*
 * Runs the store hub as a Windows service: a local web API over a SQLite database that reports
 * health, runs cashier commands, probes and tests the card terminal, fiscal register, cash drawer
 * and printers, voids orders and serves the scanner page. Startup creates the schema, marks
 * interrupted card payments and seeds an admin account before any request is served. The refund
 * endpoint checks permissions, order state and the fiscal proof, then cancels any approved card
 * payment on the terminal and registers a void receipt. Voids and rejected refunds feed
 * RefreshFinancesAsync, which recomputes today's cash and card totals and rewrites today's closed
 * cashier summary when it is out of date.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Restaurant.Devices;
using Restaurant.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWindowsService();
builder.Configuration.AddJsonFile("appsettings.json", optional: true);
var appDir = AppContext.BaseDirectory;
// Without a HubUrls setting the hub listens on every interface at port 7000.
builder.WebHost.UseUrls(builder.Configuration["HubUrls"] ?? "http://0.0.0.0:7000");
// Request JSON binds regardless of property-name casing, and null properties are left out of
// responses.
builder.Services.ConfigureHttpJsonOptions(options => { options.SerializerOptions.PropertyNameCaseInsensitive = true; options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull; });
// The default database file sits in a data folder under the application directory, not the working
// directory, which differs when running as a service.
builder.Services.AddSqlite<HubDb>(builder.Configuration["Hub:Data"] ?? "Data Source=" + Path.Combine(appDir, "data", "hub.db"));
builder.Services.AddHttpClient<CloudAuth>();
builder.Services.AddCors(options => { options.AddPolicy("scanner", p => p.WithOrigins("null", "file://").AllowAnyHeader().AllowAnyMethod()); options.AddPolicy("backoffice", p => p.WithOrigins("https://menu.example", "http://localhost:5173").AllowAnyHeader().AllowAnyMethod()); });
var app = builder.Build();
app.UseCors("scanner"); app.UseCors("backoffice");
// Startup work runs in its own scope because HubDb and PaymentTerminal are scoped services that
// cannot be resolved from the root provider.
using (var scope = app.Services.CreateScope())
{
    // EnsureCreatedAsync builds the schema only when the database does not exist and does nothing
    // to an existing one.
    await scope.ServiceProvider.GetRequiredService<HubDb>().Database.EnsureCreatedAsync();
    var terminal = scope.ServiceProvider.GetRequiredService<PaymentTerminal>();
    // Payments left mid-flight by a previous run are marked before the hub starts accepting new
    // requests.
    await terminal.MarkInterruptedPaymentsAsync();
    using var local = scope.ServiceProvider.GetRequiredService<HubDb>();
    // An admin account is seeded only when no active admin exists, so a deactivated admin also
    // triggers the seed.
    if (!await local.Accounts.AnyAsync(x => x.Role == "admin" && x.Active))
    {
        local.Accounts.Add(new() { Username = "admin", DisplayName = "Администратор", Role = "admin", PasswordHash = Hash("admin123"), Active = true, Revision = 1 });
        await local.SaveChangesAsync();
    }
}

app.MapGet("/api/health", async (HubDb db, PaymentTerminal terminal, ISyncTrigger sync, IFiscalDevice fiscal, ICashDrawerController cash) =>
{
    // The raw SQL runs on EF's own connection, opened here so the reader can run outside the
    // DbContext's query pipeline.
    var statusConnection = db.Database.GetDbConnection(); await statusConnection.OpenAsync();
    // Each sync_status column becomes null in the response when the database value is NULL.
    using (var status = statusConnection.CreateCommand()) { status.CommandText = "SELECT synced, last_response, last_error FROM sync_status WHERE id=1"; using var r = await status.ExecuteReaderAsync(); await r.ReadAsync(); return Results.Ok(new { hub = "ok", terminal = new { state = terminal.TerminalState(), log = terminal.PosLog() }, sync = new { success = r.IsDBNull(0) ? (long?)null : r.GetInt64(0), response = r.IsDBNull(1) ? null : r.GetString(1), error = r.IsDBNull(2) ? null : r.GetString(2) }, fiscal = new { sync.Attention, diagnostics = await CashCloseDiagnostics.CollectAsync(fiscal, cash), pending = await db.FiscalJobs.CountAsync(x => x.Status != "Registered"), failed = await db.FiscalJobs.CountAsync(x => x.Status == "Failed") }, printers = await db.Printers.AnyAsync(x => x.Enabled) }); }
});
app.MapPost("/api/command", async (CommandRequest input, CommandExecutor executor, HttpContext c) =>
{
    // A payload that is not valid JSON makes Parse throw before the expected_revision check runs.
    using var doc = JsonDocument.Parse(input.Payload);
    if (!doc.RootElement.TryGetProperty("expected_revision", out _)) return Results.BadRequest(new { error = "expected_revision is required" });
    var r = await executor.ExecuteAsync("offline", input.DeviceId, input.ClientCommandId, input.EntityType, input.SessionToken, c.RequestAborted);
    // The executor's Conflict flag selects 409, and otherwise the same result body is returned
    // with 200.
    return r.Conflict ? Results.Conflict(r.Result) : Results.Ok(r.Result);
});
// Unknown device names fall through to a bare 404.
app.MapGet("/api/hardware/{device}", async (string device, HardwareProbe hardware, CancellationToken cancellation) => device switch
{
    "all" => Results.Ok(await hardware.ProbeCashierComponentAsync(cancellation)),
    "card" => Results.Ok(await hardware.ProbeCardTerminalAsync(cancellation)),
    "fiscal" => Results.Ok(await hardware.ProbeFiscalAsync(cancellation)),
    "printer" => Results.Ok(await hardware.ProbePrintersAsync(cancellation)),
    _ => Results.NotFound()
});
app.MapGet("/api/fiscal/health", async (IFiscalDevice fiscal, ICashDrawerController cash, CancellationToken cancellation) => Results.Ok(await CashCloseDiagnostics.HealthAsync(fiscal, cash, cancellation)));
// device has no route segment, so it binds from the query string, while the PayRequest comes from
// the body.
app.MapPost("/api/devices/test", async (string device, PayRequest request, HardwareProbe hardware, IFiscalDevice fiscal, ICashDrawerController cash, CancellationToken cancellation) => device switch
{
    "card" => Results.Ok(await hardware.ProbeCardTerminalAsync(cancellation)),
    "cash-drawer" => Results.Ok(await cash.OpenAsync(cancellation)),
    "fiscal-open" => Results.Ok(await fiscal.OpenShiftAsync(0, request.CashierName, cancellation)),
    "fiscal-sale" => Results.Ok(await fiscal.RegisterSaleAsync(new() { OrderId = request.OrderId, Total = request.Sum }, cancellation)),
    "fiscal-close" => Results.Ok(await fiscal.CloseShiftAsync(request.CashierName, cancellation)),
    _ => Results.NotFound(new { error = "Неизвестная тестовая операция" })
});
app.MapPost("/api/admin/open-cycle", async (HubDb db, IFiscalDevice fiscal) => {
    // Any pending attention item from the fiscal device blocks the operation and is returned as
    // the slip.
    var attention = await fiscal.RecoverAttentionAsync();
    if (attention is not null) return Results.Conflict(new { error = "ККТ требует ручной проверки перед регистрацией нового цикла", slip = attention });
    var last = await db.Orders.OrderByDescending(x => x.OrderNumber).FirstOrDefaultAsync();
    // Only the order with the highest OrderNumber is checked, and a Draft or Deferred status there
    // blocks the request.
    if (last?.Status is "Draft" or "Deferred") return Results.Conflict(new { error = "Финализируйте открытые и отложенные заказы" });
    if (last is not null) { db.Orders.Remove(last); await db.SaveChangesAsync(); }
    return Results.Ok(new { orders = 0 });
});
app.MapPost("/api/admin/orders/{id}/refund", async (Guid id, RefundRequest input, IFiscalDevice fiscal, PaymentTerminal terminal, HubDb db, ISyncTrigger sync, CommandExecutor executor, HttpContext c) => {
    var order = await db.Orders.FindAsync(id); if (order == null) return Results.NotFound();
    // The account comes from HttpContext.Items and is expected to be set earlier in the pipeline;
    // the null-forgiving cast throws if it is missing.
    var account = (Account)c.Items["account"]!;
    // Closed orders need the admin role, while any other order can only be handled by its own
    // cashier.
    if (order.Status is "Closed") { if (account.Role is not "admin") return Results.StatusCode(403); }
    else if (order.CashierId != account.Id) return Results.StatusCode(403);
    if (order.Status is not "Closed" and not "Prepared") return Results.Conflict(new { error = "Можно отменить только подготовленный или готовый к выдаче заказ" });
    // A Prepared order with any line already partly prepared is refused, as in 0 of 2 prepared
    // passing and 1 of 2 blocking.
    if (order.Status is "Prepared" && await db.OrderLines.AnyAsync(x => x.OrderId == id && x.PreparedQuantity > 0)) return Results.Conflict(new { error = "Заказ уже принят или выдается. Используйте явно проверенный возврат" });
    var card = await db.PaymentIntents.FirstOrDefaultAsync(x => x.OrderId == id);
    var cardTerminalId = OrderMoney.CardTerminalId(order);
    if (order.Status is "Prepared" && (await OrderMoney.AllocationsAsync(db, id)).Count > 0) return Results.Conflict(new { error = "Есть внутреннее зачисление. Используйте явно проверенный возврат" });
    // A closed order with money taken can only be refunded when a card payment intent exists and
    // is Approved.
    if (order.Status is "Closed" && OrderMoney.Taken(order)) {
        if (card?.Status is not "Approved")
            return Results.Conflict(new { error = "Оплата заказа не подтверждена" });
    }
    // While fiscalization is still pending there is no receipt to void, so the order is voided
    // locally under a revision check and the pending fiscal issue is handed to sync.
    if (order.Fiscalization == "Pending") { if (order.Revision != input.ExpectedRevision) return Results.Conflict(new { error = "Версия заказа изменилась. Обновите данные и повторите" }); order.Status = "Voided"; order.Revision++; await db.SaveChangesAsync(); await RefreshFinancesAsync(db, order.ShiftId); var pending = sync.Trigger(SyncTriggerKinds.PendingFiscalIssue); return Results.Ok(new { order, synced = pending.Synced, response = pending.Response, error = pending.Error }); }
    // A lease that reports Acquired false means another admin write is in progress; a null lease
    // lets the request continue.
    using var writeLease = AdminWriteGuard.Acquire(db.Database.ProviderName); if (writeLease is { Acquired: false }) return Results.Conflict(new { error = "Идёт другая заметная операция. Дождитесь её завершения." });
    FiscalResult proofNow;
    try { proofNow = await fiscal.GetSaleProofAsync(order.Id); } catch (Exception ex) { return Results.Conflict(new { error = "Не удалось проверить проведённый фискальный чек", detail = ex.Message }); }
    if (card?.Status is "Unknown") return Results.Conflict(new { error = "Оплата заказа не подтверждена" });
    // The original sale must be proven on the fiscal device, as Confirmed or Duplicate, before any
    // money is returned.
    if (proofNow.Outcome is not FiscalOutcome.Confirmed and not FiscalOutcome.Duplicate) return Results.Conflict(new { error = "Не удалось подтвердить фискальный чек", detail = proofNow.Error });
    if (card?.Status is "Approved")
    {
        if (card.Payload is null) return Results.Conflict(new { error = "Не сохранены реквизиты операции по карте" });
        // The three-minute token bounds the database reads, the terminal void and the UPDATE
        // together.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // The intent is re-read from the database so a status changed by another request since the
        // first read is seen.
        var beforeCancel = await db.PaymentIntents.FirstAsync(x => x.Id == card.Id, cancellation.Token);
        if (beforeCancel.Status is "Unknown") return Results.Conflict(new { error = "Оплата заказа уже неоднозначно выполняется. Возврат заблокирован." });
        var result = await terminal.VoidLastAsync(0, cancellation.Token);
        var attempt = await db.PaymentIntents.AsNoTracking().Where(x => x.Id == card.Id).Select(x => x.ReconciliationAttempt).FirstAsync(cancellation.Token);
        // The WHERE on reconciliation_attempt makes the UPDATE conditional, so if another writer
        // changed the attempt after it was read, zero rows match. The stored amount is the negated
        // terminal amount.
        var updated = await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE payment_intents SET response={result.Slip}, performed_utc={result.PerformedUtc}, status='Returned', amount={(int?)-result.Amount} WHERE id={card.Id} AND reconciliation_attempt={attempt}", cancellation.Token);
        if (updated != 1) return Results.Conflict(new { error = "Платежная операция уже изменена. Повторите после обновления данных." });
        // NotFound from the terminal is accepted alongside Approved as a completed cancellation.
        if (result.Outcome is not (PaymentOutcome.Approved or PaymentOutcome.NotFound)) return Results.Conflict(new { error = "Терминал не подтвердил отмену оплаты", detail = string.IsNullOrWhiteSpace(result.Error) ? result.Slip : result.Error });
        if (cardTerminalId is not null) await OrderMoney.SettleVoidedCardAsync(db, id, cardTerminalId.Value);
    }
    var receipt = OrderMoney.ReceiptItems(order);
    // The fiscal total is clamped at zero, so a Due of -5 registers 0, while the stored receipt
    // keeps the unclamped Due.
    var sale = await fiscal.RegisterVoidSaleAsync(new() { OrderId = order.Id, Total = Math.Max(order.Due, 0m), Payload = JsonSerializer.Serialize(receipt) });
    // At uses RawStatus with spaces replaced by 'T' and falls back to the current UTC time in ISO
    // 8601. Outcomes other than Registered, Duplicate and Rejected are stored as Unknown.
    await db.FiscalReceipts.AddAsync(new() { Id = Guid.NewGuid(), OrderId = order.Id, Adapter = fiscal.Kind, Slip = sale.Slip, At = sale.RawStatus?.Replace(" ", "T") ?? DateTime.UtcNow.ToString("o"), Total = order.Due, Items = JsonSerializer.Serialize(receipt), RegistrationNumber = sale.RegistrationNumber, RegistryDate = sale.RegistryDate, DocumentNumber = sale.DocumentNumber, Proof = sale.DateTime, Requested = sale.Requested ?? "{}", Status = sale.Outcome switch { FiscalOutcome.Registered => "Registered", FiscalOutcome.Duplicate => "Duplicate", FiscalOutcome.Rejected => "Rejected", _ => "Unknown" }, Error = sale.Error, LastError = sale.Error, Attempts = sale.Attempts, Attention = sale.NeedsAttention });
    // The receipt row is saved before its outcome is checked, so rejected and unknown attempts
    // stay on record.
    await db.SaveChangesAsync();
    if (sale.Outcome is not (FiscalOutcome.Registered or FiscalOutcome.Duplicate)) return Results.Conflict(new { error = "Бекофис не подтвердил возврат чека" });
    order.Status = "Voided"; order.Revision++;
    await db.SaveChangesAsync();
    var fix = await ClosedOrderFinancialCloseAsync(db, order.ShiftId, "order_voided");
    await RefreshFinancesAsync(db, order.ShiftId);
    // When no financial close result comes back, the response reports synced true with an empty
    // response.
    return Results.Ok(fix is null ? new { order, synced = true, response = string.Empty, error = (string?)null } : new { order, synced = fix.Synced, response = fix.Response, error = fix.Error });
});
app.MapGet("/api/restore-validate", () => Results.Ok(new { ok = true }));
app.MapGet("/api/catalog/official", async () => {
    try {
        var json = await new HttpClient().GetStringAsync("https://menu.example/api/catalog");
        using var doc = JsonDocument.Parse(json);
        JsonElement root = default;
        var valid = false;
        if (doc.RootElement.TryGetProperty("products", out var direct) && direct.ValueKind == JsonValueKind.Array)
        {
            root = direct;
            valid = true;
        }
        else if (doc.RootElement.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("products", out var nested)
            && nested.ValueKind == JsonValueKind.Array)
        {
            root = nested;
            valid = true;
        }
        if (!valid) return Results.Problem("Сайт вернул каталог без products");
        // An active property that is not a boolean makes GetBoolean throw, which the catch turns
        // into a problem response.
        var products = root.EnumerateArray().Where(x => x.TryGetProperty("active", out var a) && a.GetBoolean() && x.TryGetProperty("display_in_silvercash", out var d) && d.ValueKind == JsonValueKind.True).Select(x => new {
            id = x.GetProperty("id").GetInt32(), code = x.TryGetProperty("code", out var c) ? c.GetString() : null,
            name = x.GetProperty("name").GetString() ?? "", price = x.TryGetProperty("price", out var p) ? p.GetDecimal() : 0m,
            image = x.TryGetProperty("image", out var im) ? im.GetString() : null,
            group = x.TryGetProperty("silvercash_category", out var c1) ? c1.GetString() : null,
            groups = x.TryGetProperty("silvercash_categories", out var c2) && c2.ValueKind == JsonValueKind.Array ? c2.EnumerateArray().Select(v => v.GetString()).Where(v => !string.IsNullOrWhiteSpace(v)).ToArray() : [x.TryGetProperty("silvercash_category", out var c3) ? c3.GetString() ?? "блюда" : "блюда"],
            aggregator_available = x.TryGetProperty("aggregator_available", out var aa) && aa.GetBoolean()
                && !(x.TryGetProperty("restaurant_only", out var ro) && ro.GetBoolean()),
            stock = x.TryGetProperty("stock_quantity", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : (int?)null
        });
        return Results.Ok(new { loaded_at = DateTime.UtcNow.ToString("o"), products });
    } catch (Exception ex) { return Results.Problem("Сайт недоступен: " + ex.Message); }
});
app.MapFallbackToFile("/scan.html");
try
{
    await app.RunAsync();
}
catch (TerminalActionInProgressException)
{
    // A terminal action still in progress when the host stops ends the process with exit code 2
    // instead of 0.
    return 2;
}
// Returns the closed cashier-totals shift, looking first among tracked entities, which also sees
// one added but not yet saved, and then querying the database.
static async Task<Shift?> ClosedShiftFinancialUpdateAsync(HubDb db)
{
    db.ChangeTracker.DetectChanges();
    var tracked = db.ChangeTracker.Entries<Shift>().Select(x => x.Entity).FirstOrDefault(x => x.Cashier == OrderMoney.CashierTotals && x.ClosedUnix != null);
    return tracked ?? await db.Shifts.FirstOrDefaultAsync(x => x.Cashier == OrderMoney.CashierTotals && x.ClosedUnix != null);
}

static async Task<Shift?> LatestClosedCashierSummaryAsync(HubDb db)
    => await db.Shifts.OrderByDescending(x => x.ClosedUnix).FirstOrDefaultAsync(x => x.Cashier == OrderMoney.CashierTotals);

// Applies the financial close directly on this context when applyLocally is set and the sync
// trigger's runtime type has no PrivilegedSync property or it is null. Otherwise the close is
// delegated to ISyncIoTrigger.
static async Task<CommandResult?> ClosedOrderFinancialCloseAsync(HubDb db, Guid changedShiftId, string reason, bool applyLocally = true)
{
    var io = db.GetService<ISyncIoTrigger>();
    return applyLocally && ((object)io).GetType().GetProperty("PrivilegedSync")?.GetValue(io) == null
        ? await HubSynchronization.ApplyClosedFinancialCloseAsync(db, changedShiftId, reason)
        : await io.TriggerFinancialCloseAsync(changedShiftId, reason);
}

// Recomputes today's cash and card totals from the orders of today's shifts, adds live terminal
// card totals for an open shift, and rewrites today's closed cashier summary when its stored
// amounts differ.
static async Task<(decimal cash, decimal card)> RefreshFinancesAsync(HubDb db, Guid changedShiftId)
{
    // today is the local calendar date, and from and to are the Unix seconds of its local midnight
    // and the next one.
    var today = DateTimeOffset.UtcNow.ToLocalTime().Date;
    var from = new DateTimeOffset(today).ToUnixTimeSeconds();
    var to = new DateTimeOffset(today.AddDays(1)).ToUnixTimeSeconds();
    var open = await db.Shifts.FirstOrDefaultAsync(x => x.ClosedUnix == null && x.OpenedUnix >= from && x.OpenedUnix < to);
    var terminalIds = await db.PaymentTerminals.Where(x => x.Enabled).Select(x => x.Id).ToListAsync();
    var liveCard = 0m;
    if (open is not null)
    {
        var begin = new DateTimeOffset(today).ToUnixTimeSeconds();
        var end = new DateTimeOffset(today.AddDays(1)).ToUnixTimeSeconds();
        foreach (var id in terminalIds)
            liveCard += DeclaredMinorToMoney(await HubFinance.LiveTotalAsync(db, open.Id, id, begin, end));
    }
    // Shifts belong to today when PeriodIndex equals the date in dd.MM.yyyy form.
    var shiftIds = await db.Shifts.Where(x => x.PeriodIndex == today.ToString("dd.MM.yyyy")).Select(x => x.Id).ToListAsync();
    List<Restaurant.Infrastructure.LocalOrder> orders = [];
    if (shiftIds.Count > 0) orders = await db.Orders.Where(x => x.ShiftId != null && shiftIds.Contains(x.ShiftId.Value)).ToListAsync();
    var closed = orders.Where(x => x.ClosedUnix != null).ToList();
    var draft = OrderMoney.WorkingTillTotal(orders);
    var totalCash = closed.Sum(OrderMoney.Cash) + draft.cash;
    var finalizedCard = closed.Sum(OrderMoney.Card);
    var closedProvenCard = closed.Sum(OrderMoney.ProvenCard);
    // The larger of two card estimates wins: finalized 100 plus draft 20 gives 120, proven 90 plus
    // live 40 gives 130, so the total is 130.
    var totalCard = Math.Max(finalizedCard + draft.card, closedProvenCard + liveCard);
    var shiftId = await ClosedCashierSummaryShiftIdAsync(db);
    var current = await LatestClosedCashierSummaryAsync(db);
    if (current is not null
        && TodaysClosedCashierSummary(current.ClosedUnix, today))
    {
        var trackedSummary = await ClosedShiftFinancialUpdateAsync(db);
        // The summary row is rewritten when no tracked summary is found or either stored amount
        // differs from the recomputed one according to SamePersistedMoney.
        if (trackedSummary is null || !SamePersistedMoney(trackedSummary.CashMinor, totalCash) || !SamePersistedMoney(trackedSummary.CardMinor, totalCard))
        {
            var updated = await db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE shifts SET cash_minor={DeclaredMoneyMinor(totalCash)}, card_minor={DeclaredMoneyMinor(totalCard)}, updated_utc={DateTimeOffset.UtcNow}, revision=revision + 1 WHERE id={shiftId}");
            // Anything other than exactly one updated row aborts with an exception.
            if (updated != 1) throw new InvalidOperationException("Запись итога смены для кассира не обновлена");
            await db.SaveChangesAsync();
            // Clearing the tracker stops stale tracked shifts from hiding the raw UPDATE, and
            // every entity a caller still holds from this context becomes detached.
            db.ChangeTracker.Clear();
            await ClosedOrderFinancialCloseAsync(db, changedShiftId, "safe_money_difference");
        }
    }
    return (totalCash, totalCard);
}

// Passwords are hashed through BuiltInAccounts so seeded accounts match its verification.
static string Hash(string value) => BuiltInAccounts.PasswordHash(value);

public partial class Program { }
public record HubStatus(bool connected, bool synced, string summary)
{
    /// <summary>
    /// The offline status reports the back office as neither connected nor synced.
    /// </summary>
    public static HubStatus Offline() => new(false, false, "Бэк-офис недоступен");
}
public record ProductDto(Guid id, string name, decimal price, Guid groupId, Guid printerId, bool markPrinted, bool forcePrintAll, bool isTopping, bool available, string photo, int sort, string? image = null, string[]? groups = null);
public record OnlineSaleRequest(string deviceId, string cashierUsername, int registerNumber, decimal amount, string brokerPaymentId, string? brokerOrderId, string? paidAt, string? orderNumber);
public record OnlinePaymentRequest(string status, decimal? amount, byte[]? signature, string? terminalId, string? stan, string? approvalCode, string? slip, long? processedAtUnix);
public record ShiftDto(Guid accountId, string account, DateTime opened);
public record RegisterRequest(Guid deviceId, string secret, string name);
public record CloseShiftRequest(bool CancelDraft, bool CarryDeferred = false);
public record OpenOrderRequest(decimal cash, decimal card, bool force = false);
public record ReopenOrderRequest(int expected_revision);
/// <summary>
/// Only ExpectedRevision is read by the refund endpoint, and only when fiscalization is still
/// pending.
/// </summary>
public record RefundRequest(int ExpectedRevision, bool ManualResolution = false, string? Note = null);
public record ProcessCashRequest(decimal? cash);
public record CloseTabRequest(bool completeWithoutModifiers = false);
/// <summary>
/// The device test endpoint reads Sum as the test sale total, and the fiscal tests read CashierName
/// and OrderId.
/// </summary>
public record PayRequest(decimal Sum, int DisplayStatus, string? CashierName = null, Guid OrderId = default);
