/*
 * Code-behind for a settings user control. The constructor only loads its XAML through
 * InitializeComponent.
 */
using SoldeNia.WPF.Shared;
using SymeBex.Extras;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Settings user control
    /// </summary>
    public partial class RayfinSettings : UserControl
    {
        public RayfinSettings()
        {
            InitializeComponent();
        }
    }
}
