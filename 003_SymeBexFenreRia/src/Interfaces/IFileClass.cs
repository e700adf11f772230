/*
 * Extends preview input with setting, starting and stopping file playback.
 */
namespace SymeBex.FenreRia.Interfaces;

public interface IFileClass : IPreviewInput
{
    void FileNameSet(string address, string parameters);
    void FilePlayStart();
    void FilePlayStop(double delay);
}
