/*
 * Interns objects by equality through weak references. Intern returns an equal object that is
 * still alive in the pool, or else stores the argument in a slot whose target was collected, or
 * else grows the array. The whole call runs under one lock, so scanning, slot reuse and resizing
 * never interleave between callers. Slots whose targets have been collected become free for reuse.
 */
using System;
using System.Threading;

namespace SolmeTix.LazyProvider;

public class WeakInternPool<T> where T : class
{
    public int NewSlotsOnResize { get; set; } = 16;

    private readonly Lock RESIZE_LOCK = new();

    private WeakReference<T>[] _weakArray = new WeakReference<T>[16];

    public T Intern(T obj)
    {
        if (obj == null)
            throw new ArgumentNullException(nameof(obj));

        // One caller at a time scans and stores, so two callers with equal objects can't both miss
        // and store their own. The lock is re-entered by the resize below.
        using var scope = RESIZE_LOCK.EnterScope();

        int index = -1;
        WeakReference<T>[] array = _weakArray;

        // One pass looks for an equal live object, comparing hash codes before calling Equals, and
        // remembers the last collected slot. Null entries are skipped.
        for (int i = 0; i < array.Length; i++)
        {
            WeakReference<T> weak = array[i];
            if (weak == null)
                continue;

            if (weak.TryGetTarget(out var target))
            {
                if (target.GetHashCode() == obj.GetHashCode() && Equals(target, obj))
                    return target;
            }
            else
                index = i;
        }

        if (index != -1)
        {
            lock (array[index])
            {
                if (!array[index].TryGetTarget(out var _))
                {
                    array[index].SetTarget(obj);
                    return obj;
                }
            }

            for (index = 0; index < array.Length; index++)
            {
                var weak = array[index];
                if (weak == null || weak.TryGetTarget(out var _))
                    continue;

                lock (weak)
                {
                    if (!weak.TryGetTarget(out var _))
                    {
                        weak.SetTarget(obj);
                        return obj;
                    }
                }
            }
        }

        lock (RESIZE_LOCK)
        {
            // For example, with 16 slots and the default growth of 16, the array grows to 32. The
            // object goes into slot 16, and slots 17 to 31 get empty weak references for later
            // reuse.
            index = _weakArray.Length;

            var size = _weakArray.Length + NewSlotsOnResize;

            Array.Resize(ref _weakArray, size);

            array = _weakArray;

            array[index] = new WeakReference<T>(obj);
            index++;

            for (; index < size; index++)
                array[index] = new WeakReference<T>(null);

            return obj;
        }
    }
}
