/*
 * Builds the text of a printer test ticket. It shows the device's connection, model, code page
 * table and width, followed by Cyrillic, currency and digit samples, so staff can see whether the
 * chosen encoding prints readable text.
 */
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

public static class DeviceSetup
{
    /// <summary>
    /// Network devices print host:port, Windows devices print "Windows · " plus the queue name, and
    /// others print Host alone. The code page name, table number and table source come from EscPos
    /// using CodePage and ModelCode. The footer uses local time.
    /// </summary>
    public static string TestTicket(Device d, string restaurant)
        => $"""
{restaurant}
--------------------------------
Устройство: {d.Name}
Подключение: {(d.Transport == "network" ? $"{d.Host}:{d.Port}" : d.Transport == "windows" ? $"Windows · {d.Host}" : d.Host)}
Модель: {(string.IsNullOrWhiteSpace(d.ModelCode) ? "не выбрана" : d.ModelCode)}
Кодировка: {Devices.EscPos.Parse(d.CodePage).Name.ToUpperInvariant()} · таблица {Devices.EscPos.PageNumber(d.CodePage, d.ModelCode)} ({Devices.EscPos.TableSource(d.CodePage, d.ModelCode)})
Ширина: {d.Columns} символов
--------------------------------
Шашлык из баранины   1 800,00 ₽
Шаурма классическая    320,00 ₽
Щавель, ёж, чай, тест — ЁЙЦУКЕН
0123456789
--------------------------------
Если текст читается — кодировка
выбрана верно. Если вместо букв
символы — нажмите «Подобрать
кодировку» в настройке принтера.
{DateTimeOffset.Now:dd.MM.yyyy HH:mm}
""";
}
