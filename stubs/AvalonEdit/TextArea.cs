// Stand-in for AvalonEdit (not served by NuGet): the editing area with its caret and view.
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>The editing area of a <see cref="TextEditor"/>.</summary>
    public sealed class TextArea
    {
        internal TextArea(TextBox textBox) => Caret = new Caret(textBox);

        public Caret Caret { get; }

        public TextView TextView { get; } = new();
    }

    /// <summary>The caret: its 1-based line and column, and an event when it moves.</summary>
    public sealed class Caret
    {
        private readonly TextBox _textBox;

        internal Caret(TextBox textBox)
        {
            _textBox = textBox;
            textBox.SelectionChanged += (s, e) => PositionChanged?.Invoke(this, EventArgs.Empty);
        }

        public int Line => TextDocument.GetLocation(_textBox.Text, _textBox.CaretIndex).Line;

        public int Column => TextDocument.GetLocation(_textBox.Text, _textBox.CaretIndex).Column;

        /// <summary>Raised when the caret moves, by typing, clicking, keys or a new text.</summary>
        public event EventHandler? PositionChanged;
    }
}

namespace ICSharpCode.AvalonEdit.Rendering
{
    /// <summary>How the text is drawn; the stand-in keeps these settings but draws no current-line band.</summary>
    public sealed class TextView
    {
        public Brush? CurrentLineBackground { get; set; }

        public Pen? CurrentLineBorder { get; set; }
    }
}
