namespace SymeBex.FenreRia.Core.BlackmagicDesign.Resources
{
    /// <summary>
    /// No type of this namespace is used yet, but files import it; this keeps the namespace in
    /// being.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
