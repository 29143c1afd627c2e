// Stand-in for the vendor's ATOL "Драйвер ККТ v.10" (DTO 10) COM driver, ProgID AddIn.Fptr10, together with the
// cash register behind it. Not vendor code: AtolDto10FiscalRegistrar calls its driver late-bound (dynamic and
// InvokeMember), and this plain object answers those calls with ordinary bookkeeping: it keeps the parameters and
// settings it is given, tracks the shift (closed, open, expired after 24 h), counts fiscal documents and receipts,
// and reports errors through errorCode()/errorDescription() like the driver. The numbers of its LIBFPTR_* constants
// are its own. Pass `() => driver` as the registrar's driverFactory; the instance is the register's memory.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace StoreHub.Stubs;

public sealed class FakeAtolDriver(string fnSerial = "9999078900000001", TimeSpan? shiftLength = null)
{
    public readonly int LIBFPTR_MODEL_ATOL_AUTO = 500, LIBFPTR_PORT_COM = 0,
        LIBFPTR_DT_SHIFT_STATE = 1, LIBFPTR_FNDT_LAST_DOCUMENT = 2, LIBFPTR_FNDT_FN_INFO = 3,
        LIBFPTR_SS_CLOSED = 0, LIBFPTR_SS_OPENED = 1, LIBFPTR_SS_EXPIRED = 2,
        LIBFPTR_RT_CLOSE_SHIFT = 1, LIBFPTR_RT_SELL = 2, LIBFPTR_RT_SELL_RETURN = 3,
        LIBFPTR_TT_OSN = 1, LIBFPTR_TT_USN_INCOME = 2, LIBFPTR_TT_USN_INCOME_OUTCOME = 3, LIBFPTR_TT_ESN = 4, LIBFPTR_TT_PATENT = 5,
        LIBFPTR_TAX_VAT0 = 1, LIBFPTR_TAX_VAT10 = 2, LIBFPTR_TAX_VAT20 = 3, LIBFPTR_TAX_VAT110 = 4, LIBFPTR_TAX_VAT120 = 5, LIBFPTR_TAX_NO = 6,
        LIBFPTR_PT_CASH = 1, LIBFPTR_PT_ELECTRONICALLY = 2, LIBFPTR_IU_PIECE = 1, LIBFPTR_IU_KILOGRAM = 2, LIBFPTR_TW_WORDS = 1,
        LIBFPTR_PARAM_DATA_TYPE = 101, LIBFPTR_PARAM_SHIFT_STATE = 102, LIBFPTR_PARAM_SHIFT_NUMBER = 103, LIBFPTR_PARAM_REPORT_TYPE = 104,
        LIBFPTR_PARAM_RECEIPT_TYPE = 105, LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY = 106, LIBFPTR_PARAM_TEXT = 107, LIBFPTR_PARAM_TEXT_WRAP = 108,
        LIBFPTR_PARAM_COMMODITY_NAME = 109, LIBFPTR_PARAM_PRICE = 110, LIBFPTR_PARAM_QUANTITY = 111, LIBFPTR_PARAM_POSITION_SUM = 112,
        LIBFPTR_PARAM_TAX_TYPE = 113, LIBFPTR_PARAM_MEASUREMENT_UNIT = 114, LIBFPTR_PARAM_PAYMENT_TYPE = 115, LIBFPTR_PARAM_PAYMENT_SUM = 116,
        LIBFPTR_PARAM_OPERATOR_PASSWORD = 117, LIBFPTR_PARAM_DOCUMENT_PRINTED = 118, LIBFPTR_PARAM_FN_DATA_TYPE = 119, LIBFPTR_PARAM_DOCUMENT_NUMBER = 120,
        LIBFPTR_PARAM_FISCAL_SIGN = 121, LIBFPTR_PARAM_FN_SERIAL_NUMBER = 122, LIBFPTR_PARAM_RECEIPT_NUMBER = 123, LIBFPTR_PARAM_DOCUMENT_CLOSED = 124;
    public string LIBFPTR_SETTING_LIBRARY_PATH => "LibraryPath";
    public string LIBFPTR_SETTING_MODEL => "Model";
    public string LIBFPTR_SETTING_PORT => "Port";
    public string LIBFPTR_SETTING_COM_FILE => "ComFile";

    private sealed class DriverError(int code, string message) : Exception(message) { public int Code => code; }
    private readonly Dictionary<string, string> _pending = [];
    private readonly Dictionary<int, object> _in = [], _out = [];
    private readonly TimeSpan _shiftLength = shiftLength ?? TimeSpan.FromHours(24);
    private int _error;
    private string _errorText = "Ошибок нет", _operator = "", _title = "";
    private bool _open, _fiscal, _electronic, _printed = true;
    private List<string>? _doc;
    private decimal _total, _paid;
    private long _receiptInShift, _sign;
    private DateTimeOffset? _shiftOpenedAt;

    public string FnSerial => fnSerial;
    /// <summary>Settings in force after applySingleSettings (name → value).</summary>
    public Dictionary<string, string> Settings { get; } = [];
    public long ShiftNumber { get; private set; }
    public long DocumentNumber { get; private set; }
    /// <summary>Documents the register printed, in order.</summary>
    public List<string> Paper { get; } = [];

    public int errorCode() => _error;
    public string errorDescription() => _errorText;
    public void setSingleSetting(string name, string value) => _pending[name] = value;
    public void setParam(int param, object value) => _in[param] = value;
    public long getParamInt(int param) => _out.TryGetValue(param, out var v) ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0;
    public bool getParamBool(int param) => _out.TryGetValue(param, out var v) && Convert.ToBoolean(v, CultureInfo.InvariantCulture);
    public string getParamString(int param) => _out.TryGetValue(param, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";

    public void applySingleSettings() => Run(() => { foreach (var (k, v) in _pending) Settings[k] = v; _pending.Clear(); }, connected: false);
    /// <summary>
    /// Opening only sets a flag and reads none of the stored settings, whereas the real driver
    /// connects to the register over the configured port and fails when it cannot reach it.
    /// </summary>
    public void open() => Run(() => _open = true, connected: false);
    public void close() => Run(() => _open = false, connected: false);
    public void operatorLogin() => Run(() => _operator = _in.GetValueOrDefault(1021)?.ToString() ?? "");

    public void queryData() => Run(() =>
    {
        // Only the shift-state query is answered here; the real driver's queryData also serves
        // other data types, such as the register status, which this stub rejects with error 5.
        if (Int(LIBFPTR_PARAM_DATA_TYPE) != LIBFPTR_DT_SHIFT_STATE) throw new DriverError(5, "Неподдерживаемый запрос");
        (_out[LIBFPTR_PARAM_SHIFT_STATE], _out[LIBFPTR_PARAM_SHIFT_NUMBER]) = (State, ShiftNumber);
    });

    public void openShift() => Run(() =>
    {
        if (_shiftOpenedAt is not null) throw new DriverError(3, "Смена уже открыта");
        (ShiftNumber, _receiptInShift, _shiftOpenedAt) = (ShiftNumber + 1, 0, DateTimeOffset.Now);
        Document("ОТЧЁТ ОБ ОТКРЫТИИ СМЕНЫ", [], 0, true);
    });

    public void report() => Run(() =>
    {
        // Only the shift-closing report is printed; other report types that the real driver
        // supports, such as the X report, end in error 5 here.
        if (Int(LIBFPTR_PARAM_REPORT_TYPE) != LIBFPTR_RT_CLOSE_SHIFT) throw new DriverError(5, "Неподдерживаемый отчёт");
        if (_shiftOpenedAt is null) throw new DriverError(3, "Смена закрыта");
        Document("ОТЧЁТ О ЗАКРЫТИИ СМЕНЫ", [], 0, true);
        _shiftOpenedAt = null;
    });

    public void openReceipt() => Run(() =>
    {
        if (_doc is not null) throw new DriverError(4, "Документ уже открыт");
        if (State != LIBFPTR_SS_OPENED) throw new DriverError(3, State == LIBFPTR_SS_EXPIRED ? "Смена превысила 24 часа" : "Смена закрыта");
        var (type, taxSystem) = (Int(LIBFPTR_PARAM_RECEIPT_TYPE), Int(1055));
        if (type != LIBFPTR_RT_SELL && type != LIBFPTR_RT_SELL_RETURN) throw new DriverError(5, "Неподдерживаемый тип чека");
        (_doc, _fiscal, _total, _paid, _title) = ([$"СНО: {taxSystem}"], true, 0, 0, type == LIBFPTR_RT_SELL ? "ПРИХОД" : "ВОЗВРАТ ПРИХОДА");
        _electronic = _in.TryGetValue(LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, out var e) && Convert.ToBoolean(e, CultureInfo.InvariantCulture);
    });

    public void printText() => Run(() => (_doc ?? Paper).Add(Str(LIBFPTR_PARAM_TEXT)));

    public void registration() => Run(() =>
    {
        var doc = Receipt();
        var (name, price, quantity, sum, tax) = (Str(LIBFPTR_PARAM_COMMODITY_NAME), Dec(LIBFPTR_PARAM_PRICE), Dec(LIBFPTR_PARAM_QUANTITY), Dec(LIBFPTR_PARAM_POSITION_SUM), Int(LIBFPTR_PARAM_TAX_TYPE));
        if (name.Length == 0 || sum < 0 || quantity <= 0) throw new DriverError(4, "Неверные реквизиты позиции");
        if (tax < LIBFPTR_TAX_VAT0 || tax > LIBFPTR_TAX_NO) throw new DriverError(4, "Неверная ставка НДС");
        _total += sum;
        doc.Add($"{name}\n  {quantity} x {price} = {sum}  НДС {tax}");
    });

    public void payment() => Run(() =>
    {
        var doc = Receipt();
        var (type, sum) = (Int(LIBFPTR_PARAM_PAYMENT_TYPE), Dec(LIBFPTR_PARAM_PAYMENT_SUM));
        if (type != LIBFPTR_PT_CASH && type != LIBFPTR_PT_ELECTRONICALLY) throw new DriverError(4, "Неверный способ оплаты");
        _paid += sum;
        doc.Add((type == LIBFPTR_PT_CASH ? "НАЛИЧНЫМИ: " : "БЕЗНАЛИЧНЫМИ: ") + sum);
    });

    public void closeReceipt() => Run(() =>
    {
        var doc = Receipt();
        if (_paid < _total) throw new DriverError(6, $"Недостаточно оплаты: {_paid} из {_total}");
        _receiptInShift++;
        Document(_title, [.. doc, $"ИТОГ: {_total}"], _total, !_electronic);
        _doc = null;
    });

    public void checkDocumentClosed() => Run(() => (_out[LIBFPTR_PARAM_DOCUMENT_CLOSED], _out[LIBFPTR_PARAM_DOCUMENT_PRINTED]) = (_doc is null, _printed));

    public void fnQueryData() => Run(() =>
    {
        var type = Int(LIBFPTR_PARAM_FN_DATA_TYPE);
        // Only the last-document and fiscal-storage-info queries are answered; other query types
        // that the real fiscal storage supports fail here.
        if (type == LIBFPTR_FNDT_LAST_DOCUMENT) (_out[LIBFPTR_PARAM_DOCUMENT_NUMBER], _out[LIBFPTR_PARAM_FISCAL_SIGN]) = (DocumentNumber, _sign);
        else if (type == LIBFPTR_FNDT_FN_INFO) (_out[LIBFPTR_PARAM_FN_SERIAL_NUMBER], _out[LIBFPTR_PARAM_SHIFT_NUMBER], _out[LIBFPTR_PARAM_RECEIPT_NUMBER]) = (fnSerial, ShiftNumber, _receiptInShift);
        else throw new DriverError(5, "Неподдерживаемый запрос к ФН");
    });

    public void beginNonfiscalDocument() => Run(() =>
    {
        if (_doc is not null) throw new DriverError(4, "Документ уже открыт");
        (_doc, _fiscal) = ([], false);
    });

    public void endNonfiscalDocument() => Run(() =>
    {
        if (_doc is null || _fiscal) throw new DriverError(4, "Нефискальный документ не открыт");
        Paper.Add(string.Join("\n", _doc));
        (_printed, _doc) = (true, null);
    });

    private int State => _shiftOpenedAt is null ? LIBFPTR_SS_CLOSED : DateTimeOffset.Now - _shiftOpenedAt > _shiftLength ? LIBFPTR_SS_EXPIRED : LIBFPTR_SS_OPENED;

    /// <summary>A fiscal document: next number, a sign computed from its contents, and the paper (unless electronic).</summary>
    private void Document(string title, List<string> lines, decimal total, bool printed)
    {
        DocumentNumber++;
        var text = string.Join("\n", [title, .. lines, $"КАССИР: {_operator}", $"ФН: {fnSerial}", $"ФД: {DocumentNumber}", $"{DateTimeOffset.Now:dd.MM.yyyy HH:mm:ss}"]);
        // The fiscal sign here is a hash of the document text and total, not the signature that
        // the register's fiscal storage computes, so it cannot be checked like a real one.
        _sign = BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(text + total.ToString(CultureInfo.InvariantCulture))));
        _printed = printed;
        if (printed) Paper.Add(text + $"\nФПД: {_sign}");
    }

    private List<string> Receipt() => _doc is not null && _fiscal ? _doc : throw new DriverError(4, "Чек не открыт");
    private object In(int param) => _in.TryGetValue(param, out var v) ? v : throw new DriverError(4, $"Не задан параметр {param}");
    private int Int(int param) => Convert.ToInt32(In(param), CultureInfo.InvariantCulture);
    private decimal Dec(int param) => Convert.ToDecimal(In(param), CultureInfo.InvariantCulture);
    private string Str(int param) => Convert.ToString(In(param), CultureInfo.InvariantCulture) ?? "";

    /// <summary>One driver method: output parameters and the error are reset before it and input parameters after it, as the driver does.</summary>
    private void Run(Action action, bool connected = true)
    {
        (_error, _errorText) = (0, "Ошибок нет");
        _out.Clear();
        try
        {
            if (connected && !_open) throw new DriverError(2, "Соединение с ККТ не установлено");
            action();
        }
        catch (DriverError e) { (_error, _errorText) = (e.Code, e.Message); }
        finally { _in.Clear(); }
    }
}
