/*
 * Code-behind for a WPF user control; the constructor only loads the control's XAML-defined
 * content.
 */
using SoldeNia.WPF.Features.Recording;
using DravaFen.Features.Rayfin;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
  public partial class RayfinRecordingSettings : UserControl
  {
    public RayfinRecordingSettings()
    {
      InitializeComponent();
    }
  }
}
