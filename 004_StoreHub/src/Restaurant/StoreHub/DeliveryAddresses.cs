/*
 * Serves address suggestions for delivery checkout through one GET endpoint, merging up to three
 * sources: an external suggestion service reached over HTTP, the branch's recent local delivery
 * orders, and a street directory stored in the tenant's network state JSON. The same state
 * document supplies the directory rows and the service token, and the online lookup only runs when
 * that token is non-blank. Results are filtered by city and query words, de-duplicated on a
 * normalized address key, and capped at ten, with online entries first, then history, then
 * directory.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;
public static class DeliveryAddresses
{
  /// <summary>
  /// One directory row; the web serializer options let lowercase JSON keys such as "city" and
  /// "street" bind to these properties.
  /// </summary>
  private record DirectoryStreet(string City, string Street);
  private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
  /// <summary>
  /// Registers the endpoint with tenant and branch fixed at mapping time, so every request reads
  /// the same tenant's state and branch's order history.
  /// </summary>
  public static void Map(WebApplication app, Guid tenant, Guid branch) => app.MapGet("/delivery/address-suggestions", async (
    string query,
    string? city,
    string? kind,
    string? phone,
    HubDb db,
    IHttpClientFactory clients,
    CancellationToken ct) =>
  {
    // Anything other than exactly "city", including null, is treated as a street lookup.
    kind = kind == "city" ? "city" : "street";
    city = (city ?? "").Trim();
    // Queries shorter than two characters after trimming, lowercasing and ё-folding return an
    // empty list before any database or network work.
    if (Normalize(query).Length < 2) return Results.Json(Array.Empty<AddressSuggestion>());

    // A missing state row or blank data is parsed as "{}", so the token and directory simply come
    // out empty.
    HubState? state = await db.LoadStateAsync(tenant, "restaurant_network_state", ct);
    using JsonDocument network = JsonDocument.Parse(string.IsNullOrWhiteSpace(state?.Data) ? "{}" : state.Data);
    string token = Text(network.RootElement, "directoryToken");
    bool configured = token.Length > 0;
    List<Restaurant.Infrastructure.LocalDeliveryOrder> history = await db.ReadRecentLocalDeliveryOrdersAsync(tenant, branch, ct);
    List<DirectoryStreet> all = network.RootElement.ValueKind == JsonValueKind.Object &&
      network.RootElement.TryGetProperty("directory", out JsonElement rows) &&
      rows.ValueKind == JsonValueKind.Array
        ? rows.Deserialize<List<DirectoryStreet>>(Web) ?? []
        : [];
    // Ordinal distinct keeps case variants apart here; they collapse later in the normalized
    // DistinctBy.
    HashSet<string> knownCities = all.Select(x => x.City).Concat(history.Select(x => x.City)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
    List<AddressSuggestion> directory = kind == "city"
      ? knownCities.Select(x => new AddressSuggestion(x, x, "", "", "", "", "", "", "", "", null, null, "directory")).ToList()
      : all.Select(x => new AddressSuggestion(x.City + ", " + x.Street, x.City, x.Street, "", "", "", "", "", "", "", null, null, "directory")).ToList();
    List<AddressSuggestion> online = [];
    if (configured)
    {
      try { online = await Online(clients.CreateClient("delivery-address"), token, query, city, kind, ct); }
      catch (Exception ex) when (ex is
        HttpRequestException or
        OperationCanceledException or
        JsonException or
        UriFormatException or
        ArgumentException or
        FormatException or
        InvalidOperationException)
      {
        // Недоступная внешняя подсказка не должна превращать оформление в 500. За проверку
        // адреса остаётся локальная база и явный переход к оформлению с заполнением вручную.
        online = [];
      }
    }
    // History suggestions are built only for street lookups; city lookups use directory and known
    // cities alone.
    List<AddressSuggestion> recent = [];
    if (kind == "street")
    {
      IEnumerable<Restaurant.Infrastructure.LocalDeliveryOrder> orders = history.Where(x => !string.IsNullOrWhiteSpace(x.Address));
      if (!string.IsNullOrWhiteSpace(phone))
      {
        string digits = Digits(phone);
        // Orders whose phone digits match the caller's are placed first, and the same orders
        // appear again in the full list. DistinctBy keeps the first copy, so the caller's own
        // addresses rank ahead of other guests'.
        orders = history.Where(x => Digits(x.Phone) == digits && !string.IsNullOrWhiteSpace(x.Address)).Concat(orders);
      }
      recent = orders
        .Select(x => new AddressSuggestion(x.City + ", " + x.Address, x.City, x.Address, "", "", "", "", "", "", "", null, null, "history"))
        .ToList();
    }
    // The city filter is skipped for city lookups or a blank city. Every query word must appear in
    // the label. DistinctBy compares all address parts joined by "|" after normalizing, so a
    // history entry and a directory entry with the same city and street count as one, and the
    // earlier source wins.
    return Results.Json(online
      .Concat(recent)
      .Concat(directory)
      .Where(x =>
        (kind == "city" || x.Source == "guest" || city.Length == 0 || Normalize(x.City) == Normalize(city)) &&
        Matches(x.Label, query))
      .DistinctBy(x => Normalize(x.City + "|" + x.Street + "|" + x.House + "|" + x.Building + "|" + x.Apartment + "|" + x.Entrance + "|" + x.Floor + "|" + x.Intercom + "|" + x.Note))
      .Take(10)
      .ToList());
  });
  /// <summary>
  /// Throws on a non-success status or a malformed body; the endpoint's catch turns those failures
  /// into an empty online list.
  /// </summary>
  public static async Task<List<AddressSuggestion>> Online(HttpClient client, string token, string query, string city, string kind, CancellationToken ct)
  {
    using HttpRequestMessage request = new(HttpMethod.Post, "suggestions/api/4_1/rs/suggest/address");
    request.Headers.Authorization = new("Token", token);
    // For streets, a known city is prefixed to the query and also sent as a location filter; for
    // cities, both bounds restrict results to city level.
    request.Content = JsonContent.Create(kind == "city"
      ? new { query, count = 10, from_bound = new { value = "city" }, to_bound = new { value = "city" } }
      : (object)new { query = city.Length > 0 ? city + " " + query : query, count = 10, locations = new[] { new { city } } });
    using HttpResponseMessage response = await client.SendAsync(request, ct);
    response.EnsureSuccessStatusCode();
    await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
    using JsonDocument body = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
    List<AddressSuggestion> result = [];
    if (body.RootElement.ValueKind != JsonValueKind.Object ||
        !body.RootElement.TryGetProperty("suggestions", out JsonElement suggestions) ||
        suggestions.ValueKind != JsonValueKind.Array)
      throw new JsonException("Invalid address suggestion response.");
    // Items without an object-valued data field are skipped instead of failing the whole response.
    foreach (JsonElement item in suggestions.EnumerateArray())
    {
      // Координаты берём только у дома, проверенного DaData (`qc_geo = 0`),
      // а не из гостевого запроса.
      if (item.ValueKind != JsonValueKind.Object ||
          !item.TryGetProperty("data", out JsonElement data) ||
          data.ValueKind != JsonValueKind.Object)
        continue;
      string resolvedCity = Text(data, "city");
      // When no city is present, the settlement name is used; items with neither are dropped.
      if (resolvedCity.Length == 0) resolvedCity = Text(data, "settlement_with_type");
      if (resolvedCity.Length == 0) continue;
      string street = Text(data, "street_with_type");
      if (kind != "city" && street.Length == 0) continue;
      string house = Text(data, "house");
      double? lat = Coordinate(data, "geo_lat", -90, 90);
      double? lon = Coordinate(data, "geo_lon", -180, 180);
      // Both coordinates are cleared together, so a suggestion never carries only one of them.
      if (house.Length == 0 || Text(data, "qc_geo") != "0" || lat is null || lon is null)
        lat = lon = null;
      // In city mode the label is just the city name. Building joins block type and block with a
      // space, e.g. "к" and "2" give "к 2".
      result.Add(new AddressSuggestion(
        kind == "city" ? resolvedCity : Text(item, "value"),
        resolvedCity,
        kind == "city" ? "" : street,
        house,
        string.Join(" ", new[] { Text(data, "block_type"), Text(data, "block") }.Where(x => x.Length > 0)),
        Text(data, "flat"), "", "", "", "",
        lat, lon, "online"));
    }
    return result;
  }
  // Серверная проверка повторяет строгие правила DaData: Object, анкета `data`,
  // string-поля, проверенный дом `qc_geo = 0` и конечные координаты в допустимых
  // диапазонах. Любые неполные данные не превращаются во внутреннюю ошибку 500.
  private static JsonElement ReadDetails(string json) { try { return JsonSerializer.Deserialize<JsonElement>(json); } catch (JsonException) { return default; } }
  /// <summary>
  /// Yields "" for non-objects, missing keys and non-string values, so a numeric geo_lat in the
  /// JSON leads Coordinate to return null.
  /// </summary>
  private static string Text(JsonElement value, string key) => value.ValueKind == JsonValueKind.Object &&
    value.TryGetProperty(key, out JsonElement property) &&
    property.ValueKind == JsonValueKind.String
      ? property.GetString() ?? ""
      : "";
  /// <summary>
  /// Parses with the invariant culture and accepts only finite values in range; "95" as a latitude
  /// returns null.
  /// </summary>
  private static double? Coordinate(JsonElement value, string key, double min, double max) =>
    double.TryParse(Text(value, key), NumberStyles.Float, CultureInfo.InvariantCulture, out double result) && double.IsFinite(result) && result >= min && result <= max
      ? result
      : null;
  /// <summary>
  /// Keeps only digits, so "+7 (900) 123" becomes "7900123" and phones in different formats still
  /// match.
  /// </summary>
  private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());
  // Неверный регистр/ё не должен прятать уже подтверждённую улицу из справочника и черновика.
  private static string Normalize(string value) => value.ToLowerInvariant().Replace('ё', 'е').Trim();
  /// <summary>
  /// Word-wise AND match: the query "лен 5" matches a label only if it contains both "лен" and "5"
  /// after normalization.
  /// </summary>
  private static bool Matches(string value, string query) => Normalize(query)
    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
    .All(word => Normalize(value).Contains(word, StringComparison.Ordinal));
}
/// <summary>
/// One address offered to the cashier; Source is "online", "history" or "directory".
/// </summary>
public sealed record AddressSuggestion(string Label, string City, string Street, string House, string Building, string Apartment,
  string Entrance, string Floor, string Intercom, string Note, double? Latitude, double? Longitude, string Source);
