using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Restaurant.Devices;

namespace Restaurant.StoreHub;

/// <summary>Which bank-program folder gets which COM port (FixFolder and FixPort of a discovery finding).</summary>
public record ComPortFixInput(string Folder, string Port);

/// <summary>
/// Looks for the bank terminal on this till: the COM ports (Windows registry) and the bank programs in
/// their standard folders, the configured ones and the device folders, with the port or address in their
/// ini; the verdicts come from TerminalDiscoveryRules.
/// </summary>
public static class TerminalDiscovery
{
    public static TerminalDiscoveryResult Run(IConfiguration config, List<string> known)
    {
        var windows = OperatingSystem.IsWindows();
        SerialPortInfo[] ports = windows ? Ports() : [];
        var software = Found(config, known);
        return new(windows, ports, software, TerminalDiscoveryRules.Findings(windows, ports, software,
            config["SberUpos:Root"], config.GetValue("SberUpos:Enabled", false)).ToArray(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    public static (bool Saved, string Message) FixComPort(IConfiguration config, List<string> known, ComPortFixInput input)
    {
        // Only the ini of a bank program the discovery finds is written, never a path the caller makes up.
        var software = Found(config, known).FirstOrDefault(x => string.Equals(x.Folder.TrimEnd('\\', '/'), input.Folder?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
        if (software?.IniFile is null) return (false, "В этой папке не найдена программа банка с файлом настроек. Повторите поиск.");
        // Latin-1 gives every byte back as it was, so the rest of the bank's file stays untouched.
        var changed = TerminalDiscoveryRules.ReplaceComPort(File.ReadAllText(software.IniFile, Encoding.Latin1), input.Port ?? "");
        if (changed is null) return (false, $"В {Path.GetFileName(software.IniFile)} нет строки ComPort или порт указан неверно.");
        File.WriteAllText(software.IniFile, changed, Encoding.Latin1);
        return (true, $"В {Path.GetFileName(software.IniFile)} записан {TerminalDiscoveryRules.ComName(input.Port!)}. Перезапустите программу банка.");
    }

    static BankSoftware[] Found(IConfiguration config, IEnumerable<string> known) =>
        new[] { @"C:\SBRF", @"C:\sc552", @"C:\Arcus2", config["SberUpos:Root"], config["Arcus2:Root"] }.Concat(known)
            .Where(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x)).Select(x => Path.GetFullPath(x!))
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(x => Software(x, config["Arcus2:Executable"] ?? "CommandLineTool.exe"))
            .OfType<BankSoftware>().ToArray();

    static BankSoftware? Software(string folder, string arcusExe)
    {
        bool has(string file) => File.Exists(Path.Combine(folder, file));
        var (kind, label, exe, ini, keys) = has("sb_pilot.exe") || has("pinpad.ini") ? ("sber-upos", "Сбер UPOS", "sb_pilot.exe", "pinpad.ini", TerminalDiscoveryRules.PinpadKeys)
            : has(arcusExe) || has("cashreg.ini") ? ("arcus2", "Arcus 2", arcusExe, "cashreg.ini", TerminalDiscoveryRules.ArcusKeys) : default;
        if (kind is null) return null;
        var iniFile = has(ini) ? Path.Combine(folder, ini) : null;
        var settings = iniFile is null ? new() : TerminalDiscoveryRules.ReadIni(File.ReadAllText(iniFile, Encoding.Latin1), keys);
        var port = settings.GetValueOrDefault("ComPort") ?? settings.GetValueOrDefault("PORT") ?? settings.GetValueOrDefault("COM");
        // A terminal on the network: the pin pad address of pinpad.ini, or a port written as tcp:<name>:<port>@<host>.
        var tcp = Regex.Match(port ?? "", @"^tcp:[^:@]*:(\d+)@(.+)$", RegexOptions.IgnoreCase);
        var network = settings.GetValueOrDefault("PinpadIPAddr") is { Length: > 0 } ip ? ip + (settings.GetValueOrDefault("PinpadIPPort") is { Length: > 0 } p ? ":" + p : "")
            : tcp.Success ? $"{tcp.Groups[2].Value}:{tcp.Groups[1].Value}" : null;
        var program = Path.Combine(folder, exe);
        return new(kind, label, folder, File.Exists(program) ? FileVersionInfo.GetVersionInfo(program).FileVersion : null,
            Architecture(program), iniFile, settings, network is null ? TerminalDiscoveryRules.ComName(port ?? "") : null, network);
    }

    /// <summary>"nt32" or "nt64" from the machine field of the program's PE header; null when it is no Windows program.</summary>
    static string? Architecture(string program)
    {
        try
        {
            using var r = new BinaryReader(File.OpenRead(program));
            if (r.ReadUInt16() != 0x5A4D) return null;
            r.BaseStream.Position = 0x3C;
            r.BaseStream.Position = r.ReadInt32() + 4;
            return r.ReadUInt16() switch { 0x14C => "nt32", 0x8664 => "nt64", _ => null };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    [SupportedOSPlatform("windows")]
    static SerialPortInfo[] Ports()
    {
        try
        {
            using var map = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            // USB ports carry the vendor id and a readable name under Enum\USB; Device Parameters\PortName ties them to COMn.
            var usb = new Dictionary<string, (string? Vid, string Name)>(StringComparer.OrdinalIgnoreCase);
            using (var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                foreach (var id in root?.GetSubKeyNames() ?? [])
                    foreach (var instance in root!.OpenSubKey(id)?.GetSubKeyNames() ?? [])
                    {
                        using var device = root.OpenSubKey($@"{id}\{instance}");
                        using var parameters = device?.OpenSubKey("Device Parameters");
                        if (parameters?.GetValue("PortName") is string name)
                            usb[name] = (Regex.Match(id, "VID_([0-9A-F]{4})", RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value : null, device!.GetValue("FriendlyName") as string ?? id);
                    }
            return (map?.GetValueNames() ?? []).Select(n => (Device: n, Port: map!.GetValue(n) as string)).Where(x => x.Port is not null)
                .DistinctBy(x => x.Port).OrderBy(x => x.Port).Select(x =>
                {
                    var (vid, name) = usb.TryGetValue(x.Port!, out var found) ? found : (null, x.Device);
                    var family = TerminalDiscoveryRules.Recognize(vid, name);
                    return new SerialPortInfo(x.Port!, name, vid, family?.Family, family?.Vendor);
                }).ToArray();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { return []; }
    }
}
