/*
 * Declares only three private ROM directory fields and no members that use them.
 */
namespace DravaFen.Features.Rayfin
{
    public class CloudRayfinUpdateService
    {
        private string mk1RomDirectory;
        private string mk2RomDirectory;
        private string zoomRomDirectory;
    }
}
