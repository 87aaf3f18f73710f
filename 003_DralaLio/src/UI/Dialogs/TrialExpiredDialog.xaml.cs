/*
 * A window giving three ways out of an expired trial: entering a license closes it with a true
 * result, purchasing opens the store page in the default browser and leaves it open, and exiting
 * shuts down the whole application.
 */
using System.Windows;
using System.Diagnostics;

namespace DralaLio.UI.Dialogs
{
    /// <summary>
    /// Dialog shown when trial period has expired.
    /// Offers options to enter license key or go to purchase site.
    /// </summary>
    public partial class TrialExpiredDialog : Window
    {
        public bool WantsToRegister { get; private set; }
        public bool WantsToEnterLicense { get; private set; }

        public TrialExpiredDialog()
        {
            InitializeComponent();
        }

        private void PurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            // Open purchase website
            try
            {
                // UseShellExecute must be true on .NET for a URL to open in the browser; any
                // failure falls to the message with the address.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://store.example/purchase",
                    UseShellExecute = true
                });
            }
            catch
            {
                MessageBox.Show(
                    "Please visit https://store.example/purchase to purchase a license.",
                    "Purchase License",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void EnterLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            WantsToEnterLicense = true;
            // Assigning DialogResult closes a modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // Close the application
            Application.Current.Shutdown();
        }
    }
}
