/*
 * Tests for the domain helpers: pricing of piece, weighed and modifier lines and of payment parts,
 * modifier building and validation, payment-type catalogue reading, and recipe costing. Each test
 * builds records directly and packs several results into one tuple, so a single Assert.Equal
 * checks a whole case.
 */
using Restaurant.Domain;

namespace StoreHub.Tests;

public class DomainTests
{
    /// <summary>
    /// Fresh ids on each run. The tests only use them to tell dishes and modifiers apart.
    /// </summary>
    static readonly Guid Dish = Guid.NewGuid(), Bacon = Guid.NewGuid(), Cheese = Guid.NewGuid();

    [Fact]
    public void Money_prices_piece_weighed_and_modifier_lines()
    {
        var piece = new SaleLine(Dish, "Борщ", 150, 2);
        // A piece line prices as 150 × 2 = 300 over 2 portions and shows its quantity as "2 шт".
        Assert.Equal((300, 2, "2 шт"), (Money.DishLine(piece), Money.Portions(piece), Money.Amount(piece)));
        // kg weights are 10 g steps: 350 g at 120 per 100 g is 420, one portion whatever Quantity says.
        var kg = new SaleLine(Dish, "Салат", 120, 2, WeightMinor: 35, Unit: "kg", BaseGrams: 100);
        // Base 10 is BaseGrams 100 counted in 10 g steps, so the line is 120 × 35 / 10 = 420.
        Assert.Equal((10L, 420L, 1, "0,35 кг"), (Money.Base(kg), Money.DishLine(kg), Money.Portions(kg), Money.Amount(kg)));
        // Gram weights are grams; 355 g at 250 per 100 g is 887.5, rounded half up.
        var gram = new SaleLine(Dish, "Сыр", 250, 1, WeightMinor: 355, Unit: "gram", BaseGrams: 100);
        Assert.Equal((888L, "355 г"), (Money.DishLine(gram), Money.Amount(gram)));
        // The sold amount is in millionths of a kilogram: 0.35 kg gives 350000.
        Assert.Equal(350000, Recipes.SoldMicros(kg));
        // 3 taken with 1 free over 2 portions charges 4 at 50.
        var mods = piece with { Modifiers = [new(Bacon, Guid.Empty, "Бекон", 50, 3, 0, 1)] };
        // The modifier charges (3 − 1) × 2 = 4 units × 50 = 200, added to the dish's 300.
        Assert.Equal(500, Money.Line(mods));
        Assert.Equal(500 + 420 + 888, Money.Total([mods, kg, gram]));
        // A payment total sums each part's amount (500 + 200), not what was handed over (1000).
        Assert.Equal(700, Money.Total([new PaymentPart("Cash", 500, 1000), new PaymentPart("Card", 200, 200)]));
        // Cash reports the handed amount when it covers the due sum (1000 for 700), and the due
        // sum when it does not (500 gives 700). Card always reports the due sum.
        Assert.Equal((1000L, 700L, 700L), (Money.Tendered("Cash", 700, 1000), Money.Tendered("Cash", 700, 500), Money.Tendered("Card", 700, 1000)));
    }

    [Fact]
    public void ModifierMath_builds_free_units_on_dearest_and_validates()
    {
        var group = new PublishedModifierGroup(Guid.NewGuid(), "Добавки", 0, 3, 2,
            [new(Bacon, "Бекон", 150, 0, 2, 0, false), new(Cheese, "Сыр", 80, 0, 2, 0, false)]);
        var dish = new DishView(Dish, "Бургеры", "Бургер", 400, true, Modifiers: [group]);
        var mods = ModifierMath.Build(dish, [new(Bacon, 1), new(Cheese, 2)])!;
        // The group allows 2 free units. They go first to the dearer Bacon (one taken, so one
        // free), and the remaining one goes to Cheese.
        Assert.Equal([1, 1], mods.Select(m => m.Free));
        // After the free units, only one Cheese unit is charged per portion: 1 × 80 = 80.
        Assert.Equal(80, ModifierMath.PerPortion(mods));
        var line = new SaleLine(Dish, "Бургер", 400, 2, Modifiers: mods);
        ModifierMath.Validate(line);
        // Two portions at 400 + 80 give 960.
        Assert.Equal(960, Money.Line(line));
        Assert.Throws<ArgumentException>(() => ModifierMath.Build(dish, [new(Guid.NewGuid(), 1)]));
        // Four units exceed the group's maximum of 3, so Build throws.
        Assert.Throws<ArgumentException>(() => ModifierMath.Build(dish, [new(Bacon, 2), new(Cheese, 2)]));
        // Bacon has Quantity 1, so marking 2 free is rejected by Validate.
        Assert.Throws<ArgumentException>(() => ModifierMath.Validate(line with { Modifiers = [mods[0] with { Free = 2 }] }));
    }

    [Fact]
    public void PaymentTypes_reads_and_validates_a_catalogue()
    {
        // A null catalogue reads as a default list, and every entry in it passes Valid.
        Assert.All(PaymentTypes.Read(null), t => Assert.True(PaymentTypes.Valid(t)));
        var device = Guid.NewGuid();
        var read = PaymentTypes.Read($$"""[{"Id":"{{Guid.NewGuid()}}","Name":"Сбер","Method":"Card","Provider":"sber-upos","DeviceId":"{{device}}"},{"Id":"{{Guid.NewGuid()}}","Name":"Арк","Method":"Card","Provider":"arcus2"}]""");
        // The sber-upos entry carries a DeviceId and passes. The arcus2 entry has none and fails.
        Assert.Equal([true, false], read.Select(PaymentTypes.Valid));
        // The same card provider under Method Cash fails.
        Assert.False(PaymentTypes.Valid(read[0] with { Method = "Cash" }));
        Assert.False(PaymentTypes.ValidSnapshot("Card", new(Guid.NewGuid(), "Карта", "current", null)));
        // A JSON literal null throws, unlike a null string, which yields the defaults.
        Assert.Throws<ArgumentException>(() => PaymentTypes.Read("null"));
    }

    [Fact]
    public void Recipes_costs_a_recipe_rounding_half_up()
    {
        // 0.25 kg at 400.00 per kg is 100.00; 0.0125 kg at 0.36 per kg is 0.0045, rounded to 0.
        var recipe = new RecipeSnapshot(1000000, "kg", [], [new(Guid.NewGuid(), "Говядина", "kg", 250000, 40000, []), new(Guid.NewGuid(), "Соль", "kg", 12500, 36, [])], "", "", "");
        Assert.Equal(10000, Recipes.Cost(recipe));
        // Pepper adds 500000 × 1 / 1000000 = 0.5, which rounds half up to 1, giving 10001.
        Assert.Equal(10001, Recipes.Cost(recipe with { Components = [.. recipe.Components, new(Guid.NewGuid(), "Перец", "kg", 500000, 1, [])] }));
    }
}
