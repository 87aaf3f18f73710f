/*
 * Lists research notes through a filtered view and reports how many notes exist against a target
 * set by the research depth. Replacing ResearchNotes builds a new CollectionViewSource, whose
 * Filter handler reads three private filter fields. The combo boxes and the search box update
 * those fields and then refresh the view. Depth flows both ways: the radio buttons set
 * ResearchDepth, and its change callback re-checks the matching button and recomputes coverage.
 * Coverage counts all notes, not only those that pass the filters, and named XAML elements are
 * looked up by name on every update.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using DralaLio.ViewModels;

namespace DralaLio.UI.Controls
{
    public partial class ResearchPanel : UserControl
    {
        /// <summary>
        /// The callback runs when the collection instance is replaced; it then follows the new
        /// collection, so adding or removing notes in it recomputes the coverage numbers too.
        /// </summary>
        public static readonly DependencyProperty ResearchNotesProperty =
            DependencyProperty.Register(nameof(ResearchNotes), typeof(ObservableCollection<ResearchNoteViewModel>), typeof(ResearchPanel), new PropertyMetadata(null, OnResearchNotesChanged));

        /// <summary>
        /// The default value does not fire the callback, so the coverage display is first filled
        /// when either ResearchNotes or ResearchDepth is set.
        /// </summary>
        public static readonly DependencyProperty ResearchDepthProperty =
            DependencyProperty.Register(nameof(ResearchDepth), typeof(string), typeof(ResearchPanel), new PropertyMetadata("Standard", OnResearchDepthChanged));

        public static readonly DependencyProperty CurrentTaskIdProperty =
            DependencyProperty.Register(nameof(CurrentTaskId), typeof(string), typeof(ResearchPanel), new PropertyMetadata(null));

        public static readonly DependencyProperty RefreshCommandProperty =
            DependencyProperty.Register(nameof(RefreshCommand), typeof(ICommand), typeof(ResearchPanel), new PropertyMetadata(null));

        /// <summary>
        /// Stays null until ResearchNotes is first set, and a new instance replaces it on every
        /// rebuild; RefreshFilters allows for the null case.
        /// </summary>
        private System.Windows.Data.CollectionViewSource? _viewSource;

        public ObservableCollection<ResearchNoteViewModel> ResearchNotes
        {
            get => (ObservableCollection<ResearchNoteViewModel>)GetValue(ResearchNotesProperty);
            set => SetValue(ResearchNotesProperty, value);
        }

        public string ResearchDepth
        {
            get => (string)GetValue(ResearchDepthProperty);
            set => SetValue(ResearchDepthProperty, value);
        }

        public string? CurrentTaskId
        {
            get => (string?)GetValue(CurrentTaskIdProperty);
            set => SetValue(CurrentTaskIdProperty, value);
        }

        public ICommand? RefreshCommand
        {
            get => (ICommand?)GetValue(RefreshCommandProperty);
            set => SetValue(RefreshCommandProperty, value);
        }

        // Track current filter state for dynamic updates
        private string _confidenceFilter = "All";
        private string _categoryFilter = "All";
        /// <summary>
        /// Empty or whitespace search text accepts every note, just as "All" does for the two combo
        /// filters.
        /// </summary>
        private string _searchText = "";

        public ResearchPanel()
        {
            InitializeComponent();
        }

        private static void OnResearchNotesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ResearchPanel panel)
            {
                if (e.OldValue is ObservableCollection<ResearchNoteViewModel> oldNotes)
                    oldNotes.CollectionChanged -= panel.OnResearchNotesCollectionChanged;
                if (e.NewValue is ObservableCollection<ResearchNoteViewModel> newNotes)
                    newNotes.CollectionChanged += panel.OnResearchNotesCollectionChanged;
                panel.RebuildView();
                panel.UpdateCoverageDisplay();
            }
        }

        private void OnResearchNotesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateCoverageDisplay();
        }

        private static void OnResearchDepthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ResearchPanel panel)
            {
                // A null depth is treated as "Standard" when syncing the buttons.
                panel.SyncDepthRadioButtons(e.NewValue as string ?? "Standard");
                panel.UpdateCoverageDisplay();
            }
        }

        /// <summary>
        /// FindName returns null when a named element does not exist, hence the null checks. A
        /// depth string other than the three known ones leaves all three buttons unchecked.
        /// </summary>
        private void SyncDepthRadioButtons(string depth)
        {
            var quick = FindName("DepthQuick") as RadioButton;
            if (quick != null) quick.IsChecked = depth == "Quick";
            var standard = FindName("DepthStandard") as RadioButton;
            if (standard != null) standard.IsChecked = depth == "Standard";
            var deep = FindName("DepthDeep") as RadioButton;
            if (deep != null) deep.IsChecked = depth == "Deep";
        }

        private void UpdateCoverageDisplay()
        {
            // A null collection counts as zero notes, which shows the empty state.
            var count = ResearchNotes?.Count ?? 0;
            // Any unrecognised depth, including "Standard", targets 12 notes. For example, 9 notes
            // at Quick gives 9/5*100 = 180, capped to 100 with the text "9/5"; at Deep the same 9
            // notes give 45 and "9/20".
            var target = ResearchDepth switch
            {
                "Quick" => 5,
                "Deep" => 20,
                _ => 12
            };
            var pct = Math.Min(100.0, (double)count / target * 100.0);

            // Update coverage text via x:Name (named in XAML)
            if (FindName("CitationCountText") is TextBlock countText)
                countText.Text = count.ToString();
            if (FindName("CoverageBar") is ProgressBar bar)
                bar.Value = pct;
            if (FindName("CoverageText") is TextBlock covText)
                covText.Text = $"{count}/{target}";

            // Show/hide empty state
            if (FindName("EmptyState") is Border emptyState)
                emptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RebuildView()
        {
            // The filter fields are not reset here, so the new view applies the current
            // confidence, category and search filters straight away.
            _viewSource = new System.Windows.Data.CollectionViewSource { Source = ResearchNotes };
            _viewSource.Filter += ApplyFilters;

            var list = FindName("NotesList") as ItemsControl;
            // If NotesList cannot be found, the view is still built but never shown.
            if (list != null) list.ItemsSource = _viewSource.View;
        }

        private void ApplyFilters(object sender, System.Windows.Data.FilterEventArgs e)
        {
            // Items that are not notes are always hidden.
            if (e.Item is not ResearchNoteViewModel n) { e.Accepted = false; return; }

            // Confidence and category must match the whole value, ignoring case. The search text
            // is a case-insensitive substring of either Claim or SourceName; for example, "nasa"
            // matches a source named "NASA Blog".
            bool confOk = _confidenceFilter == "All" || n.Confidence.Equals(_confidenceFilter, StringComparison.OrdinalIgnoreCase);
            bool catOk = _categoryFilter == "All" || n.Category.Equals(_categoryFilter, StringComparison.OrdinalIgnoreCase);
            bool textOk = string.IsNullOrWhiteSpace(_searchText) ||
                n.Claim.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                n.SourceName.Contains(_searchText, StringComparison.OrdinalIgnoreCase);

            // A note is shown only when all three filters accept it.
            e.Accepted = confOk && catOk && textOk;
        }

        private void RefreshFilters()
        {
            // Refresh runs ApplyFilters again over every item in ResearchNotes.
            _viewSource?.View?.Refresh();
        }

        private void ConfidenceFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The filter value comes from the item's Tag, not its displayed text. A ComboBoxItem
            // without a string Tag resets the filter to "All".
            if (sender is ComboBox cb && cb.SelectedItem is ComboBoxItem item)
            {
                _confidenceFilter = item.Tag as string ?? "All";
                RefreshFilters();
            }
        }

        private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cb && cb.SelectedItem is ComboBoxItem item)
            {
                _categoryFilter = item.Tag as string ?? "All";
                RefreshFilters();
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke re-filters the whole list.
            _searchText = (sender as TextBox)?.Text ?? "";
            RefreshFilters();
        }

        private void NoteExpander_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ResearchNoteViewModel vm)
            {
                // Only flips the view model flag; the item template has to bind to IsExpanded for
                // the note to open or close.
                vm.IsExpanded = !vm.IsExpanded;
            }
        }

        private void DepthButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string tag)
            {
                // Setting the property runs OnResearchDepthChanged, which re-syncs the buttons and
                // recomputes coverage.
                ResearchDepth = tag;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Only http and https links are opened, through the shell's default browser; other
                // schemes are ignored, and launch errors are swallowed.
                if (e.Uri != null && (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps))
                    Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
            }
            catch { }
            // Marking the event handled whether or not the launch succeeded keeps the Hyperlink
            // from trying to navigate on its own.
            e.Handled = true;
        }
    }
}
