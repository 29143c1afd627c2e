/*
 * Picks per call between the real ESC/POS printer and the simulator. When resolve returns no
 * target, both Kind and PrintAsync go to the simulator.
 */
using Restaurant.Devices;

namespace Restaurant.StoreHub;

public sealed class FallbackPrinter(EscPosReceiptPrinter real, SimulatedReceiptPrinter simulator,
    Func<PrinterTarget?> resolve) : IReceiptPrinter
{
    public string Kind => resolve() is null ? simulator.Kind : real.Kind;
    public async Task<bool> PrintAsync(PrintJob job, CancellationToken ct)
        => resolve() is null ? await simulator.PrintAsync(job, ct) : await real.PrintAsync(job, ct);
}
