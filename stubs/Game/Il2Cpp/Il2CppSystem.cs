// Stand-in for Il2CppSystem, the game's own copy of the .NET base types as seen through the interop
// layer: Object, Type, the generic List with its Enumerator, DateTime and DateTimeKind.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType());
    }

    public class Type : Object
    {
        readonly System.Type _type;
        public Type(System.Type type) { _type = type; }
        public string Name => _type.Name;
        public string FullName => _type.FullName;
    }

    public enum DateTimeKind { Unspecified, Utc, Local }

    public struct DateTime
    {
        public DateTime(long ticks, DateTimeKind kind) { Ticks = ticks; Kind = kind; }
        public long Ticks { get; }
        public DateTimeKind Kind { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public List() { }
        public List(IEnumerable<T> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int i) => _items.RemoveAt(i);
        public void Insert(int i, T item) => _items.Insert(i, item);
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Clear() => _items.Clear();
        public T[] ToArray() => _items.ToArray();

        public Enumerator GetEnumerator() => new Enumerator(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public class Enumerator : Object
        {
            readonly List<T> _list;
            int _at = -1;
            internal Enumerator(List<T> list) { _list = list; }
            /// <summary>
            /// Changes to the list mid-walk go unnoticed here; the game's List enumerator, like
            /// .NET's, throws InvalidOperationException at the next MoveNext.
            /// </summary>
            public bool MoveNext() => ++_at < _list.Count;
            /// <summary>
            /// Past the end this throws, where .NET's enumerator gives the default value.
            /// </summary>
            public T Current => _list[_at];
        }
    }
}
