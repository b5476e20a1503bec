/*
 * Pushes a lazy handle's current value into the callback at once, keeps it subscribed to later
 * updates, and detaches it through the controller's RunWhenUnbind hook.
 */
using System;

namespace SolmeTix.LazyProvider;

public static class BindingControllerExtensionMethods
{
    public static void TrackLazyObject<T>(this IBindingController controller, LazyObjectModel<T> lazyObjectModel, Action<T> update) where T : class
    {
        lazyObjectModel.Updated += update;
        update((T)lazyObjectModel);

        controller.RunWhenUnbind(() =>
        {
            lazyObjectModel.Updated -= update;
        });
    }
}
