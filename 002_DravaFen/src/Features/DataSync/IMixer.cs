using MPLATFORMLib;

namespace DravaFen.Features.DataSync
{
    /// <summary>
    /// A mixer that embeds something in the picture of a stream; the stream is sent from
    /// <see cref="Mixer"/>.
    /// </summary>
    public interface IMixer
    {
        IMPlugins Mixer { get; }

        void Close();

        void SetFrequency(int hz);
    }
}
