/*
 * Code-behind for a network statistics control that loads its XAML and exposes a Server string
 * dependency property for the markup to set or bind.
 */
using System.Windows;
using System.Windows.Controls;
using SymeBex.Extensions;

namespace DravaFen.Controls
{
    /// <summary>
    /// Interaction logic for NetworkStats.xaml
    /// </summary>
    public partial class NetworkStats : UserControl
    {
        public NetworkStats()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to an empty string, so an unset server reads as empty text, not null.
        /// </summary>
        public static readonly DependencyProperty ServerProperty = DependencyProperty.Register(
    nameof(Server), typeof(string), typeof(NetworkStats), new PropertyMetadata(string.Empty));

        public string Server
        {
            get { return (string)GetValue(ServerProperty); }
            set { SetValue(ServerProperty, value); }
        }
    }
}
