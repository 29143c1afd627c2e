/*
 * Holds static rules for orders and sale lines: which status changes are allowed, depending on
 * pickup, and how sent lines are checked against a menu snapshot and built into sale lines. The
 * normalizers trim input, turn blank input into null and reject overlong input with
 * ArgumentException. LineKey gives each line an identity string used to reject duplicates.
 */
using Restaurant.StoreHub;
using Restaurant.Domain;
using Restaurant.Devices;
using Restaurant.Infrastructure;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
public partial class Program
{
    /// <summary>
    /// Pickup orders go through ReadyForPickup and close from there; delivery orders use Ready,
    /// then OnWay or Delivered. Every listed state except Delivered may be cancelled, and Closed
    /// allows no move.
    /// </summary>
    internal static bool ValidTransition(string from, string to, bool pickup)
    {
        bool one(params string[] v) => v.Contains(to);
        return from == "New" && one("Cancelled", "Confirmed", "Preparing", "ReadyForPickup")
            || from == "Confirmed" && one("Cancelled", "Preparing", "ReadyForPickup")
            || from == "Preparing" && (one("Cancelled") || to == "Ready" && !pickup || to == "ReadyForPickup" && pickup)
            || from == "Ready" && (one("Cancelled") || !pickup && one("OnWay", "Delivered", "Closed"))
            || from == "ReadyForPickup" && (one("Cancelled") || pickup && one("Closed"))
            || from == "WaitingForCourier" && one("Cancelled", "Ready", "OnWay")
            || from == "OnWay" && one("Cancelled", "Delivered", "Closed")
            || from == "Delivered" && one("Closed");
    }
    /// <summary>
    /// Throws ArgumentException on more than 100 lines, a repeated line key, or a missing or
    /// unavailable dish; SingleOrDefault also throws if two available dishes share an id.
    /// </summary>
    internal static List<SaleLine> ValidateSnapshot(List<LineInput> input, MenuSnapshot menu)
    {
        if (input.Count > 100) throw new ArgumentException("Слишком много позиций");
        var seen = new HashSet<string>();
        return input.Select(l =>
        {
            if (!seen.Add(LineKey(l))) throw new ArgumentException("Повтор позиции");
            var d = menu.Dishes.SingleOrDefault(x => x.Id == l.DishId && x.Available) ?? throw new ArgumentException("Блюдо недоступно");
            // A price base not found in Money.PriceBases falls back to 100.
            return new SaleLine(d.Id, d.Name, d.PriceMinor, l.Quantity, "DEMO_NO_TAX", l.WeightMinor, d.Unit, Money.PriceBases.Contains(d.PriceBaseGrams) ? d.PriceBaseGrams : 100, NormalizeSaleComment(l.Comment), NormalizeLineId(l.LineId), d.RecipeVersionId, ModifierMath.Build(d, l.Modifiers));
        }).ToList();
    }
    internal static string? NormalizeSaleComment(string? value)
    {
        var v = value?.Trim();
        if (string.IsNullOrEmpty(v)) return null;
        if (v.Length > 180) throw new ArgumentException("Комментарий к позиции слишком длинный");
        return v;
    }
    internal static string? NormalizeLineId(string? value)
    {
        var v = value?.Trim();
        if (string.IsNullOrEmpty(v)) return null;
        if (v.Length > 80) throw new ArgumentException("Некорректный идентификатор позиции");
        return v;
    }
    internal static string? NormalizeSourceKey(string? value)
    {
        var v = value?.Trim();
        if (string.IsNullOrEmpty(v)) return null;
        // Accepts only keys of the two LineKey forms, up to 512 characters.
        if (v.Length > 512 || (!v.StartsWith("id:") && !v.StartsWith("dish:"))) throw new ArgumentException("Некорректный источник позиции");
        return v;
    }
    internal static string LineKey(LineInput l)
    {
        var stable = NormalizeLineId(l.LineId);
        if (stable != null) return "id:" + stable;
        // Without a line id, the key joins dish, weight, comment and the positive-quantity
        // modifiers, so zero-quantity modifiers don't make lines differ.
        var modifiers = ModifierMath.Signature(l.Modifiers?.Where(x => x.Quantity > 0).Select(x => (x.ModifierId, x.Quantity)));
        return $"dish:{l.DishId}:weight:{l.WeightMinor}:comment:{NormalizeSaleComment(l.Comment) ?? ""}" + (modifiers.Length > 0 ? ":mods:" + modifiers : "");
    }
    /// <summary>
    /// Same key shape as the LineInput overload, so a sent line and a sale line can match.
    /// </summary>
    internal static string LineKey(SaleLine l)
    {
        var stable = NormalizeLineId(l.LineId);
        if (stable != null) return "id:" + stable;
        var modifiers = ModifierMath.Signature(l.Modifiers?.Where(x => x.Quantity > 0).Select(x => (x.Id, x.Quantity)));
        return $"dish:{l.DishId}:weight:{l.WeightMinor}:comment:{NormalizeSaleComment(l.Comment) ?? ""}" + (modifiers.Length > 0 ? ":mods:" + modifiers : "");
    }
    internal static bool IsNewerVersion(string latest, string current)
    {
        // Drops text after + and -, maps non-numeric parts to 0 and pads to three parts, so
        // "1.2-rc" gives [1,2,0].
        static int[] parts(string v) => v.Split('+')[0].Split('-')[0].Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).Concat(new[] { 0, 0 }).Take(3).ToArray();
        var a = parts(latest);
        var b = parts(current);
        for (var i = 0; i < 3; i++)
        {
            if (a[i] > b[i]) return true;
            if (a[i] < b[i]) return false;
        }
        // Equal versions give false, so "1.2.0-beta" is not newer than "1.2.0".
        return false;
    }
}
