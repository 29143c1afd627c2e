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

public record DeliveryDraftInput(Guid CommandId);
