using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.MediaCaptureWizard;

/// <summary>
/// Interaction logic for MediaCaptureSettings.xaml
/// </summary>
public partial class MediaCaptureSettings : UserControl
{
    /// <summary>
    /// Only hosts the folder and file settings control.
    /// </summary>
    public MediaCaptureSettings()
    {
        InitializeComponent();
    }
}
