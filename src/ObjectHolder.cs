namespace SolmeTix.LazyProvider;

/// <summary>
///     Держатель объекта помогающий в работе с памятью
/// </summary>
internal class ObjectHolder
{
	/// <summary>
	///     Сам объект
	/// </summary>
	public object Object;

	/// <summary>
	///     Счетчик ссылок для управления памятью
	/// </summary>
	public volatile int ReferenceCounter = 0;
}
