namespace DravaFen.Misc
{
    /// <summary>
    /// StreamLogInService imports this namespace without naming a type of it yet; this keeps the
    /// namespace in the assembly.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
