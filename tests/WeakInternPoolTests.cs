/*
 * Interns forty strings, then checks that an equal but separate copy of each gets back the first
 * instance, and that null throws.
 */
using System;
using System.Linq;
using Xunit;

namespace SolmeTix.LazyProvider.Tests;

public class WeakInternPoolTests
{
	[Fact]
	public void Intern_shares_one_instance_past_the_first_slots_and_rejects_null()
	{
		var pool = new WeakInternPool<string>();
		var shared = Enumerable.Range(0, 40).Select(i => pool.Intern("s" + i)).ToArray();

		foreach (var value in shared)
		{
			var copy = new string(value.AsSpan());
			Assert.NotSame(value, copy);
			Assert.Same(value, pool.Intern(copy));
		}

		Assert.Throws<ArgumentNullException>(() => pool.Intern(null));
	}
}
