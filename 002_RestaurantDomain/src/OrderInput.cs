/*
 * Immutable input records for login, order lines and cash payment; orders and payments carry a
 * command identifier.
 */
using Restaurant.Domain;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Restaurant.Domain;

public record LoginInput(string Username, string Password, string TerminalKey, Guid AccountId);
/// <summary>
/// Only DishId and Quantity are required; weight, comment, identifiers and modifiers default to
/// null.
/// </summary>
public record LineInput(
    Guid DishId,
    int Quantity,
    long? WeightMinor = null,
    string Comment = null,
    string LineId = null,
    string SourceLineKey = null,
    List<LineModifierInput> Modifiers = null);
public record OrderInput(Guid CommandId, List<LineInput> Lines);

/// <summary>
/// A null PaymentTypeId or ExpectedCatalogRevision is left out of serialized JSON rather than
/// written as null.
/// </summary>
public record CashInput(
    Guid CommandId,
    long TenderedMinor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? PaymentTypeId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ExpectedCatalogRevision = null);
