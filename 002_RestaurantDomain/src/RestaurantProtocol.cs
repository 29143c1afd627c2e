/*
 * Two immutable records carry a group order: one as input for a change, one as a stored snapshot
 * with revision and owner details; lines and payments travel as JSON text, totals as whole minor
 * units.
 */
using System;

namespace Restaurant.Domain;

/// <summary>
/// Trailing parameters default to epoch 0, an empty JSON payment array and no shift, so callers may
/// omit them.
/// </summary>
public record GroupOrderInput(
    Guid CommandId,
    long ExpectedRevision,
    Guid OrderId,
    string Status,
    string LinesJson,
    long TotalMinor,
    long MenuVersion,
    long? ReadyAtUnix,
    long? FireAtUnix,
    string Customer,
    long LeaderEpoch = 0,
    string PaymentsJson = "[]",
    Guid? SourceShiftId = null
);
/// <summary>
/// Adds the terminal, update time and optional sale, cashier and opening fields; times are Unix
/// numbers, null when unset.
/// </summary>
public record GroupOrderSnapshot(
    Guid OrderId,
    long Revision,
    Guid SourceTerminalId,
    string Status,
    string LinesJson,
    long TotalMinor,
    long MenuVersion,
    long? ReadyAtUnix,
    long? FireAtUnix,
    string Customer,
    long UpdatedUnix,
    string PaymentsJson = "[]",
    long? SoldUnix = null,
    Guid? SourceShiftId = null,
    Guid? OwnerCashierId = null,
    string? OwnerCashierName = null,
    long? OpenedUnix = null
);
