// Stand-in for Unity.Collections.NativeArray<T>: a managed array that must be disposed once.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
        Persistent = 4
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        // Shared by copies of the array, so disposing one copy disposes them all.
        sealed class Store
        {
            internal T[] items;
        }

        Store store;

        public NativeArray(int length, Allocator allocator)
        {
            store = new Store { items = new T[length] };
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            store = new Store { items = (T[])array.Clone() };
        }

        public bool IsCreated => store != null;

        public int Length => Items.Length;

        T[] Items => store?.items ?? throw new ObjectDisposedException("The NativeArray has been deallocated.");

        public T this[int index]
        {
            get { return Items[index]; }
            set { Items[index] = value; }
        }

        // Throws when the array was never allocated or was disposed already.
        public void Dispose()
        {
            if (store == null || store.items == null)
                throw new InvalidOperationException("The NativeArray can not be Disposed because it was not allocated with a valid allocator.");
            store.items = null;
            store = null;
        }

        public T[] ToArray() => (T[])Items.Clone();
    }
}
