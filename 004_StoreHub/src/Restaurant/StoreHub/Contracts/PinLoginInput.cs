namespace Restaurant.StoreHub.Contracts;

/// <summary>
/// The JSON property takes its name from this parameter, so renaming Password changes the request shape.
/// </summary>
public record PinLoginInput(Guid AccountId, string Password);
