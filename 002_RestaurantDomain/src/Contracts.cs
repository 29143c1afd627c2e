using System.Text.Json.Serialization;

namespace Restaurant.Domain;

/// <summary>
/// Money fields are whole minor units in long integers. Only RecipeVersionId and Modifiers carry
/// the write-null ignore; other null fields are still written under default serializer options.
/// </summary>
public record SaleLine(
    Guid DishId, string Name, long PriceMinor, int Quantity, string TaxCode = "DEMO_NO_TAX",
    long? WeightMinor = null, string Unit = "piece", int? BaseGrams = null, string? Comment = null,
    // Optional line id, recipe-version link and ordered modifiers; the last two are omitted from
    // the wire when null.
    string? LineId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? RecipeVersionId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    List<SaleModifier>? Modifiers = null,
    // The chosen variant of the dish (size, portion), omitted from the wire when null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Variant = null);

/// <summary>The dining-room table an order is opened at.</summary>
public record Table(string Name);

public record GroupPaymentCommitInput(long TenderedMinor, string? Rrn);

/// <summary>
/// Same fields as the commit input plus Approved. Rrn may be null.
/// </summary>
public record GroupPaymentResolutionInput(bool Approved, long TenderedMinor, string? Rrn);

// Reservation request for one party's share. `Type` is omitted from the wire when null.
public record GroupPaymentClaimInput(
    Guid ClaimId, Guid OrderId, long ExpectedRevision, long LeaderEpoch,
    string Method, long AmountMinor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PaymentTypeSnapshot? Type = null,
    long PaymentCatalogRevision = 0);
