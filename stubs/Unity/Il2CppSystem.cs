// Stand-in for the game's IL2CPP base object (Il2CppSystem.Object), for running ModOptions outside the game.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

public class Object : Il2CppObjectBase
{
    /// A new object: a pointer of its own, registered under it.
    public Object() : base(NewPointer()) => Register(this);

    public Object(IntPtr pointer) : base(pointer)
    {
    }
}
