/*
 * Stand-in for Il2CppInterop, which wraps the game's IL2CPP objects for managed code. Here every
 * "IL2CPP" object is a plain managed one: a pointer is a number unique to the object, a cast is a
 * managed cast, and the IL2CPP collections are the BCL's own.
 */
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer;

        public Il2CppObjectBase()
        {
            Pointer = (nint)Interlocked.Increment(ref _lastPointer);
        }

        /* The engine hands a component its native object; here a fresh one is made. */
        public Il2CppObjectBase(IntPtr pointer) : this()
        {
        }

        public nint Pointer { get; }

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppSystem
{
    /* Equal for the same managed type, as the runtime's one type object per class is. */
    public sealed record Type(System.Type ManagedType);
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
        where TKey : notnull
    {
    }
}
