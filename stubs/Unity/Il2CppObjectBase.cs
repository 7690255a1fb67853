// Stand-in for Il2CppInterop's object wrappers (Il2CppObjectBase), for running ModOptions outside the game.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Il2CppInterop.Runtime.Injection;

namespace Il2CppInterop.Runtime.InteropTypes;

/// A managed view of a native object, known by its pointer. Here the "native object" is the managed object
/// registered under that pointer, so interface wrappers made from the same pointer reach it.
public class Il2CppObjectBase
{
    private static readonly Dictionary<IntPtr, Il2CppObjectBase> Registered = new();
    private static long _lastPointer;

    public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

    public IntPtr Pointer { get; }

    /// A fresh pointer, never zero, never handed out twice.
    public static IntPtr NewPointer() => new(Interlocked.Increment(ref _lastPointer));

    /// Makes obj the object behind its pointer.
    public static void Register(Il2CppObjectBase obj)
    {
        lock (Registered)
            Registered[obj.Pointer] = obj;
    }

    /// The object registered under pointer, or null.
    public static object Resolve(IntPtr pointer)
    {
        lock (Registered)
            return Registered.GetValueOrDefault(pointer);
    }

    /// Two wrappers of the same native object are equal, as a wrapper and its target are.
    public override bool Equals(object obj) => obj is Il2CppObjectBase other && other.Pointer == Pointer;

    public override int GetHashCode() => Pointer.GetHashCode();

    /// This object, or its target, seen as T; an interface wrapper is made when the target's type implements it.
    public T TryCast<T>() where T : Il2CppObjectBase
    {
        if (this is T self)
            return self;
        var target = Resolve(Pointer);
        if (target is T same)
            return same;
        if (target is null || !Implements(target.GetType(), typeof(T)))
            return null;
        return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, [Pointer], null);
    }

    public T Cast<T>() where T : Il2CppObjectBase =>
        TryCast<T>() ?? throw new InvalidCastException($"{GetType().FullName} cannot be cast to {typeof(T).FullName}.");

    /// What an interface wrapper's method does: runs the method of that name on the object behind the pointer.
    protected object InvokeTarget(string method, params object[] args)
    {
        var target = Resolve(Pointer) ?? throw new NullReferenceException($"No object is registered under {Pointer}.");
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var found = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
            if (found is null)
                continue;
            try
            {
                return found.Invoke(target, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
        throw new MissingMethodException(target.GetType().FullName, method);
    }

    /// Interfaces come from ClassInjector for injected types and from [Il2CppImplements] for the game's own.
    private static bool Implements(Type type, Type wrapper)
    {
        for (var t = type; t != null; t = t.BaseType)
            if (ClassInjector.InterfacesOf(t).Any(wrapper.IsAssignableFrom))
                return true;
        return type.GetCustomAttributes<Il2CppImplementsAttribute>(true)
            .SelectMany(attribute => attribute.Interfaces)
            .Any(wrapper.IsAssignableFrom);
    }
}

/// Names the game interfaces (interface-wrapper types) a stand-in game class implements.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class Il2CppImplementsAttribute(params Type[] interfaces) : Attribute
{
    public Type[] Interfaces { get; } = interfaces;
}
