using Restaurant.Infrastructure;

/// <summary>Liveness of the hub (global: System.Diagnostics would hide it inside a namespace).</summary>
public static class Diagnostics
{
    public static IResult Health(HubDb db) => Results.Ok(new { ok = true });
}
