/*
 * Turns data the caller has already gathered into terminal diagnostics without doing any I/O
 * itself. It guesses a terminal family from a USB vendor ID or a port name, reads chosen keys from
 * simple ini text, normalises COM port values and rewrites the ComPort value in ini text. Findings
 * takes port and installed-software lists and builds an ordered list of level and message pairs.
 * Only the single-terminal port mismatch finding fills the last two arguments, with the software
 * folder and the detected port.
 */
namespace Restaurant.Devices;

/* Правила распознавания терминала, разбора ini-файлов и замены порта.
   Без ввода-вывода и без платформы. */

public static class TerminalDiscoveryRules
{
    /// <summary>
    /// Key lists meant for ReadIni. Lookup ignores case, and the result dictionary uses the
    /// spelling given here, not the file's.
    /// </summary>
    public static readonly string[] PinpadKeys =
        ["ComPort", "Speed", "PinpadIPAddr", "PinpadIPPort", "NewProtocol", "EnableUSB"];

    public static readonly string[] ArcusKeys = ["PORT", "SPEED", "COM"];

    /* VID и имя порта выбирают, какой терминал может стоять за портом. */
    public static (string Family, string Vendor)? Recognize(string? vid, string name)
    {
        // Substring test on the port name that ignores case.
        bool has(string s) => name.Contains(s, StringComparison.OrdinalIgnoreCase);
        // A null vid leaves v null, so only the name checks can match. Rules are tried in order
        // and the first hit wins. PAX is recognised only by name.
        var v = vid?.ToUpperInvariant();
        if (v == "0E8D" || has("MediaTek")) return ("kozen", "Сбер Kozen P10/P12 (Android-терминал)");
        if (v == "0B00" || has("Ingenico") || has("Telium")) return ("ingenico", "Ingenico");
        if (v == "11CA" || has("Verifone")) return ("verifone", "Verifone");
        if (has("PAX")) return ("pax", "PAX");
        return null;
    }

    /* Разбор упрощённого ini: ключ = значение, всё после «;» — комментарий.
       Берёт первое вхождение ключа, дубликаты игнорирует. */
    public static Dictionary<string, string> ReadIni(string text, IReadOnlyCollection<string> keys)
    {
        // Result keys ignore case as well, so the ContainsKey check below catches duplicates that
        // differ only in case.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            // Section headers are skipped and not tracked, so a key repeated in two sections keeps
            // its first value.
            if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[') continue;
            var eq = line.IndexOf('=');
            // Skips lines with no '=' and lines that start with '='.
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            // Returns the caller's spelling of the key, or null if the key was not asked for.
            var name = keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            if (name == null || found.ContainsKey(name)) continue;
            var value = line[(eq + 1)..];
            // The value is cut at its first ';'. For example, "ComPort = 3 ; usb" gives "3".
            var comment = value.IndexOf(';');
            if (comment >= 0) value = value[..comment];
            found[name] = value.Trim();
        }
        return found;
    }

    /* «3», «COM3», «com03» → «COM3». Всё остальное — null. */
    public static string? ComName(string value)
    {
        // Example: " com03 " is trimmed and matches digits "03", which parse to 3 and give "COM3".
        // "COM0", four-digit numbers and "3a" give null.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var m = System.Text.RegularExpressions.Regex.Match(
            value.Trim(), @"^(?:COM)?(\d{1,3})$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // At most three digits, so int.Parse cannot overflow here.
        return !m.Success || int.Parse(m.Groups[1].Value) <= 0 ? null : "COM" + int.Parse(m.Groups[1].Value);
    }

    /* Меняет значение ComPort в строке, которая не закомментирована.
       Не трогая само поле, формат значения (COM-префикс или нет), перевод строки,
       регистр и хвостовой комментарий. Если такой строки нет или порт неверен — null. */
    public static string? ReplaceComPort(string text, string port)
    {
        var name = ComName(port);
        if (name == null) return null;
        // Digits without leading zeros. For example, "com05" becomes "COM5" and then "5".
        var number = name[3..];
        // With Multiline, ^ is a line start, and only spaces or tabs may come before ComPort, so
        // lines starting with ';' or '#' never match. The lazy value stops before trailing blanks
        // and a ';' comment, which go into tail. The lookahead ends before an optional \r, so CRLF
        // endings stay intact. Only the first matching line is used.
        var match = new System.Text.RegularExpressions.Regex(@"^(?<head>[ \t]*ComPort[ \t]*=[ \t]*)(?<value>[^\r\n;]*?)(?<tail>[ \t]*(;[^\r\n]*)?)(?=\r?$)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline)
            .Match(text);
        if (!match.Success) return null;
        // Keeps the existing style. "ComPort=COM03" with port "4" becomes "ComPort=COM4", and
        // "ComPort = 3 ; old" becomes "ComPort = 4 ; old". An empty value gets the bare number.
        var written = match.Groups["value"].Value.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ? name : number;
        // Splices by index, so every character outside the value is kept as it was.
        return text[..match.Groups["value"].Index] + written + text[(match.Groups["value"].Index + match.Groups["value"].Length)..];
    }

    /* Вывод поиска терминала на кассе Windows как данные, без обращения к API. */
    public static List<DiscoveryFinding> Findings(
        bool windows, IReadOnlyList<SerialPortInfo> ports, IReadOnlyList<BankSoftware> software,
        string? configuredUposRoot, bool uposEnabled)
    {
        var findings = new List<DiscoveryFinding>();
        if (!windows)
        {
            findings.Add(new DiscoveryFinding("info",
                "Поиск терминала работает на кассе Windows: здесь нет COM-портов и программ банка.", null, null));
            return findings;
        }

        // Ports with a Family set count as recognised terminals and drive all later port
        // comparisons.
        var recognized = ports.Where(p => p.Family != null).ToList();
        if (recognized.Count > 0)
        {
            foreach (var p in recognized)
                findings.Add(new DiscoveryFinding("ok", $"Похоже на {p.FamilyLabel}: {p.Port} — {p.Name}", null, null));
        }
        else if (ports.Count > 0)
        {
            findings.Add(new DiscoveryFinding("warn",
                $"Терминал не распознан. Есть COM-порты: {string.Join(", ", ports.Select(p => p.Port))}. " +
                          "Если терминал подключён по USB, проверьте его порт в «Диспетчере устройств».", null, null));
        }
        else
        {
            findings.Add(new DiscoveryFinding("warn",
                "COM-портов нет. Проверьте USB-кабель терминала и его драйвер, либо подключение по сети.", null, null));
        }

        // With no software found, only the port findings and this error are returned.
        if (software.Count == 0)
        {
            findings.Add(new DiscoveryFinding("error",
                "Программа банка не найдена в стандартных папках (C:\\SBRF, C:\\sc552, C:\\Arcus2). Установите официальное ПО банка и повторите поиск.", null, null));
            return findings;
        }

        // Set of existing port names that ignores case, used to tell a missing port from an
        // unrecognised one.
        var ports_seen = ports.Select(p => p.Port).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var s in software)
        {
            var head = s.Label + (s.Version == null ? "" : " " + s.Version) + " — " + s.Folder;
            findings.Add(new DiscoveryFinding("ok", head + (s.Architecture == null ? "" : " (" + s.Architecture + ")"), null, null));

            if (s.Kind == "sber-upos" && s.IniFile == null)
                findings.Add(new DiscoveryFinding("error", $"В {s.Folder} нет pinpad.ini — настройки связи с терминалом задаёт банк.", null, null));

            // A network address takes precedence, and the configured port is not checked then.
            if (s.NetworkAddress != null)
            {
                findings.Add(new DiscoveryFinding("info", $"{s.Label}: терминал настроен по сети — {s.NetworkAddress}.", null, null));
            }
            else if (s.ConfiguredPort != null)
            {
                var iniName = s.Kind == "sber-upos" ? "pinpad.ini" : "cashreg.ini";
                // Checks run in order. First, a match with any recognised port. Next, exactly one
                // recognised port and sber-upos, giving a fixable mismatch. Next, the port does
                // not exist. Otherwise, the port exists but nothing was recognised on it. With two
                // recognised ports and no match, only the existence checks apply.
                if (recognized.Any(t => string.Equals(t.Port, s.ConfiguredPort, StringComparison.OrdinalIgnoreCase)))
                    findings.Add(new DiscoveryFinding("ok", $"{iniName}: {s.ConfiguredPort} — совпадает с портом терминала.", null, null));
                else if (recognized.Count == 1 && s.Kind == "sber-upos")
                    findings.Add(new DiscoveryFinding("warn", $"В {iniName} указан {s.ConfiguredPort}, а терминал найден на {recognized[0].Port}.", s.Folder, recognized[0].Port));
                else if (!ports_seen.Contains(s.ConfiguredPort))
                    findings.Add(new DiscoveryFinding("error", $"В {iniName} указан {s.ConfiguredPort}, но такого порта на компьютере нет.", null, null));
                else
                    findings.Add(new DiscoveryFinding("info", $"{iniName}: {s.ConfiguredPort} — порт есть, тип устройства на нём не распознан.", null, null));
            }
            else if (s.IniFile != null)
                findings.Add(new DiscoveryFinding("warn", $"{s.Label}: в настройках не найден порт или адрес терминала.", null, null));

            if (s.Kind == "sber-upos")
            {
                // Comparison ignores case and trailing backslashes, so "C:\A\" equals "c:\a". A
                // null configured root always adds the note.
                if (configuredUposRoot == null || !string.Equals(configuredUposRoot.TrimEnd('\\'), s.Folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    findings.Add(new DiscoveryFinding("info",
                        $"В настройке компьютера Dorravo указана папка «{configuredUposRoot ?? "—"}». Для оплаты через эту установку администратор указывает {s.Folder}.", null, null));
                // Added once for each sber-upos entry, so it repeats if several are found.
                if (!uposEnabled)
                    findings.Add(new DiscoveryFinding("info",
                        "Оплата через Сбер UPOS выключена на этом компьютере — касса работает в тестовом режиме, деньги не списываются.", null, null));
            }
        }
        return findings;
    }
}
