/*
 * Runs a borderless, topmost startup splash with a status line and, once a model download reports,
 * a coloured progress line. UpdateStatus and the download handler post their work to the window's
 * dispatcher, so they can be called from any thread. ShowProgressMessage touches the controls
 * directly, so it must be called on the UI thread. The handler is added to the static
 * OllamaProvider event in the constructor and removed in OnClosed, so the static event does not
 * keep a closed splash alive.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Syvanix;

namespace DralaLio.UI.Dialogs
{
    public partial class LoadingSplash : Window
    {
        public LoadingSplash()
        {
            InitializeComponent();
            // Subscribe to Ollama download progress events
            OllamaProvider.ModelDownloadProgress += OnModelDownloadProgress;
        }

        public void UpdateStatus(string status)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusText.Text = status;
                // Send is the highest dispatcher priority, so the text change runs ahead of other
                // queued work. UpdateLayout then measures the new text immediately.
                StatusText.UpdateLayout();
            }), DispatcherPriority.Send);
        }

        public void ShowProgressMessage(string modelName, string status, bool isComplete, bool isError)
        {
            ProgressPanel.Visibility = Visibility.Visible;
            
            string message = $"📦 Downloading {modelName}: {status}";
            // Name and status are joined before cleaning, so escape codes in either are removed,
            // and the whole line is trimmed.
            message = CleanAnsiEscapeSequences(message);
            ProgressText.Text = message;
            
            // Color based on status
            if (isError)
            {
                ProgressText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 107, 107));
            }
            else if (isComplete)
            {
                ProgressText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(134, 239, 172));
            }
            else
            {
                ProgressText.Foreground = (System.Windows.Media.Brush)FindResource("SecondaryForegroundBrush");
            }
            
            // The window starts at 180 pixels. The first progress message grows it to 250 to make
            // room for the panel, and a taller window is left alone.
            if (Height < 250)
            {
                Height = 250;
            }
        }

        private void OnModelDownloadProgress(object? sender, OllamaProvider.ModelDownloadProgressEventArgs e)
        {
            // The update is posted to the dispatcher, so the handler works whichever thread raises
            // the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ProgressPanel.Visibility = Visibility.Visible;
                
                // Clean ANSI escape sequences from progress message
                string cleanedMessage = $"📦 Downloading {e.ModelName}: {e.Status}";
                cleanedMessage = CleanAnsiEscapeSequences(cleanedMessage);
                ProgressText.Text = cleanedMessage;
                
                // Change color based on status
                if (e.IsError)
                {
                    ProgressText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 107, 107)); // Red
                }
                else if (e.IsComplete)
                {
                    ProgressText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(134, 239, 172)); // Green
                }
                else
                {
                    ProgressText.Foreground = (System.Windows.Media.Brush)FindResource("SecondaryForegroundBrush");
                }
                
                // Expand height if progress is shown
                if (Height < 250)
                {
                    Height = 250;
                }
                
                ProgressPanel.UpdateLayout();
            }), DispatcherPriority.Send);
        }

        /// <summary>
        /// Removes ANSI escape sequences and control characters from text
        /// </summary>
        private static string CleanAnsiEscapeSequences(string input)
        {
            var cleaned = new StringBuilder();
            bool inEscapeSequence = false;
            
            // For example, "\x1B[32m50%\x1B[0m" becomes "50%". ESC followed by '[' starts
            // skipping, the digits are dropped, and 'm' ends the sequence without being kept.
            for (int i = 0; i < input.Length; i++)
            {
                // Check for ANSI escape sequence start (ESC character = 0x1B = 27)
                if (input[i] == '\x1B' && i + 1 < input.Length && input[i + 1] == '[')
                {
                    inEscapeSequence = true;
                    i++; // Skip the '['
                    continue;
                }
                
                // If in escape sequence, skip until we find a letter (the command character)
                if (inEscapeSequence)
                {
                    // Any letter ends the sequence, so a sequence that is never closed by a letter
                    // drops everything after it.
                    if (char.IsLetter(input[i]))
                    {
                        inEscapeSequence = false;
                    }
                    continue;
                }
                
                // Keep printable characters, newlines, tabs, and carriage returns
                if (input[i] >= 32 || input[i] == '\n' || input[i] == '\r' || input[i] == '\t')
                {
                    // This is reached only outside a sequence. Other control characters below 32
                    // are dropped, including a lone ESC without '['.
                    cleaned.Append(input[i]);
                }
            }
            
            return cleaned.ToString().Trim();
        }

        protected override void OnClosed(EventArgs e)
        {
            // This pairs with the constructor's subscription, so progress raised after close no
            // longer reaches this window.
            OllamaProvider.ModelDownloadProgress -= OnModelDownloadProgress;
            base.OnClosed(e);
        }
    }
}
