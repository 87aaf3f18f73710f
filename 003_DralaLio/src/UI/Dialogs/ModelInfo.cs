using System.Windows.Media;

namespace DralaLio.UI.Dialogs;

/// <summary>
/// Information about an available model.
/// Represents the data structure for model selection UI.
/// </summary>
public class ModelInfo
{
    /// <summary>
    /// Gets or sets the LLM profile name.
    /// </summary>
    public required string ProfileName { get; set; }

    /// <summary>
    /// Gets or sets the model name.
    /// </summary>
    public required string ModelName { get; set; }

    /// <summary>
    /// Gets or sets the model file's path as configured; for Ollama, the service endpoint.
    /// </summary>
    public required string ModelPath { get; set; }

    /// <summary>
    /// Gets or sets the URL to download the model.
    /// </summary>
    public string? DownloadUrl { get; set; }

    /// <summary>
    /// Gets or sets the provider type.
    /// </summary>
    public required string ProviderType { get; set; }

    /// <summary>
    /// Gets or sets whether the model is available.
    /// </summary>
    public required bool IsAvailable { get; set; }

    /// <summary>
    /// Gets or sets the current status text.
    /// </summary>
    public required string Status { get; set; }

    /// <summary>
    /// Gets or sets the status color.
    /// </summary>
    public required Brush StatusColor { get; set; }

    /// <summary>
    /// Gets or sets the model description.
    /// </summary>
    public required string Description { get; set; }

    /// <summary>
    /// Gets or sets the icon glyph string from Segoe MDL2 Assets.
    /// </summary>
    public string IconGlyph { get; set; } = "\xE7B8";

    /// <summary>
    /// Gets or sets the icon color brush.
    /// </summary>
    public Brush IconBrush { get; set; } = Brushes.Gray;
}
