/*
 * Code-behind for the proxy settings control; its constructor only loads the XAML with no extra
 * logic.
 */
using System.Windows;
using System.Windows.Controls;
using SymeBex.Extensions;

namespace DravaFen.Controls
{
    /// <summary>
    /// Interaction logic for ProxySettings.xaml
    /// </summary>
    public partial class ProxySettings : UserControl
    {
        public ProxySettings()
        {
            InitializeComponent();
        }
    }
}
