/*
 * A read-only list of count items that are made only when asked for, so a list box can show
 * millions of rows and index them without enumerating. Items made recently are kept, so asking
 * for the same index again gives the same object (which selection relies on).
 */
using System.Collections;

namespace UwDiff.App.Views;

public sealed class VirtualList<T>(int count, Func<int, T> make) : IList, IReadOnlyList<T> where T : class
{
    const int Keep = 4096;
    readonly Dictionary<int, T> _made = [];

    public T this[int index]
    {
        get
        {
            if ((uint)index >= (uint)count) throw new ArgumentOutOfRangeException(nameof(index));
            if (_made.TryGetValue(index, out var item)) return item;
            if (_made.Count >= Keep) _made.Clear();
            return _made[index] = make(index);
        }
    }

    object? IList.this[int index]
    {
        get => this[index];
        set => throw new NotSupportedException();
    }

    public int Count => count;
    public bool IsFixedSize => true;
    public bool IsReadOnly => true;
    public bool IsSynchronized => false;
    public object SyncRoot => this;

    public int IndexOf(object? value)
    {
        foreach (var (index, item) in _made)
            if (ReferenceEquals(item, value)) return index;
        return -1;
    }

    public bool Contains(object? value) => IndexOf(value) >= 0;

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < count; i++) yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void CopyTo(Array array, int index)
    {
        for (int i = 0; i < count; i++) array.SetValue(this[i], index + i);
    }

    public int Add(object? value) => throw new NotSupportedException();
    public void Clear() => throw new NotSupportedException();
    public void Insert(int index, object? value) => throw new NotSupportedException();
    public void Remove(object? value) => throw new NotSupportedException();
    public void RemoveAt(int index) => throw new NotSupportedException();
}
