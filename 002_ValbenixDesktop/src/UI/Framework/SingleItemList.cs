/*
 * Exposes one value through the non-generic IList and through the generic list, collection and
 * read-only list interfaces. All members are implemented explicitly, so the value is reached only
 * through an interface. Count is always 1, index 0 is the only valid index, and every mutator
 * throws NotSupportedException. Enumeration uses a nested enumerator that yields the value once
 * per pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Valbenix.UI.Framework;

/// <summary>A read-only list that holds exactly one item.</summary>
internal sealed class SingleItemList<T> : IList, IList<T>, IReadOnlyList<T>
{
    /// <summary>
    /// Fixed at construction; it may be null, and equality checks then compare against null.
    /// </summary>
    private readonly T Item;

    public SingleItemList(T item)
    {
        Item = item;
    }

    IEnumerator IEnumerable.GetEnumerator() => new Enumerator(Item);

    int ICollection.Count => 1;

    bool ICollection.IsSynchronized => false;

    /// <summary>
    /// Returns the list itself as the lock object.
    /// </summary>
    object ICollection.SyncRoot => this;

    /// <summary>
    /// Writes only the one slot at index; range checks are left to the array, which throws if index
    /// lies outside it.
    /// </summary>
    void ICollection.CopyTo(Array array, int index)
    {
        array.SetValue(Item, index);
    }

    object? IList.this[int index]
    {
        get
        {
            // Any index other than 0, negative ones included, throws.
            if (index != 0)
                throw new IndexOutOfRangeException();

            return Item;
        }
        set => throw new NotSupportedException();
    }

    bool IList.IsFixedSize => true;

    bool IList.IsReadOnly => true;

    int IList.Add(object? value)
    {
        throw new NotSupportedException();
    }

    void IList.Clear() => throw new NotSupportedException();

    /// <summary>
    /// Uses the default comparer for T, so equality follows T's own Equals.
    /// </summary>
    bool IList.Contains(object? value) => EqualityComparer<T>.Default.Equals(Item, (T)value!);

    int IList.IndexOf(object? value)
    {
        if (!EqualityComparer<T>.Default.Equals(Item, (T)value!))
            return -1;

        return 0;
    }

    void IList.Insert(int index, object? value)
    {
        throw new NotSupportedException();
    }

    void IList.Remove(object? value)
    {
        throw new NotSupportedException();
    }

    void IList.RemoveAt(int index)
    {
        throw new NotSupportedException();
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => new Enumerator(Item);

    int IReadOnlyCollection<T>.Count => 1;

    T IReadOnlyList<T>.this[int index]
    {
        get
        {
            if (index != 0)
                throw new IndexOutOfRangeException();

            return Item;
        }
    }

    int ICollection<T>.Count => 1;

    bool ICollection<T>.IsReadOnly => true;

    void ICollection<T>.Add(T item) => throw new NotSupportedException();

    void ICollection<T>.Clear() => throw new NotSupportedException();

    bool ICollection<T>.Contains(T item) => EqualityComparer<T>.Default.Equals(Item, item);

    /// <summary>
    /// Writes one element at arrayIndex; an index past the end makes the array throw.
    /// </summary>
    void ICollection<T>.CopyTo(T[] array, int arrayIndex)
    {
        array[arrayIndex] = Item;
    }

    bool ICollection<T>.Remove(T item) => throw new NotSupportedException();

    T IList<T>.this[int index]
    {
        get
        {
            if (index != 0)
                throw new IndexOutOfRangeException();

            return Item;
        }
        set => throw new NotSupportedException();
    }

    int IList<T>.IndexOf(T item)
    {
        if (!EqualityComparer<T>.Default.Equals(Item, item))
            return -1;

        return 0;
    }

    void IList<T>.Insert(int index, T item) => throw new NotSupportedException();

    void IList<T>.RemoveAt(int index) => throw new NotSupportedException();

    /// <summary>
    /// Yields the item once: the first MoveNext returns true, and later calls return false until
    /// Reset. Each GetEnumerator call creates a fresh instance, so passes are independent.
    /// </summary>
    private sealed class Enumerator : IEnumerator, IEnumerator<T>
    {
        private readonly T Item;
        private bool MoveNextCalled;

        public Enumerator(T item)
        {
            Item = item;
        }

        /// <summary>
        /// Current returns the item in any state, even before MoveNext or after the end.
        /// </summary>
        object IEnumerator.Current => Item!;

        T IEnumerator<T>.Current => Item;

        bool IEnumerator.MoveNext()
        {
            if (MoveNextCalled) return false;
            // The assignment evaluates to true, so this sets the flag and reports the single
            // element.
            return MoveNextCalled = true;
        }

        void IEnumerator.Reset() => MoveNextCalled = false;

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
    }
}
