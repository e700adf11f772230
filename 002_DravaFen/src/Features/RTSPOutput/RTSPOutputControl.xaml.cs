/*
 * Code-behind for a user control that only loads its XAML-defined layout and holds no logic of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.RTSPOutput
{
    /// <summary>
    /// Interaction logic for RTSPOutputControl.xaml
    /// </summary>
    public partial class RTSPOutputControl : UserControl
    {
        public RTSPOutputControl()
        {
            InitializeComponent();
        }
    }
}
