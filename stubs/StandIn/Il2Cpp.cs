// Stand-in for Il2CppInterop and the Il2CppSystem types the plugin uses: plain .NET objects. Not the real thing.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase(IntPtr pointer)
    {
        private static long _lastPointer;

        /// <summary>Unique per object, like the native pointer it stands for.</summary>
        public IntPtr Pointer { get; protected set; } = pointer;

        public static IntPtr NewPointer() => new(Interlocked.Increment(ref _lastPointer));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T>(T[] items) where T : Il2CppObjectBase
    {
        public int Length => items.Length;
        public T this[int index] => items[index];
    }
}

namespace Il2CppSystem
{
    public class Type(System.Type type)
    {
        public System.Type SystemType => type;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
