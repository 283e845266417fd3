// A plain stand-in for Il2CppInterop, part of the game's host: in an Il2Cpp game, Unity's
// GetComponentsInChildren returns this array type, which converts to T[] where the mod assigns it.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        private readonly T[] items;

        public Il2CppArrayBase(T[] items)
        {
            this.items = items;
        }

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;
    }
}
