/*
 * Asks the user how to answer an interactive command prompt and reports the choice through
 * UserResponse and WasCancelled. A suggested-response button sends its exact string. Send or Enter
 * sends the trimmed text box contents. Cancel or Escape sets WasCancelled and a false
 * DialogResult. Closing the window by other means leaves WasCancelled false and UserResponse null,
 * so DialogResult is the reliable signal that a response was chosen.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DralaLio.UI.Dialogs
{
    /// <summary>
    /// Dialog for handling interactive command prompts with suggested responses
    /// </summary>
    public partial class CommandPromptDialog : Window
    {
        /// <summary>
        /// User's response to the command prompt
        /// </summary>
        public string? UserResponse { get; private set; }

        /// <summary>
        /// Whether the user cancelled the dialog
        /// </summary>
        public bool WasCancelled { get; private set; }

        /// <summary>
        /// Initializes the command prompt dialog with command information and suggested responses
        /// </summary>
        /// <param name="command">The command that triggered the prompt</param>
        /// <param name="promptText">The detected prompt text</param>
        /// <param name="fullOutput">The full command output</param>
        /// <param name="suggestedResponses">Array of suggested responses</param>
        public CommandPromptDialog(string command, string promptText, string fullOutput, string[] suggestedResponses)
        {
            InitializeComponent();

            // Display command and prompt information
            CommandTextBlock.Text = $"Command: {command}";
            // The whole output goes into a monospaced block capped at 250 pixels high, so long
            // output scrolls instead of growing the window.
            PromptTextBlock.Text = fullOutput;

            // Set up suggested responses
            if (suggestedResponses != null && suggestedResponses.Length > 0)
            {
                SuggestedResponsesItemsControl.ItemsSource = suggestedResponses;
                SuggestedResponsesPanel.Visibility = Visibility.Visible;

                // Pre-select the first suggested response
                CustomResponseTextBox.Text = suggestedResponses[0];
            }
            else
            {
                SuggestedResponsesPanel.Visibility = Visibility.Collapsed;
            }

            // Focus on the response textbox and select all text
            CustomResponseTextBox.Focus();
            // Selecting the pre-filled text lets typing replace the first suggestion outright,
            // while Enter accepts it unchanged.
            CustomResponseTextBox.SelectAll();
        }

        /// <summary>
        /// Handles clicks on suggested response buttons
        /// </summary>
        private void SuggestedResponseButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the same string as the button content, so the response is sent exactly as
            // suggested and is not trimmed.
            if (sender is Button button && button.Tag is string response)
            {
                UserResponse = response;
                WasCancelled = false;
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Handles the Send button click
        /// </summary>
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only text is ignored without any message: the dialog stays open
            // and nothing is set.
            if (!string.IsNullOrWhiteSpace(CustomResponseTextBox.Text))
            {
                UserResponse = CustomResponseTextBox.Text.Trim();
                WasCancelled = false;
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Handles the Cancel button click
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // This is set before closing so the caller can tell an explicit cancel from a window
            // closed without a choice.
            WasCancelled = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Handles key presses in the response textbox
        /// </summary>
        private void CustomResponseTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Send on Enter key
                SendButton_Click(sender, e);
                // Marking the key handled stops it bubbling further, whether or not Send accepted
                // the text.
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Cancel on Escape key
                CancelButton_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
