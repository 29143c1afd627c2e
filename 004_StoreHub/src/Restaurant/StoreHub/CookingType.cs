namespace Restaurant.StoreHub;

/// <summary>
/// Способ готовки блюда: на какую кухню оно идёт, сколько на него дают времени
/// (обычно и в пиковый сезон) и к каким категориям относится.
/// </summary>
public sealed record CookingType(
	string Id,
	string Name,
	string PlaceId,
	int    Minutes,
	int    PeakMinutes,
	string[] Categories );
