/*
 * Shows provider, model, mode display name, tool count and working folder as dependency properties
 * with placeholder defaults, plus a dot coloured from IsConnected. Clicking the folder text opens
 * that folder through the shell if it exists on disk.
 */
using System.Windows;

namespace DralaLio.UI.Controls;

public partial class StatusPanel : System.Windows.Controls.UserControl
{
    public static readonly System.Windows.DependencyProperty ProviderNameProperty =
        DependencyProperty.Register(
            nameof(ProviderName),
            typeof(string),
            typeof(StatusPanel),
            new PropertyMetadata("Unknown"));

    public static readonly System.Windows.DependencyProperty ModelNameProperty =
        DependencyProperty.Register(
            nameof(ModelName),
            typeof(string),
            typeof(StatusPanel),
            new PropertyMetadata("Unknown"));

    /// <summary>
    /// The default "." is relative, so on a click it resolves against the process's current
    /// directory.
    /// </summary>
    public static readonly System.Windows.DependencyProperty WorkingDirectoryProperty =
        DependencyProperty.Register(
            nameof(WorkingDirectory),
            typeof(string),
            typeof(StatusPanel),
            new PropertyMetadata("."));

    public static readonly System.Windows.DependencyProperty ToolsCountProperty =
        DependencyProperty.Register(
            nameof(ToolsCount),
            typeof(int),
            typeof(StatusPanel),
            new PropertyMetadata(0));

    /// <summary>
    /// CurrentMode and CurrentModeDisplayName are set independently, and the markup shows only the
    /// display name.
    /// </summary>
    public static readonly System.Windows.DependencyProperty CurrentModeProperty =
        DependencyProperty.Register(
            nameof(CurrentMode),
            typeof(string),
            typeof(StatusPanel),
            new PropertyMetadata("code"));

    public static readonly System.Windows.DependencyProperty CurrentModeDisplayNameProperty =
        DependencyProperty.Register(
            nameof(CurrentModeDisplayName),
            typeof(string),
            typeof(StatusPanel),
            new PropertyMetadata("Code"));

    /// <summary>
    /// Defaults to true, so the dot shows the connected colour until a host sets it otherwise.
    /// </summary>
    public static readonly System.Windows.DependencyProperty IsConnectedProperty =
        DependencyProperty.Register(
            nameof(IsConnected),
            typeof(bool),
            typeof(StatusPanel),
            new PropertyMetadata(true));

    public StatusPanel()
    {
        InitializeComponent();
    }

    public string ProviderName
    {
        get => (string)GetValue(ProviderNameProperty);
        set => SetValue(ProviderNameProperty, value);
    }

    public string ModelName
    {
        get => (string)GetValue(ModelNameProperty);
        set => SetValue(ModelNameProperty, value);
    }

    public string WorkingDirectory
    {
        get => (string)GetValue(WorkingDirectoryProperty);
        set => SetValue(WorkingDirectoryProperty, value);
    }

    public int ToolsCount
    {
        get => (int)GetValue(ToolsCountProperty);
        set => SetValue(ToolsCountProperty, value);
    }

    public string CurrentMode
    {
        get => (string)GetValue(CurrentModeProperty);
        set => SetValue(CurrentModeProperty, value);
    }

    public string CurrentModeDisplayName
    {
        get => (string)GetValue(CurrentModeDisplayNameProperty);
        set => SetValue(CurrentModeDisplayNameProperty, value);
    }

    public bool IsConnected
    {
        get => (bool)GetValue(IsConnectedProperty);
        set => SetValue(IsConnectedProperty, value);
    }

    /// <summary>
    /// A plain CLR property computed on every read that returns a new brush, one colour when
    /// IsConnected is true and another when it is false.
    /// </summary>
    public System.Windows.Media.SolidColorBrush ConnectedBrush
    {
        get => IsConnected
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 167, 69))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 53));
    }

    /// <summary>
    /// Directory.Exists returns false for null, empty or missing paths instead of throwing, so such
    /// clicks do nothing.
    /// </summary>
    private void WorkingDirectory_Click(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var path = WorkingDirectory;
        if (System.IO.Directory.Exists(path))
        {
            // UseShellExecute is needed for a folder path, because .NET starts executables
            // directly by default, while the shell's "open" verb shows the folder in the system
            // file browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
                Verb = "open"
            });
        }
    }
}
