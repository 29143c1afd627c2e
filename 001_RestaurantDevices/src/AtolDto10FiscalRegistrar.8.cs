/*
 * Builds the outcome of a registration by reading it back from the dynamic AtolDto10 driver. It
 * runs two fnQueryData passes: the first gets the last document's number and fiscal sign, the
 * second gets the storage serial, shift and receipt numbers. When a request was given but the
 * document number, sign or serial is missing, it returns Unknown with code "992". Otherwise it
 * returns Success with a formatted receipt summary.
 */
using System.Globalization;

namespace Restaurant.Devices;

/// <summary>Конструктор AtolDto10 регистратора без прямой ссылки на С# интерхоп.</summary>
public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
    private static FiscalResult ReadResult(dynamic driver, string title, string? cashier, FiscalRequest? request)
    {
        // The printed flag is read only when a request exists; otherwise it stays null.
        bool? paperPrinted = request is null ? null :
            Convert.ToBoolean(driver.getParamBool(Constant(driver, "LIBFPTR_PARAM_DOCUMENT_PRINTED")), CultureInfo.InvariantCulture);

        // The data type set here decides which parameters the following fnQueryData fills in.
        Set(driver, "LIBFPTR_PARAM_FN_DATA_TYPE", Constant(driver, "LIBFPTR_FNDT_LAST_DOCUMENT"));
        Call(driver, "fnQueryData");
        dynamic doc = TryLong(driver, "LIBFPTR_PARAM_DOCUMENT_NUMBER");
        dynamic sign = TryLong(driver, "LIBFPTR_PARAM_FISCAL_SIGN")?.ToString(CultureInfo.InvariantCulture);

        Set(driver, "LIBFPTR_PARAM_FN_DATA_TYPE", Constant(driver, "LIBFPTR_FNDT_FN_INFO"));
        Call(driver, "fnQueryData");
        dynamic fn = TryString(driver, "getParamString", Constant(driver, "LIBFPTR_PARAM_FN_SERIAL_NUMBER"));
        dynamic shift = TryLong(driver, "LIBFPTR_PARAM_SHIFT_NUMBER");
        dynamic receipt = TryLong(driver, "LIBFPTR_PARAM_RECEIPT_NUMBER");
        DateTimeOffset printedAt = DateTimeOffset.Now;
        // Converts minor units to a fixed two-decimal string, so 12345 becomes "123.45".
        string total = request is not null ? ((decimal)request.TotalMinor / 100m).ToString("0.00", CultureInfo.InvariantCulture) : "—";

        // Without a request, missing requisites do not block a Success result.
        if (request is not null && (doc is null || string.IsNullOrWhiteSpace(sign) || string.IsNullOrWhiteSpace(fn)))
        {
            return new FiscalResult(FiscalOutcome.Unknown, "992",
                doc, sign, fn, shift, receipt, null, 0,
                "РЕЗУЛЬТАТ ККТ НЕ ПОДТВЕРЖДЁН\nАТОЛ не вернул полные ФН/ФД/ФПД. Не повторяйте регистрацию вслепую.",
                "АТОЛ не вернул обязательные реквизиты фискального документа");
        }

        return new FiscalResult(FiscalOutcome.Success, "0", doc, sign, fn, shift, receipt, printedAt, 0,
            string.Format("АТОЛ ДТО 10\n{0}\nИТОГО: {1} RUB\nКАССИР: {2}\nФН: {3}\nФД: {4}\nФПД: {5}\n{6:dd.MM.yyyy HH:mm}",
                title, total, cashier ?? "—", fn ?? "—", doc?.ToString() ?? "—", sign ?? "—", printedAt),
            PaperPrinted: paperPrinted);
    }
}
