using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ECUtilLib
{
    /// <summary>
    /// Bounded queue in a ring. Data is the raw storage: once Count reaches the capacity each
    /// Enqueue overwrites the oldest item, at GetStartIndex(), which then moves on by one.
    /// GetStopIndex() is the raw index of the newest item. The indexer and ToArray go in logical
    /// order, oldest first.
    /// </summary>
    [Serializable]
    public class ListQueue<T>
    {
        private const int DefaultCapacity = 500000;
        private readonly List<T> _data = new List<T>();
        private readonly int _capacity;
        private int _start;

        public ListQueue() : this(DefaultCapacity)
        {
        }

        public ListQueue(int capacity)
        {
            _capacity = capacity;
        }

        public List<T> Data
        {
            get { return _data; }
        }

        public int Count
        {
            get { return _data.Count; }
        }

        public T this[int index]
        {
            get { return _data[(_start + index) % _data.Count]; }
        }

        public void Enqueue(T item)
        {
            if (_data.Count < _capacity)
            {
                _data.Add(item);
            }
            else
            {
                _data[_start] = item;
                _start = (_start + 1) % _data.Count;
            }
        }

        public void Clear()
        {
            _data.Clear();
            _start = 0;
        }

        public T[] ToArray()
        {
            // Count and start are read once, as points may be added meanwhile.
            int count = _data.Count;
            int start = _start;
            T[] array = new T[count];
            _data.CopyTo(start, array, 0, count - start);
            _data.CopyTo(0, array, count - start, start);
            return array;
        }

        public int GetStartIndex()
        {
            return _start;
        }

        public int GetStopIndex()
        {
            return (_data.Count == 0) ? -1 : (_start + _data.Count - 1) % _data.Count;
        }
    }

    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public SerializableDictionary()
        {
        }

        protected SerializableDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
