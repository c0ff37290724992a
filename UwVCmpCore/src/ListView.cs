/*
 * A read-only view of a list, so callers cannot cast it back and change it.
 */
using System.Collections;

namespace UwVCmp.Core;

public sealed class ListView<T>(List<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];
    public int Count => items.Count;
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
