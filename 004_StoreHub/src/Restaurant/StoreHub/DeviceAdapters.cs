using Restaurant.Devices;

namespace Restaurant.StoreHub;

/// <summary>The card terminal this till is configured for.</summary>
public static class DeviceAdapters
{
    // Банковский терминал: по умолчанию — симулятор; Arcus2 включается ключами CardPaymentsEnabled и PaymentTerminalMode.
    public static IPaymentTerminal Payment(IConfiguration config) => config.GetValue<bool>("CardPaymentsEnabled", false)
        ? (config["PaymentTerminalMode"] ?? "simulator").Trim().ToLowerInvariant() switch
        {
            "arcus2" => new Restaurant.Devices.Arcus2PaymentTerminal(new(
                config["Arcus2:Root"] ?? @"C:\Arcus2",
                config["Arcus2:Executable"] ?? "CommandLineTool.exe",
                config["Arcus2:ArgumentsTemplate"] ?? "{operation} {amountMinor}",
                config["Arcus2:OutputFile"] ?? "output_ex.dat",
                config["Arcus2:SlipFile"] ?? "chek.out",
                config.GetValue("Arcus2:TimeoutSeconds", 70),
                config["Arcus2:Encoding"] ?? "windows-1251")),
            "simulator" => new Restaurant.Devices.SimulatedPaymentTerminal(config["TerminalScenario"] ?? "approve"),
            _ => throw new InvalidOperationException("Unknown PaymentTerminalMode. Configure Sber UPOS through payment types, not legacy mode.")
        } : new Restaurant.Devices.SimulatedPaymentTerminal();
}
