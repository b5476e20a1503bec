namespace SolmeTix.LazyProvider;

/// <summary>
///     Предотвращает мультикаст при подписку на много подписчиков.
/// </summary>
internal class DelegateHolder<T>
{
    /// <summary>
    ///     Делегат подписки
    /// </summary>
    public LazyObjectUpdated<T> Delegate = null;
}
