/*
 * Immutable record of one sale, holding its lines, a total in minor currency units and optional
 * payment parts.
 */
namespace Restaurant.Domain;

/// <summary>
/// When omitted, currency, rounding and payment method fall back to RUB, integer-kopecks-v1 and
/// Cash.
/// </summary>
public record SaleEvent(
    int SchemaVersion,
    Guid EventId,
    Guid TenantId,
    Guid BranchId,
    long Sequence,
    Guid OrderId,
    Guid ShiftId,
    long MenuVersion,
    List<SaleLine> Lines,
    long TotalMinor,
    DateTimeOffset SoldAt,
    string Currency = "RUB",
    string Rounding = "integer-kopecks-v1",
    string PaymentMethod = "Cash",
    string? Rrn = null,
    List<PaymentPart>? Payments = null);
