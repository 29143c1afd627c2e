/*
 * Tests the StoreHub library classes directly, without HTTP, on a SQLite hub.db in a temp folder
 * that belongs to one test instance. Db migrates that database and saves the HubState row for
 * fixed tenant, branch and till ids, after letting the test set config, menu or payment types on
 * it. Order adds a shift and an order whose total is computed from its lines. The tests then call
 * kitchen routing, payment type selection, fiscal receipts, till reports, plugin manifest rules,
 * error replies and a bank card program on that data, and check their results.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Restaurant.Devices;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

namespace StoreHub.Tests;

/// <summary>The StoreHub library classes on a real SQLite hub database in a temp folder.</summary>
[Collection("hub")] // HubErrors.DirectoryPath is static, and every hub start sets it
public sealed class StoreHubLibraryTests : IDisposable
{
    /// <summary>
    /// These ids are static and shared by every test in the class. Databases do not collide,
    /// because dir is created per instance and xUnit makes a new instance for each test.
    /// </summary>
    static readonly Guid Tenant = Guid.NewGuid(), Branch = Guid.NewGuid(), Till = Guid.NewGuid();
    readonly string dir = Directory.CreateTempSubdirectory("storehub-lib-").FullName;
    /// <summary>
    /// Clearing the pools closes pooled SQLite connections that could still hold hub.db open and
    /// make the recursive delete fail.
    /// </summary>
    public void Dispose() { SqliteConnection.ClearAllPools(); Directory.Delete(dir, true); }

    /// <summary>
    /// The state callback runs before the row is added and saved, so the code under test reads
    /// these values from the database.
    /// </summary>
    HubDb Db(Action<HubState>? state = null)
    {
        var db = new HubDb(new DbContextOptionsBuilder<HubDb>().UseSqlite($"Data Source={Path.Combine(dir, "hub.db")}").Options);
        db.Database.Migrate();
        var row = new HubState { TenantId = Tenant, BranchId = Branch, TerminalId = Till };
        state?.Invoke(row);
        db.State.Add(row); db.SaveChanges();
        return db;
    }
    /// <summary>
    /// An empty call gives no settings at all. PaymentProviders then leaves card types unavailable,
    /// as the payment test shows.
    /// </summary>
    static IConfiguration Config(params (string Key, string Value)[] pairs) =>
        new ConfigurationBuilder().AddInMemoryCollection(pairs.Select(p => KeyValuePair.Create(p.Key, (string?)p.Value))).Build();
    static LocalOrder Order(HubDb db, params SaleLine[] lines)
    {
        var shift = new Shift { Id = Guid.NewGuid(), TenantId = Tenant, BranchId = Branch };
        // TotalMinor comes from Money.Total over the same lines, so the stored total always agrees
        // with LinesJson.
        var order = new LocalOrder { Id = Guid.NewGuid(), TenantId = Tenant, BranchId = Branch, ShiftId = shift.Id, LinesJson = JsonSerializer.Serialize(lines), TotalMinor = Money.Total(lines) };
        db.Shifts.Add(shift); db.Orders.Add(order); db.SaveChanges();
        return order;
    }
    static string Types(params PaymentTypeDefinition[] types) => JsonSerializer.Serialize(types.ToList());

    [Fact]
    public async Task KitchenRouting_prints_a_ticket_per_place_and_then_only_what_is_new()
    {
        // Port 0 lets the OS pick a free loopback port, and both printer devices below are given
        // this listener's port.
        using var printer = new TcpListener(IPAddress.Loopback, 0); printer.Start();
        Guid soup = Guid.NewGuid(), tea = Guid.NewGuid(), hot = Guid.NewGuid(), bar = Guid.NewGuid();
        using var db = Db(s =>
        {
            // The soup's category Кухня/Супы lands on the hot place, whose list holds only Кухня,
            // as the first ticket assertion shows. The tea in Напитки goes to bar.
            s.ConfigJson = $$"""{"name":"Тест","kitchenPlaces":[{"id":"hot","name":"Горячий цех","printerId":"{{hot}}","categories":["Кухня"]},{"id":"bar","name":"Бар","printerId":"{{bar}}","categories":["Напитки"]}]}""";
            s.MenuJson = JsonSerializer.Serialize(new MenuSnapshot(1, [new(soup, "Кухня/Супы", "Борщ", 35000, true), new(tea, "Напитки", "Чай", 10000, true)]));
        });
        foreach (var id in new[] { hot, bar })
            db.Devices.Add(new Device { Id = id, Name = "Принтер", Role = "kitchen", Host = "127.0.0.1", Port = ((IPEndPoint)printer.LocalEndpoint).Port });
        var order = Order(db, new SaleLine(soup, "Борщ", 35000, 2), new SaleLine(tea, "Чай", 10000, 1));
        // Every call passes the same tracked order, so the print marks written by one call
        // (KitchenPrintedUnix and the print ledger) are seen by the next.
        Task<ServicePrintResult> Print() => KitchenRouting.PrintAsync(db, order, new SimulatedReceiptPrinter(), "Ресторан", false, NullLogger.Instance, default);

        var first = await Print();
        Assert.True(first.Ok); Assert.Equal(["Горячий цех", "Бар"], first.Printed);
        Assert.Contains("2 шт · Борщ", first.Tickets[0]); Assert.Contains("ЗАКАЗ НА КУХНЮ · Бар", first.Tickets[1]);
        Assert.NotNull(order.KitchenPrintedUnix);
        var again = await Print();
        // A repeat with nothing new prints no tickets but still reports Ok, with a message
        // instead.
        Assert.Equal((true, 0, "Все блюда уже отправлены на кухню."), (again.Ok, again.Tickets.Length, again.Message));

        // Worked case: borscht goes from 2 to 3 and tea is dropped. The next print sends a
        // follow-up ticket to the hot place for the difference of 1, and a cancellation ticket to
        // the bar for -1 tea.
        order.LinesJson = JsonSerializer.Serialize(new[] { new SaleLine(soup, "Борщ", 35000, 3) });
        var change = await Print();
        Assert.Equal(2, change.Tickets.Length);
        Assert.Contains("ДОЗАКАЗ · Горячий цех", change.Tickets[0]); Assert.Contains("1 шт · Борщ", change.Tickets[0]);
        Assert.Contains("-1 шт · Чай", change.Tickets[1]); Assert.Contains("Отмена позиций", change.Tickets[1]);
        // The ledger is read back from the saved row without tracking. After the change it holds
        // only borscht, at quantity 3: the full amount sent, not the last delta.
        Assert.Equal(3, KitchenRouting.Ledger(db.Orders.AsNoTracking().Single().KitchenPrintJson).Single().Value.Quantity);
    }

    [Fact]
    public void PaymentProviders_lists_and_selects_types_and_refuses_a_disabled_card()
    {
        Guid card = Guid.NewGuid(), off = Guid.NewGuid();
        // Three types are stored under catalogue revision 3: cash, an enabled card at sort 1, and
        // a disabled card at sort 2.
        using var db = Db(s => { s.PaymentTypesRevision = 3; s.PaymentTypesJson = Types(new(PaymentTypes.CashId, "Наличные", "Cash", "cash"), new(card, "Карта", "Card", "simulator", Sort: 1), new(off, "Старый терминал", "Card", "simulator", Enabled: false, Sort: 2)); });
        var closed = new PaymentProviders(Config(), new SimulatedPaymentTerminal());
        // List gives two entries for three types, so the disabled type is left out. Without
        // CardPaymentsEnabled the card is listed but unavailable.
        Assert.Equal([true, false], closed.List(db).Select(x => x.Available));
        Assert.Throws<ArgumentException>(() => closed.Select(db, card, "Card", 3));
        var providers = new PaymentProviders(Config(("CardPaymentsEnabled", "true")), new SimulatedPaymentTerminal());
        Assert.Equal(["cash", "simulator"], providers.List(db).Where(x => x.Available).Select(x => x.Provider));
        var selected = providers.Select(db, card, "Card", 3);
        Assert.Equal(("simulator", "Карта", 3L), (selected.Terminal.Kind, selected.Snapshot.Name, selected.CatalogRevision));
        // Cash selects with no terminal attached.
        Assert.Null(providers.Select(db, PaymentTypes.CashId, "Cash", 3).Terminal);
        // A disabled type cannot be selected even when cards are enabled.
        Assert.Throws<ArgumentException>(() => providers.Select(db, off, "Card", 3));
        // Revision 2 against the stored 3 is refused, so a client holding an older catalogue
        // cannot pay.
        Assert.Throws<ArgumentException>(() => providers.Select(db, card, "Card", 2));
    }

    [Fact]
    public async Task FiscalReceipts_prepares_and_dispatches_a_paid_order_on_the_simulator()
    {
        using var db = Db();
        // The second line is weighted: price 12000 with WeightMinor 25, unit kg and BaseGrams 100.
        var order = Order(db, new SaleLine(Guid.NewGuid(), "Борщ", 35000, 2), new SaleLine(Guid.NewGuid(), "Салат", 12000, 1, WeightMinor: 25, Unit: "kg", BaseGrams: 100));
        var receipts = new FiscalReceipts(Config(), new SimulatedFiscalRegistrar("register", 0));
        // With no payment recorded yet, Enqueue refuses the prepared request.
        Assert.Throws<ArgumentException>(() => receipts.Enqueue(db, order, receipts.Prepare(db, order, "Анна")));
        Payments.Add(order, new PaymentPart("Cash", 60000, 60000)); Payments.Add(order, new PaymentPart("Card", 40000, 40000));
        var request = receipts.Prepare(db, order, "Анна");
        // Worked numbers: the weighted line becomes quantity 0.25 kg at 120000 per kg (12000 per
        // 100 g times 10), and its sum is 120000 × 0.25 = 30000.
        Assert.Equal((0.25m, 120000L, 30000L, "кг"), (request.Lines[1].Quantity, request.Lines[1].PriceMinor, request.Lines[1].SumMinor, request.Lines[1].MeasurementUnit));
        // The total is 100000: borscht 2 × 35000 = 70000 plus salad 30000. It is split as cash
        // 60000 and card 40000.
        Assert.Equal((new FiscalPayment(60000, 40000), 100000L), (request.Payment, request.TotalMinor));
        // DispatchAsync takes only the order id, so the queued receipt is saved before
        // dispatching.
        receipts.Enqueue(db, order, request); await db.SaveChangesAsync();
        await receipts.DispatchAsync(db, order.Id);
        var row = await db.FiscalReceipts.AsNoTracking().SingleAsync();
        // With SimulatedFiscalRegistrar the row ends in status Simulated and carries this till's
        // id from HubState.
        Assert.Equal(("Simulated", Till), (row.Status, row.TerminalId));
        Assert.Equal("Тестовый режим: АТОЛ не печатал фискальный чек.", JsonSerializer.SerializeToElement(FiscalReceipts.View(row)).GetProperty("message").GetString());
    }

    [Fact]
    public void TillReports_rows_of_a_paid_order()
    {
        // The modifier costs 3000 with 2 per portion, of which 1 is free. Over 2 portions that is
        // 4 pieces, 2 of them charged, so 6000.
        var sourCream = new SaleModifier(Guid.NewGuid(), Guid.NewGuid(), "Сметана", 3000, 2, Free: 1);
        var order = new LocalOrder { Id = Guid.NewGuid(), TotalMinor = 106000, LinesJson = JsonSerializer.Serialize(new[] {
            new SaleLine(Guid.NewGuid(), "Борщ", 35000, 2, Modifiers: [sourCream]), new SaleLine(Guid.NewGuid(), "Салат", 12000, 1, WeightMinor: 25, Unit: "kg", BaseGrams: 100) }) };
        Payments.Add(order, new PaymentPart("Card", 6000, 6000, "123")); Payments.Add(order, new PaymentPart("Cash", 100000, 120000));
        // Each recorded part becomes one row, keeping both amount and tendered; the card's 123 is
        // not part of the row.
        Assert.Equal([new(order.Id, "Card", 6000, 6000), new(order.Id, "Cash", 100000, 120000)], TillReports.PaymentRows(order));
        // The total 106000 breaks down as 70000 + 6000 + 30000. The weighted salad is reported as
        // 1 item of 250 g in kg.
        Assert.Equal([new("Борщ", "piece", 2, 0, 70000), new("Сметана", "piece", 4, 0, 6000), new("Салат", "kg", 1, 250, 30000)], TillReports.Lines(order));
        // An order with no recorded parts yields one row for its whole total, and here the method
        // Sbp comes out as Cash.
        Assert.Equal([new(order.Id, "Cash", 500, 500)], TillReports.PaymentRows(new LocalOrder { Id = order.Id, TotalMinor = 500, PaymentMethod = "Sbp" }));
    }

    [Fact]
    public void PluginRules_reads_a_manifest_and_refuses_a_bad_one()
    {
        // The folder is named after the manifest id acme.bonus, as Invalid requires.
        var folder = Directory.CreateDirectory(Path.Combine(dir, "acme.bonus")).FullName;
        void Manifest(string command, string api = "1") => File.WriteAllText(Path.Combine(folder, "plugin.json"),
            $$"""{"id":"acme.bonus","name":"Бонусы","version":"1.2","apiVersion":"{{api}}","kind":"loyalty","command":"{{command}}","events":["order.paid"]}""");
        Manifest("bin/run.sh");
        var manifest = PluginRules.Read(folder, out var error);
        // A valid manifest gives a null error and keeps kind and command as written.
        Assert.Equal((null, "loyalty", "bin/run.sh"), (error, manifest.Kind, manifest.Command));
        Manifest("../other/run.sh");
        // A command that climbs out of the folder with .. makes Read return null with an error.
        Assert.Null(PluginRules.Read(folder, out error)); Assert.Equal("Команда запуска должна лежать в папке плагина", error);
        Manifest("run.sh", "2");
        // An apiVersion other than 1 is refused.
        Assert.Null(PluginRules.Read(folder, out error)); Assert.StartsWith("Плагин написан для API 2", error);
        // Invalid reuses the manifest read earlier and checks its id against the folder name, here
        // other.
        Assert.Equal("Папка плагина должна называться так же, как его id: acme.bonus", PluginRules.Invalid(manifest, Path.Combine(dir, "other")));
    }

    [Fact]
    public void HubErrors_replies_with_its_code_and_logs_the_reference()
    {
        // The assignment's value is kept as the folder in which to look for the log file.
        var logs = HubErrors.DirectoryPath = Path.Combine(dir, "logs");
        // The context's TraceIdentifier becomes the reference both in the reply body and in the
        // log line, which ties a shown error to its log entry.
        var reply = HubErrors.Reply(new DefaultHttpContext { TraceIdentifier = "trace-42" }, 409, "SHIFT_CLOSED", "Смена закрыта", "Откройте смену");
        Assert.Equal(409, ((IStatusCodeHttpResult)reply).StatusCode);
        var body = JsonSerializer.SerializeToElement(((IValueHttpResult)reply).Value);
        Assert.Equal(("SHIFT_CLOSED", "trace-42", "Откройте смену"), (body.GetProperty("code").GetString(), body.GetProperty("reference").GetString(), body.GetProperty("action").GetString()));
        // Exactly one hub-*.jsonl file is expected in the log folder.
        var logged = File.ReadAllText(Directory.GetFiles(logs, "hub-*.jsonl").Single());
        Assert.Contains("\"code\":\"SHIFT_CLOSED\",\"reference\":\"trace-42\"", logged);
    }

    [Fact]
    public async Task SberUpos_pays_through_the_bank_program_and_declines_over_the_card_balance()
    {
        // The SBRF folder serves as both the device host and SberUpos:Root.
        var root = Directory.CreateDirectory(Path.Combine(dir, "SBRF")).FullName;
        var program = Path.Combine(root, "sb_pilot.exe");
        // The program comes from stubs/SberUpos and is saved under the .exe name.
        File.Copy(Path.Combine(Repo(), "stubs", "SberUpos", "sb_pilot"), program);
        // On other systems the copied file needs its execute bit set before it can be run.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Deleting this file further down makes List report a reason that names the missing
        // pinpad.ini.
        File.WriteAllText(Path.Combine(root, "pinpad.ini"), "[PINPAD]\nComPort=3 ; USB\n");
        // Per the test name, 100000 is the card balance. The first purchase of 60000 is approved,
        // and the second 60000 exceeds the 40000 left and is declined with 4451.
        File.WriteAllText(Path.Combine(root, "standin-card.txt"), "100000");
        Guid device = Guid.NewGuid(), type = Guid.NewGuid();
        using var db = Db(s => s.PaymentTypesJson = Types(new PaymentTypeDefinition(type, "Сбер", "Card", "sber-upos", device)));
        db.Devices.Add(new Device { Id = device, Name = "Пин-пад", Kind = "card-terminal", Role = "payments", Transport = "windows", Host = root, ModelCode = "sber-upos" });
        db.SaveChanges();
        var providers = new PaymentProviders(Config(("CardPaymentsEnabled", "true"), ("SberUpos:Enabled", "true"), ("SberUpos:Root", root)), new SimulatedPaymentTerminal());
        var terminal = providers.Select(db, type, "Card", 0).Terminal;

        var paid = await terminal.PurchaseAsync(new(Guid.NewGuid(), 60000, "RUB", null), default);
        // A 60000 minor-unit purchase shows on the slip as 600.00. The auth code is 6 characters
        // and the RRN is 12 digits.
        Assert.Equal((PaymentOutcome.Approved, "0", 6), (paid.Outcome, paid.Code, paid.AuthCode!.Length));
        Assert.Matches("^[0-9]{12}$", paid.Rrn); Assert.Contains("Сумма: 600.00 руб.", paid.Slip);
        var declined = await terminal.PurchaseAsync(new(Guid.NewGuid(), 60000, "RUB", null), default);
        Assert.Equal((PaymentOutcome.Declined, "4451", null), (declined.Outcome, declined.Code, declined.Rrn));
        Assert.Contains("Недостаточно средств", declined.Slip);

        File.Delete(Path.Combine(root, "pinpad.ini"));
        Assert.Contains("нет pinpad.ini", providers.List(db).Single().Reason);
        // Tying the device to another terminal id makes the type unavailable on this till, with a
        // different reason.
        db.Devices.Single().TerminalId = Guid.NewGuid(); db.SaveChanges();
        Assert.Equal("Терминал для этого типа оплаты недоступен на этой кассе.", providers.List(db).Single().Reason);
    }

    /// <summary>
    /// Resolves the folder two levels above this source file through the compile-time caller path.
    /// </summary>
    static string Repo([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
}
