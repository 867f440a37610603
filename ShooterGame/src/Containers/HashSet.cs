using System;

namespace Containers
{
    /// <summary>
    /// This is a set implementation backed by an array,
    /// meant for values that are added once
    /// and in large amount.
    /// </summary>
    public class HashSet<T>
    {
        T[] data;
        int count;

        public HashSet() : this(8) { }

        public HashSet(int capactity)
        {
            data = new T[capactity];
            count = 0;
        }

        public void Add(T t)
        {
            if (Contains(t))
            {
                return;
            }

            if (count < data.Length)
            {
                data[count++] = t;
            }
            else
            {
                Array.Resize<T>(ref data, data.Length * 2);
                data[count++] = t;
            }
        }

        /// <summary>
        /// Empties the hashset.
        /// Not thread safe.
        /// </summary>
        public void Clear()
        {
            count = 0;
        }

        /// <summary>
        /// WARNING: This function is not thread safe
        /// while the set is being changed (Add/Clear).
        /// </summary>
        public T this[int index]
        {
            get { return data[index]; }
        }

        public int Count
        {
            get { return count; }
        }

        public bool Contains(T t)
        {
            for (int i = 0; i < count; i++)
            {
                if (data[i].Equals(t))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
