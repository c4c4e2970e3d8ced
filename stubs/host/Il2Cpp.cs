// Подмена Il2CppInterop и Il2CppSystem: массивы и список поверх обычных .NET
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] items;
        public Il2CppArrayBase(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a.items;
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// Only the .NET list here; Il2CppInterop's type of this name wraps a list held in the IL2CPP
    /// runtime.
    /// </summary>
    public class List<T> : System.Collections.Generic.List<T> { }
}
