/*
 * Makes D3DImage's non-public CopyBackBuffer callable from outside, returning the current back
 * buffer as a bitmap.
 */
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SymeBex.FenreRia.ViewModels
{
    public class SoldeNiaImage : D3DImage
    {
        public BitmapSource CopyBackBuffer()
        {
            return base.CopyBackBuffer();
        }
    }
}
