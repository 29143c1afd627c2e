using System.Collections.Generic;

namespace Restaurant.StoreHub;

/// <summary>
/// A plugin's self-description: its kind, vendor, command and events.
/// </summary>
public sealed record PluginManifest(
    string Id,
    string Name,
    string Version,
    string ApiVersion,
    string Kind,
    string? Vendor = null,
    string? Description = null,
    string? Command = null,
    List<string>? Args = null,
    List<string>? Events = null);
