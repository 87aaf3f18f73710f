using DralaLio.Core;

namespace DralaLio.UI.Dialogs;

/// <summary>
/// Defines the mode in which the model selection dialog is opened.
/// </summary>
public enum ModelSelectionMode
{
    /// <summary>
    /// Startup mode - lists the model profiles, the default profile first.
    /// </summary>
    Startup,
    
    /// <summary>
    /// Model not found mode - lists the model profiles to use in place of a missing model file.
    /// </summary>
    ModelNotFound
}
