// Stand-in for Il2CppInterop.Runtime: the wrapper base of every game object, its arrays and type handles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer;
        /// <summary>
        /// The pointer here is a counter value from one process-wide sequence, not a native
        /// address.
        /// </summary>
        private readonly IntPtr _pointer = new(Interlocked.Increment(ref _nextPointer));

        /// <summary>One wrapper stands for one native object, so the pointer is unique per object.</summary>
        public IntPtr Pointer => WasCollected ? IntPtr.Zero : _pointer;
        public bool WasCollected { get; set; }

        public T Cast<T>() where T : Il2CppObjectBase => (T)(object)this;
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;
        protected Il2CppArrayBase(T[] items) { _items = items; }
        public int Length => _items.Length;
        /// <summary>
        /// The indexer here only reads; the real array base also lets items be set.
        /// </summary>
        public T this[int index] => _items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(params T[] items) : base(items) { }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector { }
}

namespace Il2CppInterop.Runtime.Runtime
{
    public static class Runtime_NamespaceAnchor { }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}
