/*
 * Reads the branch display name and kitchen note from optional settings JSON, falling back to the
 * supplied name and an empty note.
 */
using System.Text.Json;

namespace Restaurant.StoreHub;

public static class LocalSettings
{
    public static (string Name, string KitchenNote) Branch(string? json, string fallbackName)
    {
        if (string.IsNullOrWhiteSpace(json)) return (fallbackName, "");
        // Malformed JSON, or a name or note that is not a string (GetString throws), falls back
        // entirely. A blank or JSON-null name uses fallbackName.
        try
        {
            using var document = JsonDocument.Parse(json);
            var doc = document.RootElement;
            var name = doc.TryGetProperty("name", out var n) ? n.GetString() : null;
            var note = doc.TryGetProperty("kitchenNote", out var k) ? k.GetString() : null;
            return (string.IsNullOrWhiteSpace(name) ? fallbackName : name, note ?? "");
        }
        catch { return (fallbackName, ""); }
    }
}
