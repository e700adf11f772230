/*
 * Code-behind for a XAML view whose constructor only loads its markup through InitializeComponent.
 */
namespace DravaFen.Features.Rayfin
{
    public partial class RayfinDataDisplay
    {
        public RayfinDataDisplay()
        {
            InitializeComponent();
        }
    }
}
