/*
 * Turns a research note record into bindable display data for one note card. The constructor
 * taking a ResearchNote copies its fields once. Every label, brush, date and attribution string is
 * then recomputed from those fields each time a binding reads it, so no derived value is stored.
 * Only IsExpanded raises PropertyChanged, so the data fields should be filled before the card is
 * bound, while expansion can be toggled at any time.
 */
using Syvanix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace DralaLio.ViewModels
{
    /// <summary>
    /// UI ViewModel for displaying research notes in the chat panel.
    /// Wraps Syvanix data model with UI-friendly computed properties.
    /// </summary>
    public class ResearchNoteViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for IsExpanded; it starts false, so a new card opens collapsed.
        /// </summary>
        private bool _isExpanded;

        public string Id { get; set; } = "";
        public string Claim { get; set; } = "";
        public string SourceUrl { get; set; } = "";
        public string SourceName { get; set; } = "";
        public string SourceAuthor { get; set; } = "";
        public string SourceDate { get; set; } = "";
        /// <summary>
        /// ConfidenceDisplay and ConfidenceBrush match this exactly and case-sensitively. An
        /// unrecognised value is shown as its raw text with the gray fallback brush, and every
        /// brush read builds a new SolidColorBrush.
        /// </summary>
        public string Confidence { get; set; } = "single-source";
        /// <summary>
        /// Drives CategoryBrush and CategoryDisplay. Unknown categories share the slate brush of
        /// "background", and only the first letter is upper-cased, so "technical" becomes
        /// "Technical" and an empty string is returned unchanged.
        /// </summary>
        public string Category { get; set; } = "background";
        public string Quote { get; set; } = "";
        /// <summary>
        /// Kept only by the parameterless constructor; the other constructor overwrites it with the
        /// note's score.
        /// </summary>
        public int RelevanceScore { get; set; } = 3;
        public string RecordedAt { get; set; } = "";

        /// <summary>
        /// Computed display text for confidence level with symbol
        /// </summary>
        public string ConfidenceDisplay => Confidence switch
        {
            "confirmed" => "✓ Confirmed",
            "single-source" => "◐ Single Source",
            "disputed" => "⚠ Disputed",
            "speculative" => "? Speculative",
            _ => Confidence
        };

        /// <summary>
        /// Brush color for confidence indicator
        /// </summary>
        public SolidColorBrush ConfidenceBrush => Confidence switch
        {
            "confirmed" => new SolidColorBrush(Color.FromRgb(34, 197, 94)),    // Green
            "single-source" => new SolidColorBrush(Color.FromRgb(59, 130, 246)), // Blue
            "disputed" => new SolidColorBrush(Color.FromRgb(245, 158, 11)),    // Orange
            "speculative" => new SolidColorBrush(Color.FromRgb(167, 139, 250)),  // Purple
            _ => new SolidColorBrush(Color.FromRgb(107, 114, 128))             // Gray
        };

        /// <summary>
        /// Brush color for category tag
        /// </summary>
        public SolidColorBrush CategoryBrush => Category switch
        {
            "technical" => new SolidColorBrush(Color.FromRgb(56, 189, 248)),    // Sky
            "market" => new SolidColorBrush(Color.FromRgb(251, 146, 60)),       // Orange
            "timeline" => new SolidColorBrush(Color.FromRgb(163, 230, 53)),     // Lime
            "opinion" => new SolidColorBrush(Color.FromRgb(192, 132, 252)),     // Purple
            "data" => new SolidColorBrush(Color.FromRgb(52, 211, 153)),         // Emerald
            "comparison" => new SolidColorBrush(Color.FromRgb(244, 114, 182)),  // Pink
            "risk" => new SolidColorBrush(Color.FromRgb(248, 113, 113)),        // Red
            "background" => new SolidColorBrush(Color.FromRgb(148, 163, 184)),  // Slate
            _ => new SolidColorBrush(Color.FromRgb(148, 163, 184))              // Slate
        };

        /// <summary>
        /// Display text for category
        /// </summary>
        public string CategoryDisplay => Category.Length > 0
            ? char.ToUpper(Category[0]) + Category[1..]
            : Category;

        /// <summary>
        /// Whether the note has a quote to display
        /// </summary>
        public bool HasQuote => !string.IsNullOrWhiteSpace(Quote);

        /// <summary>
        /// Whether source info is available
        /// </summary>
        public bool HasSource => !string.IsNullOrWhiteSpace(SourceName) || !string.IsNullOrWhiteSpace(SourceUrl);

        /// <summary>
        /// Formatted timestamp for display
        /// </summary>
        public string FormattedDate
        {
            get
            {
                // Empty text yields an empty label without a parse attempt.
                if (string.IsNullOrEmpty(RecordedAt)) return "";
                // Parsing follows the current culture, and the output has a month abbreviation,
                // the day number and 24-hour time but no year. A string carrying a UTC offset is
                // converted to local time by TryParse.
                if (DateTime.TryParse(RecordedAt, out var dt))
                    return dt.ToString("MMM d, HH:mm");
                // Unparsable text is shown as it is instead of blanking the label.
                return RecordedAt;
            }
        }

        /// <summary>
        /// Source attribution string
        /// </summary>
        public string SourceAttribution
        {
            get
            {
                // Only non-empty parts are collected, so the separator never appears doubled or at
                // either end. A name and a date alone give "name · date", and all three empty give
                // "".
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(SourceName)) parts.Add(SourceName);
                if (!string.IsNullOrEmpty(SourceAuthor)) parts.Add($"by {SourceAuthor}");
                if (!string.IsNullOrEmpty(SourceDate)) parts.Add(SourceDate);
                return string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// Whether this note card is expanded (showing quote) or collapsed (just claim)
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            // Notifies on every set, even when the value is unchanged.
            set { _isExpanded = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so IsExpanded's setter passes no
        /// argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Leaves every field at the defaults declared above.
        /// </summary>
        public ResearchNoteViewModel() { }

        // Constructor for building from Syvanix.ResearchNote
        public ResearchNoteViewModel(ResearchNote note)
        {
            // Copies each value once; later reassignments on the note are not reflected in this
            // view model.
            Id = note.Id;
            Claim = note.Claim;
            SourceUrl = note.SourceUrl;
            SourceName = note.SourceName;
            SourceAuthor = note.SourceAuthor;
            SourceDate = note.SourceDate;
            Confidence = note.Confidence;
            Category = note.Category;
            Quote = note.Quote;
            RelevanceScore = note.RelevanceScore;
            RecordedAt = note.RecordedAt;
        }
    }
}
