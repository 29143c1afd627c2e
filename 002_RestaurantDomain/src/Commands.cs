using System.Text.Json.Serialization;

namespace Restaurant.Domain;

// ---- Value types used inside commands ------------------------------------

public record PaymentPart(
    string Method,
    long AmountMinor,
    long TenderedMinor,
    string? Rrn = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PaymentTypeSnapshot? Type = null);

/// <summary>
/// Values are kept as sent; the record itself checks no range or ordering.
/// </summary>
public record DeferInput(
    Guid CommandId,
    long ReadyAtUnix,
    int LeadMinutes,
    string Customer);

/// <summary>
/// Every field defaults to an empty string, so a field left out of the incoming JSON binds as ""
/// rather than null.
/// </summary>
public record DeliveryDetailsInput(
    string Surname = "",
    string Patronymic = "",
    string Card = "" ,
    string Extra = "",
    string House = "",
    string Building = "",
    string Entrance = "",
    string Floor = "",
    string Apartment = "",
    string Intercom = "",
    string AddressNote = "",
    string District = "");

/// <summary>
/// The delivery fields a till stages on an order before payment (POST /delivery/drafts): Courier or Pickup, the
/// address as typed or picked (Street and the resolved coordinates come from a suggestion), and the courier hand-off.
/// </summary>
public record DeliveryDraftInput(Guid CommandId, Guid OrderId, string DeliveryType = "", string Address = "",
    string? Street = null, string? AddressSearchId = null, string? Latitude = null, string? Longitude = null,
    double? ResolvedLatitude = null, double? ResolvedLongitude = null, string? Phone = null, string? PickupPoint = null,
    long? DeferUntilUnix = null, long? CourierPriceMinor = null, string? CourierDispatchId = null, string? CourierPickupCode = null,
    long? CourierPickupCodeExpiresUnix = null, string? CourierTrackingUrl = null, string? CourierExternalRef = null,
    string? YandexOfferId = null, CourierInput? Courier = null);

/// <summary>
/// A courier hand-off: the provider ("Internal" when absent), the courier card shown to the cashier, the dispatch
/// state, the provider's quote and dispatched price, and why it failed.
/// </summary>
public record CourierInput(string? Provider = null, List<CourierFact>? Facts = null, string? State = null,
    long? QuotedGross = null, long? QuotedExpiresUnix = null, long? DispatchedGross = null, string? Reason = null);

public record CourierFact(string Label, string Value);
