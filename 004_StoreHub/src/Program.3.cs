/*
 * Sets up and runs the local hub web server. Settings come from an enrollment file when one exists
 * and from configuration otherwise. It registers a SQLite store, plugins, a fiscal registrar, two
 * cloud HTTP clients and a set of background services, then maps the endpoints. Three login
 * endpoints check local staff accounts and return a random token whose hash is stored as a 12-hour
 * session. A cashier lookup and a delivery-draft endpoint turn an incoming request into an
 * outgoing draft, with products missing from the local catalog matched first and added as flagged
 * lines. The plugin host is started after the app is built and before it begins serving.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Http;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

// Formats the assembly version as major.minor.build, for example 1.4.2, and uses an empty string
// when the assembly has no version.
var appVersion = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "";

// Read once at startup; when it is not null, Cfg takes its enrollment keys from it and ignores
// configuration entirely.
var enrollment = HubEnrollment.Read(AppContext.BaseDirectory);
var b = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
// The "Urls" setting wins; without it the hub listens on every interface on port 5000.
b.WebHost.UseUrls(b.Configuration["Urls"] ?? "http://0.0.0.0:5000");
// With an enrollment present, only the five listed keys return values and any other key, including
// DataDirectory, returns null, so an enrolled hub always uses the default data directory.
string? Cfg(string key)
{
    if (enrollment is not null)
        return key switch
        {
            "TenantId" => enrollment.TenantId,
            "BranchId" => enrollment.BranchId,
            "HubKey" => enrollment.HubKey,
            "TerminalKey" => enrollment.TerminalKey,
            "CloudUrl" => enrollment.CloudUrl,
            _ => null,
        };
    return b.Configuration[key];
}
string DataDirectory()
{
    // A blank or whitespace-only setting counts as unset and falls through to the platform
    // default.
    var custom = Cfg("DataDirectory")?.Trim();
    if (!string.IsNullOrWhiteSpace(custom)) return custom;
    // Windows keeps data in the machine-wide application data folder; other systems use a
    // DynamicData folder next to the binaries.
    return OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RestaurantElectron", "hub")
        : Path.Combine(AppContext.BaseDirectory, "DynamicData");
}
var dataDirectory = DataDirectory();
// A missing or unparsable id leaves Guid.Empty, and the login queries below then match only
// accounts stored with an empty tenant or branch.
Guid.TryParse(Cfg("TenantId"), out var tenant);
Guid.TryParse(Cfg("BranchId"), out var branch);
if (OperatingSystem.IsWindows()) b.Host.UseWindowsService(o => o.ServiceName = "ElectronRestaurantHub");
b.Services.AddOpenApi();
// An explicit "ConnectionStrings:Hub" overrides the default hub.db file inside the data directory.
b.Services.AddDbContext<HubDb>(o => o.UseSqlite(b.Configuration["ConnectionStrings:Hub"]
    ?? "Data Source=" + Path.Combine(dataDirectory, "hub.db")));
// Plugins are loaded from the data directory while services are registered; they are started only
// after Build.
b.Services.AddSingleton(PluginHost.Load(dataDirectory));
// Built on first resolution from configuration and the hub database.
b.Services.AddSingleton<Restaurant.Devices.IFiscalRegistrar>(sp => FiscalSetup.Create(b.Configuration, sp.GetRequiredService<HubDb>()));
// Cloud sync client: base address and X-Hub-Key header come from Cfg, and requests time out after
// 70 seconds.
b.Services.AddHttpClient<CloudSync>(c =>
{
    c.BaseAddress = new Uri(Cfg("CloudUrl") ?? "http://localhost:5100");
    c.DefaultRequestHeaders.Add("X-Hub-Key", Cfg("HubKey") ?? "");
    c.Timeout = TimeSpan.FromSeconds(70);
}).ConfigurePrimaryHttpMessageHandler(() =>
    new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(1) });
// Коротким коротким для сверки кухонной очереди с панелью — чтобы разрыв из-за недоступности
// облака обрывался быстро, а не каждым из полусотни запросов считал до минуты.
b.Services.AddHttpClient<KitchenProbe>(c =>
{
    c.BaseAddress = new Uri(Cfg("CloudUrl") ?? "http://localhost:5100");
    c.DefaultRequestHeaders.Add("X-Hub-Key", Cfg("HubKey") ?? "");
    c.Timeout = TimeSpan.FromSeconds(4);
});
// Hosted services are started in the order they are registered here.
b.Services.AddHostedService<CloudSync>();
b.Services.AddHostedService<EnrollmentWatcher>();
b.Services.AddHostedService<KitchenAlive>();
b.Services.AddHostedService<KitchenPrinter>();
b.Services.AddHostedService<PaymentJournal>();
b.Services.AddHostedService<CourierHttpBinding>();
b.Services.AddHostedService<IntakeAlive>();
b.Services.AddHostedService<RestaurantIntakePrinter>();
var app = b.Build();
// Started after Build and before Run, so plugins are running before the server accepts requests.
app.Services.GetRequiredService<PluginHost>().Start();
app.MapOpenApi();
// Content-Disposition is exposed so browser clients can read the file name of downloads.
app.UseCors(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod().WithExposedHeaders("Content-Disposition"));
app.UseStaticFiles();
// Answers ok without querying the database, so it shows the process is up, not that the store
// works.
app.MapGet("/health", (HubDb db) => Results.Ok(new { ok = true }));
// PIN-вход и список касс — до перехвата SessionGuard: кассира нет, токена ещё нет
app.MapPost("/auth/pin-login", async (PinLoginInput? input, HubDb db, HttpContext c) =>
{
    // A missing body and a blank name or PIN both give the same 400 answer.
    if (input is null || string.IsNullOrWhiteSpace(input.Username) || string.IsNullOrWhiteSpace(input.Password))
        return HubErrors.Reply(c, 400, "LOGIN_REQUIRED", "Введите имя сотрудника и PIN.",
            "Используйте данные сотрудника из раздела «Персонал», а не пароль веб-панели.");
    // The name is trimmed before comparison, and only Cashier accounts of the configured tenant
    // and branch qualify; SingleOrDefaultAsync throws if more than one matches.
    var account = await db.Accounts.SingleOrDefaultAsync(
        x => x.Username == input.Username.Trim() && x.TenantId == tenant && x.BranchId == branch
            && x.Role == "Cashier");
    if (account is null)
    {
        // Requires exactly one state row. An unknown name is explained in this order: a recorded
        // sync error gives 503, no sync yet (LastSyncUnix 0) gives 503, and otherwise the 401
        // below.
        var state = await db.State.AsNoTracking().SingleAsync();
        if (!string.IsNullOrEmpty(state.SyncError))
            return HubErrors.Reply(c, 503, "STAFF_SYNC_UNAVAILABLE", "Сотрудник пока не найден на кассе. " + state.SyncError,
                "Проверьте подключение кассы в разделе «Оборудование» и повторите вход после синхронизации.");
        if (state.LastSyncUnix == 0)
            return HubErrors.Reply(c, 503, "STAFF_SYNC_PENDING", "Первое получение сотрудников ещё не завершено.",
                "Проверьте интернет и повторите вход через несколько секунд.");
        return HubErrors.Reply(c, 401, "STAFF_NOT_AVAILABLE", "Сотрудник с таким именем не доступен на этой кассе.",
            "Проверьте написание имени и активность сотрудника в разделе «Персонал» нужного ресторана.");
    }
    // A ValidUntilUnix equal to the current second already counts as expired.
    if (account.ValidUntilUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        return HubErrors.Reply(c, 401, "STAFF_ACCESS_EXPIRED", "Доступ сотрудника истёк или отозван.",
            "Попросите администратора проверить доступ в разделе «Персонал».");
    if (!Security.Verify(input.Password, account.PasswordHash))
        return HubErrors.Reply(c, 401, "PIN_INVALID", "Неверный PIN сотрудника.",
            "Введите PIN, заданный в разделе «Персонал». Пароль веб-панели и код подключения кассы здесь не подходят.");
    // The plain token is returned only in this response; the session row stores its hash as Id, so
    // a presented token must be hashed to find its session.
    var token = Security.Token();
    // Sessions last 12 hours from login, for example 08:00 UTC to 20:00 UTC.
    db.Sessions.Add(new Session { Id = Security.Hash(token), AccountId = account.Id,
        ExpiresUnix = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds() });
    await db.SaveChangesAsync();
    return Results.Ok(new { token, role = account.Role, tenantId = account.TenantId,
        branchId = account.BranchId, username = account.Username });
});
app.MapPost("/auth/login", async (LoginInput input, HubDb db) =>
{
    // Кассирские эндпоинты ходят через SessionGuard, который требует именно токен
    // из этой таблицы.
    if (string.IsNullOrEmpty(input.TerminalKey) || input.TerminalKey != Cfg("TerminalKey"))
        return Results.Unauthorized();
    // Unlike the PIN flows, the name is not trimmed and any role is accepted.
    var account = await db.Accounts.SingleOrDefaultAsync(
        x => x.Username == input.Username && x.TenantId == tenant && x.BranchId == branch);
    // Unknown, expired and wrong-password cases all collapse into the same plain 401 with no
    // reason code.
    if (account is null || account.ValidUntilUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        || !Security.Verify(input.Password, account.PasswordHash)) return Results.Unauthorized();
    var token = Security.Token();
    db.Sessions.Add(new Session { Id = Security.Hash(token), AccountId = account.Id,
        ExpiresUnix = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds() });
    await db.SaveChangesAsync();
    return Results.Ok(new { token, role = account.Role,
        tenantId = account.TenantId, branchId = account.BranchId });
});
// Repeats /auth/pin-login step for step but binds LoginInput; a change to either flow has to be
// copied into the other.
app.MapPost("/auth/staff-login", async (LoginInput input, HubDb db, HttpContext c) =>
{
    if (string.IsNullOrWhiteSpace(input.Username) || string.IsNullOrWhiteSpace(input.Password))
        return HubErrors.Reply(c, 400, "LOGIN_REQUIRED", "Введите имя сотрудника и PIN.",
            "Используйте данные сотрудника из раздела «Персонал», а не пароль веб-панели.");
    var account = await db.Accounts.SingleOrDefaultAsync(
        x => x.Username == input.Username.Trim() && x.TenantId == tenant && x.BranchId == branch
            && x.Role == "Cashier");
    if (account is null)
    {
        var state = await db.State.AsNoTracking().SingleAsync();
        if (!string.IsNullOrEmpty(state.SyncError))
            return HubErrors.Reply(c, 503, "STAFF_SYNC_UNAVAILABLE", "Сотрудник пока не найден на кассе. " + state.SyncError,
                "Проверьте подключение кассы в разделе «Оборудование» и повторите вход после синхронизации.");
        if (state.LastSyncUnix == 0)
            return HubErrors.Reply(c, 503, "STAFF_SYNC_PENDING", "Первое получение сотрудников ещё не завершено.",
                "Проверьте интернет и повторите вход через несколько секунд.");
        return HubErrors.Reply(c, 401, "STAFF_NOT_AVAILABLE", "Сотрудник с таким именем не доступен на этой кассе.",
            "Проверьте написание имени и активность сотрудника в разделе «Персонал» нужного ресторана.");
    }
    if (account.ValidUntilUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        return HubErrors.Reply(c, 401, "STAFF_ACCESS_EXPIRED", "Доступ сотрудника истёк или отозван.",
            "Попросите администратора проверить доступ в разделе «Персонал».");
    if (!Security.Verify(input.Password, account.PasswordHash))
        return HubErrors.Reply(c, 401, "PIN_INVALID", "Неверный PIN сотрудника.",
            "Введите PIN, заданный в разделе «Персонал». Пароль веб-панели и код подключения кассы здесь не подходят.");
    var token = Security.Token();
    db.Sessions.Add(new Session { Id = Security.Hash(token), AccountId = account.Id,
        ExpiresUnix = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds() });
    await db.SaveChangesAsync();
    return Results.Ok(new { token, role = account.Role, tenantId = account.TenantId, branchId = account.BranchId,
        username = account.Username });
});
app.MapGet("/auth/cashiers", async (HubDb db) =>
{
    // Returns only the alphabetically first cashier, not a list.
    var first = await db.Accounts
        .Where(x => x.TenantId == tenant && x.BranchId == branch && x.Role == "Cashier")
        .OrderBy(x => x.Username).FirstOrDefaultAsync();
    if (first is null) return Results.NotFound(new { error = "В этой базе нет кассира" });
    // Gives 401 when that first cashier is expired, even if later cashiers are still valid.
    if (first.ValidUntilUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return Results.Unauthorized();
    return Results.Ok(new { role = first.Role, tenantId = first.TenantId,
        branchId = first.BranchId, username = first.Username });
});
app.MapPost("/deliveries/draft-from-request", async (Restaurant.Domain.DeliveryDraftInput? input, HubDb db, HttpContext c) =>
{
    // Covers a missing body, a missing RequestId and an all-empty id alike.
    if (input?.RequestId is null || input.RequestId == Guid.Empty)
        return HubErrors.Reply(c, 400, "REQUEST_ID_REQUIRED", "Не указана заявка, из которой создаётся перемещение.",
            "Проверьте выбор заявки и повторите действие.");
    var request = await db.IncomingOrders.SingleOrDefaultAsync(x => x.Id == input.RequestId.Value);
    if (request is null) return HubErrors.Reply(c, 404, "ORDER_NOT_FOUND", "Заявка не найдена.", "");
    // Without a SupplierId the id is looked up by supplier name; no match yields Guid.Empty, which
    // the next check turns into 409.
    var supplierUuid = request.SupplierId
        ?? await db.CatalogProducts.Where(x => x.Name == request.SupplierName).Select(x => x.Id).SingleOrDefaultAsync();
    if (supplierUuid == Guid.Empty) return HubErrors.Reply(c, 409, "SUPPLIER_REQUIRED",
        "У заявки не указан поставщик.", "Нельзя создать перемещение без ресторана-поставщика. Проверьте заявку.");
    // May be null, in which case the draft gets null Days and Outgoings.
    var supplier = await db.SupplierBranches.SingleOrDefaultAsync(x => x.SupplierId == supplierUuid);
    var supplierName = request.SupplierName;
    // The prefix is the first two characters of the supplier name, for example "Север" gives "Се";
    // a null name gives an empty prefix.
    var supplierPrefix = string.Concat((supplierName ?? "").Take(2));
    // The next number is chosen from existing deliveries with the same prefix and the local
    // current date.
    var number = SameDayOutgoingOrder.NextNumber((await db.Deliveries.Where(x => x.OutOrderPrefix == supplierPrefix).ToListAsync())
        .Select(x => x.OutOrderNumber), DateTime.Now, supplierPrefix);
    var requestLines = IncomingOrderApi.ReadLines(request.LinesJson);
    // Lines with an empty product id are dropped here and never reach the draft, because they are
    // neither known nor unknown.
    var productIds = requestLines.Select(x => x.SupplierProductId).Where(x => x != Guid.Empty).ToArray();
    // Archived products count as unknown and go through catalog matching.
    var knownProducts = await db.Products.Where(x => productIds.Contains(x.Id) && !x.Archived).Select(x => x.Id).ToArrayAsync();
    // Позиции, принятые межплощадочной заявкой, но отсутствующие в локальном справочнике
    // (первая закупка блюда в новый центр), добираются в Host перемещения через сверку
    // по расходнику и по его рецепту — ту же, что и при ручном окне.
    var unknownIds = requestLines.Where(x => x.SupplierProductId != Guid.Empty
        && !knownProducts.Contains(x.SupplierProductId)).Select(x => x.SupplierProductId).ToArray();
    // Serialize enumerates the lazy Select inside the try, so a catalog lookup failure becomes a
    // 503 before anything is written; with no unknown ids the placeholder is just an empty JSON
    // array.
    string placeholder;
    try
    {
        placeholder = System.Text.Json.JsonSerializer.Serialize(unknownIds.Select(id => new
        {
            id,
            matches = DeliveryCatalogFlow.MatchAssets(
                Restaurant.Devices.AtolDesktopTcl.SearchFrame(id.ToString()), id.ToString(), Guid.NewGuid().ToString("N"))
                .Select(p => new { workId = p.WorkId, assetId = p.Id, unitsInPack = p.Category }).ToArray()
        }));
    }
    catch (Exception error)
    {
        return HubErrors.Reply(c, 503, "SUPPLIER_CATALOG_UNAVAILABLE",
            "Не удалось сверить новые блюда перемещения с каталогом 1С: " + error.Message,
            "Проверьте подключение ресторана к каталогу 1С и повторите — позиции уже знакомой заявки собираются без него.");
    }
    var draft = new OutgoingDraft(
        Id: Guid.NewGuid(),
        OutOrderNuaem: -(System.Text.Encoding.UTF8.GetBytes(supplierUuid.ToString ("N") + unknownIds.Length + unknownIds.Length * unknownIds.Length)
            .Aggregate(0L, (hash, value) => unchecked((hash * 16777619 + value) & 0x7fffffffffL)) + 1L),
        OutOrderNumber: number,
        IgnoreSchedule: false,
        SupplierId: supplierUuid,
        Outgoing: "",
        Days: supplier?.Days,
        Outgoings: supplier?.Outgoings,
        StockUpdated: false,
        StockUpdatedUnix: 0,
        Catalog: System.Text.Json.JsonSerializer.Serialize(knownProducts),
        Created:
            new object[] { new { CreatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Author = "Создал сегодня {0} @",
                            Text = "Склад, эта заявка передана на перемещение с номером " + number + ".", Advice = "Осталось выгрузить накладную."
                            + (unknownIds.Length > 0 ? " Позиции, отсутствующие в каталоге 1С этой площадки, допишутся в Host перемещения по подбору из каталога." : "")
                            + " Если части не хватает — нажмите «Перераспределить доступный остаток гибко»."
                }}
            .Concat(unknownIds.Length == 0 ? Enumerable.Empty<object>() : Enumerable.Range(0, (unknownIds.Length + 999) / 1000).Select(chunk => (object)new
            {
                CreatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Author = "Перемещение создано {0} @",
                Text = placeholder, Advice = chunk == 0 ? DeliveryCatalogFlow.SyncMarker : DeliveryCatalogFlow.SyncMarker + chunk
            })),
        Comments: "",
        Lines: requestLines.Where(x => knownProducts.Contains(x.SupplierProductId))
            .Select(line => new { catalogId = line.SupplierProductId, quantity = line.Quantity, Warning = "" })
            .Concat(unknownIds.Select(id => new { catalogId = id, quantity = requestLines.First(x => x.SupplierProductId == id).Quantity, Warning = DeliveryCatalogFlow.NewProduct }))
            .Select(x => new
            {
                catalogId = x.catalogId, pieces = x.quantity, packs = 0, altPacks = 0, plannedQyt = x.quantity, selectedQyt = (decimal?)x.quantity,
                reservedQyt = 0m, usablePacks = 0, usableAltPacks = 0,
                Unit = "", Assets = new[] { new { Name = "Подбирается на Host", WorkId = "", AssetId = "", Payment = 0.0, Qyt = 0m } },
                Warnings = x.Warning == "" ? new[] { "Остаток проверит Host перемещения." } : new[] { x.Warning,
                    "Интеграция остатка перемещения ещё не завершена."
                }
            }),
        Warnings: new[] { new { code = "SUBDIVISION_TARGET_REQUIRED",
            text = "Подтвердите, что заявка на подразделение выполняется от склада поставщика до склада получателя." },
            new { code = "STOCK_AVAILABILITY_UNCHECKED", text = "Проверьте фактическое наличие на складе перед выдачей." } });
    // Records the issued number for the prefix with SameDayOutgoingOrder; this happens before the
    // draft is saved.
    SameDayOutgoingOrder.Remember(supplierPrefix, number, "С этой заявкой");
    db.DeliveryDrafts.Add(draft);
    await db.SaveChangesAsync();
    // Returns the new draft id and its number for the caller to display.
    return Results.Ok(new { id = draft.Id, number = draft.OutOrderNumber });
});
// Blocks until the host shuts down; hosted services and plugins run alongside the endpoints until
// then.
app.Run();

/// <summary>
/// Body of /auth/pin-login; the endpoint rejects a blank name or PIN before using either value.
/// </summary>
record PinLoginInput(string Username, string Password);
