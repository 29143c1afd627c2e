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
