/*
 * Collects a task's title, description, mode and to-do text, and checks that the title and
 * description are not blank. It then asks the task manager to create the task and make the last
 * entry in its task list current. The XAML buttons reach the two commands through DataContext. On
 * success the dialog closes with DialogResult true, and the public properties hold the trimmed
 * input for the caller.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Serilog;
using DralaLio.UI.Commands;

namespace DralaLio.UI.Dialogs;

/// <summary>
/// Dialog for creating new tasks.
/// </summary>
public partial class NewTaskDialog : Window
{
    /// <summary>
    /// Used on Create to add the task and then select it as the current one.
    /// </summary>
    private readonly Syvanix.TaskManager _taskManager;
    private readonly Syvanix.ModeManager _modeManager;

    // ==========================================
    // Properties
    // ==========================================

    public string TaskTitle { get; private set; } = string.Empty;
    public string TaskDescription { get; private set; } = string.Empty;
    public string TaskMode { get; private set; } = "architect";
    public string? TaskTodos { get; private set; }

    public ICommand CreateCommand { get; }
    public ICommand CancelCommand { get; }

    // ==========================================
    // Constructor
    // ==========================================

    public NewTaskDialog(Syvanix.TaskManager taskManager, Syvanix.ModeManager modeManager)
    {
        // Must run first: it creates the named controls that the constructor and the commands
        // read.
        InitializeComponent();

        _taskManager = taskManager;
        _modeManager = modeManager;

        CreateCommand = new RelayCommand(_ => ExecuteCreate());
        CancelCommand = new RelayCommand(_ => ExecuteCancel());

        // The command properties raise no change notification, so they are assigned before the
        // bindings get this DataContext.
        DataContext = this;

        // Set default mode to first item
        ModeComboBox.SelectedIndex = 0;
    }

    // ==========================================
    // Event Handlers
    // ==========================================

    private void ExecuteCreate()
    {
        TaskTitle = TitleTextBox.Text.Trim();
        TaskDescription = DescriptionTextBox.Text.Trim();
        // Stays an empty string when nothing is typed; it becomes null only in the create call
        // below.
        TaskTodos = TodoTextBox.Text.Trim();

        // Get selected mode
        if (ModeComboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item)
        {
            // A Tag that is not a string falls back to "architect"; if no ComboBoxItem is
            // selected, TaskMode keeps its previous value.
            TaskMode = item.Tag as string ?? "architect";
        }

        Log.Information("DIAGNOSTIC: NewTaskDialog.ExecuteCreate - TaskMode='{TaskMode}'", TaskMode);

        // Validate
        if (string.IsNullOrWhiteSpace(TaskTitle))
        {
            MessageBox.Show("Please enter a task title.", "Validation Error", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TitleTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(TaskDescription))
        {
            MessageBox.Show("Please enter a task description.", "Validation Error", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            DescriptionTextBox.Focus();
            return;
        }

        // Create task
        try
        {
            _taskManager.CreateTaskAsync(TaskTitle, TaskDescription, TaskMode, string.IsNullOrWhiteSpace(TaskTodos) ? null : TaskTodos).GetAwaiter().GetResult();
            // Treats the last entry in Tasks as the task just created. Waiting with GetResult
            // rethrows the original exception, so the catch below shows its message.
            _taskManager.SetCurrentTaskAsync(_taskManager.Tasks[^1].Id).GetAwaiter().GetResult();

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to create task: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExecuteCancel()
    {
        DialogResult = false;
        Close();
    }
}
