using System.Threading.Channels;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Restaurant.Devices;

/// <summary>Транспорт до физического ККТ.</summary>
public record PrinterTarget(
    string Transport,
    string Host,
    int Port,
    string CodePage,
    int Columns,
    string? ModelCode = null);

/// <summary>
/// Money is held as whole minor units in long; only Quantity is decimal, so fractional quantities
/// fit.
/// </summary>
public record FiscalLine(
    string Name,
    decimal Quantity,
    long PriceMinor,
    long SumMinor,
    VatRate Vat,
    string MeasurementUnit = "шт");

/// <summary>
/// Cash and card shares of one payment, both in minor units.
/// </summary>
public record FiscalPayment(long CashMinor, long CashlessMinor);

/// <summary>Фискальный регистратор: состояние, смена, чеки. Null из LookupAsync — чек с этим id не выдавался.</summary>
public interface IFiscalRegistrar
{
    string Kind { get; }
    Task<FiscalStatus> StatusAsync(CancellationToken ct);
    Task<FiscalResult> OpenShiftAsync(string cashierName, CancellationToken ct);
    Task<FiscalResult> CloseShiftAsync(string cashierName, CancellationToken ct);
    Task<FiscalResult> RegisterAsync(FiscalRequest request, CancellationToken ct);
    Task<FiscalResult?> LookupAsync(Guid receiptId, CancellationToken ct);
}

/// <summary>Нефискальная печать на ККТ: null — напечатано, иначе текст ошибки.</summary>
public interface INonFiscalPrinter
{
    Task<string?> PrintNonFiscalAsync(string text, CancellationToken ct);
}

/// <summary>Принтер чеков и бегунков: false — не напечатано.</summary>
public interface IReceiptPrinter
{
    string Kind { get; }
    Task<bool> PrintAsync(PrintJob job, CancellationToken ct);
}

/// <summary>Терминал эквайринга.</summary>
public interface IPaymentTerminal
{
    string Kind { get; }
    Task<TerminalOutcome> PurchaseAsync(PaymentRequest request, CancellationToken ct);
}

/// <summary>Терминал со сверкой итогов: закрывает день на терминале перед закрытием смены.</summary>
public interface ISettlementTerminal
{
    Task<TerminalOutcome> ReconcileAsync(CancellationToken ct);
}

/// <summary>Документ на печать: заголовок крупно, затем текст.</summary>
public record PrintJob(string Title, string Body);

/// <summary>Готовый профиль устройства для мастера настройки; RequiresDriver — нужен официальный драйвер.</summary>
public record PrinterProfile(string Code, string Name, string Kind, string Role, string Transport, string CodePage, int Port, int Columns, bool RequiresDriver, string Note);
