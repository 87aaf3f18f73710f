// Stand-in for AvalonEdit (not served by NuGet): syntax highlighting. The stand-in has no highlighting
// definitions, so every extension gets none and text is shown uncoloured.
namespace ICSharpCode.AvalonEdit.Highlighting;

/// <summary>A syntax-highlighting definition.</summary>
public interface IHighlightingDefinition
{
}

/// <summary>Finds highlighting definitions.</summary>
public sealed class HighlightingManager
{
    public static HighlightingManager Instance { get; } = new();

    /// <summary>The definition for a file extension such as ".cs", or null when there is none (always, here).</summary>
    public IHighlightingDefinition? GetDefinitionByExtension(string extension) => null;
}
