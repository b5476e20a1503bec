/*
 * Exercises LazyObjectModel handles against the shared registered MemoryProvider: reading through
 * it, following pushed updates, rebinding with SetId, equality by id, disposal, releasing
 * references so a pudge can drop objects, and TrackLazyObject through a small controller. Each
 * test uses its own ids because every instance shares one static provider and store.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace SolmeTix.LazyProvider.Tests;

/// <summary>
/// The collection keeps these tests from running alongside other users of the one registered
/// provider.
/// </summary>
[Collection("registered provider")]
public class HandleTests
{
	private readonly MemoryProvider _provider = MemoryProvider.Registered;

	private bool InMemory(string name)
	{
		return _provider.FindAll<Item>(x => x.Name == name).Length == 1;
	}

	[Fact]
	public void Handle_reads_through_the_provider_follows_updates_rebinds_and_stops_on_dispose()
	{
		_provider.Store["h1"] = new Item("h1");
		_provider.Store["h2"] = new Item("h2");
		var handle = new LazyObjectModel<Item>("h1");
		var seen = new List<string>();
		handle.Updated += x => seen.Add(x.Name);

		Item read = handle;
		Assert.Equal("h1", read.Name);
		var pushed = new Item("pushed");
		_provider.Update("h1", pushed);
		Assert.Same(pushed, handle.Get());

		handle.SetId("h2");
		_provider.Update("h1", new Item("old id"));
		// The rebind raised Updated with h2, and the later update to h1 no longer reaches this
		// handle.
		Assert.Equal(new[] { "pushed", "h2" }, seen);
		Assert.Equal("h2", handle.Get().Name);

		using (var same = new LazyObjectModel<Item>("h2"))
		{
			Assert.Equal(same, handle);
			Assert.Equal(same.GetHashCode(), handle.GetHashCode());
		}
		Assert.NotEqual(new LazyObjectModel<Item>("h1"), handle);
		var unbound = new LazyObjectModel<Item>();
		Assert.Contains(unbound, new HashSet<LazyObjectModel<Item>> { unbound, handle });

		handle.Dispose();
		Assert.Throws<ObjectDisposedException>(() => handle.Get());
	}

	[Fact]
	public void Rebinding_and_disposing_release_the_old_id_and_an_equal_id_raises_nothing()
	{
		_provider.Update("r1", new Item("r1"));
		_provider.Update("r2", new Item("r2"));
		var handle = new LazyObjectModel<Item>("r1");
		var raised = 0;
		handle.Updated += x => raised++;

		handle.SetId("r1");
		Assert.Equal(0, raised);

		handle.SetId("r2");
		// Moving off r1 released its reference, so the pudge drops r1 from memory while the bound
		// r2 stays.
		_provider.PudgeAllUnreferencedObjects();
		Assert.False(InMemory("r1"));
		Assert.True(InMemory("r2"));

		handle.SetId(null);
		Assert.Null(handle.Get());
		// Two events, from the rebind to r2 and the rebind to null; the same-id rebind raised
		// none.
		Assert.Equal(2, raised);
		handle.SetId("r2");
		handle.Dispose();
		_provider.PudgeAllUnreferencedObjects();
		Assert.False(InMemory("r2"));
	}

	private sealed class Controller : IBindingController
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

	[Fact]
	public void TrackLazyObject_updates_at_once_and_on_every_change_until_unbind()
	{
		_provider.Store["b1"] = new Item("first");
		using var handle = new LazyObjectModel<Item>("b1");
		var controller = new Controller();
		var names = new List<string>();

		controller.TrackLazyObject(handle, x => names.Add(x.Name));
		_provider.Update("b1", new Item("second"));
		controller.Unbind();
		_provider.Update("b1", new Item("third"));

		// The callback runs once at TrackLazyObject with the current value, once for the update,
		// and not after Unbind.
		Assert.Equal(new[] { "first", "second" }, names);
	}
}
