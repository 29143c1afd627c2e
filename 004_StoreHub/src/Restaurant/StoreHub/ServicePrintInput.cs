namespace Restaurant.StoreHub;

/// <summary>
/// Вход сервисного прямого вывода: что именно послать на кухни и хост-принтер
/// мимо очереди отпечатков. Печатает только заказ по <c>CommandId</c>.
///
/// <c>CancelOnly</c> превращает печать в «чек отмены»: печатаются позиции,
/// удалённые из заказа, а количество — со знаком минус.
/// </summary>
public sealed record ServicePrintInput( Guid CommandId,
	bool CancelOnly = false );
