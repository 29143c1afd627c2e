namespace Restaurant.Devices;

/// <summary>
/// Фискальный драйвер ККТ — только обязанности устройства (чек ↔ KKT). Без ОФД, без
/// переотправки, без учёта: промежуточность в очередь = <see cref="IKktClient"/>-адаптер +
/// леджер у вызывающего кода. Та же Shared-Nothing-граница, что у купюроприёмника.
/// </summary>
public enum FiscalOutcome { Success, NoShift, Failure, Unknown, Rejected }

/// <summary>Вид фискального чека. Зона ответственности — физический драйвер.</summary>
public enum FiscalOperation { Sale, Refund }

/// <summary>Система налогообложения — важна устройством при формировании тэгов чека.</summary>
public enum TaxSystem { Osn, UsnIncome, UsnIncomeMinusExpense, Esn, Patent, Npd }

/// <summary>Ставка НДС строки чека.</summary>
public enum VatRate { None, Vat0, Vat10, Vat20, Vat10Of110, Vat20Of120 }

/// <summary>
/// Запрос регистрации чека. <paramref name="ReceiptId"/> — корреляция один-к-одному с
/// леджером вызывающего кода; драйвер выставляет его как внешний УИД чека ФФД 1.2, чтобы
/// повтор той же идентификации не создал второго фискального документа.
/// </summary>
public record FiscalRequest(
    Guid ReceiptId,
    FiscalOperation Operation,
    IReadOnlyList<FiscalLine> Lines,
    FiscalPayment Payment,
    long TotalMinor,
    TaxSystem TaxSystem,
    string CashierName,
    string? CashierInn,
    string? CustomerContact = null,
    long? RefundOfFiscalDocument = null,
    string? SimulatorScenario = null);

/// <summary>
/// Итог синхронной команды драйвера. <see cref="UnsentDocuments"/> — ресинк
/// счётчика неотправленных документов до выдачи ответа клиенту, как в EDC.
/// </summary>
public record FiscalResult(
    FiscalOutcome Outcome,
    string Code,
    long? FiscalDocumentNumber,
    string? FiscalSign,
    string? FiscalDriveNumber,
    long? ShiftNumber,
    long? ReceiptNumber,
    DateTimeOffset? RegisteredAt,
    int UnsentDocuments,
    string Slip,
    string? Error = null,
    bool? PaperPrinted = null);

/// <summary>
/// Проверка фискальной готовности комплекса (Этап 0.3): касса доступна, смена ждёт, поддержка
/// чека обязательного реквизита, остаток хранения не на исходе, а учётные данные связаны с
/// физической машиной.
/// </summary>
public record FiscalStatus(
    bool Ready,
    bool ShiftOpen,
    long? ShiftNumber,
    DateTimeOffset? ShiftOpenedAt,
    string? FiscalDriveNumber,
    DateTimeOffset? DriveExpiresAt,
    int UnsentDocuments,
    string? Error);
