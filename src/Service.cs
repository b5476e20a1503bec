namespace SolmeTix.LazyProvider;

/// <summary>
/// Holds one instance per T. A caller registers its provider here with
/// Service&lt;ILazyObjectProvider&gt;.SetInstance before the first LazyObjectModel of each T.
/// </summary>
public static class Service<T>
{
	private static T _instance;

	public static T GetInstance()
	{
		return _instance;
	}

	public static void SetInstance(T instance)
	{
		_instance = instance;
	}
}
