/*
 * Immutable record holding a print outcome: a success flag, three string arrays, and a message.
 */
using System.Net.Sockets;
using Restaurant.Domain;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

/// <summary>
/// Record equality compares these arrays by reference, not by their contents.
/// </summary>
public sealed record ServicePrintResult(
    bool Ok,
    string[] Printed,
    string[] Failed,
    string[] Tickets,
    string Message);
