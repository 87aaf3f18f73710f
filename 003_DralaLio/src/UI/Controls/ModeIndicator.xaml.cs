/*
 * Displays an agent mode as a coloured badge. Setting CurrentMode, or constructing the control,
 * runs UpdateVisuals, which writes the upper-cased label, an icon glyph and a theme brush into the
 * named elements from the XAML. Each mode is handled by one case of a single switch.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DralaLio.UI.Controls;

/// <summary>
/// Mode indicator badge for the chat agentic loop.
/// Displays the current mode with a color-coded badge.
/// Supports: Code, Architect, Ask, Debug, Orchestrator, Review, Work, Research
/// </summary>
public partial class ModeIndicator : UserControl
{
    /// <summary>
    /// Defaults to "code". Any value change, including from bindings or styles, runs
    /// OnCurrentModeChanged.
    /// </summary>
    public static readonly DependencyProperty CurrentModeProperty =
        DependencyProperty.Register(
            nameof(CurrentMode),
            typeof(string),
            typeof(ModeIndicator),
            new PropertyMetadata("code", OnCurrentModeChanged));

    /// <summary>
    /// The current mode name (e.g., "code", "debug", "ask")
    /// </summary>
    public string CurrentMode
    {
        get => (string)GetValue(CurrentModeProperty);
        set => SetValue(CurrentModeProperty, value);
    }

    /// <summary>
    /// Static WPF callback that forwards the change to the instance so its visuals are redrawn.
    /// </summary>
    private static void OnCurrentModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ModeIndicator indicator)
            indicator.UpdateVisuals();
    }

    /// <summary>
    /// InitializeComponent must run first, because ModeText, ModeIcon and ModeBorder are null until
    /// it does. The default value never raises the change callback, so UpdateVisuals is called here
    /// to fill in the initial "code" badge.
    /// </summary>
    public ModeIndicator()
    {
        InitializeComponent();
        UpdateVisuals();
    }

    private void UpdateVisuals()
    {
        // A null value falls back to "code". Lower-casing lets "Debug" or "DEBUG" match the same
        // case.
        var mode = CurrentMode?.ToLowerInvariant() ?? "code";

        switch (mode)
        {
            case "code":
                ModeText.Text = "CODE";
                ModeIcon.Text = "\xE943";
                // FindResource throws if no resource with this key is reachable from the control
                // or the application.
                ModeBorder.Background = (Brush)FindResource("ModeCodeBrush");
                break;
            case "architect":
                ModeText.Text = "ARCHITECT";
                ModeIcon.Text = "\xE90F";
                ModeBorder.Background = (Brush)FindResource("ModeArchitectBrush");
                break;
            case "ask":
                ModeText.Text = "ASK";
                ModeIcon.Text = "\xE897";
                ModeBorder.Background = (Brush)FindResource("ModeAskBrush");
                break;
            case "debug":
                ModeText.Text = "DEBUG";
                ModeIcon.Text = "\xE9A0";
                ModeBorder.Background = (Brush)FindResource("ModeDebugBrush");
                break;
            case "orchestrator":
                ModeText.Text = "ORCHESTRATOR";
                ModeIcon.Text = "\xE7EE";
                ModeBorder.Background = (Brush)FindResource("ModeOrchestratorBrush");
                break;
            case "review":
                ModeText.Text = "REVIEW";
                ModeIcon.Text = "\xE9D5";
                ModeBorder.Background = (Brush)FindResource("ModeReviewBrush");
                break;
            case "work":
                ModeText.Text = "WORK";
                ModeIcon.Text = "\xE8F7";
                // Work reuses the orchestrator brush, so the two badges differ only in text and
                // icon.
                ModeBorder.Background = (Brush)FindResource("ModeOrchestratorBrush");
                break;
            case "research":
                ModeText.Text = "RESEARCH";
                ModeIcon.Text = "\xE721";
                ModeBorder.Background = (Brush)FindResource("ModeResearchBrush");
                break;
            default:
                // An unknown mode such as "plan" shows as "PLAN" with the code icon and brush.
                ModeText.Text = mode.ToUpperInvariant();
                ModeIcon.Text = "\xE943";
                ModeBorder.Background = (Brush)FindResource("ModeCodeBrush");
                break;
        }
    }
}
