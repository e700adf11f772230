namespace DravaFen.Localization
{
    /// <summary>
    /// RayfinInternalStillService imports this namespace without naming a type of it yet; this
    /// keeps the namespace in the assembly.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
