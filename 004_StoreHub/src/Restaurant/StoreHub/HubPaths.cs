namespace Restaurant.StoreHub;

/// <summary>The hub database is hub.db in DataDirectory (the program folder when it is not set).</summary>
public static class HubPaths
{
    public static string Database(IConfiguration config) =>
        Path.Combine(Path.GetFullPath(config["DataDirectory"] ?? AppContext.BaseDirectory), "hub.db");
}
