using System;
using System.Collections.Generic;

namespace Waste
{
    /// <summary>
    /// A free list of reusable objects: Get pops one or makes a new one, Put keeps one for later.
    /// </summary>
    public class CacheList<T> where T : new()
    {
        private Stack<T> mItems;

        public CacheList(Int32 capacity)
        {
            this.mItems = new Stack<T>(capacity);
        }

        public T Get()
        {
            if (this.mItems.Count > 0)
                return this.mItems.Pop();
            return new T();
        }

        public void Put(T item)
        {
            if (item == null)
                return;
            this.mItems.Push(item);
        }

        public void Clear()
        {
            this.mItems.Clear();
        }
    }
}
