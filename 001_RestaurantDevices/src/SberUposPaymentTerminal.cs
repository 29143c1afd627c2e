using System.Diagnostics;
using System.Text;

namespace Restaurant.Devices;

/// <summary>
/// The bank's UPOS program: its folder (pinpad.ini beside it), the switch that allows paying through it,
/// how long a payment may take, and the program file (null: sb_pilot.exe in the folder).
/// </summary>
public sealed record SberUposOptions(string? Root, bool Enabled, int TimeoutSeconds, string? Executable = null);

/// <summary>
/// Card payment through the bank's UPOS program (SB Pilot). "&lt;program&gt; 1 &lt;amount in kopecks&gt;" runs a
/// purchase on the pin pad set in pinpad.ini; the program leaves its answer in the file "e" of its folder
/// (first line "code,message", code 0 approves; the 4th line is the auth code, the 10th the RRN) and the
/// slip in "p", both in windows-1251.
/// </summary>
public sealed class SberUposPaymentTerminal(SberUposOptions options) : IPaymentTerminal
{
    public string Kind => "sber-upos";

    private string Program => Path.Combine(options.Root ?? "", options.Executable ?? "sb_pilot.exe");

    /// <summary>
    /// Null when the adapter is switched on and the program and pinpad.ini are in the folder; otherwise why not.
    /// </summary>
    public string? Readiness() =>
        !options.Enabled ? "Оплата через Сбер UPOS выключена на этом компьютере." :
        string.IsNullOrWhiteSpace(options.Root) || !File.Exists(Program) ? "Программа Сбер UPOS не найдена в выбранной папке." :
        !File.Exists(Path.Combine(options.Root, "pinpad.ini")) ? $"В {options.Root} нет pinpad.ini — настройки связи с терминалом задаёт банк." : null;

    public async Task<TerminalOutcome> PurchaseAsync(PaymentRequest request, CancellationToken ct)
    {
        if (Readiness() is { } refused) return new(PaymentOutcome.Declined, "not-ready", null, null, refused);
        var answer = Path.Combine(options.Root!, "e");
        var slip = Path.Combine(options.Root!, "p");
        // Files of the previous operation go first, so they can never be read as this one's answer.
        File.Delete(answer); File.Delete(slip);
        var start = new ProcessStartInfo(Program) { WorkingDirectory = options.Root, UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add("1"); start.ArgumentList.Add(request.AmountMinor.ToString());
        if (!await BankProgram.RunAsync(start, options.TimeoutSeconds, ct))
            return new(PaymentOutcome.Unknown, "timeout", null, null, "Программа банка не ответила вовремя. Проверьте операцию по чеку терминала.");
        // No answer after the program ended: the card may still have been charged.
        if (!File.Exists(answer)) return new(PaymentOutcome.Unknown, "no-answer", null, null, "Программа банка не записала ответ. Проверьте операцию по чеку терминала.");
        var cp1251 = CodePagesEncodingProvider.Instance.GetEncoding(1251)!;
        var lines = await File.ReadAllLinesAsync(answer, cp1251, CancellationToken.None);
        string? Line(int i) => lines.Length > i && lines[i].Trim().Length > 0 ? lines[i].Trim() : null;
        var head = (Line(0) ?? "").Split(',', 2);
        var text = File.Exists(slip) ? await File.ReadAllTextAsync(slip, cp1251, CancellationToken.None) : head.Length > 1 ? head[1] : "";
        return head[0] == "0"
            ? new(PaymentOutcome.Approved, head[0], Line(9), Line(3), text)
            : new(PaymentOutcome.Declined, head[0], null, null, text);
    }
}
