namespace SoldeNia.WPF.Shared.Eventing
{
    /// <summary>
    /// Some files import this namespace but name none of its types; this keeps the namespace in
    /// the assembly so their using directive compiles.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
