/*
 * Validates, publishes and prices dish modifiers, prices sale lines and validates payment types,
 * with amounts held as long minor units. ModifierMath.Clean checks a whole modifier catalog and
 * its schemes. Publish turns a dish's scheme into POS groups, leaving out unavailable items. Build
 * turns a dish view's groups plus the customer's choice into SaleModifier records with free units
 * assigned, and Validate re-checks stored lines. Money prices each line from the dish price,
 * weight and per-portion modifier cost, and PaymentTypes reads and checks payment type definitions
 * and snapshots from JSON. Rejected input raises ArgumentException with a Russian message for the
 * user.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Restaurant.Domain;
using System.Text.Json;

/// <summary>
/// Static helpers behind modifier schemes: catalog checks, per-dish publishing, building and
/// re-checking a line's modifiers, and order-independent comparison.
/// </summary>
public static class ModifierMath
{
    /// <summary>
    /// Clean enforces the first four caps. MaxQuantity bounds option maximums, group free quantity
    /// and stored quantities. MaxPerLine bounds the modifiers sent for, or stored on, one line.
    /// </summary>
    public const int MaxItems = 500;
    public const int MaxSchemes = 200;
    public const int MaxGroups = 20;
    public const int MaxOptions = 50;
    public const int MaxQuantity = 99;
    public const int MaxPerLine = 60;
    /// <summary>Цена порций одной единицы количества</summary>
    public static long PerPortion(IEnumerable<SaleModifier>? mods) => mods == null ? 0 : mods.Aggregate(0L, (s, m) => checked(s + m.PriceMinor * (m.Quantity - m.Free)));
    /// <summary>
    /// Sorts ids ordinally by their 32-hex-digit "N" form and joins them as id=qty with commas, so
    /// the same pairs in any order give the same string. Null gives an empty string.
    /// </summary>
    public static string Signature(IEnumerable<(Guid ModifierId, int Quantity)>? mods) => mods == null ? "" : string.Join(",", mods.OrderBy(x => x.ModifierId.ToString("N"), StringComparer.Ordinal).Select(x => x.ModifierId.ToString("N") + "=" + x.Quantity));

    /// <summary>Совпадает ли состав модификаторов без учёта порядка схемы</summary>
    public static bool Same(IReadOnlyList<SaleModifier> before, IReadOnlyList<LineModifierInput> input)
    {
        // Zero quantities count as absent on both sides, so a modifier that was dropped and one
        // sent with quantity 0 compare equal.
        var old = (before ?? []).Where(x => x.Quantity > 0).ToDictionary(x => x.Id, x => x.Quantity);
        var next = new Dictionary<Guid, int>();
        foreach (var i in input)
        {
            // A repeated id in the input makes the lists differ outright, instead of the later
            // entry overwriting the earlier one.
            if (next.ContainsKey(i.ModifierId)) return false;
            if (i.Quantity > 0) next[i.ModifierId] = i.Quantity;
        }
        // Equal counts plus every old pair found with the same quantity in next means both maps
        // hold exactly the same pairs.
        return old.Count == next.Count && old.All(x => next.TryGetValue(x.Key, out var q) && q == x.Value);
    }
    /// <summary>Собрать модификаторы из опубликованной схемы и выбора клиента</summary>
    public static List<SaleModifier>? Build(DishView dish, IReadOnlyList<LineModifierInput>? input, IReadOnlyList<SaleModifier>? previous = null)
    {
        var groups = dish.Modifiers ?? [];
        // A dish with no groups accepts no positive selection and its line gets null modifiers.
        if (groups.Count == 0)
        {
            if (input is { Count: > 0 } && input.Any(x => x.Quantity > 0)) throw new ArgumentException("У блюда «" + dish.Name + "» нет модификаторов");
            return null;
        }
        // Holds the chosen quantities by id. Each id may appear once and must belong to some group
        // of the dish, and items not listed then count as 0.
        var selected = new Dictionary<Guid, int>();
        if (input != null)
        {
            if (input.Count > MaxPerLine) throw new ArgumentException("Слишком много модификаторов");
            foreach (var i in input)
            {
                if (!selected.TryAdd(i.ModifierId, i.Quantity)) throw new ArgumentException("Модификатор указан дважды");
                if (groups.All(g => g.Items.All(x => x.Id != i.ModifierId))) throw new ArgumentException("Модификатор недоступен для блюда «" + dish.Name + "». Обновите меню.");
            }
        }
        List<SaleModifier> collected = [];
        foreach (var g in groups)
        {
            var grouped = new List<SaleModifier>();
            foreach (var i in g.Items)
            {
                // Null input means nothing was chosen, so item defaults apply. An empty list
                // instead sets every item to 0, which fails on any item whose Min is above 0.
                var q = input == null ? i.Default : selected.GetValueOrDefault(i.Id);
                if (q < i.Min || q > i.Max) throw new ArgumentException($"«{i.Name}»: от {i.Min} до {i.Max}");
                // Items neither chosen nor on by default are skipped. A default item that was
                // deselected is kept with quantity 0, and stored modifiers require quantity or
                // default to be positive.
                if (q == 0 && i.Default == 0) continue;
                // When previous modifiers are passed, their price for the same id wins over the
                // dish view's current price.
                var price = previous?.FirstOrDefault(x => x.Id == i.Id)?.PriceMinor ?? i.PriceMinor;
                // Free starts at 0 and is set below. Hidden is true only when the item asks to be
                // hidden at its default and the quantity equals that default.
                grouped.Add(new(i.Id, g.Id, i.Name, price, q, i.Default, 0, i.HideIfDefault && q == i.Default));
            }
            var total = grouped.Sum(x => x.Quantity);
            // The group's total units must reach Min and, when Max is above 0, stay within Max.
            // Max 0 means no upper limit, and the message wording follows which bounds apply.
            if (total < g.Min || (g.Max > 0 && total > g.Max)) throw new ArgumentException(g.Max > 0 ? (g.Min == g.Max ? $"«{(string.IsNullOrWhiteSpace(g.Name) ? "Модификаторы" : g.Name)}»: выберите {g.Min}" : $"«{(string.IsNullOrWhiteSpace(g.Name) ? "Модификаторы" : g.Name)}»: выберите от {g.Min} до {g.Max}") : $"«{(string.IsNullOrWhiteSpace(g.Name) ? "Модификаторы" : g.Name)}»: выберите не меньше {g.Min}");
            // Бесплатное количество выбирается строго по убыванию цены и в пределах группы
            var freeLeft = Math.Min(g.FreeQuantity, total);
            // Free units go to the most expensive items first. With FreeQuantity 2 and items at
            // 150×1 and 90×3, the 150 item gets Free 1 and the 90 item Free 1, so two units at 90
            // stay paid.
            foreach (var m in grouped.OrderByDescending(x => x.PriceMinor).ToList())
            {
                if (freeLeft <= 0) break;
                var free = Math.Min(freeLeft, m.Quantity);
                freeLeft -= free;
                // Replaces the record at its own position, so grouped keeps the schema order of
                // the items.
                grouped[grouped.IndexOf(m)] = m with { Free = free };
            }
            collected.AddRange(grouped);
        }
        // Returns null rather than an empty list, the same as for a dish with no groups.
        return collected.Count == 0 ? null : collected;
    }
    /// <summary>Строки модификаторов для повара: «+» и «БЕЗ»</summary>
    public static IEnumerable<string> Kitchen(IEnumerable<SaleModifier>? mods)
        => (mods ?? []).Where(m => !m.Hidden && (m.Quantity > 0 || m.Default > 0)).Select(m => m.Quantity != 0 ? "+ " + m.Name + (m.Quantity > 1 ? " ×" + m.Quantity : "") : "БЕЗ: " + m.Name);
    /// <summary>
    /// Re-checks a stored line. Null modifiers mean none, but a non-null list must hold 1 to
    /// MaxPerLine entries.
    /// </summary>
    public static void Validate(SaleLine l)
    {
        if (l.Modifiers == null) return;
        if (l.Modifiers.Count < 1 || l.Modifiers.Count > MaxPerLine) throw new ArgumentException("Некорректные модификаторы позиции");
        foreach (var i in l.Modifiers)
        {
            // Each entry needs a non-empty id, a 1–80 character name, a price from 0 to 100000000,
            // quantity and default from 0 to MaxQuantity, and 0 ≤ Free ≤ Quantity. An entry zero
            // in both quantity and default is rejected, as Build never produces one.
            if (i.Id == Guid.Empty || string.IsNullOrWhiteSpace(i.Name) || i.Name.Length > 80 || i.PriceMinor is < 0 or > 100000000 || i.Quantity is < 0 or > MaxQuantity || i.Default is < 0 or > MaxQuantity || i.Free < 0 || i.Free > i.Quantity || i.Quantity == 0 && i.Default == 0) throw new ArgumentException("Некорректный модификатор «" + i.Name + "»");
        }
        // The ids must be distinct.
        if (l.Modifiers.Select(x => x.Id).Distinct().Count() != l.Modifiers.Count) throw new ArgumentException("Модификатор указан дважды");
    }
    /// <summary>Один каталог модификаторов и схемы; блюдо может быть в одной схеме</summary>
    public static (List<ModifierItem> Items, List<ModifierScheme> Schemes) Clean(ModifierCatalogInput input, ISet<Guid> dishes)
    {
        // Null item or scheme lists are treated as empty.
        var rawItems = input.Items ?? [];
        var rawSchemes = input.Schemes ?? [];
        if (rawItems.Count > MaxItems) throw new ArgumentException("Не больше " + MaxItems + " модификаторов");
        if (rawSchemes.Count > MaxSchemes) throw new ArgumentException("Не больше " + MaxSchemes + " схем");
        var items = new List<ModifierItem>();
        foreach (var raw in rawItems)
        {
            // Names are trimmed before the length check, so a name made only of spaces fails.
            var name = raw.Name?.Trim() ?? "";
            if (raw.Id == Guid.Empty || name.Length is < 1 or > 80) throw new ArgumentException("Название модификатора — от 1 до 80 символов");
            if (raw.PriceMinor is < 0 or > 100000000) throw new ArgumentException("Проверьте цену модификатора «" + name + "»");
            // Out-of-range Sort values are clamped to 0..9999 rather than rejected.
            items.Add(raw with { Name = name, Sort = Math.Clamp(raw.Sort, 0, 9999) });
        }
        if (items.Select(x => x.Id).Distinct().Count() != items.Count) throw new ArgumentException("Повтор модификатора");
        // Names must be unique ignoring case, compared through ToUpperInvariant.
        var dupe = items.GroupBy(x => x.Name.ToUpperInvariant()).FirstOrDefault(x => x.Count() > 1);
        if (dupe != null) throw new ArgumentException("Модификатор «" + dupe.First().Name + "» уже есть");
        var known = items.Select(x => x.Id).ToHashSet();
        // Maps each dish to the first scheme that claimed it, so a second scheme naming the same
        // dish is rejected across the whole input.
        var byDish = new Dictionary<Guid, string>();
        var schemes = new List<ModifierScheme>();
        foreach (var raw in rawSchemes)
        {
            var schemeName = raw.Name?.Trim() ?? "";
            if (raw.Id == Guid.Empty || schemeName.Length is < 1 or > 80) throw new ArgumentException("Название схемы — от 1 до 80 символов");
            var rawGroups = raw.Groups ?? [];
            if (rawGroups.Count is < 1 or > MaxGroups) throw new ArgumentException($"Схема «{schemeName}»: от 1 до {MaxGroups} групп");
            var groups = new List<ModifierGroup>();
            foreach (var rawGroup in rawGroups)
            {
                var groupName = rawGroup.Name?.Trim() ?? "";
                // An empty group name is allowed and stored as empty. The fallback label only
                // appears in messages.
                var label = groupName.Length > 0 ? groupName : "Одиночные модификаторы";
                var rawOptions = rawGroup.Options ?? [];
                if (rawGroup.Id == Guid.Empty || groupName.Length > 80) throw new ArgumentException("Схема «" + schemeName + "»: проверьте название группы");
                if (rawOptions.Count is < 1 or > MaxOptions) throw new ArgumentException($"«{label}»: добавьте от 1 до {MaxOptions} модификаторов");
                if (rawOptions.Select(x => x.ModifierId).Distinct().Count() != rawOptions.Count) throw new ArgumentException("«" + label + "»: модификатор повторяется");
                foreach (var option in rawOptions)
                {
                    if (!known.Contains(option.ModifierId)) throw new ArgumentException("«" + label + "»: модификатор не найден в справочнике");
                    // Each option must satisfy 0 ≤ Min ≤ Default ≤ Max ≤ MaxQuantity and Max ≥ 1,
                    // and may only use an item in this catalog.
                    if (option.Max is < 1 or > MaxQuantity || option.Min < 0 || option.Min > option.Max || option.Default < option.Min || option.Default > option.Max) throw new ArgumentException($"«{label}»: у модификатора должно быть 0 ≤ мин. ≤ по умолчанию ≤ макс. ≤ {MaxQuantity}, макс. ≥ 1");
                }
                // The group minimum must be reachable, so it cannot exceed the sum of the option
                // maximums.
                var groupMax = rawOptions.Sum(x => x.Max);
                // A group Max of 0 means no upper limit, which is why Min is compared with Max
                // only when Max is above 0.
                if (rawGroup.Min < 0 || rawGroup.Max < 0 || rawGroup.Max > 0 && rawGroup.Min > rawGroup.Max || rawGroup.Min > groupMax || rawGroup.FreeQuantity is < 0 or > MaxQuantity) throw new ArgumentException("«" + label + "»: проверьте мин./макс. и бесплатное количество группы");
                if (rawGroup.Max > 0 && rawOptions.Sum(x => x.Min) > rawGroup.Max) throw new ArgumentException("«" + label + "»: обязательных модификаторов больше, чем разрешено в группе");
                // With a limit set, the option minimums and defaults must each fit under it.
                // Otherwise Build, which applies the defaults when input is null, would reject the
                // group's total.
                if (rawGroup.Max > 0 && rawOptions.Sum(x => x.Default) > rawGroup.Max) throw new ArgumentException("«" + label + "»: модификаторов по умолчанию больше, чем разрешено в группе");
                groups.Add(rawGroup with { Name = groupName, Options = rawOptions });
            }
            if (groups.Select(x => x.Id).Distinct().Count() != groups.Count) throw new ArgumentException("Схема «" + schemeName + "»: повтор группы");
            // Repeated dish ids within one scheme are collapsed. Each remaining dish must exist in
            // the given set.
            var selected = (raw.DishIds ?? []).Distinct().ToList();
            foreach (var dish in selected)
            {
                if (!dishes.Contains(dish)) throw new ArgumentException("Схема «" + schemeName + "»: блюдо не найдено. Обновите страницу.");
                if (!byDish.TryAdd(dish, schemeName)) throw new ArgumentException("Блюдо уже привязано к схеме «" + byDish[dish] + "». У блюда может быть одна схема.");
            }
            schemes.Add(raw with { Name = schemeName, Groups = groups, DishIds = selected });
        }
        // Scheme ids are checked for repeats only after every scheme has been processed.
        if (schemes.Select(x => x.Id).Distinct().Count() != schemes.Count) throw new ArgumentException("Повтор схемы");
        // Items come back sorted by Sort, then Name. Schemes keep their input order.
        return (items.OrderBy(x => x.Sort).ThenBy(x => x.Name).ToList(), schemes);
    }
    /// <summary>Состав для POS: только доступные модификаторы, минимум группы не больше суммы максимумов</summary>
    public static List<PublishedModifierGroup>? Publish(Guid dishId, IReadOnlyList<ModifierItem> items, IReadOnlyList<ModifierScheme> schemes)
    {
        // Takes the first scheme listing the dish. Clean allows at most one per dish.
        var scheme = schemes.FirstOrDefault(s => s.DishIds.Contains(dishId));
        if (scheme == null) return null;
        // Unavailable items are left out here, so options that point to them vanish from the
        // published groups.
        var byId = items.Where(x => x.Available).ToDictionary(x => x.Id);
        var published = new List<PublishedModifierGroup>();
        foreach (var group in scheme.Groups)
        {
            var options = group.Options.Where(o => byId.ContainsKey(o.ModifierId))
                .Select(o => { var i = byId[o.ModifierId]; return new PublishedModifier(i.Id, i.Name, i.PriceMinor, o.Min, o.Max, o.Default, o.HideIfDefault); }).ToList();
            // A group left with no available option is dropped entirely.
            if (options.Count == 0) continue;
            // Min is capped by what the remaining options can reach. For example, Min 3 with two
            // remaining options of Max 1 is published as Min 2.
            published.Add(new(group.Id, group.Name, Math.Min(group.Min, options.Sum(x => x.Max)), group.Max, group.FreeQuantity, options));
        }
        // Null when no group survives, matching Build's null for dishes without modifiers.
        return published.Count == 0 ? null : published;
    }
}
public static class PaymentTypes
{
    // Стабильные идентификаторы нужны для ведомости и отчётов даже после переименования или восстановления базы
    public static readonly Guid CashId = Guid.Parse("cf100000-0000-0000-0000-000000000001");
    public static readonly Guid CardId = Guid.Parse("cf100000-0000-0000-0000-000000000002");
    /// <summary>
    /// Two built-in types: cash with provider "cash", and card with provider "current", both
    /// without a device and sorted 0 and 1.
    /// </summary>
    public static List<PaymentTypeDefinition> Defaults() => [new(CashId, "Наличные", "Cash", "cash", null, true, 0), new(CardId, "Банковская карта", "Card", "current", null, true, 1)];
    /// <summary>
    /// A null string yields the defaults. JSON that deserializes to null throws instead.
    /// </summary>
    public static List<PaymentTypeDefinition> Read(string? json) => json == null ? Defaults() : JsonSerializer.Deserialize<List<PaymentTypeDefinition>>(json) ?? throw new ArgumentException("Список типов оплат повреждён");
    /// <summary>
    /// A valid name is already trimmed, 1–80 characters long, with Sort in 0..9999. Cash must use
    /// provider "cash" and no device. Card must use one of five providers, and the two device-bound
    /// providers need a non-empty DeviceId while all others must have none.
    /// </summary>
    public static bool Valid(PaymentTypeDefinition t) => t.Id != Guid.Empty && !string.IsNullOrWhiteSpace(t.Name) && t.Name == t.Name.Trim() && t.Name.Length <= 80 && t.Sort is >= 0 and <= 9999 && (t.Method == "Cash" ? t.Provider == "cash" && t.DeviceId == null : t.Method == "Card" && t.Provider is "current" or "simulator" or "arcus2" or "sber-upos" or "external") && (t.Provider is "arcus2" or "sber-upos" ? t.DeviceId != null && t.DeviceId != Guid.Empty : t.DeviceId == null);
    /// <summary>
    /// A null snapshot passes. A card snapshot accepts four providers, not "current", and DeviceId
    /// is checked only for cash.
    /// </summary>
    public static bool ValidSnapshot(string method, PaymentTypeSnapshot? t) => t == null || t.Id != Guid.Empty && !string.IsNullOrWhiteSpace(t.Name) && t.Name.Length <= 80 && (method == "Cash" ? t.Provider == "cash" && t.DeviceId == null : method == "Card" && t.Provider is "simulator" or "arcus2" or "sber-upos" or "external");
    /// <summary>
    /// A null string gives a null snapshot.
    /// </summary>
    public static PaymentTypeSnapshot? Snapshot(string? json) => json == null ? null : JsonSerializer.Deserialize<PaymentTypeSnapshot>(json);
}
/// <summary>
/// All amounts are long minor units. Checked arithmetic makes overflow throw instead of wrapping.
/// </summary>
public static class Money
{
    /// <summary>Цена весового блюда — за 100 г или за 1 кг; прочие базы меню приводит к 100 г</summary>
    public static readonly IReadOnlySet<int> PriceBases = new HashSet<int> { 100, 1000 };
    /// <summary>
    /// Only the units "kg" and "gram" are treated as weighed.
    /// </summary>
    public static bool Weighed(string unit) => unit is "kg" or "gram";
    /// <summary>
    /// The price base in the line's weight unit: kg weights count 10 g steps, so 100 g is 10 of
    /// them; gram weights count grams. A line stored without a base is priced per 100 g.
    /// </summary>
    public static long Base(SaleLine l) => (l.BaseGrams ?? 100) / (l.Unit == "kg" ? 10 : 1);
    /// <summary>
    /// Modifiers are chosen per portion: a piece line has Quantity portions, a weighed line is one
    /// portion whatever it weighs.
    /// </summary>
    public static int Portions(SaleLine l) => Weighed(l.Unit) && l.WeightMinor is > 0 ? 1 : l.Quantity;
    /// <summary>
    /// A weighed line costs price × weight / base, rounded half up to whole kopecks: 350 g at 120
    /// per 100 g gives 420. Other lines, and weighed lines with no weight, cost price × quantity.
    /// </summary>
    public static long DishLine(SaleLine l) => Weighed(l.Unit) && l.WeightMinor is > 0 ? checked((long)Math.Round((decimal)l.PriceMinor * l.WeightMinor.Value / Base(l), MidpointRounding.AwayFromZero)) : checked(l.PriceMinor * l.Quantity);
    /// <summary>The dish plus its paid modifiers over every portion.</summary>
    public static long Line(SaleLine l) => checked(DishLine(l) + ModifierMath.PerPortion(l.Modifiers) * Portions(l));
    /// <summary>
    /// Sums Line over all lines, so an empty sequence gives 0. For a kg line with BaseGrams 1000,
    /// WeightMinor 125 and price 50000, Base is 100, so the dish costs 62500, plus one portion of
    /// paid modifiers.
    /// </summary>
    public static long Total(IEnumerable<SaleLine> lines) => lines.Aggregate(0L, (s, l) => checked(s + Line(l)));
    /// <summary>
    /// Adds up the payment parts' amounts with overflow checking.
    /// </summary>
    public static long Total(IEnumerable<PaymentPart> parts) => parts.Aggregate(0L, (s, p) => checked(s + p.AmountMinor));
    /// <summary>Количество для чека и кухни: «2 шт», «1,25 кг», «350 г»</summary>
    public static string Amount(SaleLine l) => !(Weighed(l.Unit) && l.WeightMinor is > 0) ? l.Quantity + " шт" : l.Unit == "kg" ? (l.WeightMinor.Value / 100m).ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " кг" : l.WeightMinor + " г";
    /// <summary>
    /// Cash may be handed over above the total and the rest is change; any other method takes
    /// exactly the total.
    /// </summary>
    public static long Tendered(string method, long total, long paid) => method == "Cash" ? Math.Max(total, paid) : total;
}
