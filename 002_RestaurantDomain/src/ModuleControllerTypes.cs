namespace Restaurant.Domain;

/// <summary>Shift-open body. <c>OpeningCashMinor</c> defaults to 0 minor units.</summary>
public record ShiftInput(
    System.Guid CommandId,
    long OpeningCashMinor = 0);

/// <summary>Shift-close body. Both toggles default to false.</summary>
public record CloseShiftInput(
    bool CarryDeferred = false,
    bool CancelDraft = false);

/// <summary>One cashier shift as the cash-drawer card renders it.</summary>
public record CashierShiftSync(
    System.Guid ShiftId,
    System.Guid CashierId,
    string CashierName,
    long OpenedUnix,
    long? ClosedUnix,           // null == still open
    long OpeningCashMinor,
    long Revision);
