using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DralaLio.ViewModels;

namespace DralaLio.UI;

/// <summary>
/// The main window: menu, tasks, context, chat, input, code editor, assets, research notes, tools, console and
/// status line over a <see cref="MainViewModel"/>. It toggles full screen on the view model's request, scrolls the
/// chat when asked, shows the files tools change in the code editor, finds text in the chat (Ctrl+F) and tells the
/// view model when it closes.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.FileChanged += (_, change) => CodeEditor.DisplayFileChange(change);
        viewModel.RequestToggleFullScreen += (_, _) => ToggleFullScreen();
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ScrollToBottom))
            {
                Dispatcher.BeginInvoke(ScrollChatToEnd);
            }
        };
        Closing += (_, _) => viewModel.OnClosing();
    }

    private void ToggleFullScreen()
    {
        var toFullScreen = WindowStyle != WindowStyle.None;
        WindowState = WindowState.Normal;
        WindowStyle = toFullScreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = toFullScreen ? WindowState.Maximized : WindowState.Normal;
    }

    private void ScrollChatToEnd()
    {
        if (ChatList.Items.Count > 0)
        {
            ChatList.ScrollIntoView(ChatList.Items[ChatList.Items.Count - 1]);
        }
    }

    private void Find_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        FindBox.Focus();
        FindBox.SelectAll();
    }

    /// <summary>Enter selects the next chat message, after the selected one, that holds the text.</summary>
    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        var messages = _viewModel.ChatMessages;
        if (e.Key != Key.Enter || string.IsNullOrEmpty(FindBox.Text) || messages.Count == 0)
        {
            return;
        }

        e.Handled = true;
        for (var step = 1; step <= messages.Count; step++)
        {
            var message = messages[(ChatList.SelectedIndex + step) % messages.Count];
            if (message.Content?.Contains(FindBox.Text, StringComparison.OrdinalIgnoreCase) == true)
            {
                ChatList.SelectedItem = message;
                ChatList.ScrollIntoView(message);
                return;
            }
        }
    }

    private static ChatMessage MessageOf(object sender) => (ChatMessage)((FrameworkElement)sender).DataContext;

    private void Clarification_Click(object sender, RoutedEventArgs e)
        => _viewModel.HandleClarificationChoice(int.Parse((string)((FrameworkElement)sender).Tag));

    private void ApprovePlan_Click(object sender, RoutedEventArgs e) => _viewModel.HandlePlanApproval(MessageOf(sender));

    private void Retry_Click(object sender, RoutedEventArgs e) => _viewModel.HandleLLMErrorRetry(MessageOf(sender));

    private void ActionLink_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(MessageOf(sender).ActionButtonUrl) { UseShellExecute = true });
}

/// <summary>
/// Picks the chat template named after the message's <see cref="ChatMessageType"/>, else the "Text" template.
/// </summary>
public class ChatTemplateSelector : DataTemplateSelector
{
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is not ChatMessage message || container is not FrameworkElement element)
        {
            return null;
        }

        return element.TryFindResource(message.Type.ToString()) as DataTemplate ?? (DataTemplate)element.FindResource("Text");
    }
}
