namespace Restaurant.Devices;

/// <summary>A payment sent to the terminal; <see cref="SimulatorScenario"/> picks the simulated terminal's behaviour.</summary>
public record PaymentRequest(Guid IntentId, long AmountMinor, string Currency, string? SimulatorScenario);

/// <summary>What the terminal answered for a payment, with the printed slip.</summary>
public record TerminalOutcome(PaymentOutcome Outcome, string Code, string? Rrn, string? AuthCode, string Slip);

/// <summary>Ответ терминала: Unknown — результат не подтверждён, нужна сверка.</summary>
public enum PaymentOutcome { Approved, Declined, Unknown }
