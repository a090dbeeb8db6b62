// Stand-in for Il2CppInterop's array wrappers: an IL2CPP array as the mod sees it, convertible to
// and from a managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items; }

        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}
