/*
 * Takes the full path of the next integrity-elements recording file.
 */
namespace DravaFen.API.Interfaces
{
    public interface IIntegrityElementsRecorder
    {
        void SetFilenameIE(string fileName);
    }
}
