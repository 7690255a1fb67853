// Stand-in for Il2CppInterop's type injection (ClassInjector), for running ModOptions outside the game.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

public sealed class RegisterTypeOptions
{
    /// Game interfaces the injected type implements; TryCast to their wrappers succeeds.
    public Type[] Interfaces { get; set; }
}

public static class ClassInjector
{
    private static readonly Dictionary<Type, Type[]> Interfaces = new();

    public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp<T>(new RegisterTypeOptions());

    public static void RegisterTypeInIl2Cpp<T>(RegisterTypeOptions options) where T : class
    {
        lock (Interfaces)
            Interfaces[typeof(T)] = options?.Interfaces ?? [];
    }

    /// The pointer a new injected object is built on.
    public static IntPtr DerivedConstructorPointer<T>() => Il2CppObjectBase.NewPointer();

    /// Makes the new object the one behind its pointer.
    public static void DerivedConstructorBody(Il2CppObjectBase obj) => Il2CppObjectBase.Register(obj);

    internal static Type[] InterfacesOf(Type type)
    {
        lock (Interfaces)
            return Interfaces.GetValueOrDefault(type) ?? [];
    }
}
