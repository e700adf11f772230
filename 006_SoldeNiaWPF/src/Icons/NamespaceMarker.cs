namespace SoldeNia.WPF.Icons
{
    /// <summary>
    /// Files import this namespace without naming a type of it yet; this keeps the namespace in
    /// the assembly.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
