/*
 * Tests device pieces without the hub. It covers ESC/POS rendering and code-page sheets, the TCP
 * printer, the simulated fiscal registrar and card terminal, the terminal discovery rules for
 * ports and ini files, and the ATOL registrar over FakeAtolDriver. Sale builds the fiscal request
 * the registrar tests share: two borsch at 35000 for 70000, split between cash and card, with an
 * optional simulator scenario.
 */
using System.Net;
using System.Net.Sockets;
using Restaurant.Devices;
using StoreHub.Stubs;

namespace StoreHub.Tests;

public class DevicesTests
{
    /// <summary>
    /// Defaults to all 70000 by card. Passing cash and card changes the split but not the 70000
    /// total.
    /// </summary>
    static FiscalRequest Sale(Guid id, string? scenario = null, long cash = 0, long card = 70000) => new(id, FiscalOperation.Sale,
        [new("Борщ", 2m, 35000, 70000, VatRate.Vat20)], new FiscalPayment(cash, card), 70000, TaxSystem.UsnIncome, "Иванова", null, SimulatorScenario: scenario);

    /// <summary>
    /// Compares the needle against each start offset from 0 to hay.Length - needle.Length.
    /// </summary>
    static bool Contains(byte[] hay, byte[] needle) => Enumerable.Range(0, hay.Length - needle.Length + 1).Any(i => hay.AsSpan(i, needle.Length).SequenceEqual(needle));

    [Fact]
    public void EscPos_renders_receipt_in_the_chosen_code_page()
    {
        var bytes = EscPos.Render("Чек", "Итого 350 ₽ — спасибо", "cp866", 32);
        // Every render starts with ESC @ and then ESC t with page 17 for cp866.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 17 }, bytes[..5]);
        // Characters outside the code page are replaced: "₽" becomes "р." and the long dash
        // becomes "-".
        Assert.True(Contains(bytes, EscPos.EncodingFor("cp866").GetBytes("Итого 350 р. - спасибо\n")));
        // The job ends with the four cut bytes.
        Assert.Equal(EscPos.Cut, bytes[^4..]);
        // "@6" after a code page name sets page 6 explicitly.
        Assert.Equal(new byte[] { 0x1B, 0x74, 6 }, EscPos.Render("Чек", "x", "CP1251@6", 48)[2..5]);
        // A page number can also come from a printer profile.
        Assert.Equal(6, EscPos.PageNumber("windows-1251", "atol-rp-326-use"));
        // Here the number after "@" does not give the page directly: "cp1251@300" yields 46.
        Assert.Equal(46, EscPos.PageNumber("cp1251@300"));
    }

    [Fact]
    public void EscPos_code_page_sheet_switches_page_before_every_row()
    {
        // Asks for pages 5 to 7.
        var sheet = EscPos.CodePageSheet("Кухня XP-80", 5, 7);
        Assert.True(Contains(sheet, "Printer:  XP-80\n"u8.ToArray()));
        // Each row first switches to its page, then prints two spaces and the page number.
        foreach (var page in new byte[] { 5, 6, 7 }) Assert.True(Contains(sheet, [0x1B, 0x74, page, .. "  "u8.ToArray(), (byte)('0' + page), (byte)':']));
        // No row for page 8, so the last page is included and nothing past it.
        Assert.False(Contains(sheet, [0x1B, 0x74, 8]));
        // The sheet returns to page 0 before the separator line.
        Assert.True(Contains(sheet, [0x1B, 0x74, 0, .. "---"u8.ToArray()]));
    }

    [Fact]
    public async Task EscPosReceiptPrinter_sends_rendered_job_over_tcp_and_reports_failure()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var buffer = new MemoryStream();
            await client.GetStream().CopyToAsync(buffer);
            return buffer.ToArray();
        });
        var target = new PrinterTarget("network", "127.0.0.1", port, "cp866", 32);
        Assert.True(await new EscPosReceiptPrinter(() => target).PrintAsync(new PrintJob("Кухня", "Борщ x2"), CancellationToken.None));
        // The bytes sent over TCP are exactly what EscPos.Render produces for the same target.
        Assert.Equal(EscPos.Render("Кухня", "Борщ x2", "cp866", 32), await received);
        listener.Stop();

        var errors = new List<string>();
        // With the listener stopped, printing returns false and reports one error through the
        // callback.
        Assert.False(await new EscPosReceiptPrinter(() => target, errors.Add).PrintAsync(new PrintJob("Кухня", "x"), CancellationToken.None));
        Assert.Single(errors);
        // A null target fails without connecting, and its error is "Принтер не настроен".
        Assert.False(await new EscPosReceiptPrinter(() => null!, errors.Add).PrintAsync(new PrintJob("Кухня", "x"), CancellationToken.None));
        Assert.Equal("Принтер не настроен", errors[1]);
    }

    [Fact]
    public async Task SimulatedRegistrar_opens_shift_and_registers_receipt_once()
    {
        // Latency 0 keeps the simulated delays out of the test.
        var kkt = new SimulatedFiscalRegistrar(latencyMs: 0);
        var open = await kkt.OpenShiftAsync("Иванова", CancellationToken.None);
        Assert.Equal((FiscalOutcome.Success, 1L), (open.Outcome, open.ShiftNumber));
        Assert.True((await kkt.StatusAsync(CancellationToken.None)).ShiftOpen);

        var id = Guid.NewGuid();
        var first = await kkt.RegisterAsync(Sale(id), CancellationToken.None);
        // The sale is fiscal document 2 and receipt 1, after the shift opening.
        Assert.Equal((FiscalOutcome.Success, 2L, 1L), (first.Outcome, first.FiscalDocumentNumber, first.ReceiptNumber));
        // Registering the same id again returns the same result object, and LookupAsync finds it
        // too.
        Assert.Same(first, await kkt.RegisterAsync(Sale(id), CancellationToken.None));
        Assert.Same(first, await kkt.LookupAsync(id, CancellationToken.None));

        var rejected = await kkt.RegisterAsync(Sale(Guid.NewGuid(), "reject"), CancellationToken.None);
        // The "reject" scenario gives Rejected with code 137.
        Assert.Equal((FiscalOutcome.Rejected, "137"), (rejected.Outcome, rejected.Code));
        // " Unknown " still selects the unknown outcome despite the spaces and capital letter.
        Assert.Equal(FiscalOutcome.Unknown, (await kkt.RegisterAsync(Sale(Guid.NewGuid(), " Unknown "), CancellationToken.None)).Outcome);
        // Closing is document 3, so the rejected and unknown receipts took no document numbers.
        Assert.Equal(3L, (await kkt.CloseShiftAsync("Иванова", CancellationToken.None)).FiscalDocumentNumber);
        Assert.False((await kkt.StatusAsync(CancellationToken.None)).ShiftOpen);
    }

    [Theory]
    [InlineData("approve", PaymentOutcome.Approved, "000")]
    [InlineData("DECLINE", PaymentOutcome.Declined, "116")]
    [InlineData("unknown", PaymentOutcome.Unknown, "992")]
    [InlineData(null, PaymentOutcome.Approved, "000")]
    public async Task SimulatedTerminal_scenarios(string? scenario, PaymentOutcome outcome, string code)
    {
        // 12345 in minor units must show on the slip as 123.45.
        var result = await new SimulatedPaymentTerminal(latencyMs: 0).PurchaseAsync(new(Guid.NewGuid(), 12345, "RUB", scenario), CancellationToken.None);
        Assert.Equal((outcome, code), (result.Outcome, result.Code));
        // An RRN of 12 characters and an auth code of 6 appear only when the payment is approved.
        Assert.Equal(outcome == PaymentOutcome.Approved, result.Rrn is { Length: 12 } && result.AuthCode is { Length: 6 });
        Assert.Contains("СУММА: 123.45 RUB", result.Slip);
    }

    [Fact]
    public void DiscoveryRules_recognise_port_read_ini_and_rewrite_com_port()
    {
        // A port can be recognized by its name alone or by a vendor id, and a generic name gives
        // null.
        Assert.Equal("kozen", TerminalDiscoveryRules.Recognize(null, "MediaTek USB Port")?.Family);
        Assert.Equal("ingenico", TerminalDiscoveryRules.Recognize("0b00", "USB Serial")?.Family);
        Assert.Null(TerminalDiscoveryRules.Recognize(null, "Communications Port"));

        // The commented line is skipped, keys match regardless of case, the first active ComPort
        // wins, the value loses its trailing comment, and keys outside PinpadKeys are dropped.
        var ini = TerminalDiscoveryRules.ReadIni("[Main]\r\n; ComPort=1\r\ncomport = 3 ; usb\r\nComPort=5\r\nSpeed=115200\r\nOther=1", TerminalDiscoveryRules.PinpadKeys);
        Assert.Equal(new Dictionary<string, string> { ["ComPort"] = "3", ["Speed"] = "115200" }, ini);

        // Only the first active ComPort line changes, keeping its spacing and comment. "com07"
        // becomes a bare 7 because the file used a bare number.
        Assert.Equal("x\r\n ComPort = 7 ; usb\r\nComPort=5", TerminalDiscoveryRules.ReplaceComPort("x\r\n ComPort = 3 ; usb\r\nComPort=5", "com07"));
        Assert.Equal("ComPort=COM7", TerminalDiscoveryRules.ReplaceComPort("ComPort=COM3", "7"));
        // Null when there is no active ComPort line, or when the port is COM0.
        Assert.Null(TerminalDiscoveryRules.ReplaceComPort(";ComPort=3", "7"));
        Assert.Null(TerminalDiscoveryRules.ReplaceComPort("ComPort=3", "COM0"));

        var sber = new BankSoftware("sber-upos", "Сбер UPOS", @"C:\SBRF", "1", "nt32", @"C:\SBRF\pinpad.ini", new Dictionary<string, string>(), "COM3", null!);
        // The bank software is set to COM3, while the Ingenico terminal sits on COM4.
        var findings = TerminalDiscoveryRules.Findings(true, [new("COM4", "Ingenico USB", "0B00", "ingenico", "Ingenico")], [sber], @"C:\SBRF\", true);
        var fix = Assert.Single(findings, f => f.FixPort != null);
        // The warning carries the folder without its trailing backslash and the port to switch to.
        Assert.Equal(("warn", @"C:\SBRF", "COM4"), (fix.Level, fix.FixFolder, fix.FixPort));
        // With nothing found, there is a single info finding.
        Assert.Equal("info", Assert.Single(TerminalDiscoveryRules.Findings(false, [], [], null, false)).Level);
    }

    [Fact]
    public async Task AtolRegistrar_registers_sale_through_the_driver()
    {
        var driver = new FakeAtolDriver();
        var kkt = new AtolDto10FiscalRegistrar(new AtolDto10Options("AddIn.Fptr10", "COM5", null, null, 70), () => driver);

        var refused = await kkt.RegisterAsync(Sale(Guid.NewGuid()), CancellationToken.None);
        // A sale before the shift is opened comes back Unknown with 992, not Rejected.
        Assert.Equal((FiscalOutcome.Unknown, "992"), (refused.Outcome, refused.Code));
        Assert.Contains("Смена закрыта", refused.Error);
        // The port from the options has already reached the driver's ComFile setting.
        Assert.Equal("COM5", driver.Settings["ComFile"]);

        Assert.Equal(FiscalOutcome.Success, (await kkt.OpenShiftAsync("Иванова", CancellationToken.None)).Outcome);
        // Opening an already open shift still succeeds.
        Assert.Equal(FiscalOutcome.Success, (await kkt.OpenShiftAsync("Иванова", CancellationToken.None)).Outcome);
        var status = await kkt.StatusAsync(CancellationToken.None);
        Assert.Equal((true, true, 1L), (status.Ready, status.ShiftOpen, status.ShiftNumber));

        var sale = await kkt.RegisterAsync(Sale(Guid.NewGuid(), cash: 20000, card: 50000), CancellationToken.None);
        // 20000 cash plus 50000 card covers the 70000 total. The sale is document 2 in shift 1 and
        // is printed on paper.
        Assert.Equal((FiscalOutcome.Success, 2L, driver.FnSerial, 1L, 1L, true), (sale.Outcome, sale.FiscalDocumentNumber, sale.FiscalDriveNumber, sale.ShiftNumber, sale.ReceiptNumber, sale.PaperPrinted));
        Assert.False(string.IsNullOrEmpty(sale.FiscalSign));
        Assert.Contains("ИТОГО: 700.00 RUB", sale.Slip);
        // The printed line shows 2 x 350 = 700 in whole rubles.
        Assert.Contains("Борщ\n  2 x 350 = 700", driver.Paper[^1]);

        Assert.Null(await kkt.PrintNonFiscalAsync("Кухня\n\nБорщ x2", CancellationToken.None));
        // Non-fiscal text goes out with its empty line replaced by a single space, and null is
        // returned.
        Assert.Equal("Кухня\n \nБорщ x2", driver.Paper[^1]);
        Assert.Equal(FiscalOutcome.Success, (await kkt.CloseShiftAsync("Иванова", CancellationToken.None)).Outcome);
        Assert.False((await kkt.StatusAsync(CancellationToken.None)).ShiftOpen);

        await kkt.OpenShiftAsync("Иванова", CancellationToken.None);
        var underpaid = await kkt.RegisterAsync(Sale(Guid.NewGuid(), cash: 100, card: 0), CancellationToken.None);
        Assert.Equal(FiscalOutcome.Unknown, underpaid.Outcome);
        // 100 paid against a 70000 total comes back Unknown with "Недостаточно оплаты".
        Assert.Contains("Недостаточно оплаты", underpaid.Error);
    }
}
