using System.Diagnostics;
using System.Text;

namespace Restaurant.Devices;

/// <summary>Arcus 2: папка программы банка, её exe, шаблон аргументов ({operation}, {amountMinor}), файлы ответа и слипа, таймаут, кодировка файлов.</summary>
public sealed record Arcus2Options(string Root, string Executable, string ArgumentsTemplate, string OutputFile, string SlipFile, int TimeoutSeconds, string Encoding);

/// <summary>
/// Терминал банка через программу Arcus 2: запускает её с операцией и суммой, ждёт выхода и читает
/// файл ответа (строки: код ответа, текст, код авторизации, RRN; «000» — одобрено) и файл слипа.
/// Нет ответа или таймаут — Unknown: деньги могли списаться, нужна сверка.
/// </summary>
public sealed class Arcus2PaymentTerminal(Arcus2Options options) : IPaymentTerminal, ISettlementTerminal
{
    public string Kind => "arcus2";

    /// <summary>Код операции «оплата» в командной строке Arcus 2.</summary>
    public const string Purchase = "1";

    /// <summary>Код операции «сверка итогов» (закрытие дня на терминале).</summary>
    public const string Settlement = "7";

    public Task<TerminalOutcome> PurchaseAsync(PaymentRequest request, CancellationToken ct) => RunAsync(Purchase, request.AmountMinor, ct);

    public Task<TerminalOutcome> ReconcileAsync(CancellationToken ct) => RunAsync(Settlement, 0, ct);

    private async Task<TerminalOutcome> RunAsync(string operation, long amountMinor, CancellationToken ct)
    {
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = System.Text.Encoding.GetEncoding(options.Encoding);
        var output = Path.Combine(options.Root, options.OutputFile);
        var slip = Path.Combine(options.Root, options.SlipFile);
        // Files left by an earlier operation must not be read as this one's answer.
        File.Delete(output); File.Delete(slip);
        var start = new ProcessStartInfo(Path.IsPathRooted(options.Executable) ? options.Executable : Path.Combine(options.Root, options.Executable))
        { WorkingDirectory = options.Root, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in options.ArgumentsTemplate.Replace("{operation}", operation)
                     .Replace("{amountMinor}", amountMinor.ToString()).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            start.ArgumentList.Add(arg);
        if (!await BankProgram.RunAsync(start, options.TimeoutSeconds, ct))
            return new(PaymentOutcome.Unknown, "992", null, null, "ТЕРМИНАЛ НЕ ОТВЕТИЛ ВОВРЕМЯ\nТРЕБУЕТСЯ СВЕРКА ИТОГОВ");
        var text = File.Exists(slip) ? File.ReadAllText(slip, encoding) : "";
        var lines = File.Exists(output) ? File.ReadAllLines(output, encoding).Select(x => x.Trim()).ToArray() : [];
        string? Line(int i) => lines.Length > i && lines[i] != "" ? lines[i] : null;
        if (Line(0) is not { } code) return new(PaymentOutcome.Unknown, "992", null, null, text == "" ? "НЕТ ОТВЕТА ПРОГРАММЫ БАНКА\nТРЕБУЕТСЯ СВЕРКА ИТОГОВ" : text);
        return code.TrimStart('0') == ""
            ? new(PaymentOutcome.Approved, code, Line(3), Line(2), text)
            : new(PaymentOutcome.Declined, code, null, null, text == "" ? $"ОТКАЗ\n{code} {Line(1)}" : text);
    }
}

/// <summary>Runs a bank's program and waits for it; false when it did not end in time (it is then killed).</summary>
internal static class BankProgram
{
    public static async Task<bool> RunAsync(ProcessStartInfo start, int timeoutSeconds, CancellationToken ct)
    {
        using var process = Process.Start(start)!;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try { await process.WaitForExitAsync(timeout.Token); return true; }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            return false;
        }
    }
}
