/*
 * Exercises the plugin HTTP routes end to end through a signed-in client from the shared HubApp
 * fixture. The single test copies plugin.json and plugin.py from stubs/Plugin into the plugins
 * root that the hub itself reports, and adds a folder holding a cut-off manifest. It then rescans,
 * allows the plugin, publishes an event and disallows it again, checking each step against the
 * received.jsonl file that the test reads back from the plugin folder. Until polls because the
 * plugin state changes on the host's own tick, not within the request.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Restaurant.StoreHub;

namespace StoreHub.Tests;

/// <summary>The plugin routes on the started program, with the stand-in plugin (stubs/Plugin) in its plugins folder.</summary>
[Collection("hub")]
public sealed class PluginRoutesTests(HubApp hub) : IClassFixture<HubApp>
{
    /// <summary>
    /// CallerFilePath is filled in at compile time, so the path resolves two folders above this
    /// source file whatever the working directory of the test run.
    /// </summary>
    static string Stub([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "stubs", "Plugin"));

    /// <summary>Reads until <paramref name="ok"/> holds or 8 seconds pass (the host ticks every 2 s), then gives the last value.</summary>
    static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> ok)
    {
        // The first read happens before the deadline is checked, so a value that already satisfies
        // ok returns at once. Retries are 100 ms apart, which gives roughly 80 reads at most. On
        // timeout the last value is returned, so the assertion that follows fails showing what was
        // actually seen.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        var value = await read();
        while (!ok(value) && DateTime.UtcNow < deadline) { await Task.Delay(100); value = await read(); }
        return value;
    }

    [Fact]
    public async Task Stand_in_shows_after_rescan_runs_when_allowed_stops_when_disallowed_and_a_broken_manifest_is_listed()
    {
        var http = await hub.SignedInClient();
        // The root is taken from the hub's own /plugins reply, so the files land in whichever
        // folder the hub scans.
        var root = (await http.GetFromJsonAsync<JsonElement>("/plugins")).GetProperty("root").GetString()!;
        var folder = Directory.CreateDirectory(Path.Combine(root, "standin.events")).FullName;
        foreach (var file in new[] { "plugin.json", "plugin.py" }) File.Copy(Path.Combine(Stub(), file), Path.Combine(folder, file));
        // The manifest stops after its first field and is not valid JSON. The rescan must still
        // list it, with state error, rather than drop it.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "broken.one")).FullName, "plugin.json"), """{ "id": "broken.one", """);
        var received = Path.Combine(folder, "received.jsonl");

        // Rescan answers with a bare array, while GET /plugins wraps the list in a plugins
        // property beside root, as State below reads it.
        var listed = (await (await http.PostAsync("/plugins/rescan", null)).Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray().ToList();
        var standIn = listed.Single(x => x.GetProperty("id").GetString() == "standin.events");
        // A newly found plugin is listed stopped and not allowed, and only starts after the allow
        // call.
        Assert.Equal(("Stand-in plugin", "stopped", false), (standIn.GetProperty("name").GetString(), standIn.GetProperty("state").GetString(), standIn.GetProperty("allowed").GetBoolean()));
        var broken = listed.Single(x => x.GetProperty("id").GetString() == "broken.one");
        Assert.Equal("error", broken.GetProperty("state").GetString());
        Assert.StartsWith("plugin.json не читается", broken.GetProperty("error").GetString());
        // Allowing an entry whose manifest could not be read gives 404, so an error entry is shown
        // but cannot be enabled.
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsJsonAsync("/plugins/broken.one/allow", new PluginAllowInput(true))).StatusCode);

        async Task<string?> State() => (await http.GetFromJsonAsync<JsonElement>("/plugins")).GetProperty("plugins").EnumerateArray()
            .Single(x => x.GetProperty("id").GetString() == "standin.events").GetProperty("state").GetString();
        // Returns an empty string until the file exists, so Until keeps polling instead of
        // throwing.
        Task<string> Received() => Task.FromResult(File.Exists(received) ? File.ReadAllText(received) : "");
        Assert.True((await (await http.PostAsJsonAsync("/plugins/standin.events/allow", new PluginAllowInput(true))).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("allowed").GetBoolean());
        Assert.Equal("running", await Until(State, s => s == "running"));
        // The first recorded line is hello, carrying the api version, the host id and the events
        // wanted by the manifest.
        Assert.Contains("""{"type":"hello","api":"1","host":"standin.events","want":["order.paid"]}""", await Received());
        // Publish is expected to report 1 here: standin.events is the one running plugin that
        // wants order.paid.
        Assert.Equal(1, hub.Services.GetRequiredService<PluginHost>().Publish("order.paid", new { orderId = "A-1", totalMinor = 45000 }));
        // The wait looks for order.paid followed by a quote and a comma. That matches the event
        // line but not the hello line, where the name is followed by a closing bracket.
        Assert.Contains("""{"type":"event","name":"order.paid","data":{"orderId":"A-1","totalMinor":45000}}""", await Until(Received, r => r.Contains("order.paid\",")));

        // The reply to a disallow already shows the entry stopped, without waiting for a host
        // tick.
        var stopped = await (await http.PostAsJsonAsync("/plugins/standin.events/allow", new PluginAllowInput(false))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("stopped", false), (stopped.GetProperty("state").GetString(), stopped.GetProperty("allowed").GetBoolean()));
        // EndsWith, including the trailing newline, proves that stop was the last line written.
        Assert.EndsWith("""{"type":"stop"}""" + "\n", await Until(Received, r => r.Contains("\"stop\"")));
        Assert.Equal("stopped", await State());
        // The pid file holds the plugin process id, and the test waits up to 5 s for that process
        // to exit. GetProcessById throws ArgumentException when no process has that id, and the
        // catch treats this as an exit.
        try { using var process = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(folder, "standin.pid")))); Assert.True(process.WaitForExit(5000)); }
        catch (ArgumentException) { } // already gone
    }
}
