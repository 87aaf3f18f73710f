/*
 * Collects context text, a category, an importance and comma-separated tags, then passes them to
 * the context manager and closes with DialogResult true. Blank content is rejected with a warning,
 * and focus returns to the text box. A failure from the manager is shown and leaves the dialog
 * open for another try.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using DralaLio.UI.Commands;

namespace DralaLio.UI.Dialogs;

/// <summary>
/// Dialog for adding new context items.
/// </summary>
public partial class AddContextDialog : Window
{
    private readonly Syvanix.ContextManager _contextManager;

    // ==========================================
    // Properties
    // ==========================================

    public ICommand AddCommand { get; }
    public ICommand CancelCommand { get; }

    // ==========================================
    // Constructor
    // ==========================================

    public AddContextDialog(Syvanix.ContextManager contextManager)
    {
        InitializeComponent();

        _contextManager = contextManager;

        AddCommand = new RelayCommand(_ => ExecuteAdd());
        CancelCommand = new RelayCommand(_ => ExecuteCancel());

        DataContext = this;

        // Set default category
        CategoryComboBox.SelectedIndex = 0;
    }

    // ==========================================
    // Event Handlers
    // ==========================================

    private void ExecuteAdd()
    {
        var content = ContentTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(content))
        {
            MessageBox.Show("Please enter context content.", "Validation Error", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ContentTextBox.Focus();
            return;
        }

        // Get selected category
        var categoryTag = (CategoryComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "General";
        // Parsing ignores case, so a Tag such as "general" matches; any Tag that names no
        // ContextCategory falls back to General.
        if (!Enum.TryParse<Syvanix.ContextCategory>(categoryTag, ignoreCase: true, out var category))
        {
            category = Syvanix.ContextCategory.General;
        }

        // Get importance
        var importance = (int)ImportanceSlider.Value;

        // Parse tags
        var tagsText = TagsTextBox.Text.Trim();
        // Whitespace-only input gives null, but "a, ,b " gives ["a","b"] and a lone "," gives an
        // empty list rather than null.
        var tags = string.IsNullOrWhiteSpace(tagsText) 
            ? null 
            : tagsText.Split(',').Select(t => t.Trim()).Where(t => !string.IsNullOrEmpty(t)).ToList();

        // Add context
        try
        {
            // Importance comes from a slider with WPF's default 0 to 10 range and ticks of 1 with
            // snapping, so the int cast yields a whole number in that range.
            _contextManager.AddContextAsync(content, category, tags, importance).GetAwaiter().GetResult();
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to add context: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExecuteCancel()
    {
        DialogResult = false;
        Close();
    }
}
