namespace DravaFen.API.Shared.Dispatch
{
    /// <summary>
    /// MultiChannelRecorder imports this namespace but names none of its types; this keeps the
    /// namespace in the assembly so its using directive compiles.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
