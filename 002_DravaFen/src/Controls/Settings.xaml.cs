/*
 * Code-behind for the settings control; the constructor does nothing but load the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using SymeBex.Extensions;

namespace DravaFen.Controls
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : UserControl
    {
        public Settings()
        {
            InitializeComponent();
        }
    }
}
