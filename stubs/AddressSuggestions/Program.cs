// Stand-in for the online address-suggestion service (DaData "suggest/address") that the hub's
// GET /delivery/address-suggestions calls when the branch config holds a "directoryToken". Point the hub at it with
// DeliveryAddressUrl=http://localhost:5200/. It answers POST /suggestions/api/4_1/rs/suggest/address for any
// "Authorization: Token ..." with the addresses of the JSON file named by the "Addresses" setting whose text holds
// every word of the query (and the city asked for), in the service's reply shape.
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var addresses = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, app.Configuration["Addresses"] ?? "addresses.json")))!.AsArray();
static string Low(string? s) => (s ?? "").ToLowerInvariant().Replace('ё', 'е');
app.MapPost("/suggestions/api/4_1/rs/suggest/address", (JsonObject body, HttpRequest request) =>
{
    if (!request.Headers.Authorization.ToString().StartsWith("Token ")) return Results.Json(new { message = "Unauthorized" }, statusCode: 401);
    var words = Low((string?)body["query"]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var city = Low((string?)body["locations"]?[0]?["city"]);
    var cityOnly = (string?)body["from_bound"]?["value"] == "city";
    var found = addresses.Select(x => x!.AsObject())
        .Where(x => words.All(w => Low((string?)x["value"]).Contains(w)) && (city.Length == 0 || Low((string?)x["data"]?["city"]) == city))
        .Select(x => cityOnly ? new JsonObject { ["value"] = x["data"]!["city"]!.DeepClone(), ["data"] = new JsonObject { ["city"] = x["data"]!["city"]!.DeepClone() } } : x.DeepClone())
        .DistinctBy(x => x.ToJsonString()).Take((int?)body["count"] ?? 10).ToList();
    return Results.Json(new { suggestions = found });
});
app.Run();
