// Stand-in for Unity's UnityEngine.UIElements namespace (not the engine). The project only imports the
// namespace; this marker type makes it exist.
namespace UnityEngine.UIElements
{
    internal static class NamespaceMarker { }
}
