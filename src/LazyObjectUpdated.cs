namespace SolmeTix.LazyProvider;

/// <summary>
///     Обработчик событий об объекта
/// </summary>
public delegate void LazyObjectUpdated<T>(object id, T obj);
