/*
 * Shows a caller-supplied message with a fixed purchase link that opens in the default browser,
 * and closes when OK is clicked.
 */
using System.Windows;

namespace OmniDock;

public partial class TrialExpiredWindow : Window
{
    public TrialExpiredWindow(string message)
    {
        InitializeComponent();
        MessageTextBlock.Text = message;
        PurchaseLink.NavigateUri = new System.Uri("https://purchase.example/items/8420047");
    }

    private void PurchaseLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the address to the shell so the default browser opens it, and
        // Handled stops any further navigation.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
