/*
 * Keeps an in-memory table per type name, mapping each id to a holder with an object slot and a
 * reference counter, and falls back to the abstract restore and find methods on a miss. Writes
 * store into the holder and then notify in a fixed order: the derived-class hook, the per-id
 * handlers, then the type-wide handlers. Subscribing to an id raises its holder's counter and
 * unsubscribing lowers it. The purge methods clear objects whose counter is zero, so the next
 * GetObject restores them. Every table is keyed by typeof(T).Name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SolmeTix.LazyProvider;

public abstract class LazyObjectProvider : ILazyObjectProvider
{
	/// <summary>
	///     Таблицы объектов: <TypeName, ObjectsTable>, ObjectsTable - <Id, ObjectHolder>
	/// </summary>
	private readonly ConcurrentDictionary<string, ConcurrentDictionary<object, ObjectHolder>> _holderTables = new ();

	/// <summary>
	///     Таблицы подписок на изменение объекта <TypeName, SubscriptionTable>, SubscriptionTable - <Id, Delegate>
	/// </summary>
	private readonly ConcurrentDictionary<string, ConcurrentDictionary<object, object>> _subscriptionTables = new();

	/// <summary>
	///     Глобальные подписки на объекта определённого типа - <TypeName, Delegate>
	/// </summary>
	private readonly ConcurrentDictionary<string, object> _globalSubscriptions = new();

	/// <summary>
	/// Derived classes load an object that is not in memory. A null result means no object exists
	/// for that id, and RestoreAndUpdate then calls create.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected abstract T RestoreObject<T>(object id, string typeName) where T : class;
	/// <summary>
	/// Fallback query that the public FindObject runs only when no cached object of the type
	/// matches.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected abstract T FindObject<T>(string typeName, Expression<Func<T, bool>> predicate) where T : class;

	public T[] FindAll<T>(Expression<Func<T, bool>> predicate = null) where T : class
	{
		// Compiles the expression once. A null predicate stays null, so every cached object of the
		// type is returned.
		return FindAll(predicate, predicate?.Compile());
	}

	public T[] FindAll<T>(Expression<Func<T, bool>> predicate, Func<T, bool> compiledPredicate) where T : class
	{
		var typeName = typeof(T).Name;
		// Reading creates an empty table for the type if none exists, so later reads and writes
		// share the same table.
		var objectTable = _holderTables.GetOrAdd(typeName, s => new ConcurrentDictionary<object, ObjectHolder>());

		// Searches memory only and never the store. OfType drops holders whose Object is null,
		// whether purged or never restored.
		return compiledPredicate == null
			? objectTable.Values.Select(x => x.Object).OfType<T>().ToArray()
			: objectTable.Values.Select(x => x.Object).OfType<T>().Where(compiledPredicate).ToArray();
	}

	public void DropData<T>()
	{
		var typeName = typeof(T).Name;

		// Removing the table discards its holders and their reference counters, while the
		// subscription tables are kept. OnTableRemoved runs only if a table existed.
		if (_holderTables.TryRemove(typeName, out var _))
			OnTableRemoved<T>(typeName);
	}
	
	public T FindObject<T>(Expression<Func<T, bool>> predicate) where T : class
	{
		// Unlike FindAll, a null predicate is not accepted here, because Compile is called on it.
		return FindObject(predicate, predicate.Compile());
	}

	public T FindObject<T>(Expression<Func<T, bool>> predicate, Func<T, bool> compiledPredicate) where T : class
	{
		var typeName = typeof(T).Name;
		var objectTable = _holderTables.GetOrAdd(typeName, s => new ConcurrentDictionary<object, ObjectHolder>());

		// Scans a snapshot of the holders. The first match in the dictionary's enumeration order
		// is returned, and that order is not defined.
		var objects = objectTable.Values.ToArray();

		foreach (var holder in objects)
		{
			if (holder.Object is T obj && compiledPredicate(obj))
				return obj;
		}

		// The store is queried only when nothing cached matches, and its result is not put into
		// the cache.
		return FindObject(typeName, predicate);
	}

	/// <summary>
	///     Метод получения объекта из памяти или иначе вычитывания его из базы данных
	/// </summary>
	public T GetObject<T>(object id) where T : class
	{
		var typeName = typeof(T).Name;
		var objectTable = _holderTables.GetOrAdd(typeName, s => new ConcurrentDictionary<object, ObjectHolder>());
		// A miss still adds an empty holder with a counter of 0.
		var holder = objectTable.GetOrAdd(id, CreateHolder);

		// When the holder is empty, the restored object is stored, so a second call for the same
		// id is served from memory. If restore returns null, the holder stays empty and every call
		// restores again.
		return holder.Object == null ? (T) (holder.Object = RestoreObject<T>(id, typeName)) : (T) holder.Object;
	}

	private ObjectHolder CreateHolder(object id)
	{
		// New holders start with no object and a counter of 0, so they can be purged until
		// something subscribes.
		return new ObjectHolder();
	}

	/// <summary>
	///     Метод создания(обновления) объекта и обновления его состояния в памяти
	/// </summary>
	public void Update<T>(object id, T obj) where T : class
	{
		var typeName = typeof(T).Name;

		var holder = _holderTables.GetOrAdd(typeName, s => new ConcurrentDictionary<object, ObjectHolder>()).GetOrAdd(id, CreateHolder);

		// Overwrites whatever is cached, including with null, and always notifies, whether or not
		// the value changed.
		holder.Object = obj;

		RaiseObjectsUpdatedEvent(typeName, id, obj);
	}

	public T UpdateIfExist<T>(object id, Action<T> update) where T : class
	{
		// Because create is null, a missing object yields null, and nothing is stored or raised.
		return UpdateOrCreateObject(id, update, null);
	}

	public T UpdateOrCreate<T>(object id, Action<T> update, Func<T> create) where T : class
	{
		return UpdateOrCreateObject(id, update, create);
	}

	public T CreateIfNotExist<T>(object id, Func<T> create) where T : class
	{
		// Because update is null, an existing object is returned unchanged and no event is raised.
		return UpdateOrCreateObject(id, null, create);
	}

	public void Update<T>(KeyValuePair<object, T>[] objects) where T : class
	{
		var typeName = typeof(T).Name;

		var objectTable = _holderTables.GetOrAdd(typeName, s => new ConcurrentDictionary<object, ObjectHolder>());

		for (var i = 0; i < objects.Length; i++)
		{
			var kv = objects[i];
			// Every pair is stored before any notification, so batch handlers see all new values
			// already cached. For a duplicate key the last value stays cached, but a notification
			// still fires for each pair.
			objectTable.GetOrAdd(kv.Key, CreateHolder).Object = kv.Value;
		}

		RaiseObjectsUpdatedEvent(typeName, objects);
	}

	public T UpdateOrCreateObject<T>(object id, Action<T> update = null, Func<T> create = null) where T : class
	{
		var typeName = typeof(T).Name;
		var objectTable = _holderTables.GetOrAdd(typeName, s => new ConcurrentDictionary<object, ObjectHolder>());
		var holder = objectTable.GetOrAdd(id, CreateHolder);

		// A cached object of type T is updated in place. A null or differently typed Object falls
		// through to the store.
		if (holder.Object is T obj)
		{
			if (update != null)
			{
				update(obj);
				RaiseObjectsUpdatedEvent(typeName, id, obj);
			}

			return obj;
		}

		return RestoreAndUpdate(typeName, id, holder, update, create);
	}

	/// <summary>
	///     Реализует сценарий атомарного обновления объекта если он существует в памяти (или из базы данных) или его создания если объекта не существует.
	/// </summary>
	private T RestoreAndUpdate<T>(string typeName, object id, ObjectHolder objectHolder, Action<T> update = null, Func<T> create = null) where T : class
	{
		// On this path the store is always read, even if the holder was filled after the check
		// above.
		var obj = RestoreObject<T>(id, typeName);

		if (obj == null)
		{
			// When the store has nothing and create is null, nothing is stored and null is
			// returned. When create is given, its result is cached and announced.
			if (create == null)
				return default;

			obj = create();
		}
		else
		{
			// A restored object is returned without being cached when there is no update, so the
			// next call restores it again.
			if (update == null)
				return obj;

			update(obj);
		}

		objectHolder.Object = obj;

		RaiseObjectsUpdatedEvent(typeName, id, obj);

		return obj;
	}

	private void RaiseObjectsUpdatedEvent<T>(string typeName, object id, T obj) where T : class
	{
		// The derived-class hook runs before any subscriber. The stored holders are cast to
		// DelegateHolder<T>, so every subscription for a type name must have been made with the
		// same T.
		OnObjectUpdated(id, obj);

		if (_subscriptionTables.TryGetValue(typeName, out var subscriptionTable))
		{
			if (subscriptionTable.TryGetValue(id, out var delegateHolder))
				((DelegateHolder<T>)delegateHolder).Delegate?.Invoke(id, obj);
		}

		if (_globalSubscriptions.TryGetValue(typeName, out var allHolder))
			((DelegateHolder<T>)allHolder).Delegate?.Invoke(id, obj);
	}

	private void RaiseObjectsUpdatedEvent<T>(string typeName, KeyValuePair<object, T>[] objects) where T : class
	{
		OnObjectsUpdated(objects);

		if (_subscriptionTables.TryGetValue(typeName, out var subscriptionTable))
		{
			for (var i = 0; i < objects.Length; i++)
			{
				var kv = objects[i];

				if (subscriptionTable.TryGetValue(kv.Key, out var delegateHolder))
					((DelegateHolder<T>)delegateHolder).Delegate?.Invoke(kv.Key, kv.Value);
			}
		}

		if (_globalSubscriptions.TryGetValue(typeName, out var allHolder))
		{
			// The type-wide delegate is read once, so handlers added during the loop only receive
			// later writes.
			var eventHandler = ((DelegateHolder<T>)allHolder).Delegate;
			
			if (eventHandler != null)
			{
				for (var i = 0; i < objects.Length; i++)
				{
					var kv = objects[i];
					eventHandler(kv.Key, kv.Value);
				}
			}
		}
	}

	/// <summary>
	/// Empty hook for derived classes, invoked before the per-id and type-wide handlers of the
	/// write.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected virtual void OnObjectUpdated<T>(object id, T obj) where T : class
	{
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected virtual void OnObjectsUpdated<T>(KeyValuePair<object, T>[] objects) where T : class
	{
	}

	/// <summary>
	/// Called only after DropData has actually removed the type's table.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected virtual void OnTableRemoved<T>(string typeName)
	{
	}
	
	/// <summary>
	///     Подписка на уведомления об обновлении объекта
	/// </summary>
	public void SubscribeOnUpdates<T>(object id, LazyObjectUpdated<T> handler) where T : class
	{
		var typeName = typeof(T).Name;

		// Creates the holder with a counter of 1, or increments an existing one, which keeps its
		// object from being purged. For example, two subscribers on the same id give a counter of
		// 2.
		_holderTables.GetOrAdd(typeName, s => new ConcurrentDictionary<object, ObjectHolder>()).AddOrUpdate(id, key => new ObjectHolder {ReferenceCounter = 1}, IncrementHolder);

		var delegateHolder = (DelegateHolder<T>)_subscriptionTables.GetOrAdd(typeName, s => new ConcurrentDictionary<object, object>()).GetOrAdd(id, key => new DelegateHolder<T>());

		// Handlers combine on the shared holder object, so the stored entry never needs replacing.
		// Combining under the holder's lock keeps concurrent subscribers from losing handlers.
		lock (delegateHolder)
			delegateHolder.Delegate += handler;
	}

	/// <summary>
	///     Отписка от уведомлений об обновлении объекта
	/// </summary>
	public void UnSubscribeOfUpdates<T>(object id, LazyObjectUpdated<T> handler) where T : class
	{
		var typeName = typeof(T).Name;

		// Unsubscribing an unknown id creates a holder with a counter of 0. For a known id the
		// counter is decremented whether or not this handler was subscribed.
		_holderTables.GetOrAdd(typeName, s => new ConcurrentDictionary<object, ObjectHolder>()).AddOrUpdate(id, key => new ObjectHolder {ReferenceCounter = 0}, DecrementHolder);

		// The delegate holder entry stays in the table. Removing its last handler leaves Delegate
		// null.
		if (_subscriptionTables.GetOrAdd(typeName, s => new ConcurrentDictionary<object, object>()).TryGetValue(id, out var delegateHolder))
			lock (delegateHolder)
				((DelegateHolder<T>)delegateHolder).Delegate -= handler;
	}

	public void SubscribeOnAllUpdates<T>(LazyObjectUpdated<T> handler) where T : class
	{
		var typeName = typeof(T).Name;
		// Each type name has one shared holder for type-wide handlers, combined under its lock
		// just like per-id handlers.
		var holder = (DelegateHolder<T>)_globalSubscriptions.GetOrAdd(typeName, s => new DelegateHolder<T>());
		lock (holder)
			holder.Delegate += handler;
	}

	public void UnSubscribeOfAllUpdates<T>(LazyObjectUpdated<T> handler) where T : class
	{
		var typeName = typeof(T).Name;
		// Unsubscribing creates an empty holder if none existed.
		var holder = (DelegateHolder<T>)_globalSubscriptions.GetOrAdd(typeName, s => new DelegateHolder<T>());
		lock (holder)
			holder.Delegate -= handler;
	}

	private ObjectHolder IncrementHolder(object id, ObjectHolder objectHolder)
	{
		// Interlocked keeps the count exact under concurrent updates. Returning the same instance
		// leaves the table entry unchanged.
		Interlocked.Increment(ref objectHolder.ReferenceCounter);
		return objectHolder;
	}

	private ObjectHolder DecrementHolder(object id, ObjectHolder objectHolder)
	{
		Interlocked.Decrement(ref objectHolder.ReferenceCounter);
		return objectHolder;
	}

	public void PudgeAllUnreferencedObjects()
	{
		// Snapshots of the tables and holders let the purge run while other threads add entries.
		// Holders are kept and only their Object is cleared, so a later GetObject restores from
		// the store.
		var snapShot = _holderTables.Values.ToArray();

		foreach (var objectTable in snapShot)
		{
			foreach (var holder in objectTable.Values.ToArray())
			{
				// Only a counter of exactly 0 is purged.
				if (holder.ReferenceCounter == 0)
					holder.Object = null;
			}
		}
	}

	public void PudgeUnreferencedObjects<T>() where T : class
	{
		var typeName = typeof(T).Name;
		// Creates the type's table if it is absent, then applies the same zero-counter rule to
		// that type only.
		var snapShot = _holderTables.GetOrAdd(typeName, key => new ConcurrentDictionary<object, ObjectHolder>()).Values.ToArray();

		foreach (var holder in snapShot)
		{
			if (holder.ReferenceCounter == 0)
				holder.Object = null;
		}
	}
}
