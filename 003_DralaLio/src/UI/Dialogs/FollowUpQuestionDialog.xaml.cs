/*
 * Shows a follow-up question and returns the user's answer through SelectedAnswer and
 * SelectedMode, with DialogResult true for any accepted answer. Clicking a suggested answer closes
 * the dialog at once with that suggestion's text and mode. A typed answer arrives through the
 * Submit button's bound command or through Ctrl+Enter, and both paths pass the same validation.
 * Closing the window any other way leaves both properties null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syvanix;
using DralaLio.UI.Commands;

namespace DralaLio.UI.Dialogs
{
    public partial class FollowUpQuestionDialog : Window
    {
        private readonly FollowUpQuestion _question;

        /// <summary>
        /// Gets the selected answer text
        /// </summary>
        public string? SelectedAnswer { get; private set; }

        /// <summary>
        /// Gets the mode of the chosen suggested answer, if it names one
        /// </summary>
        public string? SelectedMode { get; private set; }

        /// <summary>
        /// Command for submitting custom answer
        /// </summary>
        public ICommand SubmitCustomAnswerCommand { get; }

        public FollowUpQuestionDialog(FollowUpQuestion question)
        {
            InitializeComponent();
            
            _question = question;
            // The command is assigned before DataContext is set, so the Submit binding finds a
            // non-null command; the property raises no change notification.
            SubmitCustomAnswerCommand = new RelayCommand(_ => ExecuteSubmitCustomAnswer());
            DataContext = this;
            
            // Set question text
            QuestionTextBlock.Text = question.Question;
            
            // Show suggested answers if available
            if (question.SuggestedAnswers != null && question.SuggestedAnswers.Count > 0)
            {
                // Each item is bound whole to its button's Tag, and the click handler reads it
                // back as a SuggestedAnswer.
                SuggestedAnswersItemsControl.ItemsSource = question.SuggestedAnswers;
                SuggestedAnswersPanel.Visibility = Visibility.Visible;
            }
            else
            {
                SuggestedAnswersPanel.Visibility = Visibility.Collapsed;
            }
            
            // Focus on custom answer textbox
            CustomAnswerTextBox.Focus();
            
            // Handle Ctrl+Enter in textbox
            CustomAnswerTextBox.KeyDown += (s, e) =>
            {
                // Plain Enter is left to the multi-line TextBox to insert a newline, so only
                // Ctrl+Enter submits.
                if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ExecuteSubmitCustomAnswer();
                }
            };
        }

        private void SuggestedAnswerButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is SuggestedAnswer suggestion)
            {
                SelectedAnswer = suggestion.Text;
                SelectedMode = suggestion.Mode;
                DialogResult = true;
                Close();
            }
        }

        private void ExecuteSubmitCustomAnswer()
        {
            // The text is trimmed first, so an answer made only of spaces or newlines counts as
            // empty and is refused.
            string answer = CustomAnswerTextBox.Text.Trim();
            
            if (string.IsNullOrWhiteSpace(answer))
            {
                MessageBox.Show(
                    "Please enter an answer or select a suggested answer.",
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                CustomAnswerTextBox.Focus();
                return;
            }
            
            SelectedAnswer = answer;
            SelectedMode = null; // Custom answer has no mode specification
            DialogResult = true;
            Close();
        }
    }
}
