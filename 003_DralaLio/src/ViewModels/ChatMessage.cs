/*
 * Holds one chat entry for the panel. Its type and timestamp are fixed by the constructor, while
 * Content, IsComplete and Status raise PropertyChanged only when a new value differs, so updates
 * can be applied as they arrive. Tool-call details, the action button text and link, and the
 * nested SubMessages are plain properties with no change notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DralaLio.ViewModels
{
    public class ChatMessage : INotifyPropertyChanged
    {
        private string _content;
        /// <summary>
        /// Defaults to true, so a message counts as complete unless a caller sets it false.
        /// </summary>
        private bool _isComplete = true;
        /// <summary>
        /// Null until first assigned, so a first assignment of null raises no event.
        /// </summary>
        private string _status;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ChatMessageType Type { get; }
        public string Content 
        {
            get => _content;
            set 
            {
                // String inequality compares by value, so reassigning equal text raises no event.
                if (_content != value)
                {
                    _content = value;
                    OnPropertyChanged(nameof(Content));
                }
            }
        }
        public DateTime Timestamp { get; }
        
        public bool IsComplete 
        {
            get => _isComplete;
            set
            {
                if (_isComplete != value)
                {
                    _isComplete = value;
                    OnPropertyChanged(nameof(IsComplete));
                }
            }
        }

        public string Status 
        { 
            get => _status;
            set 
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }
        public string ArgumentsJson { get; set; }
        public string Result { get; set; }
        public string ActionButtonText { get; set; }
        public string ActionButtonUrl { get; set; }
        /// <summary>
        /// Defaults to an empty string, while the other tool fields start as null.
        /// </summary>
        public string ToolName { get; set; } = string.Empty;

        // List to track sub-messages under a tool call
        public List<ChatMessage> SubMessages { get; } = new List<ChatMessage>();

        public ChatMessage(ChatMessageType type, string content, DateTime timestamp)
        {
            Type = type;
            // Writes the backing field directly, so creating a message raises no PropertyChanged.
            _content = content;
            Timestamp = timestamp;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Syvanix.InputAnalysisResult EnrichmentAnalysis { get; set; }
        public string OriginalUserInput { get; set; }
    }
}
