using System.IO;
using System.Windows;
using System.Windows.Threading;
using DralaLio.UI;
using DralaLio.UI.Dialogs;
using DralaLio.ViewModels;
using Microsoft.Extensions.Configuration;
using Serilog;
using Syvanix;

namespace DralaLio;

/// <summary>
/// The program's start: log file, splash, licence gate, profile and working-folder choice, main view model,
/// main window. A cancelled choice ends the program quietly.
/// </summary>
public partial class App : Application
{
    /// <summary>The user's settings folder: the log and the licence state are kept there.</summary>
    internal static readonly string UserDataDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Syvanix");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(UserDataDirectory, "logs", "syvanix-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        Log.Information("Syvanix starting");

        // The splash is topmost, so it stays hidden while a dialog asks something.
        var splash = new LoadingSplash();
        MainViewModel.StatusCallback = splash.UpdateStatus;
        MainViewModel.RequestClearSplashCallback = splash.Hide;
        MainViewModel.RequestShowSplashCallback = splash.Show;
        // Lets the dispatcher run queued work (the splash's status updates) during the long synchronous start.
        ModelDownloader.PumpUIMessages = () => Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
        ModelDownloader.StatusCallback = splash.UpdateStatus;
        try
        {
            if (!LicenseCheck.Run())
            {
                Shutdown();
                return;
            }

            var configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false)
                .Build();
            var selection = new ModelSelectionDialog(ModelSelectionMode.Startup, configuration,
                Directory.GetCurrentDirectory(), configuration["DefaultProfile"]);
            if (selection.ShowDialog() != true || selection.SelectedModel == null)
            {
                Log.Information("Profile selection cancelled");
                Shutdown();
                return;
            }

            splash.Show();
            // The research notes and the code editor find the working folder through this variable.
            Environment.SetEnvironmentVariable("SYVANIX_WORKING_DIRECTORY", selection.SelectedWorkingDirectory);
            var viewModel = new MainViewModel(selection.SelectedWorkingDirectory, selection.SelectedModel.ProfileName, null);
            MainWindow = new MainWindow(viewModel);
            // execute_command asks here, from its own thread, when a running command waits for input.
            CommandPrompt.Handler = (command, promptText, fullOutput, suggestedResponses) => Dispatcher.Invoke(() =>
            {
                var dialog = new CommandPromptDialog(command, promptText, fullOutput, suggestedResponses) { Owner = MainWindow };
                return dialog.ShowDialog() == true ? dialog.UserResponse : null;
            });
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
        catch (OperationCanceledException ex)
        {
            Log.Information("Start cancelled: {Reason}", ex.Message);
            Shutdown();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Start failed");
            splash.Hide();
            MessageBox.Show(ex.Message, "Syvanix", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
        finally
        {
            MainViewModel.StatusCallback = null!;
            ModelDownloader.StatusCallback = null;
            MainViewModel.RequestClearSplashCallback = null!;
            MainViewModel.RequestShowSplashCallback = null!;
            splash.Close();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("Syvanix exiting");
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
