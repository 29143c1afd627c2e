/*
 * Record shapes for order commands and order views; every command carries a CommandId, and both
 * open and closed views carry an Id, Revision and Table.
 */
using Restaurant.Domain;

namespace Restaurant.StoreHub.Contracts;

public record OpenOrder(Table Table, Guid CommandId);
public record UpdateOrder(Guid CommandId, long Revision, List<LineInput> Lines);
public record CloseSplitOrder(Guid CommandId, List<LineInput> Lines);
public record CancelOrder(Guid CommandId);
public record OrderClosedLine(string ProductName, int UnitPrice, int Qty);
/// <summary>
/// Device may be null, but Cashier may not.
/// </summary>
public record OrderClosed(Guid Id, long Revision, Table Table, List<OrderClosedLine> Lines,
                          string? Device, string Cashier, DateTime Opened, DateTime Closed);
public record OrderOpen(Guid Id, long Revision, Table Table, string Cashier, DateTime OpenedAt);
