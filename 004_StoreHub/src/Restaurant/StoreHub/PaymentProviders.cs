/*
 * Decides which configured payment types this till can offer and builds the terminal for the
 * chosen one. List and Select both read the single state row's payment-type JSON and map provider
 * "current" to the injected terminal's kind. Each then runs Check, which returns a user-facing
 * refusal message, or null when the type is usable. Select also compares the caller's revision of
 * the type list so a stale choice is refused, then picks a terminal by provider.
 */
using Microsoft.EntityFrameworkCore;
using Restaurant.Devices;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using System.Text.Json;

namespace Restaurant.StoreHub;

public sealed class PaymentProviders(IConfiguration configuration, IPaymentTerminal legacy)
{
    public bool CardsEnabled => configuration.GetValue("CardPaymentsEnabled", false);

    /// <summary>
    /// A null id gives false without reading state; otherwise the id must match an enabled Card
    /// type whose provider is "external".
    /// </summary>
    public bool External(HubDb db, Guid? id) =>
        id.HasValue && PaymentTypes.Read(db.State.AsNoTracking().Single().PaymentTypesJson)
            .Any(x => x.Id == id && x.Enabled && x.Method == "Card" && x.Provider == "external");

    public List<AvailablePaymentType> List(HubDb db)
    {
        var state = db.State.AsNoTracking().Single();
        // Disabled types are dropped, but unusable ones stay in the list with Check's reason, so
        // the caller can show why they are unavailable.
        return PaymentTypes.Read(state.PaymentTypesJson).Where(x => x.Enabled).OrderBy(x => x.Sort)
            .Select(t =>
            {
                var provider = t.Provider == "current"
                    ? legacy.Kind
                    : t.Provider;
                var reason = Check(db, t, provider);
                return new AvailablePaymentType(t, provider, reason is null, reason);
            }).ToList();
    }

    public SelectedPayment Select(HubDb db, Guid? id, string method, long? expectedRevision)
    {
        var state = db.State.AsNoTracking().Single();
        // A call without an id is accepted only while the revision is still 0. With an id, the
        // revision must match exactly, so a null expectedRevision always fails.
        if (!id.HasValue && state.PaymentTypesRevision > 0)
            throw new ArgumentException("Обновите кассу и выберите тип оплаты.");
        if (id.HasValue && expectedRevision != state.PaymentTypesRevision)
            throw new ArgumentException("Типы оплат изменились. Обновите заказ и заново выберите способ оплаты.");
        // With no id, falls back to the built-in CashId or CardId chosen by method.
        // SingleOrDefault throws if more than one entry matches.
        var type = PaymentTypes.Read(state.PaymentTypesJson)
            .SingleOrDefault(x => x.Id == (id ?? (method == "Cash" ? PaymentTypes.CashId : PaymentTypes.CardId))
                && x.Enabled && x.Method == method)
            ?? throw new ArgumentException("Этот тип оплаты отключён или не подходит для выбранного способа.");
        var provider = type.Provider == "current"
            ? legacy.Kind
            : type.Provider;
        var error = Check(db, type, provider);
        if (error is not null) throw new ArgumentException(error);
        // A simulator reached through "current" reuses the injected terminal, while an explicit
        // simulator type gets a new one with its scenario taken from configuration. A sber-upos
        // provider only passes Check with a device present, so the null-forgiving Device call has
        // a device here.
        IPaymentTerminal? terminal = provider switch
        {
            "cash" => null,
            "simulator" => type.Provider == "current"
                ? legacy : new SimulatedPaymentTerminal(configuration["TerminalScenario"] ?? "approve", 400),
            "arcus2" => legacy,
            "external" => new ExternalCardTerminal(),
            "sber-upos" => new SberUposPaymentTerminal(UposOptions(Device(db, type)!.Host)),
            _ => throw new ArgumentException("Провайдер оплаты не подключён.")
        };
        // The snapshot is kept only for an explicit id, but the revision is returned in both
        // cases.
        return new SelectedPayment(id is null ? null :
                new PaymentTypeSnapshot(type.Id, type.Name, provider, type.DeviceId),
            state.PaymentTypesRevision, terminal);
    }

    private SberUposOptions UposOptions(string? root) => new(root,
        configuration.GetValue("SberUpos:Enabled", false),
        configuration.GetValue("SberUpos:TimeoutSeconds", 90), null);

    private Device? Device(HubDb db, PaymentTypeDefinition t) =>
        t.DeviceId is null ? null
        : db.Devices.AsNoTracking().SingleOrDefault(x => x.Id == t.DeviceId
            && x.Enabled && x.Kind == "card-terminal" && x.Role == "payments");

    private string? Check(HubDb db, PaymentTypeDefinition type, string provider)
    {
        // Card types need CardPaymentsEnabled unless their provider is external.
        if (type.Method == "Card" && !CardsEnabled
            && provider != "external")
            return "Оплата через банковский терминал пока отключена. Выберите наличные.";
        if (!PaymentTypes.Valid(type)) return "Настройка типа оплаты повреждена. Обратитесь к администратору.";
        if (type.DeviceId is not null)
        {
            var device = Device(db, type);
            if (device is null || !TerminalDeviceScope.Visible(device, TerminalDeviceScope.Current(db)))
                return "Терминал для этого типа оплаты недоступен на этой кассе.";
            // sber-upos needs a device with model "sber-upos"; any other provider with a device
            // needs "sber-arcus2".
            if (device.ModelCode != (provider == "sber-upos"
                ? "sber-upos" : "sber-arcus2"))
                return "Оборудование не соответствует провайдеру оплаты.";
            if (provider == "sber-upos")
            {
                var current = configuration["SberUpos:Root"];
                // Trailing slashes are trimmed and case is ignored, so "C:\Arcus2\" matches
                // "c:\arcus2".
                if (string.IsNullOrWhiteSpace(current) ||
                    !string.Equals(device.Host.TrimEnd('\\', '/'), current.TrimEnd('\\', '/'),
                        StringComparison.OrdinalIgnoreCase))
                    return "Папка Сбер UPOS не подтверждена в настройке этого компьютера.";
                // Returns here, so the provider list at the end is never reached; a null from
                // Readiness means the type is usable.
                return new SberUposPaymentTerminal(UposOptions(device.Host)).Readiness();
            }
            var currentRoot = configuration["Arcus2:Root"] ?? @"C:\Arcus2";
            if (!string.Equals(device.Host.TrimEnd('\\', '/'), currentRoot.TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
                return "Папка Arcus 2 не совпадает с настройкой этой кассы.";
        }
        // Arcus 2 needs the injected terminal to be arcus2, Windows, and the executable present. A
        // relative executable path is resolved under the root.
        if (provider == "arcus2")
        {
            if (legacy.Kind != "arcus2") return "Arcus 2 не включён на этой кассе.";
            if (!OperatingSystem.IsWindows()) return "Банковский терминал работает только на Windows.";
            var root = configuration["Arcus2:Root"] ?? @"C:\Arcus2";
            var exe = configuration["Arcus2:Executable"] ?? "CommandLineTool.exe";
            if (!File.Exists(Path.IsPathRooted(exe) ? exe : Path.Combine(root, exe)))
                return "Установите программу банковского терминала на этой кассе.";
        }
        // sber-upos without a device, and any unknown provider, end here with an error.
        return provider is "cash" or "simulator" or "arcus2" or "external" ? null
            : "Провайдер оплаты не подключён.";
    }
}
