// Stand-in for the Cloud server (the back office the Store Hub enrols with and syncs against), which is not part of
// this repository. It answers the routes the hub calls: /auth/enroll, and under /sync the pull snapshot (menu and its
// images, accounts, staff, devices, branch config, payment types, the calling terminal and its group), sale events,
// delivery orders, device add/edit/remove, shared group orders with their payment claims, the Yandex courier proxy and
// update releases. It keeps in memory what it is sent and serves what it holds; its starting data is the JSON seed file
// named by the "Seed" setting. A hub authenticates with the bearer token issued at enrolment or the "DevToken" setting;
// an operator gets enrolment codes from the console at start or from POST /admin/enrollment-codes (DevToken).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Restaurant.Domain;
using Restaurant.Infrastructure;

namespace Restaurant.CloudStandIn;

public static class CloudApp
{
    public static Task Main(string[] args) => Build(args, null, null).RunAsync();

    /// <summary>Starts the stand-in on <paramref name="url"/> (port 0 takes a free one); the bound address is in Urls.</summary>
    public static async Task<WebApplication> Start(string url, string seedPath, string devToken = "dev")
    {
        var app = Build([], seedPath, devToken);
        app.Urls.Clear(); app.Urls.Add(url);
        await app.StartAsync();
        return app;
    }

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);

    static WebApplication Build(string[] args, string? seedPath, string? devToken)
    {
        var builder = WebApplication.CreateBuilder(args);
        var s = new CloudStore(File.ReadAllText(Path.Combine(builder.Environment.ContentRootPath, seedPath ?? builder.Configuration["Seed"] ?? "seed.json")),
            devToken ?? builder.Configuration["DevToken"]);
        builder.Services.AddSingleton(s);
        var app = builder.Build();
        CloudTerminal T(HttpContext c) => (CloudTerminal)c.Items["terminal"]!;
        app.Use(async (c, next) =>
        {
            var admin = c.Request.Path.StartsWithSegments("/admin");
            if (admin || c.Request.Path.StartsWithSegments("/sync"))
            {
                var header = c.Request.Headers.Authorization.ToString();
                var terminal = s.Authenticate(header.StartsWith("Bearer ") ? header[7..] : "", admin);
                if (terminal is null) { await Refuse(401, "Неверный токен кассы").ExecuteAsync(c); return; }
                c.Items["terminal"] = terminal;
            }
            await next();
        });

        // Enrolment: a code issued to the operator becomes one terminal's hub token.
        app.MapPost("/admin/enrollment-codes", (CodeInput input) =>
        {
            lock (s) { var (code, terminal) = s.Issue(input.Name ?? "Касса", input.GroupId); return Results.Ok(new { code, terminalId = terminal.Id, expiresUnix = terminal.EnrollmentExpiresUnix }); }
        });
        app.MapPost("/auth/enroll", (EnrollInput input) =>
        {
            lock (s)
            {
                var t = s.Terminals.FirstOrDefault(x => x.EnrollmentCodeHash == Security.Hash(input.Code ?? "") && x.EnrollmentExpiresUnix > Now());
                if (t is null) return Refuse(401, "Код подключения неверный, уже использован или истёк.");
                var key = Security.Token();
                t.HubKeyHash = Security.Hash(key); t.EnrollmentCodeHash = null; t.EnrollmentExpiresUnix = null;
                if (!string.IsNullOrWhiteSpace(input.Name)) t.Name = input.Name;
                return Results.Ok(new { terminalId = t.Id, tenantId = t.TenantId, branchId = t.BranchId, workspaceBranchId = t.BranchId, hubKey = key });
            }
        });

        // Pull: everything the hub only reads, in one document.
        app.MapGet("/sync/snapshot", (HttpContext c) =>
        {
            lock (s)
            {
                var t = T(c); var g = s.Groups.FirstOrDefault(x => x.Id == t.GroupId);
                return Results.Ok(new
                {
                    tenantId = t.TenantId, branchId = t.BranchId, terminalId = t.Id, terminalName = t.Name,
                    group = g is null ? null : new { groupId = g.Id, g.Name, g.ServiceMode, g.MainTerminalId, standbyTerminalIds = JsonNode.Parse(g.StandbyTerminalIdsJson),
                        g.LeaderEpoch, g.LeaderLeaseUntilUnix, localTerminalId = t.Id },
                    menu = s.Menu, images = s.Images.Select(x => new { dishId = x.Key, x.Value.Hash, x.Value.ContentType }).ToList(),
                    accounts = s.Accounts.ToList(), staff = s.Staff.Select(x => x.DeepClone()).ToList(), devices = s.Devices.ToList(),
                    configRevision = s.Config.Revision, config = JsonNode.Parse(s.Config.Json),
                    paymentTypesRevision = s.Payments.Revision, paymentTypes = JsonNode.Parse(s.Payments.Json)
                });
            }
        });
        app.MapGet("/sync/menu/images/{dishId:guid}", (Guid dishId) =>
        {
            lock (s) return s.Images.TryGetValue(dishId, out var image) ? Results.File(image.Bytes, image.ContentType) : Refuse(404, "Фото блюда не найдено");
        });

        // Push: sale events (kept once per event id) and delivery orders.
        app.MapPost("/sync/sales", (SaleEvent e, HttpContext c) =>
        {
            lock (s)
            {
                var t = T(c);
                if (e.TenantId != t.TenantId || e.BranchId != t.BranchId) return Refuse(400, "Продажа другого ресторана");
                var duplicate = s.Sales.Any(x => x.Id == e.EventId);
                if (!duplicate) s.Sales.Add(new Sale { Id = e.EventId, TenantId = e.TenantId, BranchId = e.BranchId, TerminalId = t.Id, Sequence = e.Sequence,
                    OrderId = e.OrderId, ShiftId = e.ShiftId, TotalMinor = e.TotalMinor, SoldUnix = e.SoldAt.ToUnixTimeSeconds(), Json = JsonSerializer.Serialize(e) });
                return Results.Ok(new { e.EventId, duplicate });
            }
        });
        app.MapGet("/sync/sales", () => { lock (s) return Results.Ok(s.Sales.ToList()); });
        app.MapPut("/sync/delivery/orders/{id:guid}", (Guid id, JsonObject body, HttpContext c) =>
        {
            lock (s)
            {
                var cloudOrderId = s.Deliveries.TryGetValue(id, out var old) ? (Guid)old["cloudOrderId"]! : Guid.NewGuid();
                body["cloudOrderId"] = cloudOrderId; body["terminalId"] = T(c).Id; body["receivedUnix"] = Now(); s.Deliveries[id] = body;
                return Results.Ok(new { id, cloudOrderId });
            }
        });
        app.MapGet("/sync/delivery/orders", () => { lock (s) return Results.Ok(s.Deliveries.Values.ToList()); });

        // Devices: the Cloud assigns ids and revisions; the hub copies what it answers.
        IResult SaveDevice(HttpContext c, Guid? id, CloudDevice d)
        {
            lock (s)
            {
                if (string.IsNullOrWhiteSpace(d.Name) || string.IsNullOrWhiteSpace(d.Kind)) return Refuse(400, "Укажите название и тип устройства");
                var old = id is null ? null : s.Devices.FirstOrDefault(x => x.Id == id);
                if (id is not null && old is null) return Refuse(404, "Устройство не найдено");
                d.Id = id ?? Guid.NewGuid(); d.TenantId = T(c).TenantId; d.BranchId = T(c).BranchId; d.Revision = (old?.Revision ?? 0) + 1;
                if (old is not null) s.Devices.Remove(old);
                s.Devices.Add(d);
                return Results.Ok(d);
            }
        }
        app.MapGet("/sync/devices", () => { lock (s) return Results.Ok(s.Devices.ToList()); });
        app.MapPost("/sync/devices", (CloudDevice d, HttpContext c) => SaveDevice(c, null, d));
        app.MapPut("/sync/devices/{id:guid}", (Guid id, CloudDevice d, HttpContext c) => SaveDevice(c, id, d));
        app.MapDelete("/sync/devices/{id:guid}", (Guid id) =>
        {
            lock (s) return s.Devices.RemoveAll(x => x.Id == id) > 0 ? Results.Ok(new { id }) : Refuse(404, "Устройство не найдено");
        });

        // Shared orders of a terminal group: a write must name the revision it was based on.
        app.MapGet("/sync/group-orders", (HttpContext c) =>
        {
            lock (s) return T(c).GroupId is { } g ? Results.Ok(s.GroupOrders.Where(x => x.GroupId == g).Select(CloudStore.View).ToList()) : Refuse(409, "Касса не входит в группу");
        });
        app.MapPost("/sync/group-orders", (GroupOrderInput i, HttpContext c) =>
        {
            lock (s)
            {
                var t = T(c); var g = s.Groups.FirstOrDefault(x => x.Id == t.GroupId);
                if (g is null) return Refuse(409, "Касса не входит в группу");
                if (i.LeaderEpoch != 0 && i.LeaderEpoch != g.LeaderEpoch) return Refuse(409, "Главная касса группы сменилась. Обновите заказ.");
                var o = s.GroupOrders.FirstOrDefault(x => x.GroupId == g.Id && x.OrderId == i.OrderId);
                if ((o?.Revision ?? 0) != i.ExpectedRevision) return Refuse(409, "Общий заказ уже изменён на другой кассе.");
                if (o?.PaymentClaimTerminalId is { } payer && payer != t.Id) return Refuse(409, "Заказ сейчас оплачивается на другой кассе.");
                var sold = o is null ? null : CloudStore.View(o).SoldUnix;
                if (o is null) s.GroupOrders.Add(o = new CloudGroupOrder { TenantId = t.TenantId, BranchId = t.BranchId, GroupId = g.Id, OrderId = i.OrderId });
                o.Revision++; o.SourceTerminalId = t.Id; o.UpdatedUnix = Now();
                o.Json = JsonSerializer.Serialize(new GroupOrderSnapshot(i.OrderId, o.Revision, t.Id, i.Status, i.LinesJson, i.TotalMinor, i.MenuVersion, i.ReadyAtUnix,
                    i.FireAtUnix, i.Customer, o.UpdatedUnix, i.PaymentsJson, i.Status == "Paid" ? sold ?? o.UpdatedUnix : null, i.SourceShiftId));
                return Results.Ok(CloudStore.View(o));
            }
        });
        app.MapPost("/sync/group-orders/{orderId:guid}/payment-claim", (Guid orderId, GroupPaymentClaimInput i, HttpContext c) =>
        {
            lock (s)
            {
                var t = T(c); var g = s.Groups.FirstOrDefault(x => x.Id == t.GroupId);
                var o = s.GroupOrders.FirstOrDefault(x => x.GroupId == t.GroupId && x.OrderId == orderId);
                if (g is null || o is null || i.OrderId != orderId) return Refuse(404, "Общий заказ не найден.");
                if (s.GroupPayments.Any(x => x.ClaimId == i.ClaimId)) return Results.Ok(new { i.ClaimId });
                if (i.LeaderEpoch != g.LeaderEpoch) return Refuse(409, "Главная касса группы сменилась. Обновите заказ перед оплатой.");
                if (o.Revision != i.ExpectedRevision) return Refuse(409, "Заказ изменился на другой кассе. Обновите его перед оплатой.");
                if (o.PaymentClaimId is not null) return Refuse(409, "Предыдущая оплата заказа ещё не подтверждена.");
                var taken = s.GroupPayments.Where(x => x.OrderId == orderId && x.Status == "Committed").Sum(x => x.AmountMinor);
                if (i.AmountMinor <= 0 || taken + i.AmountMinor > CloudStore.View(o).TotalMinor) return Refuse(409, "Сумма оплаты больше остатка по заказу.");
                o.PaymentClaimId = i.ClaimId; o.PaymentClaimTerminalId = t.Id;
                s.GroupPayments.Add(new CloudGroupPayment { TenantId = t.TenantId, BranchId = t.BranchId, GroupId = g.Id, ClaimId = i.ClaimId, OrderId = orderId,
                    TerminalId = t.Id, Method = i.Method, TypeJson = i.Type is null ? null : JsonSerializer.Serialize(i.Type), AmountMinor = i.AmountMinor, CreatedUnix = Now() });
                return Results.Ok(new { i.ClaimId });
            }
        });
        IResult Settle(HttpContext c, Guid orderId, Guid claimId, bool approved, long tendered, string? rrn)
        {
            lock (s)
            {
                var p = s.GroupPayments.FirstOrDefault(x => x.ClaimId == claimId && x.OrderId == orderId && x.TerminalId == T(c).Id);
                if (p is null) return Refuse(404, "Заявка на оплату не найдена.");
                if (p.Status == "Pending") { p.Status = approved ? "Committed" : "Declined"; p.TenderedMinor = tendered; p.Rrn = rrn; p.ResolvedUnix = Now(); }
                foreach (var o in s.GroupOrders.Where(x => x.PaymentClaimId == claimId)) { o.PaymentClaimId = null; o.PaymentClaimTerminalId = null; }
                return Results.Ok(p);
            }
        }
        app.MapPost("/sync/group-orders/{orderId:guid}/payment-claim/{claimId:guid}/commit", (Guid orderId, Guid claimId, GroupPaymentCommitInput i, HttpContext c) =>
            Settle(c, orderId, claimId, true, i.TenderedMinor, i.Rrn));
        app.MapPost("/sync/group-orders/{orderId:guid}/payment-claim/{claimId:guid}/resolution", (Guid orderId, Guid claimId, GroupPaymentResolutionInput i, HttpContext c) =>
            Settle(c, orderId, claimId, i.Approved, i.TenderedMinor, i.Rrn));
        app.MapGet("/sync/group-payments", (HttpContext c) => { lock (s) return Results.Ok(s.GroupPayments.Where(x => x.GroupId == T(c).GroupId).ToList()); });

        // Yandex courier agent: offers are priced by the distance from the branch to the address sent.
        app.MapPost("/sync/delivery/yandex/offers", (YandexOfferRequest r) =>
        {
            var d = r.Destination;
            if (d is null || d.Latitude == 0 && d.Longitude == 0) return Refuse(400, "У адреса доставки нет координат.");
            lock (s)
            {
                var (lat, lon) = s.Origin();
                var km = 6371 * 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin((d.Latitude - lat) * Math.PI / 360), 2)
                    + Math.Cos(lat * Math.PI / 180) * Math.Cos(d.Latitude * Math.PI / 180) * Math.Pow(Math.Sin((d.Longitude - lon) * Math.PI / 360), 2)));
                var offers = new List<JsonObject>();
                foreach (var (tariff, factor, perKm) in new[] { ("courier", 1.0, 4), ("express", 1.6, 2) })
                {
                    var id = Guid.NewGuid().ToString("N");
                    offers.Add(s.Offers[id] = new JsonObject { ["offerId"] = id, ["orderId"] = r.OrderId, ["tariff"] = tariff,
                        ["priceMinor"] = (long)Math.Ceiling((19900 + 3900 * km) * factor / 100) * 100, ["distanceKm"] = Math.Round(km, 1),
                        ["etaMinutes"] = 15 + (int)(km * perKm), ["expiresUnix"] = Now() + 600 });
                }
                return Results.Ok(new { offers });
            }
        });
        app.MapPost("/sync/delivery/yandex/dispatch", (JsonObject r, HttpContext c) =>
        {
            lock (s)
            {
                var offerId = (string?)(r["offerId"] ?? r["yandexOfferId"]) ?? "";
                if (!s.Offers.TryGetValue(offerId, out var offer) || !Guid.TryParse((string?)r["orderId"], out var orderId) || (Guid)offer["orderId"]! != orderId)
                    return Refuse(404, "Предложение курьера не найдено. Запросите новое.");
                if (s.Dispatches.TryGetValue(orderId, out var existing))
                    return (string?)existing["offerId"] == offerId ? Results.Ok(existing) : Refuse(409, "Курьер по заказу уже вызван.");
                if ((long)offer["expiresUnix"]! < Now()) return Refuse(409, "Предложение курьера истекло. Запросите новое.");
                var id = Guid.NewGuid();
                var dispatch = s.Dispatches[orderId] = new JsonObject { ["dispatchId"] = id, ["orderId"] = orderId, ["offerId"] = offerId, ["tariff"] = offer["tariff"]!.DeepClone(),
                    ["priceMinor"] = offer["priceMinor"]!.DeepClone(), ["status"] = "accepted", ["pickupCode"] = RandomNumberGenerator.GetInt32(1000, 10000).ToString(),
                    ["trackingUrl"] = $"{c.Request.Scheme}://{c.Request.Host}/track/{id}", ["createdUnix"] = Now() };
                return Results.Ok(dispatch);
            }
        });
        app.MapGet("/sync/delivery/yandex/{orderId:guid}", (Guid orderId) =>
        {
            lock (s) return s.Dispatches.TryGetValue(orderId, out var d) ? Results.Ok(d) : Refuse(404, "Курьер по заказу не вызывался.");
        });
        app.MapGet("/sync/delivery/yandex", () => { lock (s) return Results.Ok(s.Dispatches.Values.ToList()); });

        // Updates: the newest enabled release of a channel and platform, and the start reports hubs send.
        app.MapGet("/sync/updates", (string? channel, string? platform) =>
        {
            lock (s)
            {
                var r = s.Releases.Where(x => x.Enabled && x.Channel == (channel ?? "stable") && x.Platform == (platform ?? "win-x64"))
                    .OrderByDescending(x => Version.TryParse(x.Version.Split('-', '+')[0], out var v) ? v : new Version()).FirstOrDefault();
                return r is null ? Results.NoContent() : Results.Ok(new { r.Version, r.Channel, r.Platform, r.PackageUrl, r.Sha256, r.Signature, r.SizeBytes, r.Mandatory, r.CreatedUnix });
            }
        });
        app.MapPost("/sync/updates/started", (JsonObject report, HttpContext c) =>
        {
            lock (s) { report["terminalId"] = T(c).Id; report["receivedUnix"] = Now(); s.UpdateReports.Add(report); return Results.Ok(new { received = s.UpdateReports.Count }); }
        });
        app.MapGet("/sync/updates/started", () => { lock (s) return Results.Ok(s.UpdateReports.ToList()); });

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            lock (s) { var (code, t) = s.Issue("Касса", null); Console.WriteLine($"Cloud stand-in: enrolment code {code} (valid 15 minutes, terminal {t.Id})."); }
        });
        return app;
    }

    sealed record CodeInput(string? Name, Guid? GroupId);
    sealed record EnrollInput(string? Code, string? Name);
}

/// <summary>What the stand-in Cloud holds: the seed, then whatever hubs send. Callers lock it.</summary>
public sealed class CloudStore
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly string? devToken;
    public MenuSnapshot Menu;
    public BranchConfig Config;
    public PaymentCatalog Payments;
    public List<Account> Accounts;
    public List<JsonObject> Staff;
    public List<CloudDevice> Devices;
    public List<CloudTerminal> Terminals;
    public List<CloudTerminalGroup> Groups;
    public List<UpdateRelease> Releases;
    public Dictionary<Guid, (string Hash, string ContentType, byte[] Bytes)> Images = new();
    public List<CloudGroupOrder> GroupOrders = new();
    public List<CloudGroupPayment> GroupPayments = new();
    public List<Sale> Sales = new();
    public Dictionary<Guid, JsonObject> Deliveries = new();
    public Dictionary<string, JsonObject> Offers = new();
    public Dictionary<Guid, JsonObject> Dispatches = new();
    public List<JsonObject> UpdateReports = new();

    public CloudStore(string seedJson, string? devToken)
    {
        this.devToken = string.IsNullOrEmpty(devToken) ? null : devToken;
        var seed = JsonSerializer.Deserialize<Seed>(seedJson, Web) ?? throw new InvalidDataException("Seed file is empty");
        Guid tenant = seed.TenantId, branch = seed.BranchId;
        foreach (var i in seed.Images ?? []) { var bytes = Convert.FromBase64String(i.Base64); Images[i.DishId] = (Security.Hash(bytes), i.ContentType, bytes); }
        Menu = seed.Menu with { Dishes = seed.Menu.Dishes.Select(d => Images.TryGetValue(d.Id, out var i) ? d with { ImageHash = i.Hash } : d).ToList() };
        Config = new BranchConfig { TenantId = tenant, BranchId = branch, Json = (seed.Config ?? new JsonObject()).ToJsonString() };
        Payments = new PaymentCatalog { TenantId = tenant, BranchId = branch, Revision = seed.PaymentTypes?.Revision ?? 1,
            Json = JsonSerializer.Serialize(seed.PaymentTypes?.Types ?? PaymentTypes.Defaults(), Web) };
        Accounts = (seed.Accounts ?? []).Select(a => new Account { Id = a.Id, TenantId = tenant, BranchId = branch, Username = a.Username,
            PasswordHash = Security.Password(a.Password), Role = a.Role ?? "Cashier", ValidUntilUnix = a.ValidUntilUnix }).ToList();
        Staff = seed.Staff ?? [];
        foreach (var m in Staff)
        {
            m["tenantId"] ??= tenant; m["branchId"] ??= branch; m["workspaceBranchId"] ??= m["branchId"]!.DeepClone();
            m["passwordHash"] = Security.Password((string?)m["password"] ?? Security.Token()); m.Remove("password");
        }
        Devices = seed.Devices ?? [];
        foreach (var d in Devices) { d.TenantId = tenant; d.BranchId = branch; }
        Terminals = seed.Terminals ?? [];
        foreach (var t in Terminals) { t.TenantId = tenant; t.BranchId = branch; }
        Groups = seed.Groups ?? [];
        foreach (var g in Groups) { g.TenantId = tenant; g.BranchId = branch; }
        Releases = seed.Releases ?? [];
    }

    /// <summary>The dev token acts as the first seeded terminal; any other token must be one issued at enrolment.</summary>
    public CloudTerminal? Authenticate(string token, bool admin)
    {
        lock (this)
            return token.Length > 0 && token == devToken ? Terminals.FirstOrDefault()
                : admin ? null : Terminals.FirstOrDefault(x => x.Enabled && x.HubKeyHash == Security.Hash(token));
    }

    /// <summary>A new terminal waiting for its hub: six digits, valid for 15 minutes.</summary>
    public (string Code, CloudTerminal Terminal) Issue(string name, Guid? groupId)
    {
        var code = Security.EnrollmentCode();
        var t = new CloudTerminal { Id = Guid.NewGuid(), TenantId = Config.TenantId, BranchId = Config.BranchId, Name = name, GroupId = groupId,
            EnrollmentCodeHash = Security.Hash(code), EnrollmentExpiresUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 900, CreatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        Terminals.Add(t);
        return (code, t);
    }

    public (double Lat, double Lon) Origin()
    {
        var c = JsonNode.Parse(Config.Json);
        return ((double?)c?["latitude"] ?? 55.7558, (double?)c?["longitude"] ?? 37.6173);
    }

    public static GroupOrderSnapshot View(CloudGroupOrder o) =>
        JsonSerializer.Deserialize<GroupOrderSnapshot>(o.Json)! with { Revision = o.Revision, SourceTerminalId = o.SourceTerminalId, UpdatedUnix = o.UpdatedUnix };

    sealed record Seed(Guid TenantId, Guid BranchId, JsonObject? Config, MenuSnapshot Menu, List<SeedImage>? Images, List<SeedAccount>? Accounts,
        List<JsonObject>? Staff, PaymentCatalogView? PaymentTypes, List<CloudDevice>? Devices, List<CloudTerminal>? Terminals,
        List<CloudTerminalGroup>? Groups, List<UpdateRelease>? Releases);
    sealed record SeedImage(Guid DishId, string ContentType, string Base64);
    sealed record SeedAccount(Guid Id, string Username, string Password, string? Role, long? ValidUntilUnix);
}
