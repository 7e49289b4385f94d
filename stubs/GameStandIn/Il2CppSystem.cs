// Stand-in for Il2CppSystem (mscorlib as Il2CppInterop projects it): Object, Type and the generic collections.
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => new(GetType());
    }

    public class Type : Object
    {
        public Type(System.Type type) { ManagedType = type; }
        public System.Type ManagedType { get; }
        public string Name => ManagedType.Name;
    }

    /// <summary>Only as the parameter type of EnhancedScroller.JumpToDataIndex.</summary>
    public class Action : Object
    {
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        internal readonly System.Collections.Generic.List<T> Items = new();

        public int Count => Items.Count;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public void Add(T item) => Items.Add(item);
        public void Insert(int index, T item) => Items.Insert(index, item);
        public bool Remove(T item) => Items.Remove(item);
        public void RemoveAt(int index) => Items.RemoveAt(index);
        public void Clear() => Items.Clear();
        public bool Contains(T item) => Items.Contains(item);
        public int IndexOf(T item) => Items.IndexOf(item);
        /// <summary>
        /// The enumerator walks a copy, so changing the list mid-loop gives no error, unlike the
        /// real List, whose enumerator then throws InvalidOperationException.
        /// </summary>
        public Enumerator GetEnumerator() => new(Items.ToArray());

        public class Enumerator : Il2CppSystem.Object
        {
            private readonly T[] _items;
            private int _index = -1;
            internal Enumerator(T[] items) { _items = items; }
            public T Current => _items[_index];
            public bool MoveNext() => ++_index < _items.Length;
        }
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object where TKey : notnull
    {
        internal readonly System.Collections.Generic.Dictionary<TKey, TValue> Items = new();

        public int Count => Items.Count;
        public TValue this[TKey key] { get => Items[key]; set => Items[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) => Items.TryGetValue(key, out value!);
        public bool ContainsKey(TKey key) => Items.ContainsKey(key);
        public void Add(TKey key, TValue value) => Items.Add(key, value);
        public bool Remove(TKey key) => Items.Remove(key);
        public void Clear() => Items.Clear();
        /// <summary>
        /// As with List, a copy is walked, so changing the dictionary mid-loop does not throw here
        /// as the real one does.
        /// </summary>
        public Enumerator GetEnumerator() => new(System.Linq.Enumerable.ToArray(Items));

        public class Enumerator : Il2CppSystem.Object
        {
            private readonly System.Collections.Generic.KeyValuePair<TKey, TValue>[] _items;
            private int _index = -1;
            internal Enumerator(System.Collections.Generic.KeyValuePair<TKey, TValue>[] items) { _items = items; }
            public KeyValuePair<TKey, TValue> Current => new(_items[_index].Key, _items[_index].Value);
            public bool MoveNext() => ++_index < _items.Length;
        }
    }

    public class KeyValuePair<TKey, TValue> : Il2CppSystem.Object
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }
}
