static class PinGuard
{
    static readonly object Gate = new();
    static readonly List<long> Fails = [];
    public static bool Locked()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (Gate)
        {
            // Failures older than 300 seconds are pruned on every check, giving a sliding
            // five-minute window.
            Fails.RemoveAll(t => t < now - 300);
            // Eight or more failures inside the window lock PIN entry until enough of them age
            // out.
            return Fails.Count >= 8;
        }
    }
    public static void Fail()
    {
        lock (Gate) Fails.Add(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }
}
