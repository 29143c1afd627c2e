/*
 * Reports which printers, serial ports and payment drivers this machine offers, and checks whether
 * one configured Device is ready. Each check returns a DeviceCheck carrying an ok flag, a stage
 * ("blocked", "connected", "installed" or "unsupported"), whether a real connection was attempted,
 * a user message and a Unix-seconds timestamp. Registry, COM and Program Files probes run only
 * after an OperatingSystem.IsWindows check. Only network ESC/POS and ATOL through AtolProbe
 * actually contact hardware. Card-terminal checks inspect files and configuration only, never
 * start a payment, and so never report ok.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Restaurant.Devices;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

public static class DeviceReadiness
{
    public const string AtolDownload = "https://www.atol.ru/company/service-support/dkkt10-platforma5/";

    public static DeviceEnvironment Environment()
    {
        bool windows = OperatingSystem.IsWindows();
        // The `windows &&` short-circuit keeps the Windows-only probes from running on other
        // systems. ATOL counts as available if either the COM registration or the driver files are
        // found.
        bool atolRegistered = windows && AtolRegistered();
        bool atolFiles = windows && AtolFilesPresent();
        return new DeviceEnvironment(windows, System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            windows ? WindowsRawPrinter.Installed().ToArray() : [],
            windows ? SerialPorts() : [],
            [
                new("escpos", "ESC/POS по сети", true, "Для сетевой печати отдельный драйвер не нужен. Проверяйте пробный чек.", null),
                new("windows", "Принтер Windows", windows,
                    windows ? "Выберите установленную очередь печати." : "Список USB-принтеров доступен на кассе Windows.", null),
                new("atol", "АТОЛ ДТО 10", atolRegistered || atolFiles,
                    !windows ? "Установите драйвер на кассе Windows." :
                    atolRegistered ? "Компонент ДТО 10 зарегистрирован. Это не подтверждает связь с ККТ или фискальную печать." :
                    atolFiles ? "Файлы ДТО 10 найдены. Компонент текущего адаптера Dorravo не обнаружен; фискальная интеграция ещё не готова." :
                    "ДТО 10 не обнаружен. Установите официальный драйвер для разрядности службы.", AtolDownload),
                new("sber", "Программа терминала банка", false, "Официальное ПО Сбер UPOS доступно на портале банка. Установку и параметры проверяйте для выбранного устройства.", "https://developers.sber.ru/docs/ru/upos/windows")
            ]);
    }

    public static async Task<DeviceCheck> CheckAsync(Device device, IConfiguration config, CancellationToken ct)
    {
        // The timestamp is taken once, so every result from this call carries the same check time.
        long at = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A disabled device is reported before any probing or network access.
        if (!device.Enabled) return Result(false, "blocked", false, "Устройство остановлено. Включите его в настройках.", at);

        if (device.Kind == "escpos")
        {
            if (device.Transport == "network")
            {
                // The linked source cancels when either the caller's token fires or 3 seconds
                // pass.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                using var client = new TcpClient();
                // OperationCanceledException means "printer not responding" only when the 3-second
                // timeout fired. If the caller's token was cancelled, the exception propagates.
                try { await client.ConnectAsync(device.Host, device.Port, timeout.Token); }
                catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException && !ct.IsCancellationRequested)
                { return Result(false, "blocked", true, "Принтер не отвечает. Проверьте питание, кабель, IP-адрес и порт.", at); }
                // Only a TCP connect succeeded. Nothing was sent to the printer.
                return Result(true, "connected", true, "Сетевой порт отвечает. Напечатайте пробный чек и проверьте бумагу и русские буквы.", at);
            }
            if (device.Transport == "windows")
            {
                if (!OperatingSystem.IsWindows()) return Result(false, "blocked", false, "Подключите USB-принтер к кассе Windows и установите его драйвер.", at);
                // For this transport Host holds the Windows queue name. It is matched
                // case-insensitively against installed queues, and a match gives ok true without
                // contacting the printer.
                bool installed = WindowsRawPrinter.Installed().Contains(device.Host, StringComparer.OrdinalIgnoreCase);
                return Result(installed, installed ? "installed" : "blocked", false, installed ? "Очередь Windows найдена. Напечатайте пробный чек и проверьте бумагу." : "Принтер не найден в Windows. Установите драйвер производителя и выберите принтер из списка.", at);
            }
            return Result(false, "unsupported", false, "Это подключение проверяется пробной печатью, а не проверкой Windows.", at);
        }

        // Every branch below needs Windows drivers or paths.
        if (!OperatingSystem.IsWindows()) return Result(false, "blocked", false, "Драйвер этого устройства нужно установить и проверить на кассе Windows.", at);
        if (device.Kind == "atol-kkt")
        {
            // If the driver is not registered, files alone give "installed" with ok false, and no
            // files give "blocked".
            if (!AtolRegistered())
                return AtolFilesPresent()
                    ? Result(false, "installed", false, "Файлы ДТО 10 найдены, но компонент текущего адаптера Dorravo не обнаружен. Нужна настройка интеграции и приёмка ККТ; фискальная печать не подтверждена.", at)
                    : Result(false, "blocked", false, "ДТО 10 не обнаружен. Установите официальный драйвер для разрядности службы, затем повторите проверку.", at);
            // Here Host must be a COM port accepted by AtolProbe.ValidPort before any probe runs.
            if (device.Transport != "windows" || !AtolProbe.ValidPort(device.Host)) return Result(false, "blocked", false, "Выберите COM-порт ККТ в настройках.", at);
            var probe = await AtolProbe.ProcessAsync(device.Host, ct);
            return Result(probe.Connected, probe.Connected ? "connected" : "blocked", probe.ConnectionChecked, probe.Message, at);
        }
        if (device.Kind == "card-terminal")
        {
            if (device.ModelCode == "sber-upos")
            {
                var configured = config["SberUpos:Root"];
                // The device folder must equal SberUpos:Root, ignoring case and trailing
                // backslashes. For example "C:\SberUpos\" and "c:\sberupos" match.
                if (string.IsNullOrWhiteSpace(configured) || !string.Equals(configured.TrimEnd('\\'), device.Host.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return Result(false, "blocked", false, "Папка Сбер UPOS не подтверждена в настройке этого компьютера.", at);
                var terminal = new SberUposPaymentTerminal(new SberUposOptions(device.Host,
                    config.GetValue("SberUpos:Enabled", false), config.GetValue("SberUpos:TimeoutSeconds", 90), null));
                var upos = terminal.Readiness();
                // A null from Readiness means no problem was found, which gives stage "installed".
                // Any text is shown as the blocking reason. In both cases ok stays false.
                return Result(false, upos is null ? "installed" : "blocked", false, upos ?? "Файлы Сбер UPOS найдены. Банковская операция не запускалась; связь и оплата требуют отдельной приёмки.", at);
            }
            // Only the sber-upos and sber-arcus2 models have adapters. Any other card-terminal
            // model is unsupported.
            if (device.ModelCode != "sber-arcus2") return Result(false, "unsupported", false, "Для этой программы банка адаптер ещё не подключён. Не используйте её для оплаты в Dorravo.", at);
            if (device.Transport != "windows" || !LocalWindowsPath(device.Host)) return Result(false, "blocked", false, "Выберите локальную папку программы Arcus 2 на этой кассе. Сетевой шлюз не поддерживается этим адаптером.", at);

            var exe = config["Arcus2:Executable"] ?? "CommandLineTool.exe";
            // The name must be a bare file name: "tools\x.exe" and "C:\x.exe" are both rejected,
            // so the later Path.Combine stays inside the device folder.
            if (Path.IsPathRooted(exe) || Path.GetFileName(exe) != exe) return Result(false, "blocked", false, "Имя программы банка в настройках службы должно быть без пути. Обратитесь к установщику.", at);
            if (!File.Exists(Path.Combine(device.Host, exe))) return Result(false, "blocked", false, "Программа Arcus 2 не найдена в выбранной папке. Попросите банк установить её и настроить терминал.", at);
            // Defaults to C:\Arcus2 when unset. Both sides are normalised with GetFullPath and
            // stripped of trailing backslashes before comparison.
            var configuredRoot = Path.GetFullPath(config["Arcus2:Root"] ?? @"C:\Arcus2");
            if (!string.Equals(configuredRoot.TrimEnd('\\'), Path.GetFullPath(device.Host).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return Result(false, "blocked", false, "Папка устройства отличается от папки, настроенной в службе оплаты. Установщик должен согласовать параметры; оплата не проверена.", at);
            return Result(false, "installed", false, "Программа банка найдена. Команда оплаты не запускалась. Для рабочего режима нужна проверка параметров и приёмка с банком.", at);
        }
        return Result(false, "unsupported", false, "Тип устройства не поддерживается.", at);
    }

    /// <summary>
    /// "C:\Arcus2" passes. A relative "Arcus2" fails, and so does a UNC path such as
    /// "\\server\share".
    /// </summary>
    private static bool LocalWindowsPath(string path) => Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>
    /// Looks for fptr10.dll in two ATOL folder layouts under both Program Files roots. Roots that
    /// GetFolderPath returns as empty are skipped.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool AtolFilesPresent()
        => new[] { System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86) }
            .Where(root => !string.IsNullOrEmpty(root))
            .Any(root => File.Exists(Path.Combine(root, "ATOL", "Drivers10", "KKT", "bin", "fptr10.dll")) ||
                File.Exists(Path.Combine(root, "ATOL", "Drivers10", "bin", "fptr10.dll")));

    /// <summary>
    /// With throwOnError false, an unregistered ProgID gives null. COM and permission errors are
    /// also treated as not registered.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool AtolRegistered()
    {
        try
        {
            return Type.GetTypeFromProgID("AddIn.Fptr10", throwOnError: false) is not null;
        }
        catch (Exception ex) when (ex is COMException or System.Security.SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Values under the SERIALCOMM key are port names. They are de-duplicated and sorted with the
    /// default string comparer, so "COM10" comes before "COM3". A missing key or denied access
    /// gives an empty list.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string[] SerialPorts()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            return key?.GetValueNames().Select(name => key.GetValue(name) as string).OfType<string>().Distinct().OrderBy(x => x).ToArray() ?? [];
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { return []; }
    }

    private static DeviceCheck Result(bool ok, string stage, bool checkedConnection, string message, long at)
        => new(ok, stage, checkedConnection, message, at);
}
