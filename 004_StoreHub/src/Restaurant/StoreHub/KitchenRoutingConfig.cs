namespace Restaurant.StoreHub;

/// <summary>
/// Конфигурация кухонь из <c>restaurant.poster.json: kitchen</c>.
///
/// Mode задаёт способ выбора кухни для блюда. Категории в assignments — uuid
/// (как в items[].categoryId), значение — кухня, на которую идут блюда категории.
/// Пустые mode и assignments — всё на дефолтную кухню.
/// </summary>
/// <param name="PeakMode">
/// Пиковый сезон: для способов готовки берётся <c>PeakMinutes</c> вместо
/// <c>Minutes</c>. Включается на весь сезон руками.
/// </param>
public sealed record KitchenRoutingConfig(
	KitchenPlace[] Places,
	string DefaultPlaceId,
	string Mode,
	CookingType[]? Types = null,
	IReadOnlyDictionary<Guid,string>? Assignments = null,
	string? DefaultTypeId = null,
	bool PeakMode = false );
