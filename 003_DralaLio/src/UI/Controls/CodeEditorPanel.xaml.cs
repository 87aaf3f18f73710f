/*
 * Shows one file at a time in an AvalonEdit editor, fed either by LoadFile, which reads a path
 * from disk, or by DisplayFileChange, which takes already-read content together with a change
 * kind. Both queue their UI work on the dispatcher, where they set the shared path and change
 * fields, the text, the highlighting and language label, the badge and the status, and then
 * recount the document. Status messages are wiped by one five-second timer that every message
 * starts. Caret moves drive the line and column readout, and the header buttons copy the text,
 * open the file externally or reset the panel to its empty state.
 */
using Microsoft.Win32;
using DralaLio.Core;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Serilog;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DralaLio.UI.Controls;

/// <summary>
/// Code editor panel with syntax highlighting, line numbers, and change display.
/// Uses AvalonEdit for rich text editing experience similar to VS Code.
/// </summary>
public partial class CodeEditorPanel : UserControl
{
    /// <summary>
    /// Path of the shown file as its source gave it, which may be relative, in which case only the
    /// Open button resolves it; empty means nothing is shown.
    /// </summary>
    private string _currentFilePath = string.Empty;
    /// <summary>
    /// Change kind of the shown content; LoadFile and Clear both reset it to None.
    /// </summary>
    private FileChangeDisplayType _currentChangeType = FileChangeDisplayType.None;
    /// <summary>
    /// Built once in the constructor and shared by every status message, so the start from a later
    /// message also governs when an earlier message's text vanishes.
    /// </summary>
    private DispatcherTimer? _statusClearTimer;
    
    /// <summary>
    /// Badge colors are static, so all panels share one instance of each.
    /// </summary>
    private static readonly SolidColorBrush CreatedBrush = new(Color.FromRgb(76, 175, 80));   // Green
    private static readonly SolidColorBrush ModifiedBrush = new(Color.FromRgb(255, 152, 0));  // Orange
    private static readonly SolidColorBrush DeletedBrush = new(Color.FromRgb(244, 67, 54));   // Red

    /// <summary>
    /// Dependency property for HasFile binding.
    /// </summary>
    public static readonly DependencyProperty HasFileProperty =
        DependencyProperty.Register(nameof(HasFile), typeof(bool), typeof(CodeEditorPanel),
            new PropertyMetadata(false));

    /// <summary>
    /// Gets whether a file is currently loaded.
    /// </summary>
    public bool HasFile
    {
        // Only the panel sets it, so outside code can bind to it but cannot change it; it stays
        // false until a file, or a change that carries a path, is shown.
        get => (bool)GetValue(HasFileProperty);
        private set => SetValue(HasFileProperty, value);
    }

    /// <summary>
    /// Initializes a new instance of the CodeEditorPanel control.
    /// </summary>
    public CodeEditorPanel()
    {
        // InitializeComponent must run first, because both setup calls and the caret subscription
        // use controls that the XAML creates.
        InitializeComponent();
        SetupEditor();
        SetupStatusClearTimer();
        
        // Track caret position changes
        CodeEditor.TextArea.Caret.PositionChanged += Caret_PositionChanged;
    }

    /// <summary>
    /// Sets up the AvalonEdit editor with default settings.
    /// </summary>
    private void SetupEditor()
    {
        // Configure editor appearance
        CodeEditor.Options.EnableHyperlinks = false;
        CodeEditor.Options.EnableEmailHyperlinks = false;
        CodeEditor.Options.ShowBoxForControlCharacters = true;
        CodeEditor.Options.EnableVirtualSpace = false;
        CodeEditor.Options.AllowScrollBelowDocument = true;
        
        // Highlight current line
        CodeEditor.Options.HighlightCurrentLine = true;
        // White at alpha 40 of 255, roughly 16 percent opacity, so the current line gets a faint
        // tint over the editor background rather than a solid band.
        var lineHighlightColor = Color.FromArgb(40, 255, 255, 255);
        CodeEditor.TextArea.TextView.CurrentLineBackground = new SolidColorBrush(lineHighlightColor);
        // With no border, the tint alone marks the current line.
        CodeEditor.TextArea.TextView.CurrentLineBorder = null;
    }

    /// <summary>
    /// Sets up the timer to clear the status text after a delay.
    /// </summary>
    private void SetupStatusClearTimer()
    {
        _statusClearTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        
        // The tick clears the text and then stops the timer, so each start fires once instead of
        // every five seconds.
        _statusClearTimer.Tick += (s, e) =>
        {
            StatusText.Text = string.Empty;
            _statusClearTimer.Stop();
        };
    }

    /// <summary>
    /// Loads a file into the editor.
    /// </summary>
    /// <param name="filePath">Absolute path to the file to load.</param>
    public void LoadFile(string filePath)
    {
        // A missing or empty path is logged and ignored, and whatever is already shown stays
        // untouched.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            Log.Warning("LoadFile: File does not exist or path is empty: {FilePath}", filePath);
            return;
        }

        // The read happens on the calling thread, so a read failure is logged here and the panel
        // keeps its previous content.
        try
        {
            var content = File.ReadAllText(filePath);
            var fileName = Path.GetFileName(filePath);
            
            // Ensure we're on the UI thread when updating the document
            Dispatcher.BeginInvoke(() =>
            {
                // The fields are set inside the queued update, so they change together with what
                // is on screen; a plain load carries no change kind.
                _currentFilePath = filePath;
                _currentChangeType = FileChangeDisplayType.None;
                HasFile = true;
                
                // Update file info header
                FileNameText.Text = fileName;
                
                // Set content
                CodeEditor.Document.Text = content;
                
                // Set syntax highlighting based on file extension
                ApplySyntaxHighlighting(filePath);
                
                // Clear change type indicator (no change for initial load)
                ChangeTypeBorder.Visibility = Visibility.Collapsed;
                
                // Update status
                StatusText.Text = $"Opened at {DateTime.Now:HH:mm:ss}";
                // This must follow the text assignment, because it reads the document that was
                // just filled.
                UpdateCharCount();
                
                // Start status clear timer
                _statusClearTimer?.Start();
                
                Log.Information("LoadFile: Successfully loaded file into editor: {FilePath}", filePath);
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "LoadFile: Failed to load file: {FilePath}", filePath);
        }
    }

    /// <summary>
    /// Displays a file change event in the editor.
    /// </summary>
    /// <param name="changeEvent">The file change event containing the file path, change type, and content.</param>
    public void DisplayFileChange(FileChangeEvent changeEvent)
    {
        // A null event is logged and dropped before anything is queued.
        if (changeEvent == null)
        {
            Log.Warning("DisplayFileChange: Received null changeEvent");
            return;
        }

        // Content length logs as 0 when the content is null.
        Log.Information("DisplayFileChange: Processing file change - File: {FilePath}, ChangeType: {ChangeType}, ContentLength: {ContentLength}",
            changeEvent.FilePath, changeEvent.ChangeType, changeEvent.Content?.Length ?? 0);

        // Ensure we're on the UI thread
        Dispatcher.BeginInvoke(() =>
        {
            _currentFilePath = changeEvent.FilePath;
            _currentChangeType = changeEvent.ChangeType;
            // A change without a path still shows its content but leaves HasFile false.
            HasFile = !string.IsNullOrEmpty(changeEvent.FilePath);
            
            // Update file info header
            FileNameText.Text = Path.GetFileName(changeEvent.FilePath);
            
            // Set content
            CodeEditor.Document.Text = changeEvent.Content ?? string.Empty;
            
            // Set syntax highlighting
            ApplySyntaxHighlighting(changeEvent.FilePath);
            
            // Update change type indicator
            UpdateChangeTypeIndicator(changeEvent.ChangeType);
            
            // Update status
            var timestampStr = changeEvent.Timestamp.ToString("HH:mm:ss");
            // None, or any value not listed, falls through to the plain loaded message; for
            // example, a Modified event stamped 14:03:07 shows "File modified at 14:03:07".
            StatusText.Text = changeEvent.ChangeType switch
            {
                FileChangeDisplayType.Created => $"File created at {timestampStr}",
                FileChangeDisplayType.Modified => $"File modified at {timestampStr}",
                FileChangeDisplayType.Deleted => $"File deleted at {timestampStr}",
                _ => $"Loaded at {timestampStr}"
            };
            UpdateCharCount();
            
            // Start status clear timer
            _statusClearTimer?.Start();
            
            Log.Information("DisplayFileChange: Successfully displayed file: {FilePath}", changeEvent.FilePath);
        });
    }

    /// <summary>
    /// Applies syntax highlighting based on file extension.
    /// </summary>
    /// <param name="filePath">File path or name to determine syntax highlighting.</param>
    private void ApplySyntaxHighlighting(string filePath)
    {
        // The extension is lowercased, so "Main.CS" yields ".cs" and the label C#. The label and
        // the highlighting are chosen separately, so a file can show a language name without
        // coloring when AvalonEdit has no definition for its extension.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        var languageName = GetLanguageName(extension);
        
        try
        {
            // A null result and an exception both leave the editor with no highlighting, so the
            // previous file's coloring is never kept.
            var highlighting = HighlightingManager.Instance.GetDefinitionByExtension(extension);
            if (highlighting != null)
            {
                CodeEditor.SyntaxHighlighting = highlighting;
            }
            else
            {
                // Default to no highlighting for unknown extensions
                CodeEditor.SyntaxHighlighting = null;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load syntax highlighting for extension: {Extension}", extension);
            CodeEditor.SyntaxHighlighting = null;
        }
        
        // Update language indicator
        LanguageText.Text = languageName.ToUpperInvariant();
    }

    /// <summary>
    /// Gets the display name for a file extension.
    /// </summary>
    /// <param name="extension">File extension including the dot.</param>
    /// <returns>User-friendly language name.</returns>
    private static string GetLanguageName(string extension)
    {
        // Matching is exact on the lowercased extension including its dot; an extension not listed
        // here, or none at all, gives PLAIN.
        return extension switch
        {
            ".cs" or ".csx" => "C#",
            ".py" => "Python",
            ".js" => "JavaScript",
            ".ts" => "TypeScript",
            ".tsx" => "TypeScript React",
            ".jsx" => "JavaScript React",
            ".json" => "JSON",
            ".xml" => "XML",
            ".xaml" => "XAML",
            ".html" or ".htm" => "HTML",
            ".css" => "CSS",
            ".scss" => "SCSS",
            ".sass" => "Sass",
            ".less" => "Less",
            ".md" or ".markdown" => "Markdown",
            ".yaml" or ".yml" => "YAML",
            ".sql" => "SQL",
            ".java" => "Java",
            ".kt" or ".kts" => "Kotlin",
            ".swift" => "Swift",
            ".go" => "Go",
            ".rs" => "Rust",
            ".cpp" or ".cc" or ".cxx" or ".hpp" => "C++",
            ".h" => "C/C++ Header",
            ".c" => "C",
            ".php" => "PHP",
            ".rb" => "Ruby",
            ".sh" => "Shell",
            ".bash" => "Bash",
            ".ps1" or ".psm1" => "PowerShell",
            ".bat" or ".cmd" => "Batch",
            ".vue" => "Vue",
            ".svelte" => "Svelte",
            ".dockerfile" => "Dockerfile",
            ".toml" => "TOML",
            ".ini" => "INI",
            ".cfg" or ".config" => "Config",
            ".razor" => "Razor",
            ".vb" => "Visual Basic",
            ".vbs" => "VBScript",
            ".lua" => "Lua",
            ".r" => "R",
            ".scala" => "Scala",
            ".clj" => "Clojure",
            ".ex" or ".exs" => "Elixir",
            ".erl" => "Erlang",
            ".hs" => "Haskell",
            ".ml" => "OCaml",
            ".fs" or ".fsi" or ".fsx" => "F#",
            _ => "PLAIN"
        };
    }

    /// <summary>
    /// Updates the change type indicator based on file change operation.
    /// </summary>
    /// <param name="changeType">Type of file change (Created, Modified, Deleted).</param>
    private void UpdateChangeTypeIndicator(FileChangeDisplayType changeType)
    {
        // Each known kind shows the badge with its own color and word, and None hides the badge.
        switch (changeType)
        {
            case FileChangeDisplayType.Created:
                ChangeTypeBorder.Visibility = Visibility.Visible;
                ChangeTypeBorder.Background = CreatedBrush;
                ChangeTypeText.Text = "CREATED";
                break;
                
            case FileChangeDisplayType.Modified:
                ChangeTypeBorder.Visibility = Visibility.Visible;
                ChangeTypeBorder.Background = ModifiedBrush;
                ChangeTypeText.Text = "MODIFIED";
                break;
                
            case FileChangeDisplayType.Deleted:
                ChangeTypeBorder.Visibility = Visibility.Visible;
                ChangeTypeBorder.Background = DeletedBrush;
                ChangeTypeText.Text = "DELETED";
                break;
                
            default:
                ChangeTypeBorder.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// <summary>
    /// Handles caret position changes to update line/column display.
    /// </summary>
    private void Caret_PositionChanged(object? sender, EventArgs e)
    {
        // AvalonEdit uses 1-based line/column
        var line = CodeEditor.TextArea.Caret.Line;
        var column = CodeEditor.TextArea.Caret.Column;
        LineColumnText.Text = $"Ln {line}, Col {column}";
    }

    /// <summary>
    /// Updates the character and line count display.
    /// </summary>
    private void UpdateCharCount()
    {
        // N0 adds digit grouping in the current culture, so 12345 characters in 300 lines shows
        // "12,345 chars, 300 lines" under an English culture.
        var charCount = CodeEditor.Document.TextLength;
        var lineCount = CodeEditor.Document.LineCount;
        CharCountText.Text = $"{charCount:N0} chars, {lineCount:N0} lines";
    }

    /// <summary>
    /// Copies the editor content to the clipboard.
    /// </summary>
    private void CopyContent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // This copies the whole document, not the selection; a clipboard failure is logged and
            // the status text stays as it was.
            Clipboard.SetText(CodeEditor.Document.Text);
            StatusText.Text = "Content copied to clipboard";
            _statusClearTimer?.Start();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to copy content to clipboard");
        }
    }

    /// <summary>
    /// Opens the current file in the operating system's default editor.
    /// </summary>
    private void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        // Before any file is shown, or after Clear, there is nothing to open.
        if (string.IsNullOrEmpty(_currentFilePath))
            return;

        try
        {
            var filePath = _currentFilePath;
            
            // Resolve to absolute path if relative
            if (!Path.IsPathRooted(filePath))
            {
                // A relative path resolves against the SYVANIX_WORKING_DIRECTORY variable when it
                // is set, otherwise against the process's current directory; "src/App.cs" with the
                // variable set to C:\work becomes C:\work\src\App.cs.
                var workDir = Environment.GetEnvironmentVariable("SYVANIX_WORKING_DIRECTORY") 
                    ?? Directory.GetCurrentDirectory();
                filePath = Path.Combine(workDir, filePath);
            }

            // Checking first means a file shown from a Deleted change, or moved since, reports a
            // status message instead of reaching the shell.
            if (File.Exists(filePath))
            {
                // Shell execution hands the path to the operating system, which opens it with the
                // program associated with its extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
            else
            {
                StatusText.Text = "File not found on disk";
                _statusClearTimer?.Start();
            }
        }
        catch (Exception ex)
        {
            // The log records the stored path, not the resolved one.
            Log.Error(ex, "Failed to open file externally: {FilePath}", _currentFilePath);
            StatusText.Text = "Failed to open file";
            _statusClearTimer?.Start();
        }
    }

    /// <summary>
    /// Clears the editor content.
    /// </summary>
    private void ClearEditor_Click(object sender, RoutedEventArgs e)
    {
        // Every label and field returns to the empty state the XAML starts with.
        CodeEditor.Document.Text = string.Empty;
        FileNameText.Text = "No file loaded";
        LanguageText.Text = "PLAIN";
        ChangeTypeBorder.Visibility = Visibility.Collapsed;
        StatusText.Text = string.Empty;
        _currentFilePath = string.Empty;
        _currentChangeType = FileChangeDisplayType.None;
        HasFile = false;
        // Recounting after the reset shows "0 chars, 1 lines", because an AvalonEdit document
        // always keeps at least one empty line.
        UpdateCharCount();
    }
}
