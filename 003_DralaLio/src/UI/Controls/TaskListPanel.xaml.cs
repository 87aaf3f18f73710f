/*
 * Lists the bound Tasks collection in a scrolling ItemsControl and exposes a CurrentTask property
 * for hosts to bind. Both default to null, and a null Tasks shows an empty list.
 */
using System.Windows;
using DralaLio.ViewModels;

namespace DralaLio.UI.Controls;

public partial class TaskListPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The ItemsControl sets no template, so each entry renders through an implicit DataTemplate
    /// for TaskEntryViewModel if one is in scope, or else through its ToString().
    /// </summary>
    public static readonly System.Windows.DependencyProperty TasksProperty =
        DependencyProperty.Register(
            nameof(Tasks),
            typeof(System.Collections.ObjectModel.ObservableCollection<TaskEntryViewModel>),
            typeof(TaskListPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Holds the task a host marks as current and defaults to null.
    /// </summary>
    public static readonly System.Windows.DependencyProperty CurrentTaskProperty =
        DependencyProperty.Register(
            nameof(CurrentTask),
            typeof(TaskEntryViewModel),
            typeof(TaskListPanel),
            new PropertyMetadata(null));

    public TaskListPanel()
    {
        InitializeComponent();
    }

    public System.Collections.ObjectModel.ObservableCollection<TaskEntryViewModel>? Tasks
    {
        get => (System.Collections.ObjectModel.ObservableCollection<TaskEntryViewModel>?)GetValue(TasksProperty);
        set => SetValue(TasksProperty, value);
    }

    public TaskEntryViewModel? CurrentTask
    {
        get => (TaskEntryViewModel?)GetValue(CurrentTaskProperty);
        set => SetValue(CurrentTaskProperty, value);
    }
}
