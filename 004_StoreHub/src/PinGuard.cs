static class Throttle
{
    static readonly object Gate = new();
    static readonly Dictionary<string, List<long>> Fails = [];
    /// <summary>The lock is kept per account: an account id or a staff e-mail.</summary>
    public static string Key(object account) => $"{account}";
    public static bool Locked(string key)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (Gate)
        {
            if (!Fails.TryGetValue(key, out var fails)) return false;
            // Failures older than 300 seconds are pruned on every check, giving a sliding
            // five-minute window.
            fails.RemoveAll(t => t < now - 300);
            // Five or more failures inside the window lock the account until enough of them age
            // out.
            return fails.Count >= 5;
        }
    }
    public static void Fail(string key)
    {
        lock (Gate) (Fails.TryGetValue(key, out var fails) ? fails : Fails[key] = []).Add(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }
    public static void Clear(string key)
    {
        lock (Gate) Fails.Remove(key);
    }
}
