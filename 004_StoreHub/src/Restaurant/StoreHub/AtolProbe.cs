/*
 * Checks whether a fiscal registrar answers on a COM port without opening a shift or printing a
 * receipt. ProcessAsync starts the current executable again with `--atol-probe --port`, waits up
 * to 25 seconds, and keeps the JSON it prints only when the exit code, schema version, source and
 * port all match. Run performs the check in-process through an IFiscalRegistrar. Failure builds
 * schema-1 results stamped with the current Unix time.
 */
using Restaurant.Devices;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Restaurant.StoreHub;

public static class AtolProbe
{
    public const string Source = "atol-dto10-readonly";
    /// <summary>
    /// The whole string must match, so names run from COM1 to COM9999 with no leading zero. For
    /// example, "com12" passes, while "COM0" and "COM01" fail.
    /// </summary>
    public static bool ValidPort(string port) => port is not null && Regex.IsMatch(port,"\\ACOM[1-9][0-9]{0,3}\\z",RegexOptions.IgnoreCase);
    public static AtolProbeResult Failure(string port, string message, bool attempted = false) => new(1,Source,port,false,attempted,message,DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    public static async Task<AtolProbeResult> Run(string port, bool windows, Func<string,IFiscalRegistrar>? factory = null)
    {
        // Upper-casing before validation means every result carries the normalised port name.
        port = port.ToUpperInvariant();
        if (!ValidPort(port)) return Failure(port,"Выберите COM-порт ККТ из списка.");
        if (!windows) return Failure(port,"Подключение АТОЛ проверяется на кассе Windows.");
        try
        {
            // A caller-supplied factory replaces the default registrar. If the factory is absent
            // or returns null, the default registrar is built for this port.
            var fiscal = factory?.Invoke(port) ?? new AtolDto10FiscalRegistrar(new AtolDto10Options("AddIn.Fptr10",port,null,null,70));
            // Any registrar with a different Kind fails here, and ConnectionChecked stays false.
            if (fiscal.Kind!="atol-dto10") return Failure(port,"Тестовый адаптер не подтверждает связь с АТОЛ.");
            var status = await fiscal.StatusAsync(CancellationToken.None);
            // A null or negative ShiftNumber counts as no reply. Ready only chooses whether the
            // message ends with the readiness note or with status.Error.
            var connected = status.ShiftNumber is >= 0;
            return new(1,Source,port,connected,true,
                connected ? "АТОЛ ответил. Связь проверена без открытия смены и печати чека. "+(status.Ready ? "Фискальная готовность ещё требует отдельной проверки." : status.Error) :"АТОЛ не ответил. Проверьте питание, кабель, порт и установку ДТО 10.",
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        catch { return Failure(port,"Не удалось проверить АТОЛ. Проверьте установку ДТО 10 и выбранный порт.",true); }
    }

    public static async Task<AtolProbeResult> ProcessAsync(string port, CancellationToken ct)
    {
        // Runs on non-Windows or with an invalid port go straight to Run, which returns the
        // matching failure without starting a process.
        if (!OperatingSystem.IsWindows() || !ValidPort(port)) return await Run(port,OperatingSystem.IsWindows());
        // The linked source ends the wait when either the caller cancels or 25 seconds pass.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        var path = Environment.ProcessPath!;
        var start = new ProcessStartInfo(path){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // Under the dotnet host, the assembly path must come first so the host knows which
        // application to run.
        if (Path.GetFileNameWithoutExtension(path).Equals("dotnet",StringComparison.OrdinalIgnoreCase)) start.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
        start.ArgumentList.Add("--atol-probe");start.ArgumentList.Add("--port");start.ArgumentList.Add(port);
        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
            // Both pipes are drained while waiting for exit, so a child that fills a pipe buffer
            // cannot block.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            var raw = await output;
            await error;
            var result = JsonSerializer.Deserialize<AtolProbeResult>(raw,new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return process.ExitCode==0 && result?.SchemaVersion==1 && result.Source==Source && string.Equals(result.Port,port,StringComparison.OrdinalIgnoreCase)?result:Failure(port,"Ответ проверки не подтверждён. Повторите проверку подключения.",true);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) stops the whole process tree.
            try { if(!process.HasExited) process.Kill(true); } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException){}
            return Failure(port,"АТОЛ не ответил вовремя. Закройте другие программы ККТ и повторите проверку.",true);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or JsonException)
        { return Failure(port,"Не удалось запустить проверку АТОЛ. Обновите Dorravo и повторите проверку.",false); }
    }
}

/// <summary>
/// The ATOL status the `--atol-probe` child prints as camelCase JSON and its parent reads back.
/// </summary>
public sealed record AtolProbeResult(int SchemaVersion, string Source, string Port, bool Connected, bool ConnectionChecked, string Message, long CheckedUnix);
