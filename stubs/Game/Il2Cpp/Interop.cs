// Stand-in for Il2CppInterop.Runtime, the bridge that wraps the game's native IL2CPP objects for
// managed mods. Here every object is managed already: a wrapper is the object itself, TryCast is a
// type test and Pointer is a stable per-object handle. IL2CPP's field look-ups answer from reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long s_next;
        internal IntPtr m_Pointer = (IntPtr)Interlocked.Increment(ref s_next);

        /// <summary>The native object's handle: equal for two views of the same object.</summary>
        public IntPtr Pointer => m_Pointer;

        internal void NewPointer() { m_Pointer = (IntPtr)Interlocked.Increment(ref s_next); }

        /// <summary>This object viewed as T, or null when it is no T.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> : IEnumerable<T> where T : unmanaged
    {
        readonly T[] _items;
        public Il2CppStructArray(long size) { _items = new T[size]; }
        public Il2CppStructArray(T[] items) { _items = items; }
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public int Length => _items.Length;
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
        public static implicit operator T[](Il2CppStructArray<T> a) => a?._items;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : IEnumerable<T> where T : Il2CppObjectBase
    {
        readonly T[] _items;
        public Il2CppReferenceArray(long size) { _items = new T[size]; }
        public Il2CppReferenceArray(T[] items) { _items = items; }
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public int Length => _items.Length;
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
        public static implicit operator T[](Il2CppReferenceArray<T> a) => a?._items;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>Native class handles: one per managed type, handed out on first use.</summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr = IL2CPP.ClassOf(typeof(T));
    }

    public static class IL2CPP
    {
        static readonly List<object> s_handles = new List<object> { null };

        static IntPtr Handle(object o)
        {
            lock (s_handles)
            {
                int i = s_handles.IndexOf(o);
                if (i < 0) { s_handles.Add(o); i = s_handles.Count - 1; }
                return (IntPtr)i;
            }
        }

        static object Of(IntPtr h) { lock (s_handles) return (int)h > 0 && (int)h < s_handles.Count ? s_handles[(int)h] : null; }

        internal static IntPtr ClassOf(Type t) => Handle(t);

        /// <summary>The field's handle, or zero when the class has no field of that name.</summary>
        public static IntPtr GetIl2CppField(IntPtr klass, string fieldName)
        {
            FieldInfo f = (Of(klass) as Type)?.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            return f == null ? IntPtr.Zero : Handle(f);
        }

        /// <summary>The field's attribute bits, as IL2CPP gives them (0x10 static, 0x40 literal).</summary>
        public static int il2cpp_field_get_flags(IntPtr field) => Of(field) is FieldInfo f ? (int)f.Attributes : 0;
    }
}
