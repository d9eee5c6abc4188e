// Stand-in for Il2CppInterop, the layer that wraps the game's IL2CPP objects for managed code. Here
// every engine object is a plain managed object, so one wrapper stands for one object and its
// Pointer is a number handed out once per object.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _lastPointer;

        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref _lastPointer));

        /// <summary>
        /// True once the engine object behind a wrapper is gone; a managed stand-in lives as long as
        /// it is referenced, so never.
        /// </summary>
        public bool WasCollected => false;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] items) => _items = (T[])items.Clone();

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        internal T[] ToArray() => (T[])_items.Clone();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
