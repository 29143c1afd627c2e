/*
 * Reads kitchen routing rules from a branch's JSON config, sends each order line to a kitchen
 * place, and prints only what changed since the last print. Read builds the config. TypeFor,
 * PlaceForDish and PlaceFor choose a place for a dish, and LineKey names a line so it can be found
 * again after edits. Plan compares the order's current lines with the ledger of printed lines that
 * Ledger loads, and PrintAsync prints that plan ticket by ticket, writing the updated ledger back
 * to the order after every ticket that prints. Route shows the plan without printing, and Print
 * runs PrintAsync for an HTTP request.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Restaurant.Devices;
using Restaurant.Domain;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

/// <summary>
/// Kitchen printing rules plus the printing episode for an order. The rules decide a plan from
/// data alone; <see cref="PrintAsync"/> sends that plan to the printers and records what printed.
/// </summary>
public static class KitchenRouting
{
    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively. The ledger is
    /// written and read with these same options, so the two match.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This id need not belong to any configured place. PrintAsync then finds no place for it, uses
    /// the generic kitchen name and has no printers for it.
    /// </summary>
    public const string ImplicitPlace = "kitchen";

    /// <summary>
    /// Each setting starts from a default and is replaced only when its property is present with
    /// the expected kind. A JsonException is swallowed and the values read up to that point are
    /// kept. It can come from bad syntax, or from cookingTypes not deserializing as CookingType.
    /// </summary>
    public static KitchenRoutingConfig Read(string? json)
    {
        var places = new List<KitchenPlace>();
        string? def = null;
        var mode = "off";
        // Null and empty are different here. With no cookingTypes property, PlaceForDish routes by
        // place categories. A present array, even an empty one, switches routing to cooking types.
        var types = (CookingType[]?)null;
        var assignments = new Dictionary<Guid, string>();
        string? defaultType = null;
        var peak = false;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("kitchenPlaces", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var p in arr.EnumerateArray())
                    {
                        // Returns a printer id only for a string that parses as a Guid; anything
                        // else gives null. A place with a missing or bad printer id is still kept,
                        // just without that printer.
                        Guid? Printer(string prop) =>
                            p.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
                            && Guid.TryParse(v.GetString(), out var g) ? g : null;
                        var id = p.TryGetProperty("id", out var i) ? i.GetString() : null;
                        var nm = p.TryGetProperty("name", out var n) ? n.GetString() : null;
                        // A place with no id or no name is dropped completely, so no category can
                        // route to it.
                        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(nm))
                        {
                            continue;
                        }
                        // Category prefixes are trimmed and blanks are removed. A non-array value
                        // gives no prefixes, so the place can be chosen only through the default
                        // or first-place fallback.
                        var cats = p.TryGetProperty("categories", out var c) && c.ValueKind == JsonValueKind.Array
                            ? c.EnumerateArray().Select(x => x.GetString()?.Trim() ?? "").Where(x => x.Length > 0).ToArray()
                            : [];
                        places.Add(new KitchenPlace(
                            id!, nm!, Printer("printerId"), Printer("backupPrinterId"), cats,
                            p.TryGetProperty("printEachDish", out var pe) && pe.ValueKind == JsonValueKind.True));
                    }
                }
                // The default id is stored even if no place has it; PlaceFor checks that later.
                if (root.TryGetProperty("defaultKitchenPlaceId", out var d) && d.ValueKind == JsonValueKind.String)
                {
                    def = d.GetString();
                }
                // Any value other than "payment", including a missing one, leaves the mode at
                // "off".
                if (root.TryGetProperty("servicePrintMode", out var m) && m.GetString() == "payment")
                {
                    mode = "payment";
                }
                if (root.TryGetProperty("cookingTypes", out var t) && t.ValueKind == JsonValueKind.Array)
                {
                    types = JsonSerializer.Deserialize<CookingType[]>(t.GetRawText(), Web) ?? [];
                }
                if (root.TryGetProperty("cookingAssignments", out var a) && a.ValueKind == JsonValueKind.Array)
                {
                    foreach (var x in a.EnumerateArray())
                    {
                        // An entry counts only if dishId parses as a Guid and typeId is a string.
                        // For a repeated dishId, the later entry overwrites the earlier one.
                        if (x.TryGetProperty("dishId", out var dv) && dv.TryGetGuid(out var g)
                            && x.TryGetProperty("typeId", out var ti) && ti.ValueKind == JsonValueKind.String)
                        {
                            assignments[g] = ti.GetString()!;
                        }
                    }
                }
                if (root.TryGetProperty("defaultCookingTypeId", out var dct) && dct.ValueKind == JsonValueKind.String)
                {
                    defaultType = dct.GetString();
                }
                // Only a literal JSON true turns peak mode on.
                peak = root.TryGetProperty("kitchenPeakMode", out var kp) && kp.ValueKind == JsonValueKind.True;
            }
            catch (JsonException)
            {
            }
        }
        return new KitchenRoutingConfig(places.ToArray(), def, mode, types, assignments, defaultType, peak);
    }

    /// <summary>
    /// An explicit dish assignment wins. If it names an unknown type id, the result is null and
    /// category matching is not tried. Otherwise the longest matching category prefix wins, then
    /// the default type. For example, types with "Drinks" and "drinks/hot" both match "Drinks / Hot
    /// / Tea", and "drinks/hot" is chosen.
    /// </summary>
    public static CookingType? TypeFor(KitchenRoutingConfig cfg, Guid dishId, string category)
    {
        if (cfg.Types is null)
        {
            return null;
        }
        if (cfg.Assignments is not null && cfg.Assignments.TryGetValue(dishId, out var id))
        {
            return cfg.Types.FirstOrDefault(t => t.Id == id);
        }
        var path = Normalize(category);
        return cfg.Types
            .SelectMany(t => (t.Categories ?? []).Select(c => (Type: t, Prefix: Normalize(c))))
            .Where(x => x.Prefix.Length > 0 && (path == x.Prefix || path.StartsWith(x.Prefix + "/", StringComparison.Ordinal)))
            .OrderByDescending(x => x.Prefix.Length)
            .Select(x => x.Type)
            .FirstOrDefault() ?? cfg.Types.FirstOrDefault(t => t.Id == cfg.DefaultTypeId);
    }

    /// <summary>
    /// When cooking types are configured, the place comes only from the type's PlaceId, and the
    /// places' own categories are ignored. A dish with no type goes to ImplicitPlace.
    /// </summary>
    public static string PlaceForDish(KitchenRoutingConfig cfg, Guid dishId, string category) =>
        cfg.Types is not null ? TypeFor(cfg, dishId, category)?.PlaceId ?? ImplicitPlace : PlaceFor(cfg, category);

    /// <summary>
    /// The kitchen place for a dish category. A category matches a place when it sits under one of
    /// the place's prefixes; the longest match wins, with explicit order breaking ties. A category
    /// that no rule names falls back to the default place, then the first one, then the station.
    /// </summary>
    public static string PlaceFor(KitchenRoutingConfig cfg, string category)
    {
        var path = Normalize(category);
        var best = cfg.Places
            .SelectMany(p => p.Categories.Select(c => (PlaceId: p.Id, Prefix: Normalize(c))))
            .Where(x => x.Prefix.Length > 0 && (path == x.Prefix || path.StartsWith(x.Prefix + "/", StringComparison.Ordinal)))
            .OrderByDescending(x => x.Prefix.Length)
            .FirstOrDefault();
        // If nothing matched, FirstOrDefault returns the default tuple, whose PlaceId is null.
        if (best.PlaceId is not null)
        {
            return best.PlaceId;
        }
        var def = cfg.DefaultPlaceId;
        // The default is used only if it names a place that exists.
        if (def is not null && cfg.Places.Any(p => p.Id == def))
        {
            return def;
        }
        return cfg.Places.FirstOrDefault()?.Id ?? ImplicitPlace;
    }

    /// <summary>
    /// Trims every segment, drops empty ones and lowercases the result, so "  Bar//Beer " becomes
    /// "bar/beer". Callers add "/" before calling StartsWith, so a prefix "bar" does not match
    /// "barbecue".
    /// </summary>
    private static string Normalize(string path) =>
        string.Join("/", (path ?? "").Split('/').Select(x => x.Trim()).Where(x => x.Length > 0)).ToLowerInvariant();

    /// <summary>
    /// A line's printing identity. <see cref="SaleLine.LineId"/> ties two lines of the same
    /// dish-with-modifiers together; without it the line is judged by its dish, comment, weight and
    /// modifiers, which is what makes two otherwise-identical lines distinct.
    /// </summary>
    public static string LineKey(SaleLine l)
    {
        // When LineId is missing, the comment, weight and modifiers are part of the key. Changing
        // any of them makes a new key, so Plan cancels the old entry as unseen and prints the line
        // as new.
        if (l.LineId is not null)
        {
            return l.LineId;
        }
        // Modifiers with zero quantity are left out, so they do not change the key. Quantity is
        // not in the key, which is why quantity changes are compared on the same ledger entry.
        var signature = ModifierMath.Signature(l.Modifiers?.Where(x => x.Quantity > 0).Select(x => (x.Id, x.Quantity)));
        return l.DishId
            + "|" + l.Comment
            + "|" + l.WeightMinor
            + (signature.Length > 0 ? "|" + signature : "");
    }

    /// <summary>
    /// Returns null rather than an empty string when nothing is listed, so it compares equal to a
    /// ledger entry that was stored without modifiers.
    /// </summary>
    public static string? ModifierText(SaleLine l)
    {
        var lines = ModifierMath.Kitchen(l.Modifiers);
        var s = string.Join('\n', lines);
        return s.Length > 0 ? s : null;
    }

    /// <summary>
    /// Empty or unreadable JSON gives an empty ledger, and Plan then treats every line as never
    /// printed.
    /// </summary>
    public static Dictionary<string, PrintedLine> Ledger(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new();
        }
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, PrintedLine>>(json, Web) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    /// <summary>One ticket line: what to say about a dish and whether it is added or taken away.</summary>
    public sealed record TicketLine(string Key, PrintedLine Line, bool Cancel);

    /// <summary>
    /// Decide what to print for the order's current state against what is already recorded as
    /// printed. Returns the ticket lines by kitchen place.
    ///
    /// Only what is new is printed: an added dish, an added modifier or a changed comment is a
    /// fresh line, a removed dish is a cancel ticket, and an unchanged line prints nothing. A
    /// quantity that only grows prints just the difference; one that shrinks cancels the surplus
    /// on the station that already has it.
    /// </summary>
    public static Dictionary<string, List<TicketLine>> Plan(
        IReadOnlyList<SaleLine> lines, IReadOnlyDictionary<string, PrintedLine> ledger,
        Func<Guid, string> category, KitchenRoutingConfig cfg, bool cancelOnly)
    {
        var plan = new Dictionary<string, List<TicketLine>>();

        // A place's list is created only when a ticket line is added, so a place with nothing to
        // print is absent, and an empty plan means nothing to send.
        void Add(string place, TicketLine t)
        {
            if (!plan.TryGetValue(place, out var list))
            {
                plan[place] = list = new();
            }
            list.Add(t);
        }

        // Collects the keys of current lines. The final loop cancels ledger entries whose line no
        // longer exists.
        var seen = new HashSet<string>();
        foreach (var l in lines)
        {
            var key = LineKey(l);
            seen.Add(key);
            var printed = ledger.GetValueOrDefault(key);
            // A line that has already printed keeps its recorded place even if routing has changed
            // since. Its top-ups and cancels then reach the station that holds it.
            var placeId = printed?.PlaceId ?? PlaceForDish(cfg, l.DishId, category(l.DishId));
            // Cooking minutes come from the dish's type, using PeakMinutes while peak mode is on.
            // A dish with no type gets no time.
            var cfgType = TypeFor(cfg, l.DishId, category(l.DishId));
            var fresh = new PrintedLine(
                l.Name,
                placeId,
                l.Quantity,
                l.WeightMinor,
                l.Unit,
                l.Comment,
                cfgType is null ? null : (cfg.PeakMode ? cfgType.PeakMinutes : cfgType.Minutes),
                ModifierText(l));
            var weighed = l.WeightMinor is > 0;
            if (printed is null)
            {
                if (!cancelOnly)
                {
                    Add(placeId, new TicketLine(key, fresh, false));
                }
                continue;
            }
            // A change of text cancels the whole printed line and then prints the fresh one. With
            // cancelOnly, only the cancel is queued.
            if (printed.Comment != l.Comment || printed.Name != l.Name || printed.Unit != l.Unit
                || printed.Modifiers != fresh.Modifiers)
            {
                Add(placeId, new TicketLine(key, printed, true));
                if (!cancelOnly)
                {
                    Add(placeId, new TicketLine(key, fresh, false));
                }
                continue;
            }
            // A counted line (no weight now and none in the ledger) prints only the difference.
            // Printed 2 and now 5 adds 3; printed 2 and now 1 cancels 1. Under cancelOnly, growth
            // is ignored.
            if (!weighed && printed.WeightMinor is not > 0)
            {
                if (l.Quantity > printed.Quantity && !cancelOnly)
                {
                    Add(placeId, new TicketLine(key, printed with { Quantity = l.Quantity - printed.Quantity }, false));
                }
                else if (l.Quantity < printed.Quantity)
                {
                    Add(placeId, new TicketLine(key, printed with { Quantity = printed.Quantity - l.Quantity }, true));
                }
                continue;
            }
            // A weighed line cannot be partly cancelled. Any change in weight or quantity cancels
            // the printed line as a whole and prints the new one.
            if (l.WeightMinor == printed.WeightMinor && l.Quantity == printed.Quantity)
            {
                continue;
            }
            Add(placeId, new TicketLine(key, printed, true));
            if (cancelOnly)
            {
                continue;
            }
            Add(placeId, new TicketLine(key, fresh, false));
        }

        // A ledger entry with no current line is cancelled at its recorded place. For a cancelled
        // order, which passes no lines, this cancels everything that has printed.
        foreach (var (key, printed) in ledger)
        {
            if (!seen.Contains(key))
            {
                Add(printed.PlaceId, new TicketLine(key, printed, true));
            }
        }
        return plan;
    }

    /// <summary>
    /// The plain-text ticket for a place.
    /// </summary>
    public static string Ticket(
        string title, string placeName, LocalOrder order, string restaurant,
        IEnumerable<PrintedLine> lines, bool cancel, bool simulated, string note)
    {
        // Converts unix seconds to the host's local time before formatting.
        string Local(long unix, string format) =>
            DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString(format);

        // Cancel lines get a leading "-". The amount column comes from Money.Amount on a throwaway
        // SaleLine built from the printed quantity, weight and unit. Each modifier goes on its own
        // indented line, and the cooking time appears only on tickets that add dishes.
        var body = string.Join("\n", lines.Select(l =>
            (cancel ? "-" : "") + Money.Amount(new SaleLine(Guid.Empty, l.Name, 0, l.Quantity, "DEMO_NO_TAX", l.WeightMinor, l.Unit))
            + " · " + l.Name
            + (string.IsNullOrWhiteSpace(l.Modifiers) ? "" : string.Concat(l.Modifiers.Split('\n').Select(m => "\n    " + m)))
            + (string.IsNullOrWhiteSpace(l.Comment) ? "" : "\n  ↳ " + l.Comment)
            + (!cancel && l.CookingMinutes is > 0 ? $"\n  Приготовить за {l.CookingMinutes} мин." : "")));
        // The ready line appears only when the order has a ready time.
        var ready = order.ReadyAtUnix is { } u ? $"ГОТОВНОСТЬ: {Local(u, "HH:mm, dd.MM")}\n" : "";
        var prefix = simulated ? "ЭМУЛЯТОР ПЕЧАТИ · ПРИНТЕР НЕ ПОДКЛЮЧЁН\n" : "";
        // In this raw string literal the closing quotes set the indentation that is removed. The
        // order is shown by the first 8 characters of its Guid.
        return $"""
            {prefix}{title} · {placeName}
            {restaurant}
            Заказ {order.Id.ToString()[..8]}
            {ready}Гость: {(string.IsNullOrWhiteSpace(order.Customer) ? "—" : order.Customer)}
            --------------------------------
            {body}
            --------------------------------
            Передано: {Local(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "HH:mm, dd.MM")}
            {(cancel ? "Отмена позиций. Не готовить." : string.IsNullOrWhiteSpace(note) ? "Не является чеком об оплате." : note)}
            """;
    }

    /// <summary>
    /// Print everything this order still needs at every kitchen place and record each ticket in
    /// the ledger as soon as it has printed. Re-running is safe: nothing recorded is printed twice.
    /// </summary>
    public static async Task<ServicePrintResult> PrintAsync(
        HubDb db, LocalOrder order, IReceiptPrinter fallback, string fallbackRestaurant,
        bool cancelOnly, ILogger logger, CancellationToken ct,
        Func<INonFiscalPrinter?>? register = null)
    {
        // Uses the single state row; SingleOrDefaultAsync throws if there is more than one.
        var state = await db.State.AsNoTracking().SingleOrDefaultAsync(ct);
        var terminal = TerminalDeviceScope.Current(db);
        // Refuses to print when there is no state, or the order belongs to another tenant or
        // branch. It also refuses when the order has a group conflict or its GroupSourceTerminalId
        // names a different terminal. Nothing is written in these cases.
        if (state is null || order.TenantId != state.TenantId || order.BranchId != state.BranchId
            || order.GroupConflict || order.GroupSourceTerminalId is { } r && r != terminal)
        {
            return new ServicePrintResult(false, [], ["Кухня"], [],
                "Заказ изменён или принадлежит другой кассе. Обновите его на кассе-владельце.");
        }
        var cfg = KitchenRouting.Read(state?.ConfigJson);
        var (restaurant, note) = LocalSettings.Branch(state?.ConfigJson, fallbackRestaurant);
        var menu = state is not null && !string.IsNullOrWhiteSpace(state.MenuJson)
            ? JsonSerializer.Deserialize<MenuSnapshot>(state.MenuJson)
            : null;
        var categories = menu?.Dishes.ToDictionary(d => d.Id, d => d.Category) ?? new();
        string Category(Guid id) => categories.GetValueOrDefault(id);

        // A cancelled order counts as having no lines, and cancelOnly is forced below, so the plan
        // only cancels what the kitchen already has.
        List<SaleLine> lines = order.Status == "Cancelled"
            ? []
            : JsonSerializer.Deserialize<List<SaleLine>>(order.LinesJson) ?? [];

        // A kitchen copy printed before the ledger existed cannot be diffed against, so it is
        // not reprinted automatically.
        cancelOnly |= order.Status == "Cancelled";
        if (string.IsNullOrWhiteSpace(order.KitchenPrintJson) && order.KitchenPrintedUnix is not null)
        {
            return new ServicePrintResult(
                false, [], ["Кухня"], [],
                "Заказ печатался до обновления. Проверьте старый бон на кухне: автоматическая повторная печать заблокирована.");
        }

        // This is the working copy that is updated after each printed ticket; it is compared with
        // the lines again at the end.
        var ledger = Ledger(order.KitchenPrintJson);
        var plan = Plan(lines, ledger, Category, cfg, cancelOnly);
        // Nothing to send. A normal print stamps the order as printed and bumps Revision; a
        // cancel-only run writes nothing.
        if (plan.Count == 0)
        {
            // Nothing to send: the order counts as printed.
            if (!cancelOnly && order.KitchenPrintedUnix is null)
            {
                order.KitchenPrintedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                order.Revision++;
                await db.SaveChangesAsync(ct);
            }
            return new ServicePrintResult(
                true, [], [], [],
                cancelOnly ? "Отменять на кухне нечего." : "Все блюда уже отправлены на кухню.");
        }
        // Loads enabled ESC/POS kitchen and receipt printers plus the ATOL fiscal register,
        // without tracking, because devices are only read.
        var devices = await db.Devices.AsNoTracking().Where(x => x.Enabled && (
            x.Kind == "escpos" && (x.Role == "kitchen" || x.Role == "receipt") || x.Kind == "atol-kkt" && x.Role == "fiscal"))
            .ToListAsync(ct);

        // A device that belongs to another till is treated as absent.
        Device? Find(Guid? id) =>
            id is { } g ? devices.FirstOrDefault(x => x.Id == g && TerminalDeviceScope.Visible(x, terminal)) : null;

        // Returns a target only for an ESC/POS device. A register device gives null here and is
        // handled by PlaceOnRegister.
        PrinterTarget? Target(Guid? id)
        {
            var d = Find(id);
            return d is { Kind: "escpos" }
                ? new PrinterTarget(d.Transport, d.Host, d.Port, d.CodePage, d.Columns, d.ModelCode)
                : null;
        }

        bool PlaceOnRegister(Guid? id) => Find(id)?.Kind == "atol-kkt"; // non-fiscal document on the till's own register

        async Task<bool> PrintOnRegister(string placeName, string text)
        {
            // The register factory may be missing or may return null; both count as a failed
            // print.
            var printer = register?.Invoke();
            if (printer is null)
            {
                logger.LogWarning("Kitchen place {Place}: the ATOL register is not available on this till", placeName);
                return false;
            }
            var error = await printer.PrintNonFiscalAsync(text, ct);
            if (error is null)
            {
                return true;
            }
            logger.LogWarning("Kitchen place {Place}: ATOL non-fiscal print failed: {Error}", placeName, error);
            return false;
        }

        // Any earlier ledger entry makes new dishes print under the follow-up title instead of the
        // first-order title.
        var followUp = ledger.Count > 0;
        var placesSent = new List<string>();
        var printedFailed = new List<string>();
        var tickets = new List<string>();
        foreach (var (placeId, placeLines) in plan)
        {
            // The place is null for ImplicitPlace or for a place id that has left the config. It
            // then has no printers and uses the generic name.
            var place = cfg.Places.FirstOrDefault(p => p.Id == placeId);
            var placeName = place?.Name ?? "Кухня";
            // jobs: ticket to print for this place — one per ticket, so each is its own document
            var jobs = new List<(string Title, string Text, List<TicketLine> Lines)>();
            var added = placeLines.Where(i => !i.Cancel).ToList();
            var removed = placeLines.Where(i => i.Cancel).ToList();
            var primary = Target(place?.PrinterId);
            var backup = Target(place?.BackupPrinterId);
            var onRegister = PlaceOnRegister(place?.PrinterId) || PlaceOnRegister(place?.BackupPrinterId);
            // The till's own printer is a last resort only when the config has no places and no
            // non-empty cooking types. Its tickets are marked as simulated when that printer's
            // kind is "simulator".
            bool useFallback = cfg.Places.Length == 0 && !(cfg.Types is { Length: > 0 });
            var simulated = useFallback && fallback.Kind == "simulator";

            void AddJobs(string title, List<TicketLine> batch, bool cancel)
            {
                // With PrintEachDish set, every ticket line becomes its own ticket; otherwise the
                // whole batch prints as one.
                var groups = (place?.PrintEachDish ?? false)
                    ? batch.Select(i => new List<TicketLine> { i })
                    : new[] { batch };
                foreach (var group in groups)
                {
                    jobs.Add((title, Ticket(title, placeName, order, restaurant, group.Select(i => i.Line), cancel, simulated, note), group));
                }
            }

            // Tries printers in a fixed order and stops at the first success. First the register,
            // if it is the primary device. Then the ESC/POS primary and backup. Then the register,
            // if it is the backup. Finally the fallback printer, when allowed.
            async Task<bool> PrintTicket(string title, string text)
            {
                var job = new PrintJob($"{title} · {placeName}", text);
                if (onRegister && PlaceOnRegister(place?.PrinterId) && await PrintOnRegister(placeName, text))
                {
                    return true;
                }
                foreach (var target in new[] { primary, backup }.Where(t => t is not null))
                {
                    var error = "";
                    // The error callback keeps the printer's message so the warning below can log
                    // it.
                    if (await new EscPosReceiptPrinter(() => target!, m => error = m).PrintAsync(job, ct))
                    {
                        return true;
                    }
                    logger.LogWarning("Kitchen place {Place}: printer failed: {Error}", placeName, error);
                }
                if (PlaceOnRegister(place?.BackupPrinterId) && await PrintOnRegister(placeName, text))
                {
                    return true;
                }
                return useFallback && await fallback.PrintAsync(job, ct);
            }

            // Cancels are queued before additions. A changed line therefore prints its cancel
            // before its replacement, and the ledger is reduced before the fresh line is added.
            if (removed.Count > 0)
            {
                AddJobs("", removed, true);
            }
            if (added.Count > 0)
            {
                AddJobs(followUp ? "ДОЗАКАЗ" : "ЗАКАЗ НА КУХНЮ", added, false);
            }

            // Print ticket by ticket, recording each one the moment it prints: when the printer
            // dies midway only the rest of the order is retried, never the chits already out.
            // A ticket that did not print counts the place as failed, so an order cannot be
            // declared printed while a dish is still missing from the kitchen.
            var placeOk = true;
            foreach (var (title, text, sent) in jobs)
            {
                // On the first failure this place stops, and its remaining tickets stay out of the
                // ledger for the next attempt. Other places are still tried.
                var printed = await PrintTicket(title, text);
                if (!printed)
                {
                    placeOk = false;
                    break;
                }
                tickets.Add(text);
                foreach (var l in sent)
                {
                    if (!l.Cancel)
                    {
                        // An added counted line is added onto the recorded quantity (2 recorded
                        // plus 3 printed gives 5). A weighed line replaces the entry.
                        ledger.TryGetValue(l.Key, out var prior);
                        ledger[l.Key] = !l.Line.WeightMinor.HasValue && prior?.WeightMinor is null
                            ? l.Line with { Quantity = (prior?.Quantity ?? 0) + l.Line.Quantity }
                            : l.Line;
                    }
                    else if (ledger.TryGetValue(l.Key, out var was))
                    {
                        // A cancel subtracts from the recorded quantity (5 minus 2 leaves 3).
                        // Nothing left, or a weighed entry, removes the key.
                        var left = was.Quantity - l.Line.Quantity;
                        if (left > 0 && was.WeightMinor is null)
                        {
                            ledger[l.Key] = was with { Quantity = left };
                        }
                        else
                        {
                            ledger.Remove(l.Key);
                        }
                    }
                }
                // Saving the ledger, the ticket text and the Revision after every ticket keeps the
                // record accurate if a later ticket fails or the process stops.
                order.KitchenPrintJson = JsonSerializer.Serialize(ledger, Web);
                order.KitchenTicket = string.Join("\n\n", tickets);
                order.Revision++;
                await db.SaveChangesAsync(ct);
            }
            (placeOk ? placesSent : printedFailed).Add(placeName);
        }

        // The order counts as printed only when every place printed and nothing is left to send.
        if (placesSent.Count > 0 && printedFailed.Count == 0
            && Plan(lines, ledger, Category, cfg, false).Count == 0)
        {
            order.KitchenPrintedUnix ??= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            order.Revision++;
            await db.SaveChangesAsync(ct);
        }
        else if (order.KitchenPrintedUnix is not null)
        {
            order.KitchenPrintedUnix = null;
            order.Revision++;
            await db.SaveChangesAsync(ct);
        }

        // The message lists the places that printed and then those that failed. Ok is true only
        // when no place failed.
        var message = printedFailed.Count == 0
            ? $"Отправлено: {string.Join(", ", placesSent)}."
            : (placesSent.Count > 0 ? $"Отправлено: {string.Join(", ", placesSent)}. " : "")
            + $"Не напечатано: {string.Join(", ", printedFailed)} — проверьте принтер и сообщите повару.";
        return new ServicePrintResult(printedFailed.Count == 0, [..placesSent], [..printedFailed], [..tickets], message);
    }

    /// <summary>The plan a print would send now, by kitchen place, without printing.</summary>
    public static async Task<IResult> Route(Guid id, HubDb db, CancellationToken ct)
    {
        // Read-only preview: it uses the same Read, Ledger and Plan steps as PrintAsync and saves
        // nothing. Only a cancelled order is planned as cancel-only.
        var order = await db.Orders.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct);
        if (order is null) return Results.NotFound();
        var state = await db.State.AsNoTracking().SingleAsync(ct);
        var cfg = Read(state.ConfigJson);
        var categories = (string.IsNullOrWhiteSpace(state.MenuJson) ? null : JsonSerializer.Deserialize<MenuSnapshot>(state.MenuJson))?.Dishes.ToDictionary(d => d.Id, d => d.Category) ?? new();
        List<SaleLine> lines = order.Status == "Cancelled" ? [] : JsonSerializer.Deserialize<List<SaleLine>>(order.LinesJson) ?? [];
        var plan = Plan(lines, Ledger(order.KitchenPrintJson), x => categories.GetValueOrDefault(x)!, cfg, order.Status == "Cancelled");
        return Results.Ok(new { order.Id, order.KitchenPrintedUnix, order.KitchenTicket,
            Places = plan.Select(p => new { Id = p.Key, Name = cfg.Places.FirstOrDefault(x => x.Id == p.Key)?.Name ?? "Кухня", Lines = p.Value }) });
    }

    /// <summary>Kitchen and service print of an order: <see cref="PrintAsync"/> with the till's printers.</summary>
    public static async Task<IResult> Print(Guid id, ServicePrintInput? input, HubDb db, IReceiptPrinter printer,
        IConfiguration config, ILoggerFactory logs, IServiceProvider services, CancellationToken ct)
    {
        // The order is loaded with tracking because PrintAsync changes it and saves it. A failed
        // result is returned as 409 with the same body.
        var order = await db.Orders.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (order is null) return Results.NotFound();
        var result = await PrintAsync(db, order, printer, config["RestaurantName"] ?? "Ресторан", input?.CancelOnly ?? false,
            logs.CreateLogger("kitchen"), ct, () => RegisterPrinter.From(services));
        return result.Ok ? Results.Ok(result) : Results.Conflict(result);
    }
}
