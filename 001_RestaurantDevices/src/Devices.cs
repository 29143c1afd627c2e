using System.Net.Sockets;
using System.Text.Json;

namespace Restaurant.Devices;

public static class PrinterProfiles
{
    public static readonly IReadOnlyList<PrinterProfile> Defaults =
    [
        new("escpos-network-80-cp866", "ESC/POS · сеть · 80 мм · CP866", "escpos", "kitchen", "network", "cp866", 9100, 48, false, "Для большинства термопринтеров по TCP/IP"),
        new("escpos-network-58-cp866", "ESC/POS · сеть · 58 мм · CP866", "escpos", "kitchen", "network", "cp866", 9100, 32, false, "Для узкой ленты по TCP/IP"),
        new("escpos-windows-80-cp866", "ESC/POS · Windows · 80 мм · CP866", "escpos", "kitchen", "windows", "cp866", 9100, 48, false, "Выберите имя установленного принтера Windows"),
        new("escpos-windows-58-cp866", "ESC/POS · Windows · 58 мм · CP866", "escpos", "kitchen", "windows", "cp866", 9100, 32, false, "Выберите имя установленного принтера Windows"),
        new("atol-kkt-network", "АТОЛ · фискальный регистратор", "atol-kkt", "fiscal", "network", "cp1251", 5555, 48, true, "Нужен установленный официальный драйвер АТОЛ ДТО"),
        new("sber-arcus2-windows", "Сбербанк · Arcus 2 · Windows", "card-terminal", "payments", "windows", "cp1251", 0, 48, true, "Укажите папку Arcus 2, выданную банком")
    ];

    public static IReadOnlyList<PrinterProfile> Load(string? directory = null)
    {
        // With no directory given, the file is looked for next to the application binaries.
        var path = Path.Combine(directory ?? AppContext.BaseDirectory, "printer-profiles.json");
        try
        {
            if(!File.Exists(path)) return Defaults;
            var loaded = JsonSerializer.Deserialize<List<PrinterProfile>>(File.ReadAllText(path));
            // A file holding null or an empty array also yields Defaults, so an empty file list
            // never replaces the built-in profiles.
            return loaded is { Count: > 0 } ? loaded : Defaults;
        }
        catch (IOException)
        {
            // Only I/O errors are caught here; other exceptions, such as
            // UnauthorizedAccessException, reach the caller.
            return Defaults;
        }
        catch (JsonException)
        {
            return Defaults;
        }
    }
}

/// <summary>Тестовый принтер для демо‑стенда без оборудования.</summary>
public sealed class SimulatedReceiptPrinter : IReceiptPrinter
{
    public const string Banner = "ЭМУЛЯТОР ПЕЧАТИ · ПРИНТЕР НЕ ПОДКЛЮЧЁН";

    public string Kind => "simulator";

    /// <summary>
    /// Reports success at once without reading the job or the cancellation token.
    /// </summary>
    public Task<bool> PrintAsync(PrintJob job, CancellationToken ct) => Task.FromResult(true);
}
