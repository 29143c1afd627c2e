namespace Restaurant.StoreHub.Contracts;

/// <summary>
/// The JSON property takes its name from this parameter, so renaming Pin changes the request shape.
/// </summary>
public record PinLoginInput(string Pin);
