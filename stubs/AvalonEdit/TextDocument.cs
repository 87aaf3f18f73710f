// Stand-in for AvalonEdit (not served by NuGet): the document, the editor's text and its line count.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>The text an editor shows; "\r\n", "\n" and "\r" each end a line, and an empty document has one line.</summary>
public sealed class TextDocument
{
    private string _text = string.Empty;

    /// <summary>The whole text; setting it (null counts as empty) updates the editor showing it.</summary>
    public string Text
    {
        get => _text;
        set
        {
            value ??= string.Empty;
            if (_text == value) return;
            _text = value;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int TextLength => _text.Length;

    public int LineCount => GetLocation(_text, _text.Length).Line;

    /// <summary>Raised after <see cref="Text"/> changes.</summary>
    public event EventHandler? TextChanged;

    /// <summary>The 1-based line and column of <paramref name="offset"/> in <paramref name="text"/>.</summary>
    internal static (int Line, int Column) GetLocation(string text, int offset)
    {
        int line = 1, lineStart = 0;
        for (var i = 0; i < offset && i < text.Length; i++)
        {
            if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')))
            {
                line++;
                lineStart = i + 1;
            }
        }
        return (line, offset - lineStart + 1);
    }
}
