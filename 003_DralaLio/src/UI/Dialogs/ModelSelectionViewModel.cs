/*
 * Builds the list of model profiles shown by the selection dialog, and records which one the user
 * picks and which working folder they choose. The constructor reads the "Profiles" section of the
 * settings, then merges in the user-added profiles from UserProfileManager, which replace settings
 * entries that have the same name. LMKit entries are checked against the disk relative to the
 * working folder; Ollama entries are always treated as usable. The list is then sorted, and in
 * Startup mode the default profile is moved to the top. SelectModelCommand stores the choice and
 * closes the owning window with a true dialog result, and BrowseWorkingDirectoryCommand updates
 * WorkingDirectory through change notification.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Configuration;
using Serilog;
using DralaLio.Core;
using DralaLio.UI.Commands;

namespace DralaLio.UI.Dialogs
{
    /// <summary>
    /// ViewModel for the ModelSelectionDialog.
    /// Centralizes all model selection logic and scenario handling.
    /// </summary>
    public class ModelSelectionViewModel : INotifyPropertyChanged
    {
        #region Private Members

        /// <summary>
        /// Window that SelectModel closes with DialogResult true; SelectModel dereferences it
        /// without a null check, so a null window only works if no model is ever picked through the
        /// command.
        /// </summary>
        private readonly Window? _window;
        /// <summary>
        /// Read by CheckModelAvailability while the constructor loads profiles, so statuses reflect
        /// the folder passed in at that time; picking another folder later does not recheck them.
        /// </summary>
        private string _workingDirectory;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the selection mode (Startup or ModelNotFound).
        /// </summary>
        public ModelSelectionMode Mode { get; }

        /// <summary>
        /// Gets the original missing model path.
        /// </summary>
        public string MissingModelPath { get; }

        /// <summary>
        /// Gets the collection of available models.
        /// </summary>
        public ObservableCollection<ModelInfo> AvailableModels { get; }

        /// <summary>
        /// Gets the command to select a model.
        /// </summary>
        public ICommand SelectModelCommand { get; }

        /// <summary>
        /// Gets the command to browse for working directory.
        /// </summary>
        public ICommand BrowseWorkingDirectoryCommand { get; }

        /// <summary>
        /// Gets the selected model.
        /// </summary>
        public ModelInfo? SelectedModel { get; private set; }

        /// <summary>
        /// Gets whether only one model is available.
        /// </summary>
        public bool HasSingleModel => AvailableModels.Count == 1;

        /// <summary>
        /// Gets or sets the working directory.
        /// </summary>
        public string WorkingDirectory
        {
            get => _workingDirectory;
            set
            {
                // Ordinal string comparison, so assigning the same path again raises no
                // PropertyChanged, while a path differing only in letter case does.
                if (_workingDirectory != value)
                {
                    _workingDirectory = value;
                    OnPropertyChanged(nameof(WorkingDirectory));
                }
            }
        }

        /// <summary>
        /// Gets the window title based on mode.
        /// </summary>
        public string WindowTitle => Mode switch
        {
            ModelSelectionMode.Startup => "Select Profile",
            ModelSelectionMode.ModelNotFound => "Model Not Found",
            _ => "Model Not Found"
        };

        /// <summary>
        /// Gets the title text based on mode.
        /// </summary>
        public string TitleText => Mode switch
        {
            ModelSelectionMode.Startup => "Select Profile",
            ModelSelectionMode.ModelNotFound => "Model Not Found",
            _ => "Model Not Found"
        };

        /// <summary>
        /// Gets the message text based on mode and availability.
        /// </summary>
        public string MessageText
        {
            get
            {
                // A single entry gets a specific message naming that profile. In ModelNotFound mode
                // that profile is described as the fallback and shown under the missing path;
                // every other count, including zero, uses the generic prompt.
                if (HasSingleModel)
                {
                    return Mode switch
                    {
                        ModelSelectionMode.Startup =>
                            $"Profile \"{AvailableModels[0].ProfileName}\" is ready to use.",
                        _ =>
                            $"The configured model could not be found:\n{MissingModelPath}\n\n" +
                            $"Using fallback profile \"{AvailableModels[0].ProfileName}\"."
                    };
                }

                return Mode switch
                {
                    ModelSelectionMode.Startup => "Please select a model profile to use:",
                    _ =>
                        $"The configured model could not be found:\n{MissingModelPath}\n\n" +
                        $"Please select a model to use:"
                };
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Event raised when a property value changes (INotifyPropertyChanged).
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the ModelSelectionViewModel class.
        /// </summary>
        /// <param name="mode">Selection mode (Startup or ModelNotFound).</param>
        /// <param name="missingModelPath">The original path that wasn't found (for ModelNotFound mode).</param>
        /// <param name="configuration">Application configuration.</param>
        /// <param name="workingDirectory">Initial working directory.</param>
        /// <param name="defaultProfileName">Default profile to pre-select (optional).</param>
        /// <param name="window">The window instance for closing.</param>
        public ModelSelectionViewModel(
            ModelSelectionMode mode,
            string? missingModelPath,
            IConfiguration configuration,
            string workingDirectory,
            string? defaultProfileName,
            Window? window)
        {
            Mode = mode;
            // Normalised to empty so the ModelNotFound messages never interpolate null; in Startup
            // mode the value is not shown.
            MissingModelPath = missingModelPath ?? string.Empty;
            _workingDirectory = workingDirectory;
            _window = window;

            // The collection and commands must exist before LoadAvailableModels runs, because
            // loading fills AvailableModels in place.
            AvailableModels = new ObservableCollection<ModelInfo>();
            SelectModelCommand = new RelayCommand(SelectModel);
            BrowseWorkingDirectoryCommand = new RelayCommand(BrowseWorkingDirectory);

            // Runs inside the constructor, so the list is complete and ordered before any binding
            // reads it, and the HasSingleModel based texts are stable from the start.
            LoadAvailableModels(configuration, defaultProfileName);

            // Auto-select if only one model
            if (AvailableModels.Count == 1)
            {
                // With exactly one entry the choice is preset without closing the window; with
                // zero or several entries SelectedModel stays null until SelectModel runs.
                SelectedModel = AvailableModels[0];
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Loads available models from configuration.
        /// </summary>
        /// <param name="configuration">Application configuration.</param>
        /// <param name="defaultProfileName">Default profile to pre-select.</param>
        private void LoadAvailableModels(IConfiguration configuration, string? defaultProfileName)
        {
            var profilesSection = configuration.GetSection("Profiles");

            // Each child key becomes the ProfileName. Entries whose Provider is missing or matches
            // neither known value are skipped silently, as are LMKit entries without a ModelPath.
            foreach (var profileConfig in profilesSection.GetChildren())
            {
                var provider = profileConfig["Provider"];
                var modelName = profileConfig["ModelName"];
                var codingRating = profileConfig["CodingRating"];

                // The comparison is case-insensitive, and the "== true" turns a missing Provider
                // (null) into a non-match instead of an error.
                if (provider?.Equals("LMKit", StringComparison.OrdinalIgnoreCase) == true)
                {
                    var modelPath = profileConfig["ModelPath"];
                    var downloadUrl = profileConfig["DownloadUrl"];
                    var fileSize = profileConfig["FileSize"];
                    var ramRequirement = profileConfig["RAMRequirement"];

                    if (!string.IsNullOrWhiteSpace(modelPath))
                    {
                        bool isAvailable = CheckModelAvailability(modelPath);

                        // Status and StatusColor form a three-way choice. A file that is found
                        // gives Available and green; a missing file with a DownloadUrl gives
                        // Download Required and orange; a missing file without a DownloadUrl gives
                        // Not Available and red. The icon uses only the first two colours.
                        var modelInfo = new ModelInfo
                        {
                            ProfileName = profileConfig.Key,
                            ModelName = modelName ?? "Unknown",
                            ModelPath = modelPath,
                            DownloadUrl = downloadUrl,
                            ProviderType = "LMKit",
                            IsAvailable = isAvailable,
                            Status = isAvailable ? "Available" :
                                     !string.IsNullOrWhiteSpace(downloadUrl) ? "Download Required" : "Not Available",
                            StatusColor = isAvailable ? System.Windows.Media.Brushes.Green :
                                         !string.IsNullOrWhiteSpace(downloadUrl) ? System.Windows.Media.Brushes.Orange : System.Windows.Media.Brushes.Red,
                            Description = BuildDescription(fileSize, ramRequirement, codingRating, isAvailable, "LMKit"),
                            IconGlyph = isAvailable ? "\uE8B7" : "\uE896",
                            IconBrush = isAvailable ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Orange
                        };

                        AvailableModels.Add(modelInfo);
                    }
                }
                else if (provider?.Equals("Ollama", StringComparison.OrdinalIgnoreCase) == true)
                {
                    var endpoint = profileConfig["Endpoint"];
                    var ollamaModelName = modelName ?? "Unknown";
                    // A name such as "model:cloud" or "model-cloud" is treated as a hosted model.
                    // Hosted models get the purple status and icon; any other name gets the local
                    // service styling.
                    bool isCloud = ollamaModelName.EndsWith(":cloud", StringComparison.OrdinalIgnoreCase) ||
                                  ollamaModelName.EndsWith("-cloud", StringComparison.OrdinalIgnoreCase);

                    var modelInfo = new ModelInfo
                    {
                        ProfileName = profileConfig.Key,
                        ModelName = ollamaModelName,
                        ModelPath = endpoint ?? "http://localhost:11434",
                        DownloadUrl = null,
                        ProviderType = "Ollama",
                        IsAvailable = true,
                        Status = isCloud ? "Cloud Service" : "Ollama Service",
                        StatusColor = isCloud ? System.Windows.Media.Brushes.Purple : System.Windows.Media.Brushes.Blue,
                        Description = BuildDescription(null, null, codingRating, true, "Ollama"),
                        IconGlyph = isCloud ? "\uE753" : "\uE7F4",
                        IconBrush = isCloud ? System.Windows.Media.Brushes.Purple : System.Windows.Media.Brushes.SkyBlue
                    };

                    AvailableModels.Add(modelInfo);
                }
            }

            // Load dynamically added models
            LoadUserProfiles();

            // Sort: ready to use first, then alphabetically
            var orderedModels = AvailableModels
                .OrderByDescending(m => m.ProviderType == "LMKit" && m.IsAvailable)
                .ThenByDescending(m => m.ProviderType == "Ollama")
                .ThenByDescending(m => m.IsAvailable)
                .ThenBy(m => m.ProfileName)
                .ToList();

            // Refilling the same instance keeps any existing binding to AvailableModels, at the
            // cost of Clear and Add notifications.
            AvailableModels.Clear();
            foreach (var model in orderedModels)
            {
                AvailableModels.Add(model);
            }

            // Pre-select default profile if specified
            if (Mode == ModelSelectionMode.Startup && !string.IsNullOrWhiteSpace(defaultProfileName))
            {
                // The lookup ignores case. A default name that matches nothing leaves the sorted
                // order unchanged, and in ModelNotFound mode the default is ignored entirely.
                var defaultModel = AvailableModels.FirstOrDefault(m =>
                    m.ProfileName.Equals(defaultProfileName, StringComparison.OrdinalIgnoreCase));

                if (defaultModel != null)
                {
                    // Move to top
                    AvailableModels.Remove(defaultModel);
                    AvailableModels.Insert(0, defaultModel);
                }
            }
        }

        /// <summary>
        /// Checks if a model exists at the specified path or in .syvanix\Models.
        /// </summary>
        private bool CheckModelAvailability(string modelPath)
        {
            // Any exception from the path or file calls (for example invalid path characters) is
            // caught and reported as unavailable, so one bad ModelPath cannot stop the profile
            // list from loading.
            try
            {
                // Check if absolute/relative path exists; a relative path also under the working folder
                if (File.Exists(modelPath) || (!Path.IsPathRooted(modelPath) && File.Exists(Path.Combine(_workingDirectory, modelPath))))
                {
                    return true;
                }

                // Check if path contains .syvanix and extract relative part
                if (Path.IsPathRooted(modelPath))
                {
                    // This re-bases a rooted path onto the working folder. For example,
                    // "D:\old\.syvanix\Models\m.gguf" with working folder "C:\work" is tested as
                    // "C:\work\.syvanix\Models\m.gguf".
                    var syvanixIndex = modelPath.IndexOf(".syvanix", StringComparison.OrdinalIgnoreCase);
                    if (syvanixIndex > 0)
                    {
                        var relativePart = modelPath.Substring(syvanixIndex);
                        var testPath = Path.Combine(_workingDirectory, relativePart);
                        if (File.Exists(testPath))
                        {
                            return true;
                        }
                    }

                    // Check by filename in .syvanix\Models
                    var fileName = Path.GetFileName(modelPath);
                    // As a last resort, only the file name is looked up in the working folder's
                    // .syvanix\Models directory. This finds files copied there even when the
                    // configured folder layout differs.
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        var modelsPath = Path.Combine(_workingDirectory, ".syvanix", "Models");
                        if (Directory.Exists(modelsPath) && File.Exists(Path.Combine(modelsPath, fileName)))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a descriptive text for a model.
        /// </summary>
        private string BuildDescription(string? fileSize, string? ramRequirement, string? codingRating, bool isAvailable, string providerType)
        {
            // Fields are joined in a fixed order and blank values are left out. For example, size
            // "4 GB", no RAM, rating "8" and an available LMKit file give "Provider: LMKit | Size:
            // 4 GB | Rating: 8 | ✓ Ready to use". An unavailable LMKit entry gets no trailing
            // note.
            var parts = new System.Collections.Generic.List<string>();

            parts.Add($"Provider: {providerType}");

            if (!string.IsNullOrWhiteSpace(fileSize))
                parts.Add($"Size: {fileSize}");
            if (!string.IsNullOrWhiteSpace(ramRequirement))
                parts.Add($"RAM: {ramRequirement}");
            if (!string.IsNullOrWhiteSpace(codingRating))
                parts.Add($"Rating: {codingRating}");
            if (isAvailable && providerType == "LMKit")
                parts.Add("✓ Ready to use");
            else if (providerType == "Ollama")
                parts.Add("Requires Ollama service running");

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Loads user-added profiles from user-profiles.json.
        /// </summary>
        private void LoadUserProfiles()
        {
            // Runs after the settings profiles are added and before sorting, so user entries take
            // part in the same ordering as settings entries.
            var userProfiles = UserProfileManager.LoadUserProfiles();

            foreach (var kvp in userProfiles)
            {
                var profileObj = kvp.Value;
                // GetValue<string> expects a JSON string. A number or other value type stored
                // under these keys makes the call throw, which is not caught in this method.
                var provider = profileObj["Provider"]?.GetValue<string>();
                var modelName = profileObj["ModelName"]?.GetValue<string>();
                var codingRating = profileObj["CodingRating"]?.GetValue<string>();

                // Remove existing model with same profile name
                var existingModel = AvailableModels.FirstOrDefault(m => m.ProfileName == kvp.Key);
                // The name match here is case-sensitive, unlike the default-profile lookup. The
                // settings entry is removed even when the user entry then adds nothing, such as an
                // unknown provider or an empty ModelPath, so such a user entry hides the profile.
                if (existingModel != null)
                {
                    AvailableModels.Remove(existingModel);
                }

                if (provider?.Equals("LMKit", StringComparison.OrdinalIgnoreCase) == true)
                {
                    var modelPath = profileObj["ModelPath"]?.GetValue<string>();
                    var downloadUrl = profileObj["DownloadUrl"]?.GetValue<string>();
                    var fileSize = profileObj["FileSize"]?.GetValue<string>();
                    var ramRequirement = profileObj["RAMRequirement"]?.GetValue<string>();

                    if (!string.IsNullOrWhiteSpace(modelPath))
                    {
                        // This uses the same disk check and the same status, colour and icon rules
                        // as the settings entries, so a user profile with the same path looks
                        // identical to one from settings.
                        bool isAvailable = CheckModelAvailability(modelPath);

                        var modelInfo = new ModelInfo
                        {
                            ProfileName = kvp.Key,
                            ModelName = modelName ?? "Unknown",
                            ModelPath = modelPath,
                            DownloadUrl = downloadUrl,
                            ProviderType = "LMKit",
                            IsAvailable = isAvailable,
                            Status = isAvailable ? "Available" :
                                     !string.IsNullOrWhiteSpace(downloadUrl) ? "Download Required" : "Not Available",
                            StatusColor = isAvailable ? System.Windows.Media.Brushes.Green :
                                         !string.IsNullOrWhiteSpace(downloadUrl) ? System.Windows.Media.Brushes.Orange : System.Windows.Media.Brushes.Red,
                            Description = BuildDescription(fileSize, ramRequirement, codingRating, isAvailable, "LMKit"),
                            IconGlyph = isAvailable ? "\uE8B7" : "\uE896",
                            IconBrush = isAvailable ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Orange
                        };

                        AvailableModels.Add(modelInfo);
                    }
                }
                else if (provider?.Equals("Ollama", StringComparison.OrdinalIgnoreCase) == true)
                {
                    var endpoint = profileObj["Endpoint"]?.GetValue<string>();
                    var ollamaModelName = modelName ?? "Unknown";
                    bool isCloud = ollamaModelName.EndsWith(":cloud", StringComparison.OrdinalIgnoreCase) ||
                                  ollamaModelName.EndsWith("-cloud", StringComparison.OrdinalIgnoreCase);

                    var modelInfo = new ModelInfo
                    {
                        ProfileName = kvp.Key,
                        ModelName = ollamaModelName,
                        ModelPath = endpoint ?? "http://localhost:11434",
                        DownloadUrl = null,
                        ProviderType = "Ollama",
                        IsAvailable = true,
                        Status = isCloud ? "Cloud Service" : "Ollama Service",
                        StatusColor = isCloud ? System.Windows.Media.Brushes.Purple : System.Windows.Media.Brushes.Blue,
                        Description = BuildDescription(null, null, codingRating, true, "Ollama"),
                        IconGlyph = isCloud ? "\uE753" : "\uE7F4",
                        IconBrush = isCloud ? System.Windows.Media.Brushes.Purple : System.Windows.Media.Brushes.SkyBlue
                    };

                    AvailableModels.Add(modelInfo);
                }
            }
        }

        /// <summary>
        /// Selects a model and closes the dialog.
        /// </summary>
        /// <param name="parameter">The selected ModelInfo.</param>
        private void SelectModel(object? parameter)
        {
            // Any parameter that is not a ModelInfo, including null, is ignored and leaves the
            // dialog open.
            if (parameter is ModelInfo model)
            {
                SelectedModel = model;

                // DialogResult must be set before Close, so the caller of ShowDialog receives true
                // and can read SelectedModel.
                _window!.DialogResult = true;
                _window.Close();
            }
        }

        /// <summary>
        /// Opens folder browser to select working directory.
        /// </summary>
        /// <param name="parameter">Command parameter (not used).</param>
        private void BrowseWorkingDirectory(object? parameter)
        {
            // The folder dialog opens at the current value only when that folder still exists;
            // otherwise it starts at the process current directory.
            var currentDir = Directory.Exists(WorkingDirectory)
                ? WorkingDirectory
                : Directory.GetCurrentDirectory();

            // The Windows Forms dialog is disposable, hence the using block.
            // UseDescriptionForTitle shows the description text in the title bar.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select the working folder for Syvanix",
                UseDescriptionForTitle = true,
                SelectedPath = currentDir,
                ShowNewFolderButton = true
            })
            {
                // Cancelling, or an empty selection, leaves WorkingDirectory unchanged and logs
                // nothing.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                    !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    // GetFullPath makes the path absolute before it is stored. It is assigned
                    // through the property so bound views are notified and unchanged values are
                    // not re-announced.
                    WorkingDirectory = Path.GetFullPath(dialog.SelectedPath);
                    Log.Information("User selected working directory: {WorkingDirectory}", WorkingDirectory);
                }
            }
        }

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName fills in the calling property's name when no argument is given;
            // WorkingDirectory passes its name explicitly.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
