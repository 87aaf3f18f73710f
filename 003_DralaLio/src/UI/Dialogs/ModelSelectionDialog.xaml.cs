/*
 * Hosts model and working-directory selection, with all state held by a ModelSelectionViewModel
 * that the private constructor builds and uses as DataContext. Both public constructors chain into
 * it: one fixes the mode to ModelNotFound and passes the missing model path, and the other takes
 * any mode and passes no path. The window title is taken from the view model, and the result
 * properties read straight through to it. OK closes the dialog only when the view model reports a
 * single model with a selection.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;

namespace DralaLio.UI.Dialogs;

/// <summary>
/// Interaction logic for ModelSelectionDialog.xaml.
/// </summary>
public partial class ModelSelectionDialog : Window
{
    /// <summary>
    /// The view model also gets a reference to this window. SelectedModel and
    /// SelectedWorkingDirectory read it on each access, so callers see its current values even
    /// after the dialog has closed.
    /// </summary>
    private readonly ModelSelectionViewModel _viewModel;

    // ==========================================
    // Constructor
    // ==========================================

    /// <summary>
    /// Initializes a new instance of the ModelSelectionDialog class.
    /// </summary>
    /// <param name="missingModelPath">Path to the missing model file.</param>
    /// <param name="configuration">Application configuration.</param>
    /// <param name="workingDirectory">Initial working directory path.</param>
    public ModelSelectionDialog(
        string missingModelPath, 
        IConfiguration configuration, 
        string workingDirectory) 
        : this(ModelSelectionMode.ModelNotFound, missingModelPath, configuration, workingDirectory, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the ModelSelectionDialog class.
    /// </summary>
    /// <param name="mode">Operation mode (Startup or ModelNotFound).</param>
    /// <param name="configuration">Application configuration.</param>
    /// <param name="workingDirectory">Initial working directory path.</param>
    /// <param name="defaultProfileName">Default LLM profile name to auto-select (for Startup mode).</param>
    public ModelSelectionDialog(
        ModelSelectionMode mode, 
        IConfiguration configuration, 
        string workingDirectory,
        string? defaultProfileName = null) 
        : this(mode, null, configuration, workingDirectory, defaultProfileName)
    {
    }

    /// <summary>
    /// Initializes a new instance of the ModelSelectionDialog class (private constructor).
    /// </summary>
    /// <param name="mode">Operation mode.</param>
    /// <param name="missingModelPath">Path to the missing model file (for ModelNotFound mode).</param>
    /// <param name="configuration">Application configuration.</param>
    /// <param name="workingDirectory">Initial working directory path.</param>
    /// <param name="defaultProfileName">Default LLM profile name to auto-select (for Startup mode).</param>
    private ModelSelectionDialog(
        ModelSelectionMode mode, 
        string? missingModelPath, 
        IConfiguration configuration, 
        string workingDirectory,
        string? defaultProfileName = null)
    {
        InitializeComponent();

        // Create ViewModel
        _viewModel = new ModelSelectionViewModel(mode, missingModelPath, configuration, workingDirectory, defaultProfileName, this);
        // Title is copied once here, not bound, and the XAML sets none, so later changes to
        // WindowTitle do not reach the window.
        DataContext = _viewModel;

        // Set appropriate title based on mode
        Title = _viewModel.WindowTitle;
    }

    // ==========================================
    // Public Properties
    // ==========================================

    /// <summary>
    /// Gets the selected model information.
    /// </summary>
    public ModelInfo? SelectedModel => _viewModel.SelectedModel;

    /// <summary>
    /// Gets the selected working directory.
    /// </summary>
    public string SelectedWorkingDirectory => _viewModel.WorkingDirectory;

    // ==========================================
    // Event Handlers
    // ==========================================

    /// <summary>
    /// Handles Cancel button click.
    /// Closes the dialog without making a selection.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Escape also reaches this handler because the Cancel button is marked IsCancel; the
        // caller sees false from ShowDialog.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Handles OK button click.
    /// Closes the dialog with the selected model.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Enter also reaches this handler through IsDefault; if either check fails, the click does
        // nothing and the dialog stays open.
        if (_viewModel.HasSingleModel && _viewModel.SelectedModel != null)
        {
            // DialogResult can only be set on a window shown with ShowDialog; true tells the
            // caller to read SelectedModel and SelectedWorkingDirectory.
            DialogResult = true;
            Close();
        }
    }
}
