/*
 * Checks a fresh, unregistered MemoryProvider per test: caching of restored objects, memory-first
 * searches, update notifications and their order, the create and update helpers, and pudging and
 * dropping of loaded objects. The counters and log show which calls reached the store and which
 * hooks ran.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SolmeTix.LazyProvider.Tests;

public class ProviderTests
{
	private readonly MemoryProvider _provider = new();

	private string[] NamesInMemory()
	{
		// FindAll with no predicate lists only what is loaded, so the sorted names show memory,
		// not the store.
		return _provider.FindAll<Item>().Select(x => x.Name).OrderBy(x => x).ToArray();
	}

	[Fact]
	public void GetObject_restores_once_and_asks_again_for_a_missing_id()
	{
		_provider.Store[1] = new Item("one");

		var first = _provider.GetObject<Item>(1);
		Assert.Equal("one", first.Name);
		Assert.Same(first, _provider.GetObject<Item>(1));
		Assert.Equal(1, _provider.Restores);

		Assert.Null(_provider.GetObject<Item>(2));
		_provider.Store[2] = new Item("two");
		Assert.Equal("two", _provider.GetObject<Item>(2).Name);
		// One restore for id 1, one for the missing id 2, whose null is not cached, and one more
		// once id 2 exists.
		Assert.Equal(3, _provider.Restores);
	}

	[Fact]
	public void FindObject_asks_the_store_only_without_a_memory_match_and_FindAll_searches_memory()
	{
		_provider.Store[1] = new Item("stored");
		_provider.Update(2, new Item("memory"));
		_provider.Update(3, new Item("other"));

		Assert.Equal("memory", _provider.FindObject<Item>(x => x.Name == "memory").Name);
		// A memory match answers without asking the store; only the stored-only name reaches
		// FindObject on the store.
		Assert.Equal(0, _provider.StoreFinds);
		Assert.Equal("stored", _provider.FindObject<Item>(x => x.Name == "stored").Name);
		Assert.Equal(1, _provider.StoreFinds);

		Assert.Equal(new[] { "memory", "other" }, NamesInMemory());
		Assert.Equal("other", _provider.FindAll<Item>(x => x.Name == "other").Single().Name);
	}

	[Fact]
	public void Update_stores_and_notifies_hook_then_id_then_type_subscribers_until_unsubscribed()
	{
		LazyObjectUpdated<Item> perId = (id, obj) => _provider.Log.Add($"id {id} {obj.Name}");
		LazyObjectUpdated<Item> all = (id, obj) => _provider.Log.Add($"all {id} {obj.Name}");
		_provider.SubscribeOnUpdates(1, perId);
		_provider.SubscribeOnAllUpdates(all);

		_provider.Update(1, new Item("a"));
		_provider.Update(new[] { new KeyValuePair<object, Item>(1, new Item("b")), new KeyValuePair<object, Item>(2, new Item("c")) });
		_provider.UnSubscribeOfUpdates(1, perId);
		_provider.UnSubscribeOfAllUpdates(all);
		_provider.Update(1, new Item("d"));

		// Per update the hook comes first, then the per-id subscriber, then the all-updates one; a
		// batch calls its hook once with the count, then notifies per item.
		Assert.Equal(new[] { "hook 1", "id 1 a", "all 1 a", "batch 2", "id 1 b", "all 1 b", "all 2 c", "hook 1" }, _provider.Log);
		Assert.Equal(new[] { "c", "d" }, NamesInMemory());
		// Update fills memory only and never restores.
		Assert.Equal(0, _provider.Restores);
	}

	[Fact]
	public void UpdateOrCreate_changes_a_memory_hit_updates_a_store_hit_creates_a_missing_one()
	{
		_provider.Update(1, new Item("memory"));
		_provider.Store[2] = new Item("stored");

		var memoryHit = _provider.UpdateIfExist<Item>(1, x => x.Name += "+");
		Assert.Same(memoryHit, _provider.GetObject<Item>(1));
		_provider.UpdateOrCreate<Item>(2, x => x.Name += "+", () => new Item("not made"));
		_provider.CreateIfNotExist(3, () => new Item("created"));
		Assert.Null(_provider.UpdateOrCreateObject<Item>(4));
		Assert.Null(_provider.UpdateIfExist<Item>(4, x => x.Name += "+"));

		Assert.Equal(new[] { "created", "memory+", "stored+" }, NamesInMemory());
		// One hook from the setup Update, then one each for the memory hit, the store hit and the
		// created id 3; id 4 makes none.
		Assert.Equal(new[] { "hook 1", "hook 1", "hook 2", "hook 3" }, _provider.Log);
	}

	[Fact]
	public void UpdateOrCreate_without_update_neither_notifies_nor_keeps_a_store_hit()
	{
		_provider.Update(1, new Item("memory"));
		_provider.Store[2] = new Item("stored");
		_provider.Log.Clear();

		Assert.Equal("memory", _provider.CreateIfNotExist(1, () => new Item("new")).Name);
		Assert.Equal("stored", _provider.CreateIfNotExist(2, () => new Item("new")).Name);

		Assert.Empty(_provider.Log);
		// Without an update delegate a store hit is returned but not kept, and no hook runs.
		Assert.Equal(new[] { "memory" }, NamesInMemory());
	}

	[Fact]
	public void Pudge_clears_unsubscribed_objects_and_DropData_removes_the_table_once()
	{
		_provider.Store[1] = new Item("free");
		_provider.Store[2] = new Item("held");
		_provider.GetObject<Item>(1);
		_provider.GetObject<Item>(2);
		_provider.SubscribeOnUpdates<Item>(2, (id, obj) => { });

		_provider.PudgeAllUnreferencedObjects();
		Assert.Equal(new[] { "held" }, NamesInMemory());
		Assert.Equal("free", _provider.GetObject<Item>(1).Name);
		// Third restore: the pudge dropped unsubscribed id 1, so reading it again goes back to the
		// store.
		Assert.Equal(3, _provider.Restores);
		_provider.PudgeUnreferencedObjects<Item>();
		Assert.Equal(new[] { "held" }, NamesInMemory());

		_provider.DropData<Item>();
		_provider.DropData<Item>();
		// The second DropData does not call OnTableRemoved again.
		Assert.Equal(1, _provider.TablesRemoved);
		Assert.Empty(NamesInMemory());
	}

	[Fact]
	public void Pudge_follows_the_reference_count_and_the_type()
	{
		LazyObjectUpdated<Item> handler = (id, obj) => { };
		_provider.Update(1, new Item("one"));
		_provider.SubscribeOnUpdates(1, handler);
		_provider.SubscribeOnUpdates(1, handler);
		_provider.UnSubscribeOfUpdates(1, handler);

		_provider.PudgeAllUnreferencedObjects();
		// Two subscriptions minus one leave a count of one, so the object survives.
		Assert.Equal(new[] { "one" }, NamesInMemory());

		_provider.UnSubscribeOfUpdates(1, handler);
		_provider.PudgeUnreferencedObjects<string>();
		// A pudge of another type leaves Item objects alone.
		Assert.Equal(new[] { "one" }, NamesInMemory());
		_provider.PudgeUnreferencedObjects<Item>();
		Assert.Empty(NamesInMemory());
	}
}
