/*
 * Shows the local checkout server's pricing URL so the user can copy it, and offers to open the
 * Paddle checkout settings page; Continue and Cancel return the user's choice through
 * DialogResult.
 */
using System.Diagnostics;
using System.Windows;
using JalteTo.App.Services;

namespace JalteTo.App.Overlays;

public partial class PaddleStartDialog : Window
{
    public PaddleStartDialog()
    {
        InitializeComponent();
        // If the server fails to start, the error text appears in LinkBox instead of an exception
        // being thrown.
        Loaded += (_, _) =>
        {
            try
            {
                App.Current.EnsureCheckoutServer();
                LinkBox.Text = App.Current.CheckoutServer.PricingUrl;
            }
            catch (Exception ex)
            {
                LinkBox.Text = "Could not start local pricing host: " + ex.Message;
            }
        };
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Copies whatever the box holds, including an error message.
        if (!string.IsNullOrWhiteSpace(LinkBox.Text))
            System.Windows.Clipboard.SetText(LinkBox.Text);
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://sandbox-vendors.paddle.com/checkout-settings",
            UseShellExecute = true,
        });
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
