// Stand-in for namespaces of Unity and Il2CppInterop that src/ names in usings but takes nothing from.

// A namespace exists for another assembly only when it holds a type, hence one internal marker in each.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.UI
{
    internal static class NamespaceMarker { }
}
