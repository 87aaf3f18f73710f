// Stand-in for AvalonEdit (not served by NuGet): the editor control. It shows and edits plain text in a
// TextBox, with an optional line-number gutter; it draws no syntax colouring, hyperlinks or current-line band.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

/// <summary>A plain-text editor whose <see cref="Document"/> and on-screen text follow each other both ways.</summary>
public class TextEditor : ContentControl
{
    public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
        nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor),
        new PropertyMetadata(false, (d, e) => ((TextEditor)d)._gutter.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty =
        ScrollViewer.HorizontalScrollBarVisibilityProperty.AddOwner(typeof(TextEditor));

    public static readonly DependencyProperty VerticalScrollBarVisibilityProperty =
        ScrollViewer.VerticalScrollBarVisibilityProperty.AddOwner(typeof(TextEditor));

    private readonly TextBox _textBox = new()
    {
        AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.NoWrap,
        BorderThickness = new Thickness(0), Padding = new Thickness(0)
    };
    private readonly TextBlock _lineNumbers = new() { TextAlignment = TextAlignment.Right, Foreground = Brushes.Gray };
    private readonly Border _gutter;
    private readonly TranslateTransform _gutterScroll = new();

    public TextEditor()
    {
        Focusable = false;
        IsTabStop = false;
        _lineNumbers.RenderTransform = _gutterScroll;
        _gutter = new Border { Child = _lineNumbers, ClipToBounds = true, Padding = new Thickness(4, 0, 8, 0), Visibility = Visibility.Collapsed };
        DockPanel.SetDock(_gutter, Dock.Left);
        Content = new DockPanel { Children = { _gutter, _textBox } };

        _textBox.SetBinding(ScrollViewer.HorizontalScrollBarVisibilityProperty, new System.Windows.Data.Binding(nameof(HorizontalScrollBarVisibility)) { Source = this });
        _textBox.SetBinding(ScrollViewer.VerticalScrollBarVisibilityProperty, new System.Windows.Data.Binding(nameof(VerticalScrollBarVisibility)) { Source = this });
        _textBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) => _gutterScroll.Y = -e.VerticalOffset));
        _textBox.TextChanged += (s, e) => Document.Text = _textBox.Text;
        Document.TextChanged += (s, e) =>
        {
            if (_textBox.Text != Document.Text) _textBox.Text = Document.Text;
            _lineNumbers.Text = string.Join("\n", Enumerable.Range(1, Document.LineCount));
        };
        _lineNumbers.Text = "1";
        TextArea = new TextArea(_textBox);
    }

    /// <summary>Whether the line-number gutter is shown.</summary>
    public bool ShowLineNumbers
    {
        get => (bool)GetValue(ShowLineNumbersProperty);
        set => SetValue(ShowLineNumbersProperty, value);
    }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty);
        set => SetValue(HorizontalScrollBarVisibilityProperty, value);
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty);
        set => SetValue(VerticalScrollBarVisibilityProperty, value);
    }

    /// <summary>The text being edited.</summary>
    public TextDocument Document { get; } = new();

    /// <summary>The editing area: caret and view.</summary>
    public TextArea TextArea { get; }

    /// <summary>Editor settings; the stand-in keeps them but has no hyperlinks, control-character boxes or virtual space to apply them to.</summary>
    public TextEditorOptions Options { get; } = new();

    /// <summary>The colouring in use; the stand-in draws none, and <see cref="HighlightingManager"/> offers none.</summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }
}

/// <summary>Editor settings.</summary>
public class TextEditorOptions
{
    public bool EnableHyperlinks { get; set; }
    public bool EnableEmailHyperlinks { get; set; }
    public bool ShowBoxForControlCharacters { get; set; }
    public bool EnableVirtualSpace { get; set; }
    public bool AllowScrollBelowDocument { get; set; }
    public bool HighlightCurrentLine { get; set; }
}
