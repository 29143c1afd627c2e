namespace Restaurant.StoreHub;

/// <summary>
/// Одна строка кухонного тикета = одно блюдо с его количеством/весом.
/// WeightMinor — для весовых, Quantity — штуки.
/// Комментарий к блюду («без лука, острый») печатается под ним, чтобы
/// повар видел особенности заказа.
/// </summary>
/// <param name="CookingMinutes">
/// Подсказка повару: минут на готовку этого блюда.
/// </param>
/// <param name="Modifiers">
/// Что клиент выбрал в категориях-параметрах; дописывается к блюду.
/// </param>
public sealed record PrintedLine( string Name, string PlaceId, int Quantity,
	long? WeightMinor, string Unit, string Comment,
	int? CookingMinutes = null,
	string? Modifiers = null );
