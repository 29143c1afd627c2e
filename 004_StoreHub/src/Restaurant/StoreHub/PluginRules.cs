/*
 * Loads a plugin manifest from plugin.json in the plugin's folder and checks it. Read rejects a
 * missing or oversized file, deserializes it and passes the result to Invalid, which returns the
 * first rule that fails as a message, or null. Executable turns the command into what a process
 * launch receives. It reads Command without a null check, so it expects a manifest that has
 * already passed Invalid.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Restaurant.StoreHub;

/// Правила плагинов кассы: манифест, который лежит рядом с плагином.
public static class PluginRules
{
    public const string ApiVersion = "1";
    /// <summary>
    /// A Kind passes only if it equals one of these strings exactly, so a null Kind is rejected.
    /// </summary>
    public static readonly string[] Kinds = ["payment", "fiscal", "delivery", "print", "marking", "loyalty", "other"];
    public static readonly string[] Events = ["order.paid"];
    /// <summary>
    /// Web defaults match JSON property names case-insensitively, so "id" and "Id" both fill Id.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// plugin.json из папки плагина. Нет файла или он битый — null, а причина в error.
    public static PluginManifest Read(string folder, out string error)
    {
        var path = Path.Combine(folder, "plugin.json");
        if (!File.Exists(path))
        {
            error = "Нет файла plugin.json";
            return null;
        }
        PluginManifest m;
        try
        {
            // The size is checked before the text is read, so a file over 65536 bytes is never
            // loaded.
            if (new FileInfo(path).Length > 64 * 1024)
            {
                error = "plugin.json больше 64 КБ";
                return null;
            }
            m = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(path), Json);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            error = "plugin.json не читается: " + e.Message;
            return null;
        }
        // A JSON literal null deserializes to a null manifest, which Invalid reports as empty.
        error = Invalid(m, folder);
        return error == null ? m : null;
    }

    /// Проверка plugin.json. Возвращает причину либо null, если манифест годится.
    public static string Invalid(PluginManifest m, string folder)
    {
        if (m is null) return "plugin.json пустой";
        // One letter or digit, then 2 to 63 more characters, for 3 to 64 in all: "ab" fails, "a.b"
        // passes.
        if (string.IsNullOrWhiteSpace(m.Id) || !Regex.IsMatch(m.Id, "^[a-z0-9][a-z0-9.-]{2,63}$"))
            return "Идентификатор: латиница в нижнем регистре, цифры, точка и дефис, 3–64 символа";
        // Trimming the trailing separator makes "plugins/pay/" yield "pay"; the comparison is
        // case-sensitive.
        if (!string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)), m.Id, StringComparison.Ordinal))
            return "Папка плагина должна называться так же, как его id: " + m.Id;
        if (string.IsNullOrWhiteSpace(m.Name) || m.Name.Length > 60)
            return "Укажите название до 60 символов";
        if (string.IsNullOrWhiteSpace(m.Version) || m.Version.Length > 20)
            return "Укажите версию до 20 символов";
        // The comparison is an exact string match, so "1.0" is rejected.
        if (m.ApiVersion != ApiVersion)
            return "Плагин написан для API " + m.ApiVersion + ", касса поддерживает API " + ApiVersion;
        if (!Kinds.Contains(m.Kind))
            return "Неизвестный тип плагина: " + m.Kind;
        if ((m.Description?.Length ?? 0) > 200 || (m.Vendor?.Length ?? 0) > 60)
            return "Описание до 200 символов, автор до 60";
        if (string.IsNullOrWhiteSpace(m.Command))
            return "Не указана команда запуска (command)";
        // Команда — только файл внутри папки плагина. Голое имя (node, wscript.exe) ищется в PATH.
        if (m.Command.Contains("..") || Path.IsPathRooted(m.Command))
            return "Команда запуска должна лежать в папке плагина";
        // Appending the separator keeps a sibling such as "pay-x/run" from passing as inside
        // folder "pay".
        if ((m.Command.Contains('/') || m.Command.Contains('\\')) &&
            !Path.GetFullPath(Path.Combine(folder, m.Command)).StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return "Команда запуска должна лежать в папке плагина";
        if ((m.Args?.Count ?? 0) > 20 || (m.Args ?? []).Any(a => a.Length > 300))
            return "Слишком много аргументов запуска";
        var bad = (m.Events ?? []).FirstOrDefault(e => !Events.Contains(e));
        if (bad != null)
            return "Неизвестное событие: " + bad;
        return null;
    }

    /// Команда, как ее видит Process: файл из папки плагина разворачивается в путь, голое имя — нет.
    public static string Executable(PluginManifest m, string folder)
    {
        // A file with this name inside the folder takes precedence; otherwise the name goes to the
        // process launch unchanged.
        var local = Path.Combine(folder, m.Command);
        return File.Exists(local) ? local : m.Command;
    }
}
