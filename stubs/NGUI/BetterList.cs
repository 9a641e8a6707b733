// Stand-in for NGUI's BetterList<T> (NGUI is not here): a growable array whose `buffer` and `size` the callers
// read directly, with Add/Remove/RemoveAt/Contains/IndexOf/ToArray/Sort over the used part of the buffer.
using System;
using System.Collections.Generic;

public partial class BetterList<T>
{
    public delegate int CompareFunc(T left, T right);

    public T[] buffer;
    public int size = 0;

    public T this[int i]
    {
        // Reading or writing an index at or past size throws in this stub; NGUI's BetterList
        // indexes buffer unchecked and fails only past its length.
        get { if ((uint)i >= (uint)size) throw new IndexOutOfRangeException(); return buffer[i]; }
        set { if ((uint)i >= (uint)size) throw new IndexOutOfRangeException(); buffer[i] = value; }
    }

    void Grow()
    {
        T[] more = new T[buffer == null ? 32 : Math.Max(buffer.Length * 2, 32)];
        if (buffer != null && size > 0) Array.Copy(buffer, more, size);
        buffer = more;
    }

    public void Add(T item)
    {
        if (buffer == null || size == buffer.Length) Grow();
        buffer[size++] = item;
    }

    public int IndexOf(T item)
    {
        if (buffer == null) return -1;
        EqualityComparer<T> eq = EqualityComparer<T>.Default;
        for (int i = 0; i < size; ++i) if (eq.Equals(buffer[i], item)) return i;
        return -1;
    }

    public bool Contains(T item) { return IndexOf(item) >= 0; }

    public bool Remove(T item)
    {
        int i = IndexOf(item);
        if (i < 0) return false;
        RemoveAt(i);
        return true;
    }

    public void RemoveAt(int index)
    {
        // This stub throws on an index outside 0..size-1; NGUI's RemoveAt does nothing for such an
        // index.
        if ((uint)index >= (uint)size) throw new ArgumentOutOfRangeException("index");
        --size;
        Array.Copy(buffer, index + 1, buffer, index, size - index);
        buffer[size] = default(T);
    }

    public T[] ToArray()
    {
        // Returns a fresh copy of the used part in this stub; NGUI's ToArray trims buffer to size
        // and returns buffer itself.
        T[] result = new T[size];
        if (size > 0) Array.Copy(buffer, result, size);
        return result;
    }

    // Stable insertion sort, so items that compare equal keep their order.
    public void Sort(CompareFunc comparer)
    {
        for (int i = 1; i < size; ++i)
        {
            T item = buffer[i];
            int j = i - 1;
            while (j >= 0 && comparer(buffer[j], item) > 0) { buffer[j + 1] = buffer[j]; --j; }
            buffer[j + 1] = item;
        }
    }
}
