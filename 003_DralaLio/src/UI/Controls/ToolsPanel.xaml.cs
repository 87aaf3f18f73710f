/*
 * Lists the bound Tools collection with each tool's name and description, and holds a SelectedTool
 * value for the host to bind. Its click handler shows a message box describing the tool bound to
 * the clicked button.
 */
using System.Windows;
using DralaLio.ViewModels;

namespace DralaLio.UI.Controls;

public partial class ToolsPanel : System.Windows.Controls.UserControl
{
    public static readonly System.Windows.DependencyProperty ToolsProperty =
        DependencyProperty.Register(
            nameof(Tools),
            typeof(System.Collections.ObjectModel.ObservableCollection<ToolViewModel>),
            typeof(ToolsPanel),
            new PropertyMetadata(null));

    public static readonly System.Windows.DependencyProperty SelectedToolProperty =
        DependencyProperty.Register(
            nameof(SelectedTool),
            typeof(ToolViewModel),
            typeof(ToolsPanel),
            new PropertyMetadata(null));

    public ToolsPanel()
    {
        InitializeComponent();
    }

    public System.Collections.ObjectModel.ObservableCollection<ToolViewModel>? Tools
    {
        get => (System.Collections.ObjectModel.ObservableCollection<ToolViewModel>?)GetValue(ToolsProperty);
        set => SetValue(ToolsProperty, value);
    }

    public ToolViewModel? SelectedTool
    {
        get => (ToolViewModel?)GetValue(SelectedToolProperty);
        set => SetValue(SelectedToolProperty, value);
    }

    /// <summary>
    /// Reads the tool from the button's DataContext, and any other sender or context does nothing.
    /// </summary>
    private void ToolInfoButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button button)
        {
            if (button.DataContext is ToolViewModel tool)
            {
                // Builds one "key: value" line per parameter, showing a null value as "any". For
                // example, "path" valued "string" and "recursive" valued null give "path: string"
                // and "recursive: any".
                var parametersText = string.Join("\n",
                    tool.Parameters.Select(p => $"{p.Key}: {p.Value?.ToString() ?? "any"}"));

                System.Windows.MessageBox.Show(
                    $"Tool: {tool.Name}\n\nDescription:\n{tool.Description}\n\nParameters:\n{parametersText}",
                    $"Tool: {tool.Name}",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }
    }
}
