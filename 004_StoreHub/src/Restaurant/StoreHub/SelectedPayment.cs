using Restaurant.Domain;
using Restaurant.Devices;

namespace Restaurant.StoreHub;

/// <summary>
/// A chosen payment: its snapshot, the catalog revision it came from, and the
/// terminal used with it.
/// </summary>
public sealed record SelectedPayment(
    PaymentTypeSnapshot Snapshot,
    long CatalogRevision,
    IPaymentTerminal Terminal);
