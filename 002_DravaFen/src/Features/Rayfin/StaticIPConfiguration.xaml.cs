/*
 * Code-behind for a static IP form whose button pushes the bound text of all five address fields
 * to their sources in one step.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for StaticIPConfiguration.xaml
    /// </summary>
    public partial class StaticIPConfiguration : UserControl
    {
        public StaticIPConfiguration()
        {
            InitializeComponent();
        }

        private void EnableStaticIP_Click(object sender, RoutedEventArgs e)
        {
            // UpdateSource commits each box's text to its bound property, and ?. skips any box
            // whose Text has no binding.
            IpAddress.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            Gateway.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            Subnet.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            DNS1.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            DNS2.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        }

    }
}
