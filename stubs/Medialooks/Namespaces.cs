// Stand-in for the Medialooks MPlatform SDK (not served by any registry): a renderer and device
// layer, so a plain stand-in. The program imports these namespaces of the SDK (MLPROXYLib,
// Medialooks.MPlatform, Medialooks.MPlatform.Unsorted) but names nothing in them, so each holds
// only an empty marker that makes the namespace exist.
namespace MLPROXYLib
{
    internal static class NamespaceMarker
    {
    }
}

namespace Medialooks.MPlatform
{
    internal static class NamespaceMarker
    {
    }
}

namespace Medialooks.MPlatform.Unsorted
{
    internal static class NamespaceMarker
    {
    }
}
