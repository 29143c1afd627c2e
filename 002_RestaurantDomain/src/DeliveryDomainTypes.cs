/*
 * Records carrying delivery requests: a new order's details, a status change, and a problem flag.
 */
using System;

namespace Restaurant.Domain;

/// <summary>
/// Only the last four parameters are optional; DeliveryType defaults to Courier and the others to
/// null.
/// </summary>
public record DeliveryOrderInput(
    Guid OrderId,
    string CustomerName,
    string Phone,
    string Address,
    string City,
    string Comment,
    double Latitude,
    double Longitude,
    long? DeliverAtUnix,
    string DeliveryType = "Courier",
    string? CourierName = null,
    string? CourierPhone = null,
    DeliveryDetailsInput? Details = null);

/// <summary>
/// Only ToStatus must be given.
/// </summary>
public record DeliveryStatusInput(
    string ToStatus,
    string? CourierName = null,
    string? CourierPhone = null,
    string? Reason = null);

public record DeliveryProblemInput(
    bool IsProblem,
    string? Comment = null);
