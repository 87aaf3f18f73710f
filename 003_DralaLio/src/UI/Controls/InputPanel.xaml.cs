/*
 * Holds the chat input: a two-way InputText bound to the TextBox, Ctrl+Enter to run SendCommand,
 * Up/Down to walk HistoryItems, and a popup that suggests tool names after "/" or context kinds
 * after "@" on the last line. Every change to the text, typed or set from code, recomputes
 * CanSend, and typing also rechecks the last line for a marker. The key handler, the history index
 * and the shared suggestion list work together, so Tab, Escape and clicks act on whatever the
 * popup or the history list is currently showing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace DralaLio.UI.Controls;

public partial class InputPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Defaults to an empty string, and the change callback recomputes CanSend even when the text
    /// is set from code rather than typed.
    /// </summary>
    public static readonly System.Windows.DependencyProperty InputTextProperty =
        DependencyProperty.Register(
            nameof(InputText),
            typeof(string),
            typeof(InputPanel),
            new PropertyMetadata(string.Empty, OnInputTextChanged));

    /// <summary>
    /// A change only raises PropertyChanged for CanSend and does not alter CanSend's value.
    /// </summary>
    public static readonly System.Windows.DependencyProperty IsProcessingProperty =
        DependencyProperty.Register(
            nameof(IsProcessing),
            typeof(bool),
            typeof(InputPanel),
            new PropertyMetadata(false, OnIsProcessingChanged));

    public static readonly DependencyProperty SendCommandProperty =
        DependencyProperty.Register(
            nameof(SendCommand),
            typeof(ICommand),
            typeof(InputPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Bound through BooleanToVisibilityConverter, so false collapses the history list.
    /// </summary>
    public static readonly DependencyProperty HistoryVisibleProperty =
        DependencyProperty.Register(
            nameof(HistoryVisible),
            typeof(bool),
            typeof(InputPanel),
            new PropertyMetadata(false));

    /// <summary>
    /// Up and Down do something only while this is non-null and non-empty, and index 0 is the first
    /// entry shown when browsing starts.
    /// </summary>
    public static readonly DependencyProperty HistoryItemsProperty =
        DependencyProperty.Register(
            nameof(HistoryItems),
            typeof(ObservableCollection<string>),
            typeof(InputPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Kept equal to "text is not null, empty or whitespace" by UpdateCanSend.
    /// </summary>
    public static readonly DependencyProperty CanSendProperty =
        DependencyProperty.Register(
            nameof(CanSend),
            typeof(bool),
            typeof(InputPanel),
            new PropertyMetadata(false));

    /// <summary>
    /// Bound to the popup's IsOpen, so setting it opens or closes the suggestion list.
    /// </summary>
    public static readonly DependencyProperty ShowAutocompleteProperty =
        DependencyProperty.Register(
            nameof(ShowAutocomplete),
            typeof(bool),
            typeof(InputPanel),
            new PropertyMetadata(false));

    /// <summary>
    /// Position in HistoryItems being shown, where -1 means not browsing, so the next Up shows
    /// HistoryItems[0].
    /// </summary>
    private int _historyIndex = -1;
    /// <summary>
    /// One list is reused for both tool and "@" suggestions. Each refill clears it, and it serves
    /// as the ListBox's ItemsSource.
    /// </summary>
    private ObservableCollection<AutocompleteItem> _autocompleteItems = new();

    public InputPanel()
    {
        InitializeComponent();
        // The preview (tunneling) event runs before the TextBox's own key handling, so setting
        // Handled stops the line break, caret move or focus change the TextBox would otherwise do.
        InputTextBox.PreviewKeyDown += InputTextBox_PreviewKeyDown;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string InputText
    {
        get => (string)GetValue(InputTextProperty);
        set => SetValue(InputTextProperty, value);
    }

    public bool IsProcessing
    {
        get => (bool)GetValue(IsProcessingProperty);
        set => SetValue(IsProcessingProperty, value);
    }

    public ICommand? SendCommand
    {
        get => (ICommand?)GetValue(SendCommandProperty);
        set => SetValue(SendCommandProperty, value);
    }

    public bool HistoryVisible
    {
        get => (bool)GetValue(HistoryVisibleProperty);
        set => SetValue(HistoryVisibleProperty, value);
    }

    public ObservableCollection<string>? HistoryItems
    {
        get => (ObservableCollection<string>?)GetValue(HistoryItemsProperty);
        set => SetValue(HistoryItemsProperty, value);
    }

    public bool CanSend
    {
        get => (bool)GetValue(CanSendProperty);
        set => SetValue(CanSendProperty, value);
    }

    public bool ShowAutocomplete
    {
        get => (bool)GetValue(ShowAutocompleteProperty);
        set => SetValue(ShowAutocompleteProperty, value);
    }

    private void InputTextBox_PreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Only Control alone sends. Plain Enter isn't handled, so the TextBox inserts a line
            // break (AcceptsReturn), and Ctrl+Shift+Enter matches neither case.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (SendCommand?.CanExecute(null) == true)
                {
                    SendCommand.Execute(null);
                }
                // Handled even when the command can't execute, so Ctrl+Enter never inserts a line
                // break.
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Up)
        {
            if (HistoryItems != null && HistoryItems.Count > 0)
            {
                // Ctrl+Up is swallowed without navigating, and while history exists plain Up never
                // moves the caret between lines.
                if (Keyboard.Modifiers != ModifierKeys.Control)
                {
                    NavigateHistory(-1);
                }
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Down)
        {
            if (HistoryItems != null && HistoryItems.Count > 0)
            {
                if (Keyboard.Modifiers != ModifierKeys.Control)
                {
                    NavigateHistory(1);
                }
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape)
        {
            // Each Escape peels off one layer: the popup first, then the history list, and only
            // then the text itself.
            if (ShowAutocomplete)
            {
                ShowAutocomplete = false;
            }
            else if (HistoryVisible)
            {
                HistoryVisible = false;
            }
            else
            {
                // SetCurrentValue changes the value without replacing a binding the host has set
                // on InputText.
                SetCurrentValue(InputTextProperty, string.Empty);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && ShowAutocomplete)
        {
            CompleteAutocomplete();
            e.Handled = true;
        }
        else if (e.Key == Key.F1)
        {
            // F1 shows the full, unfiltered tool list whatever the line holds.
            ShowAutocompletePopup();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs on every keystroke. Besides CanSend, which OnInputTextChanged also covers, it rechecks
    /// the last line for a "/" or "@" marker.
    /// </summary>
    private void InputTextBox_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateCanSend();
        CheckForAutocomplete();
    }

    private void HistoryListBox_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (HistoryListBox.SelectedItem is string selectedItem)
        {
            InputText = selectedItem;
            HistoryVisible = false;
            InputTextBox.Focus();
        }
    }

    /// <summary>
    /// Also handled on mouse-up because clicking the entry that is already selected raises no
    /// SelectionChanged.
    /// </summary>
    private void HistoryListBox_MouseLeftButtonUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (HistoryListBox.SelectedItem is string selectedItem)
        {
            InputText = selectedItem;
            HistoryVisible = false;
            InputTextBox.Focus();
        }
    }

    private void AutocompleteListBox_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Mouse-up comes after the click has selected the item, so the clicked entry is the one
    /// inserted.
    /// </summary>
    private void AutocompleteListBox_MouseLeftButtonUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CompleteAutocomplete();
    }

    private static void OnInputTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is InputPanel control)
        {
            control.UpdateCanSend();
        }
    }

    private static void OnIsProcessingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is InputPanel control)
        {
            control.OnPropertyChanged(nameof(CanSend));
        }
    }

    /// <summary>
    /// For example, "  \n" gives false and " a" gives true.
    /// </summary>
    private void UpdateCanSend()
    {
        CanSend = !string.IsNullOrWhiteSpace(InputText);
    }

    /// <summary>
    /// Direction -1 (Up) moves to a higher index and +1 (Down) to a lower one, clamped to
    /// -1..Count-1. With 3 entries, Up from -1 goes to 0 and shows HistoryItems[0], two more Ups
    /// reach 2, and a further Up stays at 2. Down from 0 goes to -1 and clears the text.
    /// </summary>
    private void NavigateHistory(int direction)
    {
        if (HistoryItems == null)
            return;

        if (direction < 0 && _historyIndex < HistoryItems.Count - 1)
        {
            _historyIndex++;
        }
        else if (direction > 0 && _historyIndex > -1)
        {
            _historyIndex--;
        }

        // If HistoryItems has shrunk below the stored index, neither branch matches and the text
        // is left unchanged.
        if (_historyIndex >= 0 && _historyIndex < HistoryItems.Count)
        {
            InputText = HistoryItems[_historyIndex];
        }
        else if (_historyIndex == -1)
        {
            InputText = string.Empty;
        }
    }

    private void CheckForAutocomplete()
    {
        var text = InputText ?? string.Empty;
        // Split always returns at least one element, and only the last one, the line being typed,
        // is checked. With "\r\n" breaks the '\r' stays on the earlier element, so the last one
        // carries none.
        var lines = text.Split('\n');
        var currentLine = lines.Length > 0 ? lines[^1] : text;

        // A lone "/" or "@" needs at least one more character. "/rea" filters tools by "rea",
        // "@ta" offers @task, and any other line closes the popup.
        if (currentLine.StartsWith("/") && currentLine.Length > 1)
        {
            ShowAutocompletePopup(currentLine.Substring(1));
        }
        else if (currentLine.StartsWith("@") && currentLine.Length > 1)
        {
            ShowContextAutocomplete(currentLine.Substring(1));
        }
        else
        {
            ShowAutocomplete = false;
        }
    }

    /// <summary>
    /// Matches by case-insensitive substring anywhere in the name, so "file" matches read_file,
    /// write_file, edit_file and delete_file. A null or empty filter lists every tool.
    /// </summary>
    private void ShowAutocompletePopup(string? filter = null)
    {
        _autocompleteItems.Clear();

        var tools = new[]
        {
            "read_file", "write_file", "edit_file", "search_code", "list_files",
            "execute_command", "create_directory", "delete_file", "create_tool",
            "switch_mode", "update_todo_list", "remember", "context_recall", "context_remember",
            "attempt_completion", "ask_follow_up"
        };

        foreach (var tool in tools)
        {
            if (string.IsNullOrEmpty(filter) || tool.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                _autocompleteItems.Add(new AutocompleteItem
                {
                    ToolName = tool,
                    Description = GetToolDescription(tool)
                });
            }
        }

        AutocompleteListBox.ItemsSource = _autocompleteItems;

        // When nothing matches, ShowAutocomplete keeps its previous value. Otherwise the first
        // match is pre-selected so Tab completes it at once.
        if (_autocompleteItems.Count > 0)
        {
            ShowAutocomplete = true;
            AutocompleteListBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Follows the same flow as ShowAutocompletePopup, but the suggestions are context kinds whose
    /// ToolName already starts with "@".
    /// </summary>
    private void ShowContextAutocomplete(string filter)
    {
        _autocompleteItems.Clear();

        var contextTypes = new[] { "context", "task", "mode", "summary", "history" };

        foreach (var type in contextTypes)
        {
            if (string.IsNullOrEmpty(filter) || type.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                _autocompleteItems.Add(new AutocompleteItem
                {
                    ToolName = $"@{type}",
                    Description = $"Access {type} information"
                });
            }
        }

        AutocompleteListBox.ItemsSource = _autocompleteItems;

        if (_autocompleteItems.Count > 0)
        {
            ShowAutocomplete = true;
            AutocompleteListBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Unknown names fall back to a generic description, so the tool array in ShowAutocompletePopup
    /// and these cases have to stay in step.
    /// </summary>
    private string GetToolDescription(string toolName)
    {
        return toolName switch
        {
            "read_file" => "Read file contents from disk",
            "write_file" => "Write content to a file",
            "edit_file" => "Edit a file with precise replacements",
            "search_code" => "Search for code patterns in files",
            "list_files" => "List files and directories",
            "execute_command" => "Execute shell commands",
            "create_directory" => "Create a new directory",
            "delete_file" => "Delete a file or directory",
            "create_tool" => "Create a new tool",
            "switch_mode" => "Switch between Syvanix modes",
            "update_todo_list" => "Update task todo list",
            "remember" => "Store information in memory",
            "context_recall" => "Recall context entries",
            "context_remember" => "Add new context entry",
            "attempt_completion" => "Complete task with summary",
            "ask_follow_up" => "Ask user a question",
            _ => "Syvanix tool"
        };
    }

    /// <summary>
    /// Replaces everything after the last '/' on the last line, or from the last '@' on (the "@"
    /// names carry their own '@'), with the selected name. For "/rea" the marker is at 0 and the
    /// prefix is "/", giving "/read_file"; "@ta" gives "@task". With no marker, as when F1
    /// opened the popup over plain text, it appends "/", the name and a space to the whole text.
    /// </summary>
    private void CompleteAutocomplete()
    {
        if (AutocompleteListBox.SelectedItem is AutocompleteItem selectedItem)
        {
            var lines = (InputText ?? string.Empty).Split('\n');
            if (lines.Length > 0)
            {
                var currentLine = lines[^1];
                var markerIndex = currentLine.LastIndexOfAny(new[] { '/', '@' });
                if (markerIndex >= 0)
                {
                    var prefix = currentLine.Substring(0, currentLine[markerIndex] == '@' ? markerIndex : markerIndex + 1);
                    lines[^1] = prefix + selectedItem.ToolName;
                    // Rejoining with "\n" restores the earlier lines unchanged, including any '\r'
                    // they kept.
                    InputText = string.Join("\n", lines);
                }
                else
                {
                    InputText = InputText + "/" + selectedItem.ToolName + " ";
                }
            }
            ShowAutocomplete = false;
            InputTextBox.Focus();
        }
    }

    /// <summary>
    /// When no name is passed, the caller's member name is used.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
