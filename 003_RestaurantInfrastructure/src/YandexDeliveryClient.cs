namespace Restaurant.Infrastructure;

public sealed record YandexOfferRequest(
    Guid OrderId,
    YandexDestination Destination);

/// <summary>Books the courier of an offer the Cloud gave for this order.</summary>
public sealed record YandexDispatchRequest(Guid OrderId, string OfferId);

/// <summary>
/// Latitude precedes Longitude positionally; no field is validated or range-checked here.
/// </summary>
public sealed record YandexDestination(
    string Name,
    string Phone,
    string Address,
    string City,
    double Latitude,
    double Longitude);
