namespace Restaurant.StoreHub;

/// <summary>
/// Одна кухня заведения: имя, основной принтер, опциональный backup и список
/// категорий, блюда которых туда идут.
/// </summary>
/// <param name="PrintEachDish">
/// Печатать на этой кухне КАЖДОЕ блюдо отдельным тикетом.
///
/// Набор печатаемых строк не меняется, это только разбиение: одинаковые блюда
/// не слипаются в один тикет с общим количеством, а каждое идёт своим тикетом.
/// </param>
public sealed record KitchenPlace(
	string Id,
	string Name,
	Guid?  PrinterId,
	Guid?  BackupPrinterId,
	string[] Categories,
	bool PrintEachDish = false );
