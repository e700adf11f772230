using System.Windows.Controls;
using System.Windows.Navigation;

namespace DravaFen.Pages;

public partial class ActivationPage : UserControl
{
    public ActivationPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Asks the activation server to activate this device's channels with the account entered.
    /// </summary>
    private async void Activate_Click(object sender, System.Windows.RoutedEventArgs e)
        => await ((ViewModelLocator)FindResource("Locator")).ActivationService.ActivateAsync(Username.Text, Password.Password);

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute is required so the link opens in the default browser; without it
        // Process.Start tries to run the URL as an executable and fails.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
