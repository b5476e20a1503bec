using System;

namespace SolmeTix.LazyProvider;

/// <summary>
/// A caller's binding controller. TrackLazyObject hands it the action that stops tracking.
/// </summary>
public interface IBindingController
{
	/// <summary>
	/// Runs action when the controller unbinds.
	/// </summary>
	void RunWhenUnbind(Action action);
}
