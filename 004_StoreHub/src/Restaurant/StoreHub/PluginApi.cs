using System.Text.Json;

namespace Restaurant.StoreHub;

/// <summary>The local plugin manager's view of a plugin: what's installed, what it
/// declares, whether it is authorised, and its restart count.</summary>
public sealed record PluginView(string Id, string Name, string Vendor, string Version,
    string ApiVersion, string Kind, string Description, bool Builtin, bool Allowed,
    string State, string Error, long? StartedUnix, int Restarts, string Folder);

/// <summary>
/// Request body carrying the new allowed flag for one plugin.
/// </summary>
public sealed record PluginAllowInput(bool Allowed);

/// <summary>
/// Root folder holding the installed extensions.
/// </summary>
public sealed record PluginOptions(string Root);
