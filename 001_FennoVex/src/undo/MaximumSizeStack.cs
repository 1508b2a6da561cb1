using System;
using System.Collections.Generic;

namespace FennoVex.undo
{
    /// <summary>
    /// A stack holding at most maxSize entries; pushing onto a full stack drops the oldest entry.
    /// </summary>
    public class MaximumSizeStack<T>
    {
        private LinkedList<T> _items = new LinkedList<T>();
        private int _maxSize;

        public int Count
        {
            get { return _items.Count; }
        }

        public MaximumSizeStack(int maxSize)
        {
            _maxSize = maxSize;
        }

        public void Push(T item)
        {
            _items.AddFirst(item);
            if (_items.Count > _maxSize)
                _items.RemoveLast();
        }

        /// <summary>
        /// Throws InvalidOperationException on an empty stack, as Peek does.
        /// </summary>
        public T Pop()
        {
            T item = Peek();
            _items.RemoveFirst();
            return item;
        }

        public T Peek()
        {
            if (_items.Count == 0)
                throw new InvalidOperationException("stack is empty");
            return _items.First.Value;
        }

        public void Clear()
        {
            _items.Clear();
        }
    }
}
