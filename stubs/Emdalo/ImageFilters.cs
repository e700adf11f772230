// Stand-in for the Emdalo image enhancement library (not served by any registry): EnhanceImage hands its
// input back unchanged.
using System.Drawing;

namespace Emdalo
{
    public class ImageFilters
    {
        public Image EnhanceImage(Image image) => image;
    }
}
