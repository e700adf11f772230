/*
 * Code-behind for the still-settings user control. It only loads its XAML through
 * InitializeComponent.
 */
using SymeBex.FenreRia.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Stills
{
    /// <summary>
    /// Interaction logic for StillSettings.xaml
    /// </summary>
    public partial class StillSettings : UserControl
    {
        public StillSettings()
        {
            InitializeComponent();
        }
    }
}
