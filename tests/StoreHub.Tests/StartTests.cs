/*
 * Checks that a hub started on a fresh data directory answers /health, creates hub.db there and
 * lists the test-cashier account from /auth/cashiers without signing in.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace StoreHub.Tests;

[Collection("hub")]
public class StartTests(HubApp hub) : IClassFixture<HubApp>
{
    [Fact]
    public async Task FreshDirectoryStartsAndSeedsDemoCashier()
    {
        var http = hub.CreateClient();
        Assert.True((await http.GetAsync("/health")).IsSuccessStatusCode);
        Assert.True(File.Exists(Path.Combine(hub.DataDirectory, "hub.db")));
        var cashiers = await http.GetFromJsonAsync<JsonElement>("/auth/cashiers");
        Assert.Contains(cashiers.EnumerateArray(), x => x.GetProperty("username").GetString() == "test-cashier");
    }
}
