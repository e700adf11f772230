namespace SymeBex.FenreRia.Enums
{
    /// <summary>
    /// Kinds of device on a live source; the name in lower case is the SDK's device type, e.g.
    /// Video is "video".
    /// </summary>
    public enum DeviceTypes
    {
        Video
    }
}
