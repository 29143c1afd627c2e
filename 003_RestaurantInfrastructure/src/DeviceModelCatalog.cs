/*
 * Holds a fixed, in-memory catalog of seventeen kitchen printer, fiscal register and card terminal
 * models, each built as a positional DeviceModelProfile with a code, vendor, model name, several
 * category strings, two numbers and a trailing Russian-language setup note. The catalog is a
 * static readonly field exposed only as IReadOnlyList, and callers either read Models directly or
 * resolve one entry by its code through Find.
 */
namespace Restaurant.Infrastructure;

public static class DeviceModelCatalog
{
    /// <summary>
    /// Entries fall into three groups by their fourth argument: escpos, atol-kkt and card-terminal.
    /// Every escpos entry carries cp866 and 9100, while every atol-kkt and card-terminal entry
    /// carries cp1251 and 0. Each entry has 48 in the ninth position except rongta-rp58, which has
    /// 32 and a note about 58 mm tape. All seventeen codes are distinct, so Find can match at most
    /// one entry, and list order decides nothing for lookups.
    /// </summary>
    public static readonly IReadOnlyList<DeviceModelProfile> Models =
    [
        new("escpos-generic", "Generic", "ESC/POS совместимый принтер", "escpos", "kitchen", "network", "cp866", 9100, 48, "builtin", "Выберите ширину ленты и подключение; перед запуском проверьте тестовую печать."),
        new("atol-rp-326-use", "АТОЛ", "RP-326-USE", "escpos", "kitchen", "windows", "cp866", 9100, 48, "protocol", "Кухонный принтер, не ККТ. CP866: таблица 7; CP1251: таблица 6. Проверьте кириллицу на бумаге; ДТО 10 не используется."),
        new("epson-tm-t20iii", "Epson", "TM-T20III", "escpos", "kitchen", "network", "cp866", 9100, 48, "protocol", "Используется режим ESC/POS; проверьте подключение и кириллицу тестовой печатью."),
        new("epson-tm-t88vi", "Epson", "TM-T88VI", "escpos", "kitchen", "network", "cp866", 9100, 48, "protocol", "Используется режим ESC/POS; проверьте подключение и кириллицу тестовой печатью."),
        new("xprinter-xp-80c", "Xprinter", "XP-80C", "escpos", "kitchen", "windows", "cp866", 9100, 48, "protocol", "Требуется установленная очередь Windows; проверьте тестовую печать."),
        new("xprinter-xp-q200", "Xprinter", "XP-Q200", "escpos", "kitchen", "network", "cp866", 9100, 48, "protocol", "Если подключён по сети, укажите IP; проверьте тестовую печать."),
        new("rongta-rp80", "Rongta", "RP80", "escpos", "kitchen", "network", "cp866", 9100, 48, "protocol", "Используется режим ESC/POS; проверьте подключение и кириллицу тестовой печатью."),
        new("rongta-rp58", "Rongta", "RP58", "escpos", "kitchen", "network", "cp866", 9100, 32, "protocol", "Узкая лента 58 мм; проверьте подключение и кириллицу тестовой печатью."),
        new("atol-generic", "АТОЛ", "Другая модель (ДТО 10)", "atol-kkt", "fiscal", "windows", "cp1251", 0, 48, "vendor", "Если модели нет в списке, проверьте её совместимость с ДТО 10 и платформу ККТ в документации АТОЛ."),
        new("atol-fprint-22ptk", "АТОЛ", "FPrint-22ПТК", "atol-kkt", "fiscal", "windows", "cp1251", 0, 48, "vendor", "Нужны официальный ДТО 10, совместимость платформы и настройка ККТ на этом Windows-компьютере."),
        new("atol-55f", "АТОЛ", "55Ф", "atol-kkt", "fiscal", "windows", "cp1251", 0, 48, "vendor", "Нужны официальный ДТО 10, совместимость платформы и настройка ККТ на этом Windows-компьютере."),
        new("atol-30f", "АТОЛ", "30Ф", "atol-kkt", "fiscal", "windows", "cp1251", 0, 48, "vendor", "Нужны официальный ДТО 10, совместимость платформы и настройка ККТ на этом Windows-компьютере."),
        new("atol-11f", "АТОЛ", "11Ф", "atol-kkt", "fiscal", "windows", "cp1251", 0, 48, "vendor", "Нужны официальный ДТО 10, совместимость платформы и настройка ККТ на этом Windows-компьютере."),
        new("atol-27f", "АТОЛ", "27Ф", "atol-kkt", "fiscal", "windows", "cp1251", 0, 48, "vendor", "Нужны официальный ДТО 10, совместимость платформы и настройка ККТ на этом Windows-компьютере."),
        new("sber-arcus2", "Сбербанк", "Arcus 2", "card-terminal", "payments", "windows", "cp1251", 0, 48, "arcus2", "Нужны выданное банком ПО терминала и его локальная настройка; реальная операция требует проверки на месте."),
        new("payment-other", "Другой", "Терминал оплаты (модель не указана)", "card-terminal", "payments", "windows", "cp1251", 0, 48, "not-integrated", "Можно записать модель и оборудование клиента, но для оплаты нужен отдельный подтверждённый адаптер банка."),
        new("sber-upos", "Сбербанк", "UPOS / SB Pilot", "card-terminal", "payments", "windows", "cp1251", 0, 48, "sber-upos", "Адаптер UPOS отключён по умолчанию. Нужны официальное ПО Сбер, привязка типа оплаты и проверка на Windows; банковская готовность пока не подтверждена.")
    ];

    /// <summary>
    /// Null, empty or whitespace codes return null before any scan. Otherwise the match uses string
    /// ==, which is ordinal and case-sensitive, so "epson-tm-t88vi" finds the Epson TM-T88VI entry
    /// but "Epson-TM-T88VI" returns null, as does any code not in the list.
    /// </summary>
    public static DeviceModelProfile? Find(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : Models.FirstOrDefault(x => x.Code == code);
}
