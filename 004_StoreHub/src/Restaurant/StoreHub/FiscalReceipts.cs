/*
 * Turns a paid local order into a fiscal receipt and drives it through the registrar. Prepare
 * checks configuration and totals and builds the request, Enqueue adds it as a receipt row,
 * DispatchAsync sends it and stores the outcome, View shapes a row for display, and RecoverAsync
 * resolves interrupted attempts. Rows move from Queued through Processing to Registered,
 * Simulated, Rejected or Unknown. An unresolved Processing or Unknown row for a real adapter and
 * target blocks both Prepare and DispatchAsync on that target.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Restaurant.Devices;
using Restaurant.Domain;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

public sealed class FiscalReceipts(IConfiguration configuration, IFiscalRegistrar registrar)
{
    /// <summary>
    /// Outside simulator mode a payment must cover the whole remaining amount: amount 500 against
    /// remaining 800 throws, while simulator mode lets partial amounts pass.
    /// </summary>
    public void CheckCashAmount(long amount, long remaining)
    {
        if (FiscalSetup.Mode(configuration) != "simulator" && amount < remaining)
            throw new ArgumentException("Для выдачи чека АТОЛ оплатите оставшуюся сумму полностью. Частичная оплата пока отключена.");
    }

    /// <summary>
    /// Builds the sale request from the order's stored lines and payments, reading but not changing
    /// the database. It throws ArgumentException when a real registrar is blocked or unconfigured,
    /// a line's tax code is unsupported, or the stored lines no longer sum to TotalMinor.
    /// </summary>
    public FiscalRequest Prepare(HubDb db, LocalOrder order, string cashier)
    {
        var real = FiscalSetup.Mode(configuration) != "simulator";
        var target = FiscalSetup.Target(configuration, db);
        // A receipt whose outcome is unconfirmed may already be on the device, so issuing another
        // on the same target could register the sale twice.
        if (real && db.FiscalReceipts.Any(x => x.TenantId == order.TenantId && x.BranchId == order.BranchId &&
                                               x.Adapter == "atol-dto10" && x.Target == target &&
                                               (x.Status == "Unknown" || x.Status == "Processing")))
            throw new ArgumentException("Есть чек без подтверждения от АТОЛ. Проверьте его на кассе с администратором; повторная выдача заблокирована.");
        var tax = TaxSystem.Osn;
        var vat = VatRate.None;
        // Real mode needs both settings to parse to defined enum values; Enum.IsDefined rejects
        // numeric strings that parse but name no member. Simulator mode keeps the Osn and None
        // defaults.
        if (real && (!Enum.TryParse(configuration["Atol:TaxSystem"], false, out tax) || !Enum.IsDefined(tax) ||
                     !Enum.TryParse(configuration["Atol:VatRate"], false, out vat) || !Enum.IsDefined(vat)))
            throw new ArgumentException("Администратор должен задать систему налогообложения и НДС для АТОЛ. Программа не выбирает их за ресторан.");
        var lines = JsonSerializer.Deserialize<SaleLine[]>(order.LinesJson) ?? [];
        if (Money.Total(lines) != order.TotalMinor)
            throw new ArgumentException("Сумма заказа изменилась. Обновите заказ перед оплатой.");
        var fiscalLines = lines.SelectMany(l =>
        {
            // Weighed lines report weight as quantity: WeightMinor 250 with unit kg gives 2.5, and
            // 1500 with another weighed unit gives 1.5. The price is scaled by the same factor
            // before dividing by Money.Base, and checked makes an overflowing product throw
            // instead of wrapping.
            var weighed = Money.Weighed(l.Unit) && l.WeightMinor is > 0;
            var quantity = weighed ? (decimal)l.WeightMinor!.Value / (l.Unit == "kg" ? 100m : 1000m) : l.Quantity;
            var price = weighed ? checked(l.PriceMinor * (l.Unit == "kg" ? 100 : 1000)) / Money.Base(l) : l.PriceMinor;
            if (real && l.TaxCode != "DEMO_NO_TAX")
                throw new ArgumentException("Ставка НДС позиции ещё не поддерживается этим подключением АТОЛ.");
            var portions = Money.Portions(l);
            // Only charged modifiers beyond their free allowance become their own lines,
            // multiplied by the dish portions: Quantity 3, Free 1, portions 2 and price 50 give
            // quantity 4 and sum 200.
            var modifierLines = (l.Modifiers ?? []).Where(m => m.PriceMinor > 0 && m.Quantity > m.Free)
                .Select(m => new FiscalLine(m.Name, (m.Quantity - m.Free) * portions, m.PriceMinor,
                    checked(m.PriceMinor * (m.Quantity - m.Free) * portions), vat, "шт"));
            return new[] { new FiscalLine(l.Name, quantity, price, Money.DishLine(l), vat, weighed ? "кг" : "шт") }
                .Concat(modifierLines);
        }).ToArray();
        // Cash and card are summed separately; payments with any other method count toward
        // neither.
        var payments = Payments.Read(order);
        return new FiscalRequest(
            order.Id,
            FiscalOperation.Sale,
            fiscalLines,
            new FiscalPayment(payments.Where(x => x.Method == "Cash").Sum(x => x.AmountMinor),
                payments.Where(x => x.Method == "Card").Sum(x => x.AmountMinor)),
            order.TotalMinor,
            tax,
            cashier,
            configuration["Atol:CashierInn"]);
    }

    /// <summary>
    /// Only adds the row to the context, so it is stored when the caller saves. A second call for
    /// the same order does nothing, so a retry cannot queue two receipts. The recorded registrar
    /// kind and target must still match when DispatchAsync runs.
    /// </summary>
    public void Enqueue(HubDb db, LocalOrder order, FiscalRequest request)
    {
        if (db.FiscalReceipts.Any(x => x.OrderId == order.Id)) return;
        if (request.Payment.CashMinor + request.Payment.CashlessMinor != request.TotalMinor)
            throw new ArgumentException("Чек нельзя выдать до полной оплаты заказа.");
        db.FiscalReceipts.Add(new LocalFiscalReceipt
        {
            Id = request.ReceiptId, OrderId = order.Id, TenantId = order.TenantId, BranchId = order.BranchId,
            TerminalId = TerminalDeviceScope.Current(db),
            Adapter = registrar.Kind, Target = FiscalSetup.Target(configuration, db),
            RequestJson = JsonSerializer.Serialize(request),
            CreatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
    }

    /// <summary>
    /// Sends one queued receipt for this terminal's tenant and branch and records the result. Rows
    /// in another status, on another terminal, or made for a different registrar kind or target are
    /// left as they are.
    /// </summary>
    public async Task DispatchAsync(HubDb db, Guid orderId)
    {
        var state = await db.State.AsNoTracking().SingleAsync();
        var row = await db.FiscalReceipts.SingleOrDefaultAsync(x => x.OrderId == orderId && x.TenantId == state.TenantId && x.BranchId == state.BranchId);
        if (row?.Status != "Queued" || row.TerminalId != state.TerminalId) return;
        var real = row.Adapter != "simulator";
        // A real target takes one unconfirmed receipt at a time, so this row waits while another
        // is Processing or Unknown.
        if (real && await db.FiscalReceipts.AnyAsync(x => x.Id != row.Id && x.TenantId == state.TenantId && x.BranchId == state.BranchId &&
                                                          x.Adapter == row.Adapter && x.Target == row.Target &&
                                                          (x.Status == "Processing" || x.Status == "Unknown")))
            return;
        if (row.Adapter != registrar.Kind || row.Target != FiscalSetup.Target(configuration, db)) return;
        // Processing is saved before the device call, so a crash mid-call leaves a Processing row
        // that RecoverAsync marks Unknown instead of a Queued row that would be sent again.
        row.Status = "Processing";
        row.AttemptedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await db.SaveChangesAsync(CancellationToken.None);
        FiscalResult result;
        try
        {
            result = await registrar.RegisterAsync(
                JsonSerializer.Deserialize<FiscalRequest>(row.RequestJson)!,
                CancellationToken.None);
        }
        catch (Exception)
        {
            // An exception proves nothing either way, so it counts as an unknown outcome, never as
            // a rejection.
            result = new FiscalResult(FiscalOutcome.Unknown, "no-answer", null, null, null, null, null, null, 0, "",
                "Ответ АТОЛ не подтверждён. Проверьте чек на устройстве; не выдавайте его повторно.");
        }
        // Success alone is not enough: without a positive document number, a drive number and a
        // fiscal sign the row ends Unknown and keeps blocking its target.
        var definitelyRegistered = result.Outcome == FiscalOutcome.Success &&
                                   result.FiscalDocumentNumber is > 0 &&
                                   !string.IsNullOrWhiteSpace(result.FiscalDriveNumber) &&
                                   !string.IsNullOrWhiteSpace(result.FiscalSign);
        row.Status = result.Outcome == FiscalOutcome.Rejected ? "Rejected" :
            definitelyRegistered ? row.Adapter == "simulator" ? "Simulated" : "Registered" : "Unknown";
        row.ResultJson = JsonSerializer.Serialize(result);
        row.CompletedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await db.SaveChangesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Returns null for a missing row; otherwise an anonymous object whose message depends on
    /// status, with Processing, Unknown and any other status falling to the default warning. Result
    /// fields are null while no result is stored.
    /// </summary>
    public static object? View(LocalFiscalReceipt? row)
    {
        if (row is null) return null;
        var result = row.ResultJson is null ? null : JsonSerializer.Deserialize<FiscalResult>(row.ResultJson);
        var message = row.Status switch
        {
            "Registered" => result?.PaperPrinted == true ? "АТОЛ подтвердил чек и печать." :
                "Чек зарегистрирован. Печать бумаги не подтверждена; не выдавайте новый чек.",
            "Simulated" => "Тестовый режим: АТОЛ не печатал фискальный чек.",
            "Queued" => "Продажа сохранена. Чек ожидает выдачи на АТОЛ.",
            "Rejected" => "Продажа сохранена, но АТОЛ не выдал чек. Обратитесь к администратору.",
            _ => "Продажа сохранена. Ответ АТОЛ не подтверждён; проверьте чек на устройстве. Не повторяйте оплату."
        };
        return new { row.Id, row.Status, row.Adapter, message, result?.FiscalDocumentNumber,
            result?.FiscalSign, result?.FiscalDriveNumber, result?.PaperPrinted,
            result?.Error };
    }

    /// <summary>
    /// An interrupted attempt may or may not have reached the device, so this terminal's Processing
    /// rows become Unknown and keep blocking their target.
    /// </summary>
    public static async Task RecoverAsync(HubDb db)
    {
        var state = await db.State.AsNoTracking().SingleAsync();
        foreach (var row in await db.FiscalReceipts.Where(x =>
                     x.TenantId == state.TenantId && x.BranchId == state.BranchId &&
                     x.TerminalId == state.TerminalId && x.Status == "Processing").ToListAsync())
            row.Status = "Unknown";
        await db.SaveChangesAsync();
    }
}
