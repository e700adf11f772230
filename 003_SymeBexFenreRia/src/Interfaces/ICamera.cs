namespace SymeBex.FenreRia.Interfaces
{
    /// <summary>
    /// A detected camera: the capture device it is on and the format it sends.
    /// </summary>
    public interface ICamera
    {
        string Format { get; }
        string VideoDevice { get; }
    }
}
