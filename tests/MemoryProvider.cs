using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SolmeTix.LazyProvider.Tests;

public sealed class Item
{
	public Item(string name)
	{
		Name = name;
	}

	public string Name;
}

/// <summary>
/// A caller's provider over the test's own dictionary. It counts what reaches the store and logs
/// the hooks.
/// </summary>
public sealed class MemoryProvider : LazyObjectProvider
{
	/// <summary>
	/// The one provider registered for LazyObjectModel handles. The test classes that use handles
	/// share it in the "registered provider" collection, so they never run at once.
	/// </summary>
	public static readonly MemoryProvider Registered = Register();

	public readonly Dictionary<object, object> Store = new();
	public readonly List<string> Log = new();
	public int Restores;
	public int StoreFinds;
	public int TablesRemoved;

	private static MemoryProvider Register()
	{
		var provider = new MemoryProvider();
		Service<ILazyObjectProvider>.SetInstance(provider);
		return provider;
	}

	protected override T RestoreObject<T>(object id, string typeName)
	{
		Restores++;
		return Store.TryGetValue(id, out var obj) ? obj as T : null;
	}

	protected override T FindObject<T>(string typeName, Expression<Func<T, bool>> predicate)
	{
		StoreFinds++;
		return Store.Values.OfType<T>().FirstOrDefault(predicate.Compile());
	}

	protected override void OnObjectUpdated<T>(object id, T obj)
	{
		Log.Add("hook " + id);
	}

	protected override void OnObjectsUpdated<T>(KeyValuePair<object, T>[] objects)
	{
		Log.Add("batch " + objects.Length);
	}

	protected override void OnTableRemoved<T>(string typeName)
	{
		TablesRemoved++;
	}
}
