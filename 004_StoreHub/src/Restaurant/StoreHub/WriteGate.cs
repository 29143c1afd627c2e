/*
 * Holds one single-slot semaphore, letting callers that share this instance proceed one at a time.
 */
namespace Restaurant.StoreHub;

public sealed class WriteGate
{
    public SemaphoreSlim Mutex { get; } = new(1, 1);
}
