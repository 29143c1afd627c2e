using Restaurant.Domain;

namespace Restaurant.StoreHub;

/// <summary>
/// One payment type a provider offers, with that provider's current readiness
/// and the reason for it.
/// </summary>
public sealed record AvailablePaymentType(
    PaymentTypeDefinition Definition,
    string Provider,
    bool Available,
    string Reason);
