using DralaLio.Core;

namespace DralaLio.UI.Dialogs;

/// <summary>
/// Defines the mode in which the model selection dialog is opened.
/// </summary>
public enum ModelSelectionMode
{
    /// <summary>
    /// Startup mode - shows available models with quantization filter.
    /// </summary>
    Startup,
    
    /// <summary>
    /// Model not found mode - lists existing .gguf files for selection.
    /// </summary>
    ModelNotFound
}
