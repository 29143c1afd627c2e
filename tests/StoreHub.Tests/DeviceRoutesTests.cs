/*
 * Exercises the device and plugin routes on a started hub, together with two adapters used
 * directly. DeviceHub writes a bank-program folder with pinpad.ini and an ATOL settings file into
 * the data directory before adding the folder to the settings. Tests seed Device rows through
 * hub.Db and read them back untracked. The Arcus 2 adapter runs against a stub tool copied from
 * the repository into a temporary folder. xUnit makes a new instance for each test, so each test
 * gets its own folder, which is deleted with its contents in Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Restaurant.Devices;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

namespace StoreHub.Tests;

/// <summary>The hub with a bank-program folder (SberUpos:Root) and an ATOL setup in device-integration.json.</summary>
public class DeviceHub : HubApp
{
    /// <summary>
    /// The bank folder lives under the hub's data directory and is named to the discovery route
    /// through SberUpos:Root.
    /// </summary>
    public string Bank => Path.Combine(DataDirectory, "SBRF");
    protected override Dictionary<string, string> Settings()
    {
        Directory.CreateDirectory(Bank);
        File.WriteAllText(Path.Combine(Bank, "sb_pilot.exe"), "");
        // COM5 with a trailing comment; the discovery test expects COM5 to be read and the comment
        // and Speed line kept on rewrite.
        File.WriteAllText(Path.Combine(Bank, "pinpad.ini"), "[PINPAD]\r\nComPort=COM5 ; usb\r\nSpeed=115200\r\n");
        // Lists_answer reads these two values back through /devices/atol-setup, with the mode
        // reported as simulator.
        File.WriteAllText(Path.Combine(DataDirectory, "device-integration.json"), """{ "Atol": { "TaxSystem": "UsnIncome", "TimeoutSeconds": 40 } }""");
        var settings = base.Settings();
        settings["SberUpos:Root"] = Bank;
        return settings;
    }
}

/// <summary>Devices and plugins: the routes on the started program, the Arcus 2 adapter on its stand-in, --atol-probe.</summary>
[Collection("hub")]
public sealed class DeviceRoutesTests(DeviceHub hub) : IClassFixture<DeviceHub>, IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("storehub-devices-").FullName;
    public void Dispose() => Directory.Delete(dir, true);
    /// <summary>
    /// Builds an in-memory configuration from key/value pairs, as the adapter factory reads it.
    /// </summary>
    static IConfiguration Config(params (string Key, string Value)[] pairs) =>
        new ConfigurationBuilder().AddInMemoryCollection(pairs.Select(p => KeyValuePair.Create(p.Key, (string?)p.Value))).Build();
    /// <summary>
    /// CallerFilePath gives this source file's path. Two levels up from tests/StoreHub.Tests is the
    /// repository root, where the stubs folder sits.
    /// </summary>
    static string Repo([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    Device Store(Device device)
    {
        // Blocks on the hub's write so tests can seed a device and use it in the next line.
        hub.Db(db => db.Devices.Add(device)).GetAwaiter().GetResult();
        return device;
    }

    Device Stored(Guid id)
    {
        using var scope = hub.Services.CreateScope();
        // Untracked, so fields the routes saved, such as CheckedUnix and LastError, are read as
        // stored.
        return scope.ServiceProvider.GetRequiredService<HubDb>().Devices.AsNoTracking().Single(x => x.Id == id);
    }

    [Fact]
    public async Task Lists_answer()
    {
        var http = await hub.SignedInClient();
        var shared = Store(new Device { Id = Guid.NewGuid(), Name = "Кухня" });
        Store(new Device { Id = Guid.NewGuid(), Name = "Чужая касса", TerminalId = Guid.NewGuid() });
        var devices = await http.GetFromJsonAsync<JsonElement>("/devices");
        // A device with no terminal id is listed, but the one bound to another terminal id is not.
        Assert.Contains(devices.EnumerateArray(), x => x.GetProperty("id").GetGuid() == shared.Id);
        Assert.DoesNotContain(devices.EnumerateArray(), x => x.GetProperty("name").GetString() == "Чужая касса");
        Assert.NotEmpty((await http.GetFromJsonAsync<JsonElement>("/devices/models")).EnumerateArray());
        // One profile is listed per entry in PrinterProfiles.Defaults.
        Assert.Equal(PrinterProfiles.Defaults.Count, (await http.GetFromJsonAsync<JsonElement>("/devices/profiles")).GetArrayLength());
        Assert.False((await http.GetFromJsonAsync<JsonElement>("/devices/setup-environment")).GetProperty("windows").GetBoolean());
        // Both the payment adapter and the fiscal adapter report "simulator".
        Assert.Equal(("simulator", "simulator"), ((await http.GetFromJsonAsync<JsonElement>("/devices/integration-status")) is var s ? (s.GetProperty("paymentAdapter").GetString(), s.GetProperty("fiscalAdapter").GetString()) : default));
        Assert.Empty((await http.GetFromJsonAsync<JsonElement>("/devices/windows-printers")).GetProperty("printers").EnumerateArray());
        var setup = (await http.GetFromJsonAsync<JsonElement>("/devices/atol-setup")).GetProperty("setup");
        Assert.Equal(("simulator", "UsnIncome", 40), (setup.GetProperty("mode").GetString(), setup.GetProperty("taxSystem").GetString(), setup.GetProperty("timeoutSeconds").GetInt32()));
        var plugins = (await http.GetFromJsonAsync<JsonElement>("/plugins")).GetProperty("plugins").EnumerateArray().Select(x => x.GetProperty("id").GetString());
        // Plugin ids are compared in order.
        Assert.Equal(["dorravo.escpos", "dorravo.atol-dto10", "dorravo.sber-upos"], plugins);
        // This signed-in client gets 403 from the internal configure route.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsync("/internal/configure", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsync($"/devices/{shared.Id}/test", null)).StatusCode);
    }

    [Fact]
    public async Task Terminal_discovery_finds_the_bank_program_and_the_comport_fix_rewrites_its_ini()
    {
        var http = await hub.SignedInClient();
        var found = await http.GetFromJsonAsync<JsonElement>("/devices/terminal-discovery");
        var software = found.GetProperty("software").EnumerateArray().Single();
        // Kind, folder and port are read from the pinpad.ini that DeviceHub wrote.
        Assert.Equal(("sber-upos", hub.Bank, "COM5"), (software.GetProperty("kind").GetString(), software.GetProperty("folder").GetString(), software.GetProperty("configuredPort").GetString()));

        // The port is given as a bare "3". The file ends up with "COM3", because the existing line
        // used the COM prefix.
        var fixedIni = await http.PostAsJsonAsync("/devices/terminal-discovery/comport", new ComPortFixInput(hub.Bank, "3"));
        Assert.Equal(HttpStatusCode.OK, fixedIni.StatusCode);
        Assert.Equal("[PINPAD]\r\nComPort=COM3 ; usb\r\nSpeed=115200\r\n", File.ReadAllText(Path.Combine(hub.Bank, "pinpad.ini")));
        // The answer carries a fresh discovery result that already shows the new port.
        Assert.Equal("COM3", (await fixedIni.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetProperty("software")[0].GetProperty("configuredPort").GetString());
        // Only a folder the discovery found is written.
        File.WriteAllText(Path.Combine(dir, "pinpad.ini"), "ComPort=5\n");
        // A folder that discovery did not report is refused with 400, and its file below is left
        // as it was.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/devices/terminal-discovery/comport", new ComPortFixInput(dir, "3"))).StatusCode);
        Assert.Equal("ComPort=5\n", File.ReadAllText(Path.Combine(dir, "pinpad.ini")));
    }

    [Fact]
    public async Task Network_printer_passes_its_check_and_prints_the_test_ticket_a_disabled_one_is_refused()
    {
        var http = await hub.SignedInClient();
        // Port 0 on loopback gives a free port, which the device row then uses.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var printer = Store(new Device { Id = Guid.NewGuid(), Name = "Кухня XP-80", Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, Columns = 32 });
        var check = await (await http.PostAsync($"/devices/{printer.Id}/check", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((true, "connected"), (check.GetProperty("ok").GetBoolean(), check.GetProperty("stage").GetString()));
        (await listener.AcceptTcpClientAsync()).Dispose();
        // The check stores its time on the device row.
        Assert.Equal(check.GetProperty("checkedUnix").GetInt64(), Stored(printer.Id).CheckedUnix);

        async Task<string> Printed(string route)
        {
            // Accepting starts before the print request, and the stream is read until the hub
            // closes the connection.
            var received = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var buffer = new MemoryStream();
                await client.GetStream().CopyToAsync(buffer);
                return buffer.ToArray();
            });
            Assert.True((await (await http.PostAsync($"/devices/{printer.Id}/{route}", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean());
            // The printer was stored without a code page, and the bytes decode as cp866.
            return EscPos.EncodingFor("cp866").GetString(await received);
        }
        var ticket = await Printed("receipt-test");
        // The test ticket names the printer's host and port.
        Assert.Contains("ПРОВЕРКА ПЕЧАТИ", ticket); Assert.Contains($"127.0.0.1:{printer.Port}", ticket);
        // The codepage sheet names the printer without the word before its model, as in
        // EscPos.CodePageSheet.
        Assert.Contains("Printer:  XP-80", await Printed("codepage-test"));
        listener.Stop();

        var off = Store(new Device { Id = Guid.NewGuid(), Name = "Бар", Host = "127.0.0.1", Enabled = false });
        var blocked = await (await http.PostAsync($"/devices/{off.Id}/check", null)).Content.ReadFromJsonAsync<JsonElement>();
        // A disabled printer fails at the "blocked" stage, and the message is also saved as the
        // device's LastError.
        Assert.Equal((false, "blocked"), (blocked.GetProperty("ok").GetBoolean(), blocked.GetProperty("stage").GetString()));
        Assert.Equal(blocked.GetProperty("message").GetString(), Stored(off.Id).LastError);
        // Printing to a disabled printer answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsync($"/devices/{off.Id}/receipt-test", null)).StatusCode);
    }

    [Fact]
    public async Task Arcus2_pays_through_the_bank_program_declines_over_the_balance_and_is_unknown_without_answer()
    {
        var program = Path.Combine(dir, "CommandLineTool.exe");
        File.Copy(Path.Combine(Repo(), "stubs", "Arcus2", "CommandLineTool"), program);
        // The copied stub has to be executable to run outside Windows.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(dir, "cashreg.ini"), "PORT=3\n");
        // With 100000 here, the first 60000 purchase is approved and the second is declined with
        // 051 and no RRN, as the asserts below show.
        File.WriteAllText(Path.Combine(dir, "standin-card.txt"), "100000");
        // Card payments on, mode arcus2 and the temporary folder as root make the factory return
        // the Arcus 2 adapter.
        var terminal = DeviceAdapters.Payment(Config(("CardPaymentsEnabled", "true"), ("PaymentTerminalMode", "arcus2"), ("Arcus2:Root", dir)));
        Assert.Equal("arcus2", terminal.Kind);

        // 60000 in minor units appears on the slip as "600.00 руб.".
        var paid = await terminal.PurchaseAsync(new(Guid.NewGuid(), 60000, "RUB", null), default);
        Assert.Equal((PaymentOutcome.Approved, "000", 6), (paid.Outcome, paid.Code, paid.AuthCode!.Length));
        Assert.Matches("^[0-9]{12}$", paid.Rrn); Assert.Contains("Сумма: 600.00 руб.", paid.Slip);
        var declined = await terminal.PurchaseAsync(new(Guid.NewGuid(), 60000, "RUB", null), default);
        Assert.Equal((PaymentOutcome.Declined, "051", null), (declined.Outcome, declined.Code, declined.Rrn));
        Assert.Contains("Недостаточно средств", declined.Slip);
        // A program that ends without writing an answer may still have charged the card.
        File.WriteAllText(program, "#!/bin/sh\nexit 0\n");
        Assert.Equal(PaymentOutcome.Unknown, (await terminal.PurchaseAsync(new(Guid.NewGuid(), 100, "RUB", null), default)).Outcome);
    }

    [Fact]
    public void Atol_probe_prints_its_json()
    {
        // Runs the built program with dotnet. The port is given in lower case and comes back
        // upper-cased as COM3.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, ArgumentList = { typeof(Program).Assembly.Location, "--atol-probe", "--port", "com3" } };
        using var process = Process.Start(start)!;
        // Reading starts before waiting, so a full output pipe can't stall the child while the
        // test waits for it.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "--atol-probe did not end");
        var json = JsonSerializer.Deserialize<JsonElement>(output.Result);
        // Expects exit code 0 even though the probe reports it is not connected.
        Assert.Equal((0, AtolProbe.Source, "COM3", false), (process.ExitCode, json.GetProperty("source").GetString(), json.GetProperty("port").GetString(), json.GetProperty("connected").GetBoolean()));
    }
}
