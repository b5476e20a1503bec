/*
 * Registers a dictionary-backed provider before any handle exists, then reads customer 1 straight
 * from the provider and through a LazyObjectModel handle. A binding controller then tracks that
 * handle, and the handle is read after an Update while tracked and again after Unbind. The last
 * lines intern two equal but separate strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SolmeTix.LazyProvider;

// The caller's part: a provider over a backing store, registered before the first handle.
var provider = new DictionaryProvider();
provider.Store[1] = new Customer { Name = "Ann" };
Service<ILazyObjectProvider>.SetInstance(provider);

Console.WriteLine($"GetObject<Customer>(1): {provider.GetObject<Customer>(1).Name}");

using var customer = new LazyObjectModel<Customer>(1);
Console.WriteLine($"LazyObjectModel<Customer>(1).Get(): {customer.Get().Name}");

var controller = new BindingController();
// TrackLazyObject hands the controller the action that stops tracking, and the controller runs it
// on Unbind.
controller.TrackLazyObject(customer, c => Console.WriteLine($"TrackLazyObject saw: {c.Name}"));

provider.Update(1, new Customer { Name = "Ann Lee" });
Console.WriteLine($"after Update, the handle reads: {customer.Get().Name}");

controller.Unbind();
provider.Update(1, new Customer { Name = "Ann Smith" });
Console.WriteLine($"after Unbind and another Update, the handle reads: {customer.Get().Name}");

var pool = new WeakInternPool<string>();
// new string over a span yields a separate instance, so ReferenceEquals shows the pool's sharing
// rather than literal interning.
var first = pool.Intern(new string("blue".AsSpan()));
var second = pool.Intern(new string("blue".AsSpan()));
Console.WriteLine($"WeakInternPool gave one instance for two equal strings: {ReferenceEquals(first, second)}");

class Customer
{
	public string Name;
}

/// <summary>
/// Reads objects from a dictionary that stands for the backing store.
/// </summary>
class DictionaryProvider : LazyObjectProvider
{
	public readonly Dictionary<object, object> Store = new();

	protected override T RestoreObject<T>(object id, string typeName)
	{
		// An absent id or a stored object of another type both give null.
		return Store.TryGetValue(id, out var obj) ? obj as T : null;
	}

	protected override T FindObject<T>(string typeName, Expression<Func<T, bool>> predicate)
	{
		return Store.Values.OfType<T>().FirstOrDefault(predicate.Compile());
	}
}

/// <summary>
/// Runs its actions when it unbinds.
/// </summary>
class BindingController : IBindingController
{
	private readonly List<Action> _actions = new();

	public void RunWhenUnbind(Action action)
	{
		_actions.Add(action);
	}

	public void Unbind()
	{
		_actions.ForEach(action => action());
	}
}
