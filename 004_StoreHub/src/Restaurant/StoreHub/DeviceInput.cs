namespace Restaurant.StoreHub;

/// <summary>
/// Строка каталога устройств точки — только описание устройства.
/// </summary>
public record DeviceInput(
    string Name,
    string Kind,
    string Role,
    string Transport,
    string Host,
    int Port = 9100,
    string CodePage = "cp866",
    int Columns = 48,
    bool Enabled = true,
    Guid? TerminalId = null,
    string ModelCode = "");
