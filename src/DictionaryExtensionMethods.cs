using System;
using System.Collections.Generic;

namespace SolmeTix.LazyProvider;

internal static class DictionaryExtensionMethods
{
	/// <summary>
	/// Returns the value stored under key, or stores and returns what valueFactory makes for it.
	/// </summary>
	public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
	{
		if (!dictionary.TryGetValue(key, out var value))
		{
			value = valueFactory(key);
			dictionary.Add(key, value);
		}

		return value;
	}
}
