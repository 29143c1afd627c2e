using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace StoreHub.Tests;

/// <summary>
/// The hub program in Development on a fresh DataDirectory: one per test class (IClassFixture&lt;HubApp&gt;).
/// Hub test classes join the "hub" collection, because Program keeps tenant, branch and app in static fields.
/// </summary>
public class HubApp : WebApplicationFactory<Program>
{
    public const string Pin = "1234", Token = "test-hub-token";
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("storehub-").FullName;
    /// <summary>Where the hub looks for the Cloud; nothing listens there unless a test starts the stand-in on it.</summary>
    public string CloudUrl { get; set; } = $"http://127.0.0.1:{FreePort()}";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        foreach (var (key, value) in Settings()) builder.UseSetting(key, value);
    }

    /// <summary>The settings the program starts with; a derived fixture may add or replace some.</summary>
    protected virtual Dictionary<string, string> Settings() => new()
    {
        ["DataDirectory"] = DataDirectory, ["CloudUrl"] = CloudUrl, ["HubToken"] = Token, ["DemoCashierPin"] = Pin,
    };

    public static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }
}

[CollectionDefinition("hub", DisableParallelization = true)]
public class HubCollection;
