using System;

namespace SolmeTix.LazyProvider;

#region Summary

/// <summary>
///     <para>Модель объекта описывающего ленивый метод получения и подписки на изменение объекта.</para>
///     <para>Нужно иметь ввиду что, если вызывается действие по подписке на события обновления объекта, то объект из памяти может не вычитываться до момента необходимости в нем - ленивость</para>
/// </summary>
#endregion
public class LazyObjectModel<T> : IDisposable where T : class
{
	#region Constructor

	/// <summary>
	/// A null id gives an unbound handle; Get returns null until SetId receives an id.
	/// </summary>
	public LazyObjectModel(object id = null)
	{
        SetId(id);
	}

	#endregion

	/// <summary>
	///     Пересоздает объект уже с другим идентификатором, но не очищает подписку на события
	/// </summary>
	public void SetId(object id)
	{
        if (_disposed)
            throw new ObjectDisposedException(GetType().Name);

        // Rebinding unsubscribes the old id before clearing the cached target, then subscribes the
        // new id and raises Updated. An equal id does nothing and raises no event.
        if (Id == null)
        {
            if (id == null)
            {
                Updated?.Invoke(Get());
                return;
            }

            Id = id;
            // Subscribing raises the provider's reference counter for this id, so purges keep the
            // object in memory.
            Provider.SubscribeOnUpdates<T>(id, OnObjectUpdated);
            Updated?.Invoke(Get());
        }
        else
        {
            if (id == null)
            {
                Provider.UnSubscribeOfUpdates<T>(Id, OnObjectUpdated);
                _weakReference.SetTarget(null);
                Id = null;
                Updated?.Invoke(Get());
            }
            else if (!Equals(Id, id))
            {
                Provider.UnSubscribeOfUpdates<T>(Id, OnObjectUpdated);
                _weakReference.SetTarget(null);
                Id = id;
                Provider.SubscribeOnUpdates<T>(id, OnObjectUpdated);
                Updated?.Invoke(Get());
            }
        }
	}

	/// <summary>
	///     Слабая ссылка на объект
	/// </summary>
	WeakReference<T> _weakReference = new (null);

	/// <summary>
	///     Обработчик обновления объекта
	/// </summary>
	private void OnObjectUpdated(object id, T obj)
	{
		// Caches the pushed object so Get skips the provider while it is alive.
		_weakReference.SetTarget(obj);
		Updated?.Invoke(obj);
	}

	/// <summary>
	///     Событие обновления объекта
	/// </summary>
	public event Action<T> Updated;

	#region Finalizer

	~LazyObjectModel()
	{
		Dispose(false);
	}

	#endregion
	
	/// <summary>
	///     Получить объект, вычитав его из памяти или если необходимо из БД методом RestoreObject.
	/// </summary>
	public T Get()
	{
		if (_disposed)
			throw new ObjectDisposedException(GetType().Name);

		var id = Id;
		
		if (id == null)
			return null;
		
		// Only pushed updates fill this cache. A value read from the provider below is not cached
		// here.
		if (_weakReference.TryGetTarget(out var obj))
			return obj;

		return Provider.GetObject<T>(id);
	}

	#region Implicit Impliment

	public static implicit operator T(LazyObjectModel<T> lom)
	{
		return lom.Get();
	}

	#endregion

	#region Build In Impliment

	public override bool Equals(object obj)
	{
		if (!(obj is LazyObjectModel<T> lom))
			return base.Equals(obj);

		return Equals(lom.Id, Id);
	}

	public override int GetHashCode()
	{
		// Bound handles hash by id, so handles for one id are equal and hash alike. An unbound
		// handle hashes by its own identity.
		return Id?.GetHashCode() ?? base.GetHashCode();
	}

	#endregion

	private bool _disposed = false;

	#region Dispose

	/// <summary>
	/// The finalizer path only sets the flag. Unsubscribing and releasing the counter happen only
	/// through Dispose().
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (!_disposed)
		{
			if (disposing)
			{
				if (Id != null)
					Provider.UnSubscribeOfUpdates<T>(Id, OnObjectUpdated);
				Id = null;
				Updated = null;
			}

			_disposed = true;
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	#endregion

    /// <summary>
    /// Resolved once per closed type T on first use.
    /// </summary>
    private static ILazyObjectProvider Provider { get; } = Service<ILazyObjectProvider>.GetInstance();
    
	#region Properties

	public object Id { get; private set; }

	#endregion
}
