/*
 * Starts the local till service. Two command-line modes run a device probe or enrollment and then
 * exit. Otherwise it builds an ASP.NET Core host with a SQLite database, device adapters,
 * background workers and cloud HTTP clients, and maps the till's local HTTP API. Each request
 * passes, in order, through the error-to-JSON wrapper, security headers, a write gate that
 * serializes every non-GET request, and a session guard bound to the tenant and branch resolved at
 * startup. Route handlers share the static tenant, branch and app fields of Program. Before
 * serving, one startup scope migrates the database, checks or seeds the state row, turns Pending
 * card payments into Unknown and recovers fiscal receipt claims.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.EntityFrameworkCore;
using Restaurant.Devices;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;
using Restaurant.StoreHub.Contracts;
// The probe mode is checked before any host, enrollment or configuration is built, so it runs on a
// machine that is not enrolled. It prints one JSON document in web (camelCase) form and returns
// without starting the web service.
if (args.Contains("--atol-probe", StringComparer.OrdinalIgnoreCase))
{
    // Read-only manager health snapshot — no fiscal command, works on a live till.
    var portIndex = Array.FindIndex(args, x => x.Equals("--port", StringComparison.OrdinalIgnoreCase));
    // The value after "--port" is taken only when that flag is present and is not the last
    // argument. Otherwise an empty string is passed to the probe.
    var onlyPort = portIndex >= 0 && portIndex + 1 < args.Length ? args[portIndex + 1] : "";
    Console.WriteLine(JsonSerializer.Serialize(
        await AtolProbe.Run(onlyPort, OperatingSystem.IsWindows()), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    return;
}
// Enrollment mode runs Enrollment.Run and then reaches the end of the program, because the whole
// web host lives in the else branch.
if (args.Any(x => x.Equals("--enroll", StringComparison.OrdinalIgnoreCase)))
{
    await Enrollment.Run(args);
}
else
{
// From here to app.Run the normal service path builds, configures and runs the host.
var builder = WebApplication.CreateBuilder(args);
// Bounded timeout for the address lookup leg.
builder.Services.AddHttpClient("delivery-address",
    client => { client.Timeout = TimeSpan.FromSeconds(4); client.BaseAddress = new Uri(builder.Configuration["DeliveryAddressUrl"] ?? "https://suggestions.dadata.ru/"); });
builder.Services.AddSingleton<Handlers>();
// The service name applies when the process runs under the Windows service manager.
builder.Host.UseWindowsService(o => o.ServiceName = "33StoreHub");
// The data directory defaults to the executable's folder. It is created up front because the error
// log folder, the enrollment file, the device integration file and possibly the plugins folder are
// resolved under it.
var dataDirectory = Path.GetFullPath(builder.Configuration["DataDirectory"] ?? AppContext.BaseDirectory);
Directory.CreateDirectory(dataDirectory);
// HubErrors keeps a static log path, so it is set before the host exists and before any request
// can fail.
HubErrors.DirectoryPath = Path.Combine(dataDirectory, "logs");
var enrollmentPath = Path.GetFullPath(builder.Configuration["EnrollmentPath"] ?? Path.Combine(dataDirectory, "hub-enrollment.json"));
var enrollment = Enrollment.Load(enrollmentPath);
// Outside Development a missing enrollment file stops startup with the expected path in the
// message. Development may run without one and falls back to configuration or the Security demo
// identifiers.
if (!builder.Environment.IsDevelopment() && enrollment is null)
    throw new InvalidOperationException($"Store Hub is not enrolled. Missing {enrollmentPath}");
// This file is added after the default sources. Later configuration sources win, so its keys
// override appsettings, environment variables and command-line values, including TenantId and
// BranchId read just below. A missing file is ignored.
builder.Configuration.AddJsonFile(Path.Combine(dataDirectory, "device-integration.json"), optional: true, reloadOnChange: false);
// The precedence is configuration first, then enrollment, then the demo tenant. Guid.Parse throws
// on a malformed value, which aborts startup. The result is stored in the static Program field
// that the session guard and handlers use.
tenant = Guid.Parse(builder.Configuration["TenantId"] ?? enrollment?.TenantId ?? Security.TenantA.ToString());
branch = Guid.Parse(builder.Configuration["BranchId"] ?? enrollment?.BranchId ?? Security.BranchA.ToString());
var appVersion = System.Reflection.Assembly.GetExecutingAssembly()
                     .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                     ?.InformationalVersion
                 ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
                 ?? "1.0.1";
// The SQLite file location comes from HubPaths.Database and the configuration, not directly from
// dataDirectory.
builder.Services.AddDbContext<HubDb>(options =>
    options.UseSqlite($"Data Source={HubPaths.Database(builder.Configuration)}"));
// One WriteGate instance is shared by every request, so the mutation lock in the middleware below
// is process-wide.
builder.Services.AddSingleton<WriteGate>();
// PluginsRoot in configuration wins. On Windows the default is a folder under the machine-wide
// application data directory, and elsewhere it is a plugins folder in the data directory.
var pluginsRoot = builder.Configuration["PluginsRoot"]
                  ?? (OperatingSystem.IsWindows()
                      ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorravo", "plugins")
                      : Path.Combine(dataDirectory, "plugins"));
builder.Services.AddSingleton(new PluginOptions(pluginsRoot));
builder.Services.AddSingleton<PluginHost>();
// The hosted service resolves the same PluginHost singleton, so the background lifecycle and the
// /plugins routes work on one instance and one plugin list.
builder.Services.AddHostedService(sp => sp.GetRequiredService<PluginHost>());
// The payment adapter is chosen once from configuration when the singleton is first resolved. A
// change to the selection takes effect only after a restart.
builder.Services.AddSingleton<IPaymentTerminal>(_ => DeviceAdapters.Payment(builder.Configuration));
builder.Services.AddSingleton<PaymentProviders>();
// The fiscal registrar is scoped because FiscalSetup.Create receives the request's HubDb. Each
// request or worker scope gets its own instance.
builder.Services.AddScoped<IFiscalRegistrar>(sp => FiscalSetup.Create(builder.Configuration, sp.GetRequiredService<HubDb>()));
builder.Services.AddScoped<FiscalReceipts>();
builder.Services.AddScoped<ReceiptPrinting>();
builder.Services.AddHostedService<FiscalReceiptWorker>();
// The configure delegate of a named client runs when a client is created, so a missing CloudUrl or
// HubToken throws on first use of this client, not at startup. Configuration wins over the
// enrollment values.
builder.Services.AddHttpClient("cloud-delivery", client =>
{
    client.BaseAddress = new Uri(builder.Configuration["CloudUrl"] ?? enrollment?.CloudUrl
        ?? throw new InvalidOperationException("CloudUrl is missing"));
    client.DefaultRequestHeaders.Authorization = new("Bearer",
        builder.Configuration["HubToken"] ?? enrollment?.HubToken
        ?? throw new InvalidOperationException("HubToken is missing"));
    client.Timeout = TimeSpan.FromSeconds(15);
});
// The printer is a singleton, but it reads its target through a new service scope. Target is
// passed as a delegate, so PrinterTargets.Load runs each time the printer asks for it and saved
// device changes are seen without a restart. Warnings from the ESC/POS path go to the "printer"
// logger.
builder.Services.AddSingleton<IReceiptPrinter>(sp =>
{
    var scopes = sp.GetRequiredService<IServiceScopeFactory>();
    var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("printer");
    PrinterTarget Target() => PrinterTargets.Load(scopes);
#pragma warning disable CS0618
    // FallbackPrinter receives the ESC/POS printer, a simulated printer and the same target
    // delegate. It decides between them at print time.
    return new FallbackPrinter(
        new EscPosReceiptPrinter(
            Target,
            message => log.LogWarning("{Message}", message)),
        new SimulatedReceiptPrinter(),
        Target);
#pragma warning restore CS0618
});
builder.Services.AddHostedService<KitchenWorker>();
// This client is configured like "cloud-delivery" and has the same lazy failure on missing
// CloudUrl or HubToken. It is used by the group-order refresh here and is registered under its own
// name.
builder.Services.AddHttpClient("cloud", client =>
{
    client.BaseAddress = new Uri(builder.Configuration["CloudUrl"] ?? enrollment?.CloudUrl
        ?? throw new InvalidOperationException("CloudUrl is missing"));
    client.DefaultRequestHeaders.Authorization = new("Bearer",
        builder.Configuration["HubToken"] ?? enrollment?.HubToken
        ?? throw new InvalidOperationException("HubToken is missing"));
    client.Timeout = TimeSpan.FromSeconds(15);
});
builder.Services.AddHostedService<SyncWorker>();
builder.Services.AddOpenApi();
// Only the listed local UI origins may call the API from a browser. Any method and header is
// allowed for them.
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p
    .WithOrigins("http://localhost:5173", "http://tauri.localhost", "tauri://localhost")
    .AllowAnyMethod().AllowAnyHeader()));
// The built app is stored in the static field so handlers can read app.Configuration.
app = builder.Build();
// CORS runs before the error wrapper and the write gate.
app.UseCors();
// Local API contract: success returns JSON; failure returns one readable
// Russian reason with status 400/409/500. Malformed JSON is framework 400.
app.Use(async (c, next) =>
{
    try { await next(); }
    catch (OperationCanceledException) when (c.RequestAborted.IsCancellationRequested) { }
    catch (ArgumentException e)
    { await HubErrors.Reply(c, 400, "INVALID_INPUT", e.Message,
        "Проверьте введённые значения и повторите действие.").ExecuteAsync(c); }
    catch (DbUpdateException)
    { await HubErrors.Reply(c, 409, "DATABASE_WRITE_FAILED", "Не удалось записать данные кассы.",
        "Обновите состояние заказа. Не создавайте повторный платёж; передайте код ошибки администратору.").ExecuteAsync(c); }
    catch (Exception) when (!c.Response.HasStarted)
    { await HubErrors.Reply(c, 500, "HUB_INTERNAL_ERROR", "Внутренняя ошибка службы кассы.",
        "Результат операции не подтверждён. Проверьте заказ перед повтором и передайте сведения об ошибке администратору.").ExecuteAsync(c); }
});
// The security headers are added before the handler runs, so they are set on error replies and
// 404s as well.
app.Use(async (c, next) =>
{
    c.Response.Headers.XContentTypeOptions = "nosniff";
    c.Response.Headers.XFrameOptions = "DENY";
    c.Response.Headers["Referrer-Policy"] = "no-referrer";
    await next();
});
app.Use(async (c, next) =>
{
    // All till mutations are serialized; GET requests stay independent of
    // the write gate.
    if (c.Request.Method == "GET") { await next(); return; }
    // Every method other than exactly "GET" takes the lock, including HEAD, PUT, DELETE and
    // unauthenticated POSTs. The wait happens before the session guard, so two writes never
    // interleave even when one is later rejected.
    var gate = c.RequestServices.GetRequiredService<WriteGate>();
    await gate.Mutex.WaitAsync();
    // Release sits in finally, so a handler that throws still frees the gate before the error
    // wrapper writes its reply.
    try { await next(); }
    finally { gate.Mutex.Release(); }
});
// The session guard runs inside the write gate and receives the static tenant and branch resolved
// at startup.
app.Use((c, next) => SessionGuard.Check(c, next, tenant, branch));
// Routes are mapped after the middleware, so the health and OpenAPI endpoints also pass through
// the gate and the session guard.
app.MapGet("/health", Diagnostics.Health);
app.MapOpenApi("/openapi/{documentName}.json");
// --- Local auth for the cashier app (cached from cloud) ---
app.MapGet("/auth/cashiers", async (HubDb db) =>
    await db.Accounts.Select(x => new { x.Id, x.Username }).ToListAsync());
// Looks up the cached account by id within this tenant and issues a 12-hour session token.
app.MapPost("/auth/login", async (LoginInput input, HubDb db) =>
{
    // Rate guard: the manager PIN (access + void) lives on this endpoint.
    if (Throttle.Locked(Throttle.Key(input.AccountId)))
        return Results.BadRequest(new { error = "Слишком много попыток входа. Подождите 5 минут, заведующий может сбросить блокировку на «Приём заказов»." });
    // SingleOrDefaultAsync constrains the match to the startup tenant, so an account id synced for
    // another tenant is treated as unknown.
    var account = await db.Accounts.SingleOrDefaultAsync(x =>
        x.TenantId == tenant && x.Id == input.AccountId);
    // An unknown account, a wrong password and an expired account all answer 401 and count as one
    // throttle failure, so the caller cannot tell them apart. An expiry equal to the current
    // second already counts as expired.
    if (account is null || !Security.Verify(input.Password, account.PasswordHash)
        // Cloud users carry an optional expiry (synced as epoch seconds / null).
        // NULL = не ограничен.
        || (account.ValidUntilUnix is { } until
            && until <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
    {
        Throttle.Fail(Throttle.Key(input.AccountId));
        return Results.Unauthorized();
    }
    // A success resets the failure count for this key.
    Throttle.Clear(Throttle.Key(input.AccountId));
    // 32 random bytes give a 64-character hex token. Only its hash is stored in Sessions, so the
    // plaintext exists only in this response.
    var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    db.Sessions.Add(new Session { TokenHash = Security.Hash(token), AccountId = account.Id, Role = account.Role,
        ExpiresUnix = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds() });
    await db.SaveChangesAsync();
    return Results.Ok(new { token, account.Id, account.Username, role = account.Role });
});
// Email/password login against the synced staff directory.
// Staff (cashier/waiter/кухня) sign in with their own e-mail and password,
// validated against the StaffMember table that the Hub replicates from the
// Central mirror. PIN stays cashier/manager-only — staff are identified by
// e-mail + password (first sign-in uses the temporary password, then forced
// change).
app.MapPost("/auth/staff-login", async (LoginInput input, HubDb db, HttpContext ctx) =>
{
    var email = (input.Username ?? "").Trim().ToLowerInvariant();
    if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(input.Password))
        return Results.BadRequest(new { error = "Введите электронную почту и пароль" });
    // Per-account throttle (5 fails → 5 min lock) so a password can't be
    // brute-forced.
    var throttleKey = Throttle.Key(email);
    // The lock is checked before the database lookup, so a locked key is refused even with the
    // right password.
    if (Throttle.Locked(throttleKey))
        return Results.BadRequest(new { error = "Слишком много попыток входа. Подождите 5 минут и попробуйте снова." });
    // SingleOrDefaultAsync throws if two staff rows share the username. That exception becomes a
    // 500 in the outer middleware.
    var m = await db.Staff.SingleOrDefaultAsync(x => x.Username == email);
    // Status must equal "Active" exactly and case-sensitively. Any other value, or a null one, is
    // refused like a wrong password.
    if (m is null || !Security.Verify(input.Password, m.PasswordHash)
        || !string.Equals(m.Status, "Active", StringComparison.Ordinal))
    {
        Throttle.Fail(throttleKey);
        return Results.Unauthorized();
    }
    // The throttle is cleared as soon as the password is right, before the branch check. A correct
    // password on the wrong till therefore resets the failure count, and no session is saved.
    Throttle.Clear(throttleKey);
    var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    // A staff session is bound to this venue: a cashier from branch A must not
    // log into branch B's till.
    if (!string.Equals(m.BranchName, SyncWorker.LocalBranchName(enrollment, builder.Configuration), StringComparison.Ordinal))
        return Results.BadRequest(new { error = $"Этот сотрудник обслуживает «{m.BranchName}», а эта касса — другая. Войдите на своей кассе." });
    // Unlike /auth/login, this session also records TenantId and BranchId.
    db.Sessions.Add(new Session
    {
        TokenHash = Security.Hash(token),
        AccountId = m.Id,
        ExpiresUnix = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds(),
        Role = m.Role,
        TenantId = m.TenantId,
        // This hub serves exactly its enrolled branch (checked just above).
        BranchId = Guid.TryParse(enrollment?.WorkspaceBranchId ?? builder.Configuration["BranchId"], out var staffBranch)
            ? staffBranch : m.WorkspaceBranchId,
    });
    // The audit entry is saved in the same SaveChangesAsync as the session, so a successful login
    // is never recorded without its session and a session is never created without its audit
    // entry.
    db.StaffAuditLog.Add(new StaffAuditEntry
    {
        Id = Guid.NewGuid(),
        WorkspaceBranchId = m.WorkspaceBranchId,
        BranchId = m.BranchId,
        StaffId = m.Id,
        Username = m.Username,
        DisplayName = m.DisplayName,
        Event = "LoginSuccess",
        At = DateTimeOffset.UtcNow,
        Note = "Local till staff login",
    });
    // A failed save throws DbUpdateException, which the outer middleware turns into 409.
    await db.SaveChangesAsync();
    // mustChangePassword is passed through from the staff row. The client forces the password
    // change, and the session is issued either way.
    return Results.Ok(new
    {
        token,
        account = new
        {
            m.Id,
            m.Username,
            displayName = m.DisplayName,
            role = m.Role,
        },
        mustChangePassword = m.MustChangePassword,
    });
});
// Back-compat alias: cashier PIN login (cached account)
app.MapPost("/auth/pin-login", async (PinLoginInput input, HubDb db, HttpContext ctx) =>
{
    // Per-account throttle: 5 failures → 5-minute lock.
    var throttleKey = Throttle.Key(input.AccountId);
    // The checks match /auth/login: a throttle keyed by account id, a tenant-scoped lookup, the
    // password and an optional expiry.
    if (Throttle.Locked(throttleKey))
        return Results.BadRequest(new { error = "Слишком много попыток входа. Подождите 5 минут и попробуйте снова." });
    var account = await db.Accounts.SingleOrDefaultAsync(x =>
        x.TenantId == tenant && x.Id == input.AccountId);
    if (account is null || !Security.Verify(input.Password, account.PasswordHash)
        || (account.ValidUntilUnix is { } until
            && until <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
    {
        Throttle.Fail(throttleKey);
        return Results.Unauthorized();
    }
    Throttle.Clear(throttleKey);
    var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    db.Sessions.Add(new Session { TokenHash = Security.Hash(token), AccountId = account.Id, Role = account.Role,
        ExpiresUnix = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds() });
    await db.SaveChangesAsync();
    // Only the response shape differs from /auth/login. It is nested like staff login, displayName
    // repeats the username, and mustChangePassword is always false.
    return Results.Ok(new
    {
        token,
        account = new
        {
            id = account.Id,
            username = account.Username,
            displayName = account.Username,
            role = account.Role,
        },
        mustChangePassword = false
    });
});
app.MapPost("/auth/logout", async (HttpContext c, HubDb db) =>
{
    // A missing header or one that does not start with "Bearer " yields an empty token instead of
    // an error.
    var h = c.Request.Headers.Authorization.ToString();
    // Seven characters is the length of "Bearer " including the space, so the slice keeps only the
    // token.
    var token = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..] : "";
    // The session table is keyed by the token hash, so FindAsync gets the hash, never the raw
    // token.
    if (await db.Sessions.FindAsync(Security.Hash(token)) is { } s)
    {
        db.Sessions.Remove(s);
        await db.SaveChangesAsync();
    }
    // The reply is the same whether or not a session was found and removed.
    return Results.Ok(new { ok = true });
});
// The quick-login route is mapped only in Development.
if (app.Environment.IsDevelopment())
{
    app.MapPost("/auth/quick", async (HubDb db) =>
    {
        // It returns the first account in Role string order, but it creates no session and returns
        // no token.
        var c = await db.Accounts.OrderBy(x => x.Role).FirstOrDefaultAsync();
        return c is null ? Results.NotFound() : Results.Ok(new { c.Id, c.Username, c.Role });
    });
}
// Read/save the till setup (which OS printers the POS uses)
app.MapGet("/devices", Devices.List);
app.MapGet("/devices/models", () => Results.Ok(DeviceModelCatalog.Models));
app.MapGet("/devices/setup-environment", () => Results.Ok(DeviceReadiness.Environment()));
app.MapGet("/devices/atol-setup", Devices.AtolSetup);
// Discovery receives the hosts of every registered card terminal, read without tracking, as the
// known list.
app.MapGet("/devices/terminal-discovery", async (IConfiguration config, HubDb db) => Results
    .Ok(TerminalDiscovery.Run(config,
        await db.Devices.AsNoTracking().Where(x => x.Kind == "card-terminal").Select(x => x.Host).ToListAsync())));
app.MapPost("/devices/terminal-discovery/comport", async (ComPortFixInput input, IConfiguration config, HubDb db) =>
{
    var known = await db.Devices.AsNoTracking().Where(x => x.Kind == "card-terminal").Select(x => x.Host).ToListAsync();
    // FixComPort returns whether it saved and a message. When nothing was saved the message
    // becomes the 400 error text.
    var (saved, message) = TerminalDiscovery.FixComPort(config, known, input);
    // Re-run after the write so the caller sees the state after the fix.
    return saved
        ? Results.Ok(new { saved, message, result = TerminalDiscovery.Run(config, known) })
        : Results.BadRequest(new { error = message });
});
// Runtime+TCP probe of a registered device (DeviceReadiness: never pays, never prints).
app.MapPost("/devices/{id:guid}/check", async (Guid id, HubDb db, CancellationToken ct) =>
{
    // FindAsync is given the id inside an array, the form that also accepts the cancellation
    // token.
    var device = await db.Devices.FindAsync([id], ct);
    // A device outside the current terminal scope is answered as not found.
    if (device is null || !TerminalDeviceScope.Visible(device, TerminalDeviceScope.Current(db))) return Results.NotFound();
    var result = await DeviceReadiness.CheckAsync(device, app.Configuration, ct);
    // The check time and outcome are written back, so the device list shows the latest probe
    // result after the reply.
    device.CheckedUnix = result.CheckedUnix;
    // A passing check clears the previous error.
    device.LastError = result.Ok ? null : result.Message;
    await db.SaveChangesAsync(ct);
    return Results.Ok(result);
});
// Catalog of built-in printer adapters (ESC/POS, OS driver, simulator).
app.MapGet("/devices/profiles", () => Results.Ok(PrinterProfiles.Load()));
// Adapter selection for the till UI: which payment terminal and fiscal
// registrar are actually wired, and the truth about readiness so a cashier
// never has to infer "real" from an empty status card.
app.MapGet("/devices/integration-status", (IPaymentTerminal payment, IFiscalRegistrar fiscal, PaymentProviders providers) => Results.Ok(new
{
    paymentAdapter = payment.Kind,
    fiscalAdapter = fiscal.Kind,
    cardsEnabled = providers.CardsEnabled,
    paymentReady = providers.CardsEnabled && payment.Kind != "simulator",
    fiscalReady = fiscal.Kind != "simulator",
    note = !providers.CardsEnabled
        ? "Оплата картой отключена. Готовность АТОЛ проверяется отдельно; тестовая ККТ не печатает фискальный чек."
        : payment.Kind == "simulator" || fiscal.Kind == "simulator"
            ? "Используется тестовый режим. Реальные деньги или фискальный чек не подтверждены."
            : "Выбор рабочего адаптера не подтверждает готовность оборудования. До продаж требуется приёмка терминала и ККТ на месте."
}));
// Creating, updating and deleting a device go through DeviceForward with the matching cloud sync
// path and method. The local database and the cloud client factory are handed over together.
app.MapPost("/devices", async (DeviceInput input, HubDb db, IHttpClientFactory clients, CancellationToken ct) =>
    await DeviceForward.Save(db, clients, HttpMethod.Post, "/sync/devices", input, ct));
app.MapPut("/devices/{id:guid}", async (Guid id, DeviceInput input, HubDb db, IHttpClientFactory clients, CancellationToken ct) =>
    await DeviceForward.Save(db, clients, HttpMethod.Put, $"/sync/devices/{id}", input, ct));
app.MapDelete("/devices/{id:guid}", async (Guid id, HubDb db, IHttpClientFactory clients, CancellationToken ct) =>
    await DeviceForward.Remove(db, clients, id, ct));
// Broadcast probe: who is listening on the LAN right now. Operator asks from
// the device card after changing the printer's model, IP or cabling.
app.MapPost("/devices/discover", async (CancellationToken ct) =>
{
    // Without a detectable local subnet the route answers 200 with a null subnet and an empty host
    // list, not an error.
    var subnet = EscPosReceiptPrinter.LocalSubnet();
    if (subnet is null)
        return Results.Ok(new { subnet = (string?)null, hosts = Array.Empty<string>() });
    // Only port 9100 is scanned on that subnet.
    var hosts = await EscPosReceiptPrinter.DiscoverAsync(subnet, 9100, ct);
    return Results.Ok(new { subnet, hosts });
});
// OS-installed printers (Windows printing subsystem). Useful when the printer
// is plugged in via USB or the operator doesn't know its IP address.
app.MapGet("/devices/windows-printers", () =>
    Results.Ok(new { supported = OperatingSystem.IsWindows(), printers = WindowsRawPrinter.Installed() }));
// Both branches answer 404. An existing device also gets a message body, and an unknown id gets an
// empty 404.
app.MapPost("/devices/{id:guid}/test", async (Guid id, HubDb db, CancellationToken ct) =>
{
    var d = await db.Devices.FindAsync(id);
    if (d is null)
        return Results.NotFound();
    // Back-compat 404 for any old client that still targets /test.
    return Results.NotFound(new { error = "Printer probe was removed. Use the editable device card and 42-char Russian receipt preview." });
});
app.MapPost("/devices/{id:guid}/receipt-test", async (Guid id, HubDb db, CancellationToken ct) =>
{
    // The checks run in order: missing or out-of-scope gives 404, disabled gives 409, and a kind
    // other than "escpos" gives 200 with ok=false.
    if (await db.Devices.FindAsync([id]) is not { } stored || !TerminalDeviceScope.Visible(stored, TerminalDeviceScope.Current(db))) return Results.NotFound();
    if (!stored.Enabled) return Results.Conflict(new { error = "Устройство остановлено. Включите его перед пробной печатью." });
    // A non-printer device returns 200 with ok=false rather than an error status.
    if (stored.Kind != "escpos") return Results.Ok(new { ok = false, error = "Пробная печать доступна только для термопринтера. Используйте проверку установки для ККТ и терминала банка." });
    // The printer writes its failure text into this variable through the callback. The text is
    // stored as the device's LastError and returned when PrintAsync reports failure.
    string error = "";
    // The printer is built from the stored device fields, not from the shared singleton. The test
    // goes to this device's own target and bypasses the fallback printer.
    var printer = new Restaurant.Devices.EscPosReceiptPrinter(() => new(stored.Transport, stored.Host, stored.Port,
        stored.CodePage, stored.Columns, stored.ModelCode), message => error = message);
    var device = stored;
    // Unlike the login path, a missing state row is allowed here. The branch name then falls back
    // to RestaurantName or the default name.
    var hub = await db.State.AsNoTracking().SingleOrDefaultAsync();
    // Item1 of the tuple from LocalSettings.Branch is the branch name printed on the ticket. It
    // falls back to RestaurantName from configuration, then to "Ресторан".
    var ok = await printer.PrintAsync(new("ПРОВЕРКА ПЕЧАТИ",
        DeviceSetup.TestTicket(device, LocalSettings.Branch(hub?.ConfigJson, app.Configuration["RestaurantName"] ?? "Ресторан").Item1)), ct);
    // The check time is recorded whether printing succeeded or not. Only LastError depends on the
    // outcome.
    device.CheckedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    device.LastError = ok ? null : error;
    await db.SaveChangesAsync();
    // A print failure still answers 200, with ok=false and the captured error.
    return ok ? Results.Ok(new { ok = true }) : Results.Ok(new { ok = false, error });
});
// Always refused, whatever the body.
app.MapPost("/internal/configure", (Microsoft.AspNetCore.Http.HttpContext c) => HubErrors.Reply(c, 403, "INTERNAL_CONFIGURE_DISABLED",
    "Внутренняя настройка через тело запроса больше не выполняется.",
    "Задайте настройки подключения через страницы «Подключение» и «Оборудование» или переустановите рестик."));
// Plugin registry — the "Плагины" tab on Устройства.
app.MapGet("/plugins", (PluginHost host, IFiscalRegistrar fiscal) => Results.Ok(new
{
    root = host.Root,
    catalog = "1",
    plugins = Restaurant.StoreHub.PluginHost.Builtins(appVersion, fiscal.Kind, app.Configuration.GetValue<bool>("SberUpos:Enabled", false)).Concat(host.List()),
    integration = new[]
    {
        new
        {
            area = "Официальные касса и сервер СБП",
            kind = fiscal.Kind,
            status = fiscal.Kind switch { "atol-web" => "technical-draft", "atol-ffd" => "technical-draft", _ => "official-bridge-required" },
            details = fiscal.Kind switch
            {
                "atol-web" => "Облачный Web API касса АТОЛ (Онлайн): адаптер есть, но при отсутствии тест-стенда и учётных данных фискализация блокируется.",
                "atol-ffd" => "FFD-черновик Драйвера ККТ АТОЛ: тестовая касса и onlineshop-тест должны совпасть с эталоном.",
                _ => "До включения тестовой или боевой кассы нужен любой поддерживаемый плагин кассы.",
            },
        },
    },
}));
app.MapPost("/plugins/rescan", (PluginHost host) =>
{
    // Rescan runs first, so the returned list already reflects the plugin folder as it is now.
    host.Rescan();
    return Results.Ok(host.List());
});
app.MapPost("/plugins/{id}/allow", (string id, PluginAllowInput input, PluginHost host) =>
{
    // SetAllowed returns null for an unknown id or an unreadable plugin.json, and the route turns
    // that into 404.
    var allowed = host.SetAllowed(id, input.Allowed);
    return allowed is null
        ? Results.NotFound(new { error = "Плагин не найден или его plugin.json с ошибкой. Нажмите «Обновить список»." })
        : Results.Ok(allowed);
});
// Code-page calibration sheet — operators rarely know which page their model
// decodes Cyrillic with.
app.MapPost("/devices/{id:guid}/codepage-test", async (Guid id, HubDb db, CancellationToken ct) =>
{
    // The checks run in order: missing or out-of-scope gives 404, a kind other than "escpos" gives
    // 200 with ok=false, and disabled gives 409. The kind and enabled checks come in the reverse
    // order of the receipt test.
    var device = await db.Devices.FindAsync(id);
    if (device is null)
        return Results.NotFound();
    if (!TerminalDeviceScope.Visible(device, TerminalDeviceScope.Current(db)))
        return Results.NotFound();
    if (device.Kind != "escpos")
        return Results.Ok(new { ok = false, error = "Подбор кодировки доступен только для термопринтера." });
    if (!device.Enabled)
        return Results.Conflict(new { error = "Устройство остановлено. Включите его перед пробной печатью." });
    try
    {
        // The sheet is sent directly to the device's own target. Any exception, such as a refused
        // connection, is turned into 200 with ok=false and the exception message, so the operator
        // sees why nothing printed.
        await EscPosReceiptPrinter.SendAsync(
            new PrinterTarget(device.Transport, device.Host, device.Port,
                device.CodePage, device.Columns, device.ModelCode),
            EscPos.CodePageSheet(device.Name, 0, 75),
            "Dorravo code page test", ct);
        return Results.Ok(new { ok = true });
    }
    catch (Exception e)
    {
        return Results.Ok(new { ok = false, error = e.Message });
    }
});
// Yandex courier offers and dispatch are proxied to the Cloud delivery agent.
app.MapPost("/delivery/yandex/offers", async (YandexOfferRequest input, HubDb db, IHttpClientFactory clients, CancellationToken ct) =>
{
    // The order must exist on this till and be Paid. An order with no delivery row at all passes
    // the courier check below, and only a delivery row of another type blocks it.
    var order = await db.Orders.AsNoTracking().SingleOrDefaultAsync(x => x.Id == input.OrderId, ct);
    if (order is null) return Results.NotFound(new { error = "Заказ не найден на этой кассе." });
    if (order.Status != "Paid") return Results.Conflict(new { error = "Сначала завершите оплату заказа, затем можно вызвать курьера." });
    if (await db.DeliveryOrders.AnyAsync(x => x.OrderId == order.Id && x.DeliveryType != "Courier", ct))
        return Results.Conflict(new { error = "Для самовывоза вызов курьера недоступен." });
    var cloud = clients.CreateClient("cloud-delivery");
    // The cloud reply body and status code are passed through unchanged, under a JSON content
    // type. A cloud 4xx or 5xx therefore reaches the till as the same status.
    using var response = await cloud.PostAsJsonAsync("/sync/delivery/yandex/offers", input, ct);
    var body = await response.Content.ReadAsStringAsync(ct);
    return Results.Content(body, "application/json", statusCode: (int)response.StatusCode);
});
// Same preconditions and passthrough as the offers route, against the dispatch path.
app.MapPost("/delivery/yandex/dispatch", async (YandexDispatchRequest input, HubDb db, IHttpClientFactory clients, CancellationToken ct) =>
{
    var order = await db.Orders.AsNoTracking().SingleOrDefaultAsync(x => x.Id == input.OrderId, ct);
    if (order is null) return Results.NotFound(new { error = "Заказ не найден на этой кассе." });
    if (order.Status != "Paid") return Results.Conflict(new { error = "Сначала завершите оплату заказа, затем можно вызвать курьера." });
    if (await db.DeliveryOrders.AnyAsync(x => x.OrderId == order.Id && x.DeliveryType != "Courier", ct))
        return Results.Conflict(new { error = "Для самовывоза вызов курьера недоступен." });
    var cloud = clients.CreateClient("cloud-delivery");
    using var response = await cloud.PostAsJsonAsync("/sync/delivery/yandex/dispatch", input, ct);
    var body = await response.Content.ReadAsStringAsync(ct);
    return Results.Content(body, "application/json", statusCode: (int)response.StatusCode);
});
// Only the order's existence on this till is checked before the cloud status is proxied. Its
// status and delivery type are not checked.
app.MapGet("/delivery/yandex/{orderId:guid}", async (Guid orderId, HubDb db, IHttpClientFactory clients, CancellationToken ct) =>
{
    var order = await db.Orders.AsNoTracking().SingleOrDefaultAsync(x => x.Id == orderId, ct);
    if (order is null) return Results.NotFound();
    var cloud = clients.CreateClient("cloud-delivery");
    using var response = await cloud.GetAsync($"/sync/delivery/yandex/{orderId}", ct);
    var body = await response.Content.ReadAsStringAsync(ct);
    return Results.Content(body, "application/json", statusCode: (int)response.StatusCode);
});
// Lists courier deliveries from the cloud with no local filtering.
app.MapGet("/delivery/yandex", async (IHttpClientFactory clients, CancellationToken ct) =>
{
    var cloud = clients.CreateClient("cloud-delivery");
    using var response = await cloud.GetAsync("/sync/delivery/yandex", ct);
    var body = await response.Content.ReadAsStringAsync(ct);
    return Results.Content(body, "application/json", statusCode: (int)response.StatusCode);
});

// Delivery
app.MapPost("/delivery/drafts", async (DeliveryDraftInput input, HubDb db, HttpContext http) =>
{
    // Draft only: stage the customer fields locally so the pass-holder prints
    // BEFORE a payment method is chosen. The Cloud order is posted once per
    // ticket, at payment — a retried cashier command must never double-post
    // the delivery fee.
    var order = await db.Orders.SingleOrDefaultAsync(x => x.Id == input.OrderId);
    // Only Draft, Deferred and Paid orders accept delivery edits. Any other status answers 409.
    if (order is null) return Results.NotFound();
    if (order.Status is not ("Draft" or "Deferred" or "Paid")) return Results.Conflict(new { error = "Заказ закрыт — изменить доставку нельзя" });
    // A held address search must not bind to an order it was not started for —
    // otherwise one guest's address lands on another ticket.
    if (input.AddressSearchId is not null
        && (HandlerState(http).AddressSearches.GetValueOrDefault(TillIdentity(http)) is not { } search
            || search.OrderId != input.OrderId))
        return Results.BadRequest(new { error = "Адрес выбран для другого заказа. Начните выбор заново." });
    // The type and address are trimmed before validation, so " Courier " is accepted as "Courier".
    // The comparison stays case-sensitive.
    var type = input.DeliveryType.Trim();
    var address = input.Address.Trim();
    var street = input.Street?.Trim();
    // The existing delivery row for the order is reused. Otherwise a new one is built, with tenant
    // and branch copied from the order.
    var delivery = (await db.DeliveryOrders.FirstOrDefaultAsync(x => x.OrderId == input.OrderId))
        ?? new LocalDeliveryOrder { OrderId = input.OrderId, TenantId = order.TenantId, BranchId = order.BranchId };
    // A non-default CloudOrderId means the delivery was already posted to the cloud, so the draft
    // cannot be rewritten.
    if (delivery.CloudOrderId != default)
        return Results.Conflict(new { error = "Для этого заказа доставка уже назначена. Обновите заказ и начните заново." });
    if (type is not ("Courier" or "Pickup")) return Results.BadRequest(new { error = "Тип получения не распознан — обновите смену" });
    if (type == "Courier" && string.IsNullOrWhiteSpace(address)) return Results.BadRequest(new { error = "Адрес нужен для доставки" });
    // A courier draft with no street needs at least one other location or courier signal: resolved
    // coordinates, raw latitude, an address search id, a dispatch id, an offer id, a price in the
    // input or already stored, or a courier card from a provider other than Internal.
    if (type == "Courier"
        && string.IsNullOrWhiteSpace(street)
        && input.ResolvedLatitude is not { } coordinateLatitude
        && string.IsNullOrWhiteSpace(input.Latitude)
        && string.IsNullOrWhiteSpace(input.AddressSearchId)
        && input.CourierDispatchId is null
        && input.YandexOfferId is null
        && input.CourierPriceMinor is null
        && delivery.CourierPriceMinor is null
        && input.Courier is not { Provider: not "Internal" })
        return Results.BadRequest(new { error = "Выберите адрес из поиска или поставьте точку на карте" });
    // The city check runs only when both resolved coordinates are present and no street was given.
    // A street from the address search skips it.
    if (type == "Courier"
        && string.IsNullOrWhiteSpace(street)
        && input.ResolvedLatitude is { } latitude
        && input.ResolvedLongitude is { } longitude
        && !IsLikelyMoscow(latitude, longitude))
        return Results.BadRequest(new { error = "Укажите адрес в Москве" });
    // The delivery time must lie between now and now plus 1,209,600 seconds, which is 14 days of
    // 86,400 seconds each. A time in the past is also refused, with the same message.
    if (input.DeferUntilUnix is { } unix)
    {
        var minimum = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (unix < minimum || unix > minimum + 1_209_600)
            return Results.BadRequest(new { error = "Время доставки дальше 14 дней от текущего" });
    }
    delivery.DeliveryType = type;
    delivery.Address = address;
    // A pickup drops the street and both coordinates, so switching from courier to pickup leaves
    // no stale location.
    delivery.Street = type == "Pickup" ? null : street;
    // The pickup point goes through Delivery.PickupName. An empty result gets the default pickup
    // name only for a pickup, and courier drafts keep null.
    delivery.PickupPoint = Delivery.PickupName(input.PickupPoint);
    if (string.IsNullOrWhiteSpace(delivery.PickupPoint))
        delivery.PickupPoint = delivery.DeliveryType == "Pickup" ? Delivery.PickupName() : null;
    // Resolved numeric coordinates are formatted with the invariant culture and up to eight
    // decimals, so 55.75 is stored as "55.75" and never as "55,75". Raw text coordinates are only
    // trimmed.
    delivery.Latitude = type == "Pickup" ? null
        : input.ResolvedLatitude is { } selectedLatitude
            ? selectedLatitude.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)
            : input.Latitude?.Trim();
    delivery.Longitude = type == "Pickup" ? null
        : input.ResolvedLongitude is { } selectedLongitude
            ? selectedLongitude.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)
            : input.Longitude?.Trim();
    // The phone falls back to the order's customer field, then to an empty string. It is never
    // null.
    delivery.Phone = (input.Phone ?? order.Customer)?.Trim() ?? "";
    // A null DeferUntilUnix clears any earlier delivery time.
    delivery.DeliverAtUnix = input.DeferUntilUnix;
    if (input.CourierPriceMinor is not null)
    {
        delivery.CourierPriceMinor = null;
        delivery.CourierDispatchId = null;
        delivery.CourierPickupCode = null;
        delivery.CourierPickupCodeExpiresUnix = null;
        delivery.CourierTrackingUrl = null;
    }
    else if (input.CourierDispatchId is not null)
    {
        delivery.CourierPriceMinor = input.CourierPriceMinor;
        delivery.CourierDispatchId = string.IsNullOrWhiteSpace(input.CourierDispatchId) ? null : input.CourierDispatchId.Trim();
        delivery.CourierPickupCode = string.IsNullOrWhiteSpace(input.CourierPickupCode) ? null : input.CourierPickupCode.Trim();
        delivery.CourierPickupCodeExpiresUnix = input.CourierPickupCodeExpiresUnix;
        delivery.CourierTrackingUrl = string.IsNullOrWhiteSpace(input.CourierTrackingUrl) ? null : input.CourierTrackingUrl.Trim();
    }
    // Write only what this save carries — never wipe a quote or dispatch
    // already confirmed on the ticket.
    delivery.Matched ??= false;
    // The offer id is written only when the input carries one.
    if (input.YandexOfferId is not null) delivery.YandexOfferId = input.YandexOfferId;
    // The courier card is rewritten only when the input carries a price, an external reference or
    // a non-Internal provider. A plain address edit keeps the stored card.
    if (input.CourierPriceMinor is not null
        || input.CourierExternalRef is not null
        || input.Courier is { } provider && provider.Provider != "Internal")
    {
        var carried = input.Courier;
        var carriedProvider = carried?.Provider;
        IReadOnlyList<KeyValuePair<string, string>>? facts = carried?.Facts?.Select(x => KeyValuePair.Create(x.Label, x.Value)).ToArray();
        // The provider and facts are validated after several fields were already assigned. A
        // rejection returns 400 before SaveChangesAsync, so nothing of this request is persisted.
        if (!DeliveryHandoff.ValidProvider(carriedProvider))
            return Results.BadRequest(new { error = "Поставщик доставки не распознан" });
        if (!DeliveryHandoff.ValidFacts(carried))
            return Results.BadRequest(new { error = "Карточка курьера содержит недопустимый символ" });
        delivery.Courier = carriedProvider ?? "Internal";
        delivery.CourierExternalRef = input.CourierExternalRef?.Trim();
        // The state falls back from the input to the stored state, then to Planned. Quote, expiry
        // and dispatched amounts keep their stored values when the input omits them.
        delivery.CourierState = carried?.State ?? delivery.CourierState ?? CourierDispatchState.Planned;
        delivery.CourierQuotedGross = carried?.QuotedGross ?? delivery.CourierQuotedGross;
        delivery.CourierQuotedExpiresUnix = carried?.QuotedExpiresUnix ?? delivery.CourierQuotedExpiresUnix;
        delivery.CourierDispatchedGross = carried?.DispatchedGross ?? delivery.CourierDispatchedGross;
        // Facts are stored as a JSON array of label and value pairs. Omitted facts keep the stored
        // JSON.
        delivery.CourierFacts = facts is null ? delivery.CourierFacts : System.Text.Json.JsonSerializer.Serialize(facts);
        delivery.CourierReason = carried?.Reason;
    }
    db.DeliveryOrders.Update(delivery);
    await db.SaveChangesAsync();
    return Results.Ok(new { delivery.Id, delivery.OrderId, delivery.DeliveryType, delivery.Address, delivery.Street,
        delivery.Latitude, delivery.Longitude, delivery.Phone, DeferUntilUnix = delivery.DeliverAtUnix });
});
// DeliveryAddresses maps its own routes here, with the startup tenant and branch.
DeliveryAddresses.Map(app, tenant, branch);
app.MapPost("/delivery/orders", async (DeliveryOrderInput input, HubDb db) =>
{
    // Posts a staged delivery to the cloud outbox. The draft must exist and pass the same type and
    // address checks again.
    var delivery = await db.DeliveryOrders.SingleOrDefaultAsync(x => x.OrderId == input.OrderId);
    if (delivery is null) return Results.NotFound(new { error = "Укажите тип доставки по заказу" });
    if (delivery.DeliveryType is not ("Courier" or "Pickup")) return Results.BadRequest(new { error = "Тип получения не распознан — обновите смену" });
    if (delivery.DeliveryType == "Courier" && string.IsNullOrWhiteSpace(delivery.Address)) return Results.BadRequest(new { error = "Адрес нужен для доставки" });
    // For a courier, a street is also required. It is set only by a draft saved with an address
    // from the search suggestions.
    if (delivery.DeliveryType == "Courier" && string.IsNullOrWhiteSpace(delivery.Street)) return Results.BadRequest(new { error = "Курьер становится доступен после выбора адреса из подсказок Cloud" });
    // The ticket's payment method travels with the Cloud order. Read from the
    // captured payment rows, not the legacy scalar which older finalize paths
    // left NULL. MAX is deterministic if two top-ups carry different methods.
    var receiptPayments = db.PaymentIntents.Where(x => x.OrderId == input.OrderId && x.Status == "Approved");
    // With approved payment rows the method is their maximum string under SQLite ordering, so
    // "Card" and "Cash" give "Cash". Without approved rows the order's own PaymentMethod is used,
    // and SingleAsync throws, giving 500, if the order is gone.
    var payment = await receiptPayments.AnyAsync()
        ? await receiptPayments.Select(x => x.Method).MaxAsync()
        : (await db.Orders.SingleAsync(x => x.Id == input.OrderId)).PaymentMethod;
    // The outbox payload is a copy of the record carrying the payment method, phone and comment.
    // Only the comment is also written back to the stored delivery row.
    var entry = delivery with { PaymentMethod = payment, Phone = input.Phone ?? delivery.Phone, Comment = input.Comment };
    delivery.Comment = input.Comment;
    // There is at most one outbox row per delivery id. Posting again replaces its JSON and resets
    // the retry counters, so the next sync pass sends it at once.
    var operation = await db.Outbox.SingleOrDefaultAsync(x => x.ResourceId == delivery.Id) ?? new Outbox { ResourceId = delivery.Id };
    operation.Json = JsonSerializer.Serialize(entry);
    operation.Attempts = 0;
    operation.NextAttemptUnix = 0;
    operation.LastError = null;
    // Both SQL helpers run before SaveChangesAsync, and the outbox row and delivery changes are
    // then saved together.
    await db.SyncQueue.UseOperationsEntrySqlAsync(HubState.Current(db).TenantId);
    await UseCommittedOutboxRevisionSqlAsync(db, operation);
    await db.SaveChangesAsync();
    return Results.Ok(entry);
});
app.MapPost("/delivery/orders/{orderId:guid}/status", async (Guid orderId, DeliveryStatusInput input, HubDb db) =>
{
    var delivery = await db.DeliveryOrders.SingleOrDefaultAsync(x => x.OrderId == orderId);
    if (delivery is null) return Results.NotFound();
    // ValidTransition is given the current status, the target and whether this is a pickup. Any
    // refusal answers 409.
    if (!ValidTransition(delivery.Status, input.ToStatus, delivery.DeliveryType == "Pickup")) return Results.Conflict(new { error = "Статус доставки уже изменён" });
    delivery.Status = input.ToStatus;
    // ClosedAtUnix is set only for the closing statuses. Moving to any other status clears it.
    delivery.ClosedAtUnix = input.ToStatus is "Delivered" or "Problem" ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : null;
    // SingleAsync requires an outbox row, so a delivery never posted through /delivery/orders
    // throws here and answers 500. The retry reset makes the sync pass resend the row.
    var operation = await db.Outbox.SingleAsync(x => x.ResourceId == delivery.Id);
    operation.Attempts = 0;
    operation.NextAttemptUnix = 0;
    operation.LastError = null;
    await db.SyncQueue.UseOperationsEntrySqlAsync(HubState.Current(db).TenantId);
    await UseCommittedOutboxRevisionSqlAsync(db, operation);
    await db.SaveChangesAsync();
    return Results.Ok(delivery);
});
app.MapPost("/delivery/orders/{orderId:guid}/problem", async (Guid orderId, DeliveryProblemInput input, HubDb db) =>
{
    // A blank or whitespace-only reason is refused before any database read.
    if (string.IsNullOrWhiteSpace(input.Comment)) return Results.BadRequest(new { error = "Укажите причину проблемы" });
    var delivery = await db.DeliveryOrders.SingleOrDefaultAsync(x => x.OrderId == orderId);
    if (delivery is null) return Results.NotFound();
    // Delivered and Problem are both final, so a second report cannot overwrite the closing
    // comment.
    if (delivery.Status is "Delivered" or "Problem") return Results.Conflict(new { error = "Доставка уже закрыта" });
    delivery.Status = "Problem";
    delivery.Comment = input.Comment.Trim();
    delivery.ClosedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var operation = await db.Outbox.SingleAsync(x => x.ResourceId == delivery.Id);
    operation.Attempts = 0;
    operation.NextAttemptUnix = 0;
    operation.LastError = null;
    await db.SyncQueue.UseOperationsEntrySqlAsync(HubState.Current(db).TenantId);
    await UseCommittedOutboxRevisionSqlAsync(db, operation);
    await db.SaveChangesAsync();
    return Results.Ok(delivery);
});
// Closes a pickup locally as Delivered. Unlike the status and problem routes, it does not touch
// the outbox row.
app.MapPost("/delivery/orders/{orderId:guid}/pickup-close", async (Guid orderId, HubDb db) =>
{
    var delivery = await db.DeliveryOrders.SingleOrDefaultAsync(x => x.OrderId == orderId);
    if (delivery is null) return Results.NotFound();
    if (delivery.DeliveryType != "Pickup") return Results.BadRequest(new { error = "Заказ не оформлен на самовывоз" });
    if (delivery.Status is "Delivered" or "Problem") return Results.Conflict(new { error = "Доставка уже закрыта" });
    delivery.Status = "Delivered";
    delivery.ClosedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    await db.SaveChangesAsync();
    return Results.Ok(delivery);
});
// --- State (menu, staff, recent orders) ---
app.MapGet("/state", Sales.State);
// Auto-update apply report: the launcher calls this after replacing its UI
// binaries. Empty body → no pending event.
app.MapGet("/updates/status", async (IHttpClientFactory clients) =>
{
    // The process id, executable path, app version and release tag from the environment are passed
    // to Updates.Start on every call of this route.
    var start = new UpdateStartInput(Environment.ProcessId, Environment.ProcessPath,
        appVersion, Environment.GetEnvironmentVariable("DORRAVO_RELEASE_TAG"));
    await Updates.Start(clients, start);
    // When SyncWorker has no pending report, the reply carries an object with a null outcome
    // instead of null.
    return Results.Ok(new { pending = SyncWorker.ReportUpdateStatus(clients) ?? new { outcome = (string?)null } });
});
app.MapGet("/menu/images/{id:guid}", async (Guid id, HubDb db) =>
{
    // An image is looked up by dish id, and its stored bytes are returned with the stored content
    // type.
    var image = await db.MenuImages.SingleOrDefaultAsync(x => x.DishId == id);
    return image is null ? Results.NotFound() : Results.File(image.Bytes, image.ContentType);
});
// --- Shift ---
app.MapPost("/shifts/open", Shift);
app.MapPost("/shifts/{id:guid}/close", CloseShiftAsync);
// --- Orders, payments, refunds, printing ---
app.MapPost("/orders", Draft);
// Edits an order's lines idempotently. The command id and an input hash identify a replay, and
// Revision guards against concurrent edits.
app.MapPut("/orders/{id:guid}", async (Guid id, UpdateOrder input, HubDb db) =>
{
    var order = await db.Orders.FindAsync(id);
    if (order is null) return Results.NotFound();
    if (order.GroupConflict)
        return Results.Conflict(new { error = "Заказ изменён на другой кассе. Сначала обновите и проверьте его." });
    // The hash covers the whole serialized input plus the order id. A reused command id with a
    // different body, or from another command kind, gets 409.
    var hash = Security.Hash(JsonSerializer.Serialize(input) + id);
    // Replays are checked before the status and revision checks. A repeated command still answers
    // 200 after the ticket is paid, and it returns the order as it is now.
    if (await db.Commands.FindAsync(input.CommandId) is { } existing)
        return existing.Kind == "update-order" && existing.Hash == hash ? Results.Ok(order) : Results.Conflict();
    // Only a still-unpaid ticket may have its composition edited.
    if (order.Status is not ("Draft" or "Deferred"))
        return Results.Conflict(new { error = "Заказ уже завершён — изменить состав нельзя." });
    // An empty command id or a stale revision is refused. A client holding revision 4 while the
    // order is at 5 must reload first.
    if (input.CommandId == Guid.Empty || order.Revision != input.Revision) return Results.Conflict(new { error = "Заказ изменён. Обновите данные." });
    var state = await db.State.SingleAsync();
    var menu = JsonSerializer.Deserialize<MenuSnapshot>(state.MenuJson)!;
    var previousLines = JsonSerializer.Deserialize<List<SaleLine>>(order.LinesJson)!;
    // Previous lines are indexed by LineKey, and the first previous line wins when two share a
    // key.
    var previousByKey = previousLines.GroupBy(LineKey)
        .ToDictionary(x => x.Key, x => x.First());
    var seen = new HashSet<string>();
    var sourceUsage = new Dictionary<string, int>();
    var lines = input.Lines.Select(l =>
    {
        var key = LineKey(l);
        // A key repeated in the input throws ArgumentException, which the outer middleware answers
        // as 400.
        if (!seen.Add(key)) throw new ArgumentException("Повтор позиции");
        SaleLine? previousLine = null;
        if (previousByKey.TryGetValue(key, out var directPrevious))
        {
            previousLine = directPrevious;
        }
        else
        {
            // A line with a new key may name an earlier line as its source, for example when a
            // portion is split off. The source must be the same dish.
            var source = NormalizeSourceKey(l.SourceLineKey);
            if (source is not null && previousByKey.TryGetValue(source, out var sourceLine))
            {
                if (sourceLine.DishId != l.DishId)
                    throw new ArgumentException("Источник позиции не соответствует блюду");
                var used = sourceUsage.GetValueOrDefault(source);
                // Quantities taken from one source add up across the input. From a source of 3,
                // splits of 2 and 1 pass, and a further split of 1 throws.
                if (used + l.Quantity > sourceLine.Quantity)
                    throw new ArgumentException("Нельзя создать больше порций, чем было в исходной позиции");
                sourceUsage[source] = used + l.Quantity;
                previousLine = sourceLine;
            }
        }
        // A line with no previous match is priced and validated fresh against the current menu
        // snapshot.
        if (previousLine is null)
            return ValidateSnapshot([l], menu).Single();
        var mods = previousLine.Modifiers;
        // Modifiers are rebuilt only when the client sent a set that differs from the previous
        // one. A null set keeps the previous modifiers as they are.
        if (l.Modifiers is not null && !ModifierMath.Same(previousLine.Modifiers, l.Modifiers))
        {
            // The client shipped a modifier set: rebuild it from the carried
            // rows, re-pricing each one from the menu.
            var dish = menu.Dishes.SingleOrDefault(x => x.Id == l.DishId && x.Available) ??
                throw new ArgumentException("Блюда больше нет в меню — модификаторы изменить нельзя");
            mods = ModifierMath.Build(dish, l.Modifiers, previousLine.Modifiers);
        }
        // A matched line keeps the previous line's stored fields, its price among them, and takes
        // only quantity, weight, comment, line id and modifiers from the input.
        return previousLine with { Quantity = l.Quantity, WeightMinor = l.WeightMinor, Comment = NormalizeSaleComment(l.Comment),
            LineId = NormalizeLineId(l.LineId), Modifiers = mods };
    }).ToList();
    var linesJson = JsonSerializer.Serialize(lines);
    // The kitchen keeps the original ticket unless the line set actually
    // changed; a real change clears the printed mark.
    if (order.LinesJson != linesJson) order.KitchenPrintedUnix = null;
    // The total is recomputed from the merged lines on every accepted edit.
    order.TotalMinor = Money.Total(lines);
    order.LinesJson = linesJson;
    // The revision bump and the command row are saved together, so a replayed command id finds its
    // record.
    order.Revision++;
    db.Commands.Add(new Command { Id = input.CommandId, Kind = "update-order", Hash = hash, ResourceId = id });
    await db.SaveChangesAsync();
    return Results.Ok(order);
});
app.MapPost("/orders/{id:guid}/refresh-shared", async (Guid id, HubDb db, IHttpClientFactory clients, CancellationToken ct) =>
{
    var order = await db.Orders.SingleOrDefaultAsync(x => x.Id == id, ct);
    if (order is null) return Results.NotFound();
    // The local Revision and the group revision are independent counters;
    // an order never synced with the group cannot be refreshed.
    if (order.GroupRevision <= 0L) return Results.Conflict(new { error = "Заказ ещё не синхронизирован с группой касс." });
    List<GroupOrderSnapshot>? snapshots;
    // Any failure fetching the group snapshot becomes 503, unless the request itself was
    // cancelled. A cancellation propagates to the outer middleware.
    try { snapshots = await clients.CreateClient("cloud").GetFromJsonAsync<List<GroupOrderSnapshot>>("/sync/group-orders", ct); }
    catch (Exception) when (!ct.IsCancellationRequested) { return Results.StatusCode(503); }
    var remote = snapshots?.SingleOrDefault(x => x.OrderId == id);
    if (remote is null) return Results.NotFound(new { error = "Общий заказ больше не найден." });
    var state = await db.State.SingleAsync(ct);
    var local = Guid.Empty;
    try
    {
        // The local terminal id is read from the stored terminal group JSON. Invalid JSON or a
        // missing or non-Guid property leaves it as Guid.Empty.
        using var terminalGroup = JsonDocument.Parse(state.TerminalGroupJson);
        if (terminalGroup.RootElement is { ValueKind: JsonValueKind.Object } root &&
            root.TryGetProperty("localTerminalId", out var item) && item.TryGetGuid(out var value)) local = value;
    }
    catch (JsonException) { }
    // A peer's paid copy is marked GroupComplete on this till.
    order.Status = remote.Status == "Paid" && remote.SourceTerminalId != local ? "GroupComplete" : remote.Status;
    // The remote copy overwrites lines, totals, times, customer and payments, replacing the local
    // version entirely.
    order.LinesJson = remote.LinesJson;
    order.TotalMinor = remote.TotalMinor;
    order.MenuVersion = remote.MenuVersion;
    order.ReadyAtUnix = remote.ReadyAtUnix;
    order.FireAtUnix = remote.FireAtUnix;
    order.Customer = remote.Customer;
    order.PaymentsJson = remote.PaymentsJson;
    order.SoldUnix = remote.SoldUnix;
    order.GroupRevision = remote.Revision;
    order.GroupSourceTerminalId = remote.SourceTerminalId;
    // Clearing GroupConflict reopens the order for PUT edits, which refuse conflicted orders.
    order.GroupConflict = false;
    order.Revision++;
    // Recording the local revision right after the bump marks this state as the one matching the
    // group.
    order.GroupSyncedLocalRevision = order.Revision;
    await db.SaveChangesAsync(ct);
    return Results.Ok(Payments.OrderView(order));
});
app.MapPost("/orders/{id:guid}/cancel", async (Guid id, HubDb db) =>
{
    var o = await db.Orders.FindAsync(id);
    if (o is null) return Results.NotFound();
    // A paid ticket is money taken — it cannot be cancelled here.
    if (o.Status == "Paid")
        return Results.Conflict();
    // A pending or unknown card operation must be resolved before the ticket
    // leaves the rail.
    if (OrderMoney.Taken(o) || await db.PaymentIntents.AnyAsync(x =>
            x.OrderId == id && (x.Status == "Pending" || x.Status == "Unknown")))
        return Results.Conflict(new { error = "В заказе уже есть оплата или незавершённая операция по карте. Такой заказ нельзя отменить — его нужно дооплатить." });
    o.Status = "Cancelled";
    // Cancelling carries no command id, so a repeat of this request is not deduplicated.
    o.Revision++;
    await db.SaveChangesAsync();
    return Results.Ok(o);
});
app.MapPost("/orders/{id:guid}/defer", async (Guid id, DeferInput input, HubDb db) =>
{
    // Deferring requires a command id. The replay check below uses the same hash scheme as the
    // order edit.
    if (input.CommandId == Guid.Empty) return Results.BadRequest();
    var hash = Security.Hash(JsonSerializer.Serialize(input) + id);
    if (await db.Commands.FindAsync(input.CommandId) is { } cached)
        return cached.Kind == "defer" && cached.Hash == hash ? Results.Ok(await db.Orders.FindAsync(id)) : Results.Conflict();
    var order = await db.Orders.FindAsync(id);
    if (order is null) return Results.NotFound();
    // Only a still-open ticket can be scheduled: it waits in
    // «Заказы по времени» until the fire time.
    if (order.Status != "Draft")
        return Results.Conflict(new { error = "Отложить можно только открытый заказ" });
    // An order with a zero total cannot be scheduled.
    if (order.TotalMinor <= 0) return Results.BadRequest(new { error = "Сначала добавьте блюда в заказ" });
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // The ready time must be later than now and at most 1,209,600 seconds, 14 days, ahead.
    if (input.ReadyAtUnix <= now || input.ReadyAtUnix > now + 14 * 24 * 3600)
        return Results.BadRequest(new { error = "Время готовности должно быть в будущем и в пределах 14 дней" });
    if (input.LeadMinutes is < 0 or > 1440)
        return Results.BadRequest(new { error = "Время на приготовление — от 0 до 1440 минут" });
    var customer = input.Customer?.Trim();
    // The customer name is trimmed first and limited to 120 characters. A whitespace-only name is
    // stored as null.
    if (customer is { Length: > 120 }) return Results.BadRequest(new { error = "Слишком длинное имя гостя" });
    order.Status = "Deferred";
    order.ReadyAtUnix = input.ReadyAtUnix;
    // The fire time is the ready time minus the lead time, so a ready time of 1,000,000 with 30
    // minutes of lead gives 998,200. A long lead can put the fire time in the past.
    order.FireAtUnix = input.ReadyAtUnix - input.LeadMinutes * 60L;
    order.Customer = string.IsNullOrWhiteSpace(customer) ? null : customer;
    order.Revision++;
    db.Commands.Add(new Command { Id = input.CommandId, Kind = "defer", Hash = hash, ResourceId = id });
    await db.SaveChangesAsync();
    return Results.Ok(order);
});
// Kitchen print and service print share one handler.
app.MapPost("/orders/{id:guid}/kitchen", KitchenRouting.Print);
app.MapPost("/orders/{id:guid}/service-print", KitchenRouting.Print);
app.MapGet("/orders/{id:guid}/kitchen", KitchenRouting.Route);
// Bill-sheet payment method catalog.
app.MapGet("/payment-types", (HubDb db, PaymentProviders providers) =>
    Results.Ok(new
    {
        revision = db.State.AsNoTracking().Single().PaymentTypesRevision,
        methods = providers.List(db),
    }));
app.MapPost("/orders/{id:guid}/cash", Cash);
MapCashPayment();
app.MapPost("/orders/{id:guid}/card", PaymentAPI.CreateCard);
// Resolve a WaitingAtTerminal payment intent.
app.MapPost("/payments/{intentId:guid}/resolve", BranchScope.ResolvePaymentIntentAsync);
app.MapGet("/orders/{id:guid}/receipt", HandleAsync);
app.MapGet("/reports/{code}", TillReports.Build);
// This scope runs after every route is mapped and before app.Run, so no request is served before
// migration and recovery finish.
using (var scope = app.Services.CreateScope())
{
var db = scope.ServiceProvider.GetRequiredService<HubDb>();
#pragma warning disable EF1002 // Pragmas are fixed literals; SQLite does not accept bound parameters for PRAGMA values.
await db.Database.MigrateAsync();
// WAL + synchronous FULL before the first read/write of the till database.
await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
await db.Database.ExecuteSqlRawAsync("PRAGMA synchronous=FULL;");
#pragma warning restore EF1002
// At most one state row is expected, and SingleOrDefaultAsync throws if there are more.
var state = await db.State.SingleOrDefaultAsync();
if (state is not null)
{
    // An existing database tied to another tenant or branch stops startup before any request is
    // served.
    if (state.TenantId != tenant || state.BranchId != branch)
        throw new Exception("Hub database belongs to a different restaurant");
}
else
{
    // A new database gets a state row with an empty menu snapshot, so the menu-reading routes can
    // deserialize it before the first sync.
    db.State.Add(new HubState { TenantId = tenant, BranchId = branch, MenuJson = JsonSerializer.Serialize(new MenuSnapshot(0, [], null, 0)) });
    // In development a configured demo password seeds a local cashier
    // account; in production only the sync pull populates Accounts.
    var seedToken = app.Configuration["DemoPassword"];
    if (app.Environment.IsDevelopment() && seedToken is not null)
    {
        // The seeded account's username depends on whether the tenant is the first demo tenant,
        // and the account expires after seven days.
        db.Accounts.Add(new Account { Id = Guid.NewGuid(), TenantId = tenant, BranchId = branch, Username = tenant == Security.TenantA ? "cashier-a" : "cashier-b", Role = "Cashier", PasswordHash = Security.Password(seedToken), ValidUntilUnix = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds() });
    }
}
// Development only: a configured numeric PIN creates or resets the
// "test-cashier" account.
if (app.Environment.IsDevelopment() && app.Configuration["DemoCashierPin"] is { } demoPin &&
    demoPin.Length >= 4 && demoPin.All(char.IsDigit))
{
    var account = await db.Accounts.SingleOrDefaultAsync(x => x.TenantId == tenant &&
        x.Username == "test-cashier");
    if (account is null) db.Accounts.Add(new Account { Id = Guid.NewGuid(), TenantId = tenant,
        BranchId = branch, Username = "test-cashier", Role = "Cashier", PasswordHash = Security.Password(demoPin) });
    else { account.PasswordHash = Security.Password(demoPin); account.ValidUntilUnix = null; }
}
// A card payment still Pending at startup had no observed outcome, so it becomes Unknown with the
// restart code. The rule that Unknown payments block cancelling keeps such tickets on the rail
// until resolved.
foreach (var payment in await db.PaymentIntents.Where(x => x.Status == "Pending").ToListAsync())
{
    payment.Status = "Unknown";
    payment.Code = "restart-unconfirmed";
    // A group-claimed payment gets an outbox entry with status Unknown only when none exists for
    // that claim, so repeated restarts do not add duplicates. SingleAsync throws, aborting
    // startup, if the order row is gone.
    if (payment.GroupClaimId is { } claimId && !await db.GroupPaymentOutbox.AnyAsync(x => x.ClaimId == claimId))
    {
        var local = await db.Orders.SingleAsync(x => x.Id == payment.OrderId);
        db.GroupPaymentOutbox.Add(new GroupPaymentOutbox { ClaimId = claimId, OrderId = local.Id,
            Method = "Card", AmountMinor = payment.AmountMinor, TenderedMinor = payment.AmountMinor,
            Status = "Unknown", LocalRevision = local.Revision, CreatedUnix = payment.CreatedUnix });
    }
}
// The seeded rows, the account changes and the payment updates are written in one save.
await db.SaveChangesAsync();
// Repair fiscal receipt claims left by an interrupted earlier run.
await FiscalReceipts.RecoverAsync(db);
}
// Run blocks until the host stops.
app.Run();
}
public partial class Program { static Guid tenant, branch; static WebApplication app = null!; }
