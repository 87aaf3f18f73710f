/*
 * A modeless window that reports a long operation, such as a model download: a headline, a bar
 * from 0 to 100, a short progress text and details. The caller shows it, feeds it through
 * UpdateProgress on the UI thread and closes it. The Cancel button, there only when the caller
 * allows cancelling, just closes the window.
 */
using System.Windows;

namespace DralaLio.UI.Dialogs
{
    /// <summary>
    /// Shows the progress of a long operation.
    /// </summary>
    public partial class ProgressDialog : Window
    {
        public ProgressDialog(string title, bool allowCancel)
        {
            InitializeComponent();
            Title = title;
            CancelButton.Visibility = allowCancel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows a new state; percent is clamped to 0-100.
        /// </summary>
        public void UpdateProgress(int percent, string headline, string progressText, string details)
        {
            PercentBar.Value = Math.Clamp(percent, 0, 100);
            HeadlineText.Text = headline;
            ProgressText.Text = progressText;
            DetailsText.Text = details;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
