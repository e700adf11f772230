namespace SoldeNia.WPF.Features.Recording
{
    /// <summary>
    /// RayfinInternalRecorder imports this class statically but names none of its members; this
    /// keeps the import compiling.
    /// </summary>
    public static class RecorderVM
    {
    }
}
