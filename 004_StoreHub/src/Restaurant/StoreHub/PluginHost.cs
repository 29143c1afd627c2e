using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Restaurant.Domain;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

/// Runs the plugins the owner allowed and gives them the cashier's events.
public sealed class PluginHost(PluginOptions options, ILogger<PluginHost> log,
                               IServiceScopeFactory? scopes = null) : BackgroundService
{
    /// Caps the reader's buffering per plugin — a plugin that writes a gigabyte without a
    /// newline would otherwise grow it until the station runs out of memory.
    private const int MaxLine = 65536;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// Commands waiting for a plugin to take them from the pipe. When it stops reading them
    /// — which a stalled WriteLineAsync looks exactly like from here — the queue fills and
    /// this caps what it is allowed to cost.
    private const int OutboxCapacity = 256;

    /// Frees a running plugin's process and pipes, and cancels its writer.
    private void Background(Process p, Channel<string>? outbox) =>
        terminations.Add(Task.Run(() => Terminate(p, outbox)));

    private readonly ILogger<PluginHost> log = log;
    private readonly IServiceScopeFactory? scopes = scopes;
    private readonly object gate = new();
    /// Kills whatever a plugin left running — it can ignore the stop message.
    private readonly ConcurrentBag<Task> terminations = [];
    private readonly Dictionary<string, Runtime> plugins =
        new(StringComparer.Ordinal);
    /// Loaded from plugins-state.json on the first scan. A missing or unreadable
    /// file leaves every plugin forbidden — a plugin never starts on its own.
    private HashSet<string> allowed = new(StringComparer.Ordinal);
    private long lastPaidUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// Sales at exactly lastPaidUnix already announced. Ordering by time alone would
    /// resend them on every tick for as long as two orders share a second.
    private HashSet<Guid> sentAtLast = [];
    private long lastPing;
    private bool loaded;

    public string Root { get; } = Path.GetFullPath(options.Root);
    private string StateFile => Path.Combine(Root, "plugins-state.json");
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yields so the host's start does not wait on the folder protection and the first tick.
        await Task.Yield();
        ProtectFolder();
        while (!ct.IsCancellationRequested)
        {
            try { await TickAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogWarning(ex, "Plugin host tick failed"); }
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        // The tick loop ends first, so no tick can start a plugin while the others are being
        // stopped.
        await base.StopAsync(ct);
        var stopping = new List<(Process, Channel<string>?)>();
        lock (gate)
            foreach (var r in plugins.Values)
                if (Detach(r, "stopped") is { } t)
                    stopping.Add(t);
        foreach (var (p, outbox) in stopping) Background(p, outbox);
        // Waits for every termination queued so far, including those queued by earlier ticks.
        await Task.WhenAll(terminations);
    }

    public async Task TickAsync(CancellationToken ct)
    {
        Rescan();
        var now = Now;
        var stopping = new List<(Process, Channel<string>?)>();
        var toRestart = new List<Runtime>();
        lock (gate)
        {
            foreach (var r in plugins.Values)
            {
                if (r.Manifest is null) continue;
                if (!allowed.Contains(r.Manifest.Id))
                {
                    if (Detach(r, "stopped") is { } t) stopping.Add(t);
                    else { r.State = "stopped"; r.Error = null; }
                    continue;
                }
                var p = r.Process;
                // An exited process is recorded as a crash and detached; the same pass may then
                // schedule a restart below.
                if (p is not null && p.HasExited)
                {
                    RecordExit(r, p.ExitCode);
                    if (Detach(r, "error", r.Error) is { } t) stopping.Add(t);
                }
                if (r.Process is null)
                {
                    // Only exits from the last 300 seconds count. Three of them leave the plugin
                    // in error until the owner allows it again.
                    r.RecentExits.RemoveAll(t => t < now - 300);
                    if (r.RecentExits.Count >= 3) r.State = "error";
                    else if (r.ExitedUnix <= 0 || now - r.ExitedUnix >= 5) toRestart.Add(r);
                }
                else if (r.State == "starting" && now > r.ReadyDeadline)
                    Fail(r, "Плагин не ответил на приветствие за 15 секунд", stopping);
                else if (r.State == "running" && r.LastPong > 0 && now - r.LastPong > 45)
                    Fail(r, "Плагин не отвечает больше 45 секунд и был перезапущен", stopping);
            }
            // A ping goes out every 15 seconds at most; pongs refresh LastPong, which the
            // 45-second check above reads.
            if (now - lastPing >= 15)
            {
                lastPing = now;
                foreach (var r in plugins.Values.Where(x => x.State == "running"))
                    Send(r, new { type = "ping", ts = now });
            }
        }
        // Starting and terminating run after the lock is released, since both can block on process
        // calls.
        foreach (var r in toRestart) Start(r);
        foreach (var (p, outbox) in stopping) Background(p, outbox);
        await DeliverPaidOrders(ct);
    }

    public void Rescan()
    {
        Directory.CreateDirectory(Root);
        if (!loaded)
        {
            loaded = true;
            LoadAllowed();
        }
        var folders = Directory.GetDirectories(Root).Where(d => !Path.GetFileName(d).StartsWith('.')).ToList();
        var found = folders.Select(f => (Folder: f, Manifest: PluginRules.Read(f, out var err), Error: err)).ToList();
        var stopping = new List<(Process, Channel<string>?)>();
        lock (gate)
        {
            foreach (var (folder, manifest, error) in found)
            {
                var key = Path.GetFileName(folder);
                if (!plugins.TryGetValue(key, out var r)) plugins[key] = r = new Runtime { Folder = folder };
                if (manifest is null)
                {
                    r.ManifestError = error;
                    // A broken manifest replaces the stored one only when nothing runs; a running
                    // plugin keeps its old manifest and shows the manifest error instead.
                    if (r.Process is null) { r.Manifest = null; r.State = "error"; r.Error = error; }
                }
                else
                {
                    var broke = r.ManifestError is not null;
                    r.ManifestError = null;
                    if (r.Process is null)
                    {
                        r.Manifest = manifest;
                        // A plugin whose manifest was broken and is now readable leaves the error
                        // state as stopped.
                        if (broke) { r.State = "stopped"; r.Error = null; }
                    }
                }
            }
            // Runtimes whose folder has disappeared are detached and removed from the table.
            foreach (var key in plugins.Keys.Where(k => !folders.Any(f => Path.GetFileName(f) == k)).ToList())
            {
                if (Detach(plugins[key], "stopped") is { } t) stopping.Add(t);
                plugins.Remove(key);
            }
        }
        foreach (var (p, outbox) in stopping) Background(p, outbox);
    }

    public List<PluginView> List()
    {
        lock (gate)
            return plugins.Values
                .OrderBy(r => r.Manifest?.Name ?? Path.GetFileName(r.Folder), StringComparer.CurrentCulture)
                .Select(View).ToList();
    }

    private PluginView View(Runtime r)
    {
        var m = r.Manifest;
        var id = m?.Id ?? Path.GetFileName(r.Folder);
        return new(id, m?.Name ?? id, m?.Vendor ?? "—", m?.Version ?? "—",
            m?.ApiVersion ?? "—", m?.Kind ?? "other", m?.Description ?? "", false, allowed.Contains(id),
            r.State, r.ManifestError ?? r.Error, r.StartedUnix, r.Restarts, r.Folder);
    }

    /// Running or stopping a plugin is the owner's decision and survives restarts.
    public PluginView? SetAllowed(string id, bool allow)
    {
        (Process, Channel<string>?)? stopping = null;
        PluginView view;
        lock (gate)
        {
            if (!plugins.TryGetValue(id, out var r) || r.Manifest is null) return null;
            if (allow)
            {
                allowed.Add(id);
                // Allowing again clears the crash history, so a plugin stuck in error can start on
                // the next tick.
                r.RecentExits.Clear();
                r.ExitedUnix = 0;
                if (r.State == "error") { r.State = "stopped"; r.Error = null; }
            }
            else
            {
                allowed.Remove(id);
                stopping = Detach(r, "stopped");
            }
            // SaveAllowed runs under the lock, so two owners' changes cannot interleave in the
            // file.
            SaveAllowed();
            view = View(r);
        }
        if (stopping is { } s) Background(s.Item1, s.Item2);
        return view;
    }

    /// Sends a cashier event to every running plugin that asked for it. Returns how
    /// many were told; lost messages stay lost, by design — a slow plugin must not
    /// hold the cash register.
    public int Publish(string name, object data)
    {
        lock (gate)
        {
            var targets = plugins.Values
                .Where(r => r.State == "running" && r.Manifest?.Events?.Contains(name) == true).ToList();
            foreach (var r in targets) Send(r, new { type = "event", name, data });
            return targets.Count;
        }
    }

    private async Task DeliverPaidOrders(CancellationToken ct)
    {
        bool listening;
        lock (gate)
            listening = plugins.Values.Any(r => r.State == "running" && r.Manifest?.Events?.Contains("order.paid") == true);
        // Nobody listens for orders, or there is no database to read them from.
        if (scopes is null || !listening)
        {
            // The watermark still moves forward to five seconds ago, so orders paid while nobody
            // listened are not replayed later when a plugin subscribes.
            lastPaidUnix = Math.Max(lastPaidUnix, Now - 5);
            return;
        }
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<HubDb>();
        var since = lastPaidUnix;
        // At most 100 orders are read per tick; the watermark then moves only to the newest of
        // those, so the rest are read on later ticks.
        var paid = await db.Orders.AsNoTracking()
            .Where(o => o.Status == "Paid" && o.SoldUnix >= since)
            .OrderBy(o => o.SoldUnix)
            .Take(100)
            .ToListAsync(ct);
        // The query reads from the watermark inclusive, so a sale finished later in the
        // same second is still read; those already told at that second are skipped.
        var fresh = paid.Where(o => (o.SoldUnix != since || !sentAtLast.Contains(o.Id))).ToList();
        foreach (var o in fresh)
        {
            List<SaleLine> lines;
            try { lines = JsonSerializer.Deserialize<List<SaleLine>>(o.LinesJson) ?? []; }
            catch (JsonException) { lines = []; }
            Publish("order.paid", new
            {
                orderId = o.Id, soldUnix = o.SoldUnix, totalMinor = o.TotalMinor, paymentMethod = o.PaymentMethod,
                items = lines.Select(l => new
                {
                    name = l.Name, quantity = l.Quantity, weightMinor = l.WeightMinor, unitMinor = l.PriceMinor,
                    lineMinor = Money.Line(l),
                    modifiers = (l.Modifiers ?? []).Where(m => m.Quantity > 0)
                        .Select(m => new { name = m.Name, quantity = m.Quantity, unitMinor = m.PriceMinor, free = m.Free }),
                }),
            });
        }
        if (paid.Count > 0)
        {
            // SoldUnix is nullable; a missing time counts as the watermark itself, so it never
            // moves the watermark backwards.
            var top = paid.Max(o => o.SoldUnix ?? since);
            // When the newest second equals the old watermark, its ids are added to the ones
            // already told; otherwise the set restarts with the ids of the new second. Example:
            // watermark 100 with {A}, then B sold at 100 gives {A, B}; C sold at 101 gives {C} and
            // watermark 101.
            sentAtLast = top == since
                ? [.. sentAtLast, .. paid.Where(o => o.SoldUnix == top).Select(o => o.Id)]
                : [.. paid.Where(o => o.SoldUnix == top).Select(o => o.Id)];
            lastPaidUnix = top;
        }
    }

    private void Start(Runtime r)
    {
        Process? p;
        Channel<string>? outbox;
        PluginManifest manifest;
        string folder;
        lock (gate)
        {
            if (r.Process is not null || r.Manifest is null) return;
            // The manifest and the folder are copied here: the rest of the method
            // runs off the lock.
            manifest = r.Manifest;
            folder = r.Folder;
        }
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = PluginRules.Executable(manifest, folder),
                WorkingDirectory = folder,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (var arg in manifest.Args ?? []) info.ArgumentList.Add(arg);
            // Tells the plugin which protocol version the host speaks; the hello message carries
            // the same value.
            info.Environment["DORRAVO_PLUGIN_API"] = "1";
            p = Process.Start(info) ?? throw new InvalidOperationException("Процесс не запустился");
            outbox = Channel.CreateBounded<string>(new BoundedChannelOptions(OutboxCapacity)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.DropWrite,
            });
            // Only now is the process owned by the host. A stop that landed while
            // it was being created must free it, and so must a rescan that retired
            // this runtime — which would otherwise start the plugin under no one's
            // control.
            bool live;
            lock (gate)
            {
                // The runtime must still be the one registered under its folder name, still have
                // no process, and still be allowed; a stop or rescan that ran while the process
                // was being created fails this test, and the new process is then terminated
                // instead of adopted.
                live = r.Process is null && plugins.TryGetValue(Path.GetFileName(folder), out var owner)
                    && ReferenceEquals(owner, r) && allowed.Contains(manifest.Id);
                if (live)
                {
                    lock (r.Stderr) r.Stderr.Clear();
                    r.Process = p;
                    r.Outbox = outbox;
                    r.State = "starting";
                    r.Error = null;
                    r.StartedUnix = Now;
                    // The plugin has 15 seconds to answer hello with ready, or the tick stops it
                    // as failed.
                    r.ReadyDeadline = Now + 15;
                    r.LastPong = 0;
                    Send(r, new { type = "hello", api = "1", host = manifest.Id,
                        want = manifest.Events ?? [] });
                }
            }
            // A process that lost ownership is terminated at once and its readers are never
            // started.
            if (!live) { Background(p, outbox); return; }
            _ = Task.Run(() => Write(r, p, outbox));
            _ = Task.Run(() => ReadOutput(r, p));
            _ = Task.Run(() => ReadErrors(r, p));
            log.LogInformation("Plugin {Id} started", manifest.Id);
        }
        catch (Exception ex)
        {
            lock (gate)
            {
                r.Process = null;
                r.Outbox = null;
                r.State = "error";
                r.Error = "Не удалось запустить «" + manifest.Command + "»: " + ex.Message;
                // A failed start counts as an exit, so three of them within 300 seconds stop
                // further attempts.
                r.RecentExits.Add(Now);
                r.ExitedUnix = Now;
            }
        }
    }

    /// Keeps the plugin's pipe draining: a busy plugin must not stall the tick thread,
    /// and the queue holds a little, so a momentary pause does not cost the order.
    /// If the plugin stops reading anyway, the queue fills, the producer drops, and
    /// the timeout below turns into a kill — which is what frees this task.
    private async Task Write(Runtime r, Process p, Channel<string> outbox)
    {
        try
        {
            await foreach (var line in outbox.Reader.ReadAllAsync())
            {
                // Each write and flush gets two seconds; a plugin that does not drain its pipe
                // turns this into a TimeoutException.
                await p.StandardInput.WriteLineAsync(line).WaitAsync(TimeSpan.FromSeconds(2));
                await p.StandardInput.FlushAsync().WaitAsync(TimeSpan.FromSeconds(2));
            }
        }
        catch (TimeoutException)
        {
            // The plugin stopped reading: it is stopped and counted like a crash.
            (Process, Channel<string>?)? freed = null;
            lock (gate)
            {
                // A timeout from a process that was already replaced or detached changes nothing
                // on the runtime.
                if (!ReferenceEquals(r.Process, p)) return;
                r.RecentExits.Add(Now);
                r.ExitedUnix = Now;
                freed = Detach(r, "error", "Плагин не читает сообщения кассы и был остановлен");
            }
            // Terminate runs here directly, since this task is already off the lock and off the
            // tick.
            if (freed is { } f) Terminate(f.Item1, f.Item2);
        }
        catch (Exception) { }
    }

    private async Task ReadOutput(Runtime r, Process p)
    {
        try
        {
            await ReadLines(p.StandardOutput, line =>
            {
                string? type = null;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
                        type = t.GetString();
                    if (type == "log" && doc.RootElement.TryGetProperty("message", out var m) &&
                        m.ValueKind == JsonValueKind.String)
                        log.LogInformation("Plugin {Id}: {Message}", Path.GetFileName(r.Folder), m.GetString());
                }
                catch (Exception) { return true; }
                lock (gate)
                {
                    // A process already replaced or detached is ignored, and returning false stops
                    // this reader.
                    if (!ReferenceEquals(r.Process, p)) return false;
                    if (type == "ready" && r.State == "starting") { r.State = "running"; r.LastPong = Now; }
                    else if (type == "pong") r.LastPong = Now;
                }
                return true;
            });
        }
        catch (Exception) { }
    }

    private async Task ReadErrors(Runtime r, Process p)
    {
        try
        {
            await ReadLines(p.StandardError, line =>
            {
                lock (gate)
                {
                    if (!ReferenceEquals(r.Process, p)) return false;
                    lock (r.Stderr)
                    {
                        r.Stderr.AppendLine(line);
                        // Only the last 2000 characters of stderr are kept; RecordExit quotes at
                        // most 300 of them.
                        if (r.Stderr.Length > 2000) r.Stderr.Remove(0, r.Stderr.Length - 2000);
                    }
                }
                return true;
            });
        }
        catch (Exception) { }
    }

    private static async Task ReadLines(StreamReader reader, Func<string, bool> onLine)
    {
        var buffer = new char[4096];
        var line = new StringBuilder();
        var overflow = false;
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory())) > 0)
            for (var i = 0; i < read; i++)
            {
                var c = buffer[i];
                if (c == '\n')
                {
                    // A line is handed over only when it has not overflowed; an overflowed line is
                    // dropped whole, and a false answer from the callback ends the reading.
                    if (!overflow && !onLine(line.ToString().TrimEnd('\r'))) return;
                    line.Clear();
                    overflow = false;
                }
                else if (!overflow)
                {
                    // Past MaxLine characters the rest of the line up to the next newline is
                    // discarded rather than buffered, so memory per reader stays bounded.
                    if (line.Length >= MaxLine) { overflow = true; line.Clear(); }
                    else line.Append(c);
                }
            }
    }

    private static void Send(Runtime r, object message) =>
        r.Outbox?.Writer.TryWrite(JsonSerializer.Serialize(message, Json));

    private void Fail(Runtime r, string reason, List<(Process, Channel<string>?)> toStop)
    {
        r.RecentExits.Add(Now);
        r.ExitedUnix = Now;
        if (Detach(r, "error", reason) is { } t) toStop.Add(t);
    }

    private void RecordExit(Runtime r, int code)
    {
        string err;
        lock (r.Stderr) err = r.Stderr.ToString().Trim();
        // Restarts counts only exits observed by the tick, not stalls or failed starts.
        r.Restarts++;
        r.RecentExits.Add(Now);
        r.ExitedUnix = Now;
        r.Error = "Плагин завершился (код " + code + ")" +
            (err.Length > 0 ? ": " + err[^Math.Min(300, err.Length)..] : "");
    }

    /// Forgets the process under the lock and returns it for Terminate outside it —
    /// killing and reaping must not stall the tick and the cashier behind it.
    private static (Process, Channel<string>?)? Detach(Runtime r, string state, string? error = null)
    {
        var p = r.Process;
        var outbox = r.Outbox;
        r.Process = null;
        r.Outbox = null;
        r.State = state;
        r.Error = error;
        // Returns null when nothing was running, so callers only queue real processes for
        // termination.
        return p is null ? null : (p, outbox);
    }

    private sealed class Runtime
    {
        public required string Folder;
        public PluginManifest? Manifest;
        public string? ManifestError;
        public string State = "stopped";
        public Process? Process;
        public Channel<string>? Outbox;
        public string? Error;
        public long? StartedUnix;
        /// The time by which a starting plugin must say it is ready.
        public long ReadyDeadline;
        public long LastPong;
        public readonly List<long> RecentExits = [];
        public long ExitedUnix;
        public int Restarts;
        public readonly StringBuilder Stderr = new();
    }

    /// Asks the plugin to stop and only then kills it, or its writer and the reader
    /// it strands would run for as long as the process ignores the message.
    private static void Terminate(Process p, Channel<string>? outbox)
    {
        try
        {
            if (!p.HasExited)
            {
                outbox?.Writer.TryWrite(JsonSerializer.Serialize(new { type = "stop" }, Json));
                outbox?.Writer.TryComplete();
                // The process gets two seconds to leave after the stop message; then it is killed
                // together with its child processes.
                if (!p.WaitForExit(2000)) p.Kill(true);
            }
        }
        catch (Exception) { }
        finally
        {
            // Completing the outbox again in finally ends the writer loop even when the calls
            // above threw.
            outbox?.Writer.TryComplete();
            p.Dispose();
        }
    }

    /// The folder runs native code with the service's rights. Ordinary users keep
    /// read-only access, so they cannot put a plugin there.
    private void ProtectFolder()
    {
        // Folder rights are set only when running as a Windows service.
        if (!OperatingSystem.IsWindows() || !WindowsServiceHelpers.IsWindowsService()) return;
        try
        {
            Directory.CreateDirectory(Root);
            var info = new ProcessStartInfo("icacls")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var arg in new[]
            {
                Root, "/inheritance:r", "/grant:r",
                "*S-1-5-32-544:(OI)(CI)F", // Administrators
                "*S-1-5-18:(OI)(CI)F",     // SYSTEM
                "*S-1-5-32-545:(OI)(CI)RX", // Users
            })
                info.ArgumentList.Add(arg);
            using var p = Process.Start(info);
            // A non-zero exit is logged; an icacls call that runs longer than ten seconds is not
            // waited for further.
            if (p is not null && p.WaitForExit(10000) && p.ExitCode != 0)
                log.LogWarning("icacls for {Root} exited with {Code}", Root, p.ExitCode);
        }
        catch (Exception ex) { log.LogWarning(ex, "Could not restrict the plugins folder {Root}", Root); }
    }

    private void LoadAllowed()
    {
        try
        {
            if (!File.Exists(StateFile)) return;
            // A file holding JSON null gives an empty list, so every plugin stays forbidden.
            var ids = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(StateFile)) ?? [];
            lock (gate) allowed = new HashSet<string>(ids, StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "plugins-state.json is unreadable; every plugin stays forbidden");
        }
    }

    private void SaveAllowed()
    {
        Directory.CreateDirectory(Root);
        var tmp = StateFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(allowed.Order(StringComparer.Ordinal).ToList()));
        // The list is written to a temporary file and moved over the old one, so a failed write
        // leaves the previous list in place.
        File.Move(tmp, StateFile, overwrite: true);
    }

    /// The three plugins built into the station; they are not read from the plugins folder.
    public static List<PluginView> Builtins(string version, string fiscalKind, bool sberUpos) =>
    [
        new("dorravo.escpos", "Принтеры ESC/POS", "Dorravo", version, "1", "print",
            "Кухня и чеки, подбор кодировки", true, true, "running", null, null, 0, null),
        new("dorravo.atol-dto10", "АТОЛ ККТ (ДТО 10)", "Dorravo", version, "1", "fiscal",
            "Фискальные чеки через драйвер АТОЛ", true, fiscalKind == "atol-dto10",
            fiscalKind == "atol-dto10" ? "running" : "stopped",
            fiscalKind == "atol-dto10" ? null : "Тестовый режим: фискальный чек не печатается", null, 0, null),
        new("dorravo.sber-upos", "Сбербанк UPOS", "Dorravo", version, "1", "payment",
            "Оплата картой через терминал Сбер", true, sberUpos,
            sberUpos ? "running" : "stopped",
            sberUpos ? null : "Выключен до приёмки банком", null, 0, null),
    ];
}
