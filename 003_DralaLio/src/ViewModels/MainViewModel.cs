/*
 * Backs the main window. The constructor runs on the UI thread and builds everything in a fixed
 * order: it reads appsettings.json and the chosen profile, creates the managers that keep state
 * under the working folder's .syvanix directory, compiles, merges and filters tools, then creates
 * an Ollama or LMKit provider and fills the bound collections. A sent message goes from
 * SendMessageAsync through an optional clarification step to ProcessMessageAsync, which runs task
 * extraction, calls the provider, then lets ExecutePendingTasksAsync send the pending task items
 * one LLM call at a time. Tool activity events arrive on the tool's thread and drive the progress
 * messages, console entries, assets and FileChanged. While IsProcessing is true, typed input is
 * queued and later sent as one batch; work that can start off the UI thread is marshalled to the
 * WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using Syvanix;
using Syvanix.Core;
using Microsoft.Extensions.Configuration;
using DralaLio.Core;
using DralaLio.UI.Commands;
using DralaLio.UI.Controls;
using DralaLio.UI.Dialogs;

namespace DralaLio.ViewModels
{
    /// <summary>
    /// Main view model for the application
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Root for the .syvanix state folder, for relative tool targets, for the asset scan and
        /// for the workspace Tools folder.
        /// </summary>
        private readonly string _workingDirectory;
        /// <summary>
        /// Assigned once in the constructor and used for every LLM call. It can be an
        /// OllamaProvider even when the profile named LMKit, because the model selection dialog can
        /// return an Ollama profile.
        /// </summary>
        private readonly ILLMProvider _llmProvider;
        private readonly ToolRegistry _toolRegistry;
        /// <summary>
        /// Its CurrentMode string is read live by CurrentMode and by every Is*Mode property, so
        /// those bindings refresh only when NotifyModePropertiesChanged raises them.
        /// </summary>
        private readonly ModeManager _modeManager;
        /// <summary>
        /// Created before the summary manager and the providers, which all receive it.
        /// LoadContextEntriesAsync reads it to rebuild the context panel.
        /// </summary>
        private readonly ContextManager _contextManager;
        /// <summary>
        /// Every message that passes through AddChatMessage and every tool event is recorded here.
        /// Messages added straight to ChatMessages are not recorded.
        /// </summary>
        private readonly ConversationSummaryManager _conversationSummaryManager;
        /// <summary>
        /// Kept in .syvanix/InputHistory.txt: SendMessageAsync appends each new (non-clarification)
        /// message, and LoadInputHistory reads the file back at startup.
        /// </summary>
        private readonly InputHistoryManager _inputHistoryManager;
        /// <summary>
        /// Running count across the recursive ScanDirectory calls. LoadAssets resets it, and every
        /// 50th file triggers a status update and a UI message pump.
        /// </summary>
        private int _scannedFileCount;
        /// <summary>
        /// Its CurrentTask is what ProcessMessageAsync and ExecutePendingTasksAsync work on. Its
        /// TasksChanged event refreshes the task list and the current task on the dispatcher.
        /// </summary>
        private readonly TaskManager _taskManager;
        private readonly HistoryManager _historyManager;
        private readonly TaskProfileManager _taskProfileManager;
        /// <summary>
        /// Raises QuestionCreated; OnFollowUpQuestionCreated shows the dialog and passes the answer
        /// back.
        /// </summary>
        private readonly FollowUpManager _followUpManager;
        /// <summary>
        /// Called by ProcessMessageAsync before the LLM call. It gets the chance to create or
        /// update the current task from the user's text.
        /// </summary>
        private readonly TaskExtractionService _taskExtractionService;
        /// <summary>
        /// Rates how vague a new message is. SendMessageAsync uses the result to decide whether to
        /// show the clarification prompt.
        /// </summary>
        private readonly InputEnrichmentService _inputEnrichmentService;
        /// <summary>
        /// Its approval state gates ExecutePendingTasksAsync in architect mode. HandlePlanApproval
        /// flips it and then starts the implementation prompt.
        /// </summary>
        private readonly PlanningWorkflowManager _planningWorkflowManager;
        /// <summary>
        /// Loaded once from .syvanix/skills. TryParseSkillInvocation looks up "/name" prefixes
        /// against it.
        /// </summary>
        private readonly Syvanix.SkillLoader _skillLoader;

        private string _userInput = string.Empty;
        /// <summary>
        /// True from the start of a request until ProcessMessageAsync's finally block. While it is
        /// true, SendMessageAsync queues input instead of sending it, and OnToolActivity updates
        /// progress messages; when it is false, OnToolActivity does neither.
        /// </summary>
        private bool _isProcessing;
        private string _statusMessage = "Ready";
        private string _loadingMessage = "Initializing...";
        private bool _isLoading = true;
        private bool _scrollToBottom;
        /// <summary>
        /// Accessed under a lock on the list itself, because the queue is filled by
        /// SendMessageAsync and drained by ProcessPendingQueuedMessagesAsync at the end of
        /// ProcessMessageAsync.
        /// </summary>
        private readonly List<string> _pendingUserMessages = new();  // Queue for messages submitted during processing
        // Current progress message for updating tool status
        private ChatMessage _currentProgressMessage;
        // LLM thinking message used so tool notifications can replace "Thinking..." in-place
        private ChatMessage _currentLLMProgressMessage;
        // Clarification state management
        private ChatMessage _pendingClarificationMessage;
        /// <summary>
        /// Works as a pair with _pendingClarificationMessage. When both are non-null, the next sent
        /// message is handled as an answer to the clarification prompt rather than as a new
        /// request.
        /// </summary>
        private string _pendingOriginalInput;
        /// <summary>
        /// Plain flag for the view; nothing in this class reads it.
        /// </summary>
        private bool _showInputHistory;
        /// <summary>
        /// Holds the one live watcher for the current task's research notes file. Each
        /// LoadResearchNotesAsync call swaps in a new watcher and disposes the old one.
        /// </summary>
        private FileSystemWatcher _researchNotesWatcher;

        /// <summary>
        /// Optional callback for status updates during initialization (e.g., from splash screen)
        /// </summary>
        public static Action<string> StatusCallback { get; set; }

        /// <summary>
        /// Callback to request clearing the splash screen when a dialog is about to appear.
        /// The dialog becomes the primary window, so the splash is no longer needed.
        /// </summary>
        public static Action RequestClearSplashCallback { get; set; }

        /// <summary>
        /// Callback to request re-showing the splash screen after a dialog closes.
        /// </summary>
        public static Action RequestShowSplashCallback { get; set; }

        // Panel visibility flags
        public bool IsChatPanelVisible { get; set; } = true;
        /// <summary>
        /// These flags are plain auto-properties: setting them raises no PropertyChanged.
        /// </summary>
        public bool IsContextPanelVisible { get; set; } = true;
        public bool IsToolsPanelVisible { get; set; } = true;
        public bool IsTasksPanelVisible { get; set; } = true;
        public bool IsStatusPanelVisible { get; set; } = true;

        /// <summary>
        /// Raised by ToggleFullScreen with no state of its own. Any window resizing is left to
        /// subscribers.
        /// </summary>
        public event EventHandler? RequestToggleFullScreen;

        /// <summary>
        /// Raised, on the tool's thread, with each file a tool wrote, created or edited, for the code editor.
        /// </summary>
        public event EventHandler<FileChangeEvent>? FileChanged;

        public string WorkingDirectory => _workingDirectory;
        /// <summary>
        /// Reads "None" only when no provider was assigned. After a successful constructor,
        /// _llmProvider is set.
        /// </summary>
        public string ProviderName => _llmProvider?.ProviderName ?? "None";
        /// <summary>
        /// Set once in the constructor. For the Ollama path it is the profile's model name. For the
        /// LMKit path it is the file name of the resolved model path, or the Ollama model name when
        /// the selection dialog switched providers.
        /// </summary>
        public string ModelName { get; private set; } = "Unknown";
        /// <summary>
        /// Computed from the registry on every read. ReloadTools raises PropertyChanged for it by
        /// hand after a reload.
        /// </summary>
        public int ToolsCount => _toolRegistry.Tools.Count;

        /// <summary>
        /// The setter also raises CanSend and calls CommandManager.InvalidateRequerySuggested, so
        /// SendMessageCommand, whose CanExecute reads CanSend, is re-queried as the text changes.
        /// SendMessageAsync reads the message from here, and that is why SendMessage and the queue
        /// drain pass text through this property.
        /// </summary>
        public string UserInput
        {
            get => _userInput;
            set
            {
                _userInput = value;
                OnPropertyChanged(nameof(UserInput));
                OnPropertyChanged(nameof(CanSend));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Set at each stage of a request, for example "Thinking and planning...", "Executing:
        /// read_file" and "Ready".
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public string LoadingMessage
        {
            get => _loadingMessage;
            set
            {
                _loadingMessage = value;
                OnPropertyChanged(nameof(LoadingMessage));
            }
        }

        /// <summary>
        /// Raises CanSend and re-queries commands like UserInput does. CanSend does not read this
        /// flag, so the send command stays enabled while a request runs, and SendMessageAsync
        /// queues the text instead.
        /// </summary>
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                _isProcessing = value;
                OnPropertyChanged(nameof(IsProcessing));
                OnPropertyChanged(nameof(CanSend));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Starts true and is cleared only at the very end of the constructor. If any step before
        /// that throws, it is never cleared.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// Set only to true in this class. Because the setter raises PropertyChanged even when the
        /// value does not change, each assignment notifies the view again.
        /// </summary>
        public bool ScrollToBottom
        {
            get => _scrollToBottom;
            set
            {
                _scrollToBottom = value;
                OnPropertyChanged(nameof(ScrollToBottom));
            }
        }

        public bool ShowInputHistory
        {
            get => _showInputHistory;
            set
            {
                _showInputHistory = value;
                OnPropertyChanged(nameof(ShowInputHistory));
            }
        }

        /// <summary>
        /// True for any text that is not whitespace alone. For example, "  " gives false and " a "
        /// gives true.
        /// </summary>
        public bool CanSend => !string.IsNullOrWhiteSpace(UserInput);

        /// <summary>
        /// Defaults to "Standard"; the setter only stores the value and notifies.
        /// </summary>
        private string _researchDepth = "Standard";
        public string ResearchDepth
        {
            get => _researchDepth;
            set
            {
                _researchDepth = value;
                OnPropertyChanged(nameof(ResearchDepth));
            }
        }

        /// <summary>
        /// Falls back to "code" when the mode manager has no current mode. This value is also
        /// written into task item prompts and into new asset entries.
        /// </summary>
        public string CurrentMode => _modeManager.CurrentMode ?? "code";
        /// <summary>
        /// Display name from the mode's info record, or "Code" when there is none.
        /// </summary>
        public string CurrentModeDisplayName => _modeManager.CurrentModeInfo?.Name ?? "Code";
        /// <summary>
        /// Each flag compares the raw mode key, so a mode key not listed here leaves every flag
        /// false.
        /// </summary>
        public bool IsCodeMode => _modeManager.CurrentMode == "code";
        public bool IsArchitectMode => _modeManager.CurrentMode == "architect";
        public bool IsAskMode => _modeManager.CurrentMode == "ask";
        public bool IsDebugMode => _modeManager.CurrentMode == "debug";
        public bool IsOrchestratorMode => _modeManager.CurrentMode == "orchestrator";
        public bool IsReviewMode => _modeManager.CurrentMode == "review";
        public bool IsGeneralAssistantMode => _modeManager.CurrentMode == "general-assistant";
        public bool IsWorkMode => _modeManager.CurrentMode == "work";
        public bool IsResearchMode => _modeManager.CurrentMode == "research";
        /// <summary>
        /// A constant; no connection check happens behind it.
        /// </summary>
        public bool IsConnected => true; // Always connected

        /// <summary>
        /// Bound to the chat view. Code on other threads adds to it through AddChatMessage or a
        /// dispatcher call. Progress, thinking and plan approval messages are added directly and
        /// skip the summary recording.
        /// </summary>
        public ObservableCollection<ChatMessage> ChatMessages { get; } = new ObservableCollection<ChatMessage>();
        /// <summary>
        /// LoadContextEntriesAsync rebuilds it: the research notes entry first, then the
        /// architecture artifacts, then the stored context entries.
        /// </summary>
        public ObservableCollection<ContextEntryViewModel> ContextEntries { get; } = new ObservableCollection<ContextEntryViewModel>();
        public ObservableCollection<ToolViewModel> AvailableTools { get; } = new ObservableCollection<ToolViewModel>();
        /// <summary>
        /// Shown newest first. SendMessageAsync caps it at 50 entries, while LoadInputHistory loads
        /// the whole file with no cap.
        /// </summary>
        public ObservableCollection<string> InputHistory { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Rebuilt by LoadTaskList, newest CreatedAt first.
        /// </summary>
        public ObservableCollection<TaskEntryViewModel> TaskList { get; } = new ObservableCollection<TaskEntryViewModel>();
        /// <summary>
        /// Replaced by a fresh wrapper on each UpdateCurrentTask. The private setter raises
        /// nothing, so UpdateCurrentTask raises the change itself.
        /// </summary>
        public TaskEntryViewModel CurrentTask { get; private set; }
        /// <summary>
        /// Filled with five fixed categories by InitializeAssetCategories. CategorizeFile returns
        /// only those five values, so the category lookups in the scan always find a match.
        /// </summary>
        public ObservableCollection<AssetCategoryViewModel> AssetCategories { get; } = new ObservableCollection<AssetCategoryViewModel>();
        /// <summary>
        /// One entry per completed execute_command, added from the dispatcher callback in
        /// OnToolActivity.
        /// </summary>
        public ObservableCollection<DralaLio.UI.Controls.ConsoleEntry> ConsoleEntries { get; } = new ObservableCollection<DralaLio.UI.Controls.ConsoleEntry>();
        /// <summary>
        /// Rebuilt by LoadResearchNotesAsync from the current task's notes file, or from the
        /// "default" file when there is no task.
        /// </summary>
        public ObservableCollection<ResearchNoteViewModel> ResearchNotes { get; } = new ObservableCollection<ResearchNoteViewModel>();

        // Context selection state (for modify/delete operations)
        private ContextEntryViewModel _selectedContextEntry;
        /// <summary>
        /// Target of DeleteContextCommand and MarkResolvedCommand. When it is null, both commands
        /// return without doing anything.
        /// </summary>
        public ContextEntryViewModel SelectedContextEntry
        {
            get => _selectedContextEntry;
            set { _selectedContextEntry = value; OnPropertyChanged(nameof(SelectedContextEntry)); }
        }

        // Tool selection state
        private ToolViewModel _selectedTool;
        /// <summary>
        /// Plain selection state. ShowToolInfo takes its tool from the command parameter, not from
        /// this property.
        /// </summary>
        public ToolViewModel SelectedTool
        {
            get => _selectedTool;
            set { _selectedTool = value; OnPropertyChanged(nameof(SelectedTool)); }
        }

        // Commands
        public ICommand SendMessageCommand { get; }
        /// <summary>
        /// All commands are created at the end of the constructor. Only SendMessageCommand has a
        /// CanExecute; the others can run at any time, including while a request is in flight.
        /// </summary>
        public ICommand NewTaskCommand { get; }
        public ICommand ExitCommand { get; }
        public ICommand SetModeCommand { get; }
        public ICommand ReloadToolsCommand { get; }
        public ICommand ViewToolsDocumentationCommand { get; }
        public ICommand ShowAboutCommand { get; }
        public ICommand ShowShortcutsCommand { get; }
        public ICommand ToggleFullScreenCommand { get; }
        public ICommand AddContextCommand { get; }
        public ICommand DeleteContextCommand { get; }
        public ICommand MarkResolvedCommand { get; }
        public ICommand ShowToolInfoCommand { get; }
        public ICommand GenerateSummaryCommand { get; }
        public ICommand GenerateTaskProgressCommand { get; }
        public ICommand ClearChatCommand { get; }
        public ICommand CopyChatCommand { get; }
        public ICommand RefreshResearchNotesCommand { get; }


        /// <summary>
        /// Runs on the UI thread and blocks it for the whole startup, including compilation, any
        /// model dialogs and any downloads, which are pumped by WaitForTaskWithPumping. The order
        /// matters: managers are built before the tool compiler that receives them, the tool
        /// registry before the provider that takes it, and the provider before the services that
        /// wrap it. Cancelling model selection or download throws OperationCanceledException out of
        /// the constructor.
        /// </summary>
        public MainViewModel(string workingDirectory, string? selectedProfileName, string? selectedTaskProfileName)
        {
            Serilog.Log.Information("MainViewModel: Constructor started");
            _workingDirectory = workingDirectory;

            // appsettings.json is read from the process's current directory, not from the
            // application folder, and it is required: a missing file throws here.
            // UpdateProfileModelPath later writes to that same current-directory path.
            Serilog.Log.Information("MainViewModel: Loading configuration...");
            // Load configuration
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();
            Serilog.Log.Information("MainViewModel: Configuration loaded");

            // Get selected profile or use default
            var profileName = selectedProfileName ?? configuration["DefaultProfile"] ?? "gpt-oss";

            // Extracted from the profiles storage
            string providerType;
            // The profile name is chosen as the argument, else DefaultProfile, else "gpt-oss". The
            // user profile store is searched first; only when it has no entry does the appsettings
            // Profiles:{name} section apply.
            string modelName;
            // Kept so that the Ollama branch below reads Endpoint and SupportsNativeToolCalling
            // from the same source the provider type came from.
            JsonObject? profileJson = null;
            if (UserProfileManager.TryGetProfile(profileName, out var extractedProfileJson) && extractedProfileJson != null)
            {
                profileJson = extractedProfileJson;
                providerType = extractedProfileJson["Provider"]?.GetValue<string>()!;
                modelName = extractedProfileJson["ModelName"]?.GetValue<string>()!;
                Serilog.Log.Information("MainViewModel: Loaded profile '{ProfileName}' from user profiles storage", profileName);
            }
            else
            {
                // Fallback to appsettings.json if not found in storage (for backward compatibility or defaults)
                var selectedProfileSection = configuration.GetSection($"Profiles:{profileName}");
                // In the appsettings path, a profile with no Provider value defaults to the LMKit
                // branch.
                providerType = selectedProfileSection["Provider"] ?? "LMKit";
                modelName = selectedProfileSection["ModelName"]!;
                Serilog.Log.Information("MainViewModel: Loaded profile '{ProfileName}' from appsettings.json", profileName);
            }

            Serilog.Log.Information("MainViewModel: Selected profile: {ProfileName}, Provider: {ProviderType}, Model: {ModelName}",
                profileName, providerType, modelName);

            // Initialize managers
            var applicationPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
            // Tool and task profile folders are resolved against the assembly's folder, not the
            // working folder. For example, the default "Tools" becomes <assembly folder>/Tools.
            var toolsDirectory = Path.GetFullPath(Path.Combine(applicationPath,
                configuration["Tools:Directory"] ?? "Tools"));
            var basicTaskProfilesDirectory = Path.GetFullPath(Path.Combine(applicationPath,
                configuration["TaskProfiles:Directory"] ?? "TaskProfiles"));
            // The default task profile name is used only when the caller passes no selected name.
            var defaultTaskProfileName = configuration["TaskProfiles:DefaultProfile"] ?? "base";

            // Define the directory path for the .syvanix folder
            var configDir = Path.Combine(workingDirectory, ".syvanix");
            
            // Prepend the .syvanix directory to any configured path that does not already include a directory structure
            var codingInstructionsPath = Path.Combine(configDir,
                configuration["Memory:CodingInstructionsPath"] ?? "CodingInstructions.md");
            // Path.Combine returns a rooted second argument unchanged, so an absolute path
            // configured here is used as is, outside .syvanix.
            var workingMemoryPath = Path.Combine(configDir,
                configuration["Memory:WorkingMemoryPath"] ?? "WorkingMemory.md");
            var contextJsonPath = Path.Combine(configDir,
                configuration["Memory:ContextJsonPath"] ?? "Context.json");
            var contextMdPath = Path.Combine(configDir,
                configuration["Memory:ContextMdPath"] ?? "Context.md");
            var modeStatePath = Path.Combine(configDir,
                configuration["Memory:ModeStatePath"] ?? "ModeState.json");
            var taskProfileStatePath = Path.Combine(configDir,
                configuration["Memory:TaskProfileStatePath"] ?? "TaskProfileState.json");
            var tasksJsonPath = Path.Combine(configDir,
                configuration["Memory:TasksJsonPath"] ?? "Tasks.json");
            var questionsJsonPath = Path.Combine(configDir,
                configuration["Memory:QuestionsJsonPath"] ?? "FollowUpQuestions.json");
            // The history and summary file names are fixed and cannot be set in configuration.
            var conversationHistoryPath = Path.Combine(configDir,
                "FullConversationHistory.md");
            var conversationSummaryPath = Path.Combine(configDir,
                "FullConversationSummary.md");

            Serilog.Log.Information("MainViewModel: Initializing managers...");
            StatusCallback?.Invoke("Initializing context manager...");
            Serilog.Log.Information("MainViewModel: Creating ContextManager...");
            // The context manager is created first because the conversation summary manager and
            // both provider types take it.
            _contextManager = new ContextManager(contextJsonPath, contextMdPath);
            Serilog.Log.Information("MainViewModel: ContextManager created");
            // Registered globally so that code outside this class can reach the same instance.
            GlobalRegistry.RegisterContextManager(_contextManager);

            StatusCallback?.Invoke("Initializing conversation manager...");
            Serilog.Log.Information("MainViewModel: Creating ConversationSummaryManager...");
            _conversationSummaryManager = new ConversationSummaryManager(_contextManager, workingDirectory);
            Serilog.Log.Information("MainViewModel: ConversationSummaryManager created");

            StatusCallback?.Invoke("Initializing mode manager...");
            Serilog.Log.Information("MainViewModel: Creating ModeManager...");
            // Mode state is read from and saved to ModeState.json (or the configured path) under
            // .syvanix.
            _modeManager = new ModeManager(modeStatePath);
            Serilog.Log.Information("MainViewModel: ModeManager created");
            GlobalRegistry.RegisterModeManager(_modeManager);

            // Subscribe to mode changes to refresh UI and system prompt (LLM-triggered switches)
            _modeManager.ModeChanged += (oldMode, newMode) =>
            {
                // Refresh UI on UI thread
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // ModeChanged can come from an LLM-initiated switch on a worker thread.
                    // BeginInvoke queues the refresh, so the Is*Mode bindings and the provider's
                    // system prompt update only after the handler returns. A switch made through
                    // SetModeAsync also does both itself.
                    NotifyModePropertiesChanged();
                    _llmProvider?.UpdateSystemPrompt();
                    Serilog.Log.Information("UI refreshed after LLM mode switch: {OldMode} → {NewMode}", oldMode, newMode);
                }));
            };

            StatusCallback?.Invoke("Initializing task profile manager...");
            Serilog.Log.Information("MainViewModel: Creating TaskProfileManager...");
            // Receives both the caller's selected task profile name and the configured default;
            // the same instance later filters the tools.
            _taskProfileManager = new TaskProfileManager(basicTaskProfilesDirectory, taskProfileStatePath,
                selectedTaskProfileName, defaultTaskProfileName);
            Serilog.Log.Information("MainViewModel: TaskProfileManager created");
            GlobalRegistry.RegisterTaskProfileManager(_taskProfileManager);

            StatusCallback?.Invoke("Initializing task manager...");
            Serilog.Log.Information("MainViewModel: Creating TaskManager...");
            // TasksChanged can be raised from any thread, so the handler queues LoadTaskList and
            // UpdateCurrentTask on the dispatcher. UpdateCurrentTask in turn starts background
            // reloads of the context entries and research notes.
            _taskManager = new TaskManager(tasksJsonPath);
            _taskManager.TasksChanged += (s, e) =>
            {
                Serilog.Log.Information("TasksChanged event received in MainWindow");
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Serilog.Log.Information("Invoking LoadTaskList and UpdateCurrentTask on UI thread");
                    LoadTaskList();
                    UpdateCurrentTask();
                    Serilog.Log.Information("LoadTaskList and UpdateCurrentTask completed");
                }));
            };
            Serilog.Log.Information("MainViewModel: TaskManager created");
            GlobalRegistry.RegisterTaskManager(_taskManager);

            StatusCallback?.Invoke("Initializing follow-up manager...");
            Serilog.Log.Information("MainViewModel: Creating FollowUpManager...");
            // Its QuestionCreated handler shows a modal dialog on the dispatcher and feeds the
            // answer back to this manager.
            _followUpManager = new FollowUpManager(questionsJsonPath);
            _followUpManager.QuestionCreated += OnFollowUpQuestionCreated;
            Serilog.Log.Information("MainViewModel: FollowUpManager created");

            StatusCallback?.Invoke("Initializing history manager...");
            Serilog.Log.Information("MainViewModel: Creating HistoryManager...");
            // Given the working folder and the two fixed history file paths. The tool compilers,
            // the registry and both provider types receive it.
            _historyManager = new HistoryManager(workingDirectory, conversationHistoryPath, conversationSummaryPath);
            Serilog.Log.Information("MainViewModel: HistoryManager created");

            StatusCallback?.Invoke("Initializing input history...");
            Serilog.Log.Information("MainViewModel: Creating InputHistoryManager...");
            // The history file sits directly in .syvanix, next to the other state files.
            _inputHistoryManager = new InputHistoryManager(configDir, "InputHistory.txt");
            Serilog.Log.Information("MainViewModel: InputHistoryManager created");

            StatusCallback?.Invoke("Initializing planning workflow...");
            Serilog.Log.Information("MainViewModel: Creating PlanningWorkflowManager...");
            var planningWorkflowPath = Path.Combine(configDir, "PlanningWorkflowState.json");
            _planningWorkflowManager = new PlanningWorkflowManager(planningWorkflowPath);
            // StateChanged only logs. Showing the plan approval message is left to
            // PlanApprovalRequested, and ProcessMessageAsync shows it too; ShowPlanApprovalMessage
            // drops duplicates.
            _planningWorkflowManager.StateChanged += OnPlanningWorkflowStateChanged;
            _planningWorkflowManager.PlanApprovalRequested += OnPlanApprovalRequested;
            Serilog.Log.Information("MainViewModel: PlanningWorkflowManager created");
            GlobalRegistry.RegisterPlanningWorkflowManager(_planningWorkflowManager);

            // Discover and register user-defined skills
            StatusCallback?.Invoke("Loading skills...");
            // Skills are loaded from .syvanix/skills synchronously, before any tool compilation,
            // so compiled tools can receive the loader.
            var skillsDirectory = Path.Combine(configDir, "skills");
            _skillLoader = new Syvanix.SkillLoader(skillsDirectory);
            _skillLoader.LoadSkills();
            Serilog.Log.Information("MainViewModel: SkillLoader created, loaded {Count} skills", _skillLoader.Skills.Count);


            // Initialize tool registry with working directory provider and load tools
            Serilog.Log.Information("MainViewModel: All managers initialized");
            // One working directory provider is shared by both tool compilers and the registry.
            var workingDirProvider = new WorkingDirectoryProvider(workingDirectory);
            Serilog.Log.Information("MainViewModel: Initializing tool registry...");
            // The registry owns the base tool compiler. SetTaskProfileManager comes first, as the
            // next comment notes, because filtering depends on it.
            _toolRegistry = new ToolRegistry(toolsDirectory);
            // Configure ToolRegistry with TaskProfileManager before loading tools
            _toolRegistry.SetTaskProfileManager(_taskProfileManager);
            // Register all dependencies on ToolCompiler
            var compiler = _toolRegistry.Compiler;
            // Every manager is handed to the compiler here, before CompileAndLoadTools runs.
            compiler.StatusCallback = StatusCallback;
            // The same pump delegate that ScanDirectory calls, which keeps the UI thread's message
            // queue moving during long work inside the constructor.
            compiler.PumpUIMessages = ModelDownloader.PumpUIMessages;
            compiler.SetTaskManager(_taskManager);
            compiler.SetHistoryManager(_historyManager);
            compiler.SetModeManager(_modeManager);
            compiler.SetPlanningWorkflowManager(_planningWorkflowManager);
            compiler.SetWorkingDirectoryProvider(workingDirProvider);
            compiler.SetSkillLoader(_skillLoader);
            Serilog.Log.Information("MainViewModel: All dependencies registered with ToolCompiler");

            // Compile and load basic tools first
            StatusCallback?.Invoke("Compiling base tools...");
            Serilog.Log.Information("MainViewModel: Compiling and loading base tools from: {ToolsDirectory}", toolsDirectory);
            // Compilation errors do not stop startup: each error string is posted as a chat error
            // message, and any tools that did compile are kept.
            var basicTools = compiler.CompileAndLoadTools();
            Serilog.Log.Information("MainViewModel: Base tools compiled: {ToolCount} tools", basicTools.Count);
            if (compiler.CompilationErrors.Count > 0)
            {
                foreach (var error in compiler.CompilationErrors)
                {
                    AddErrorMessage(error);
                }
            }

            // Also compile and load tools from the project's Tools folder if present (with different paths)
            var workspaceToolsDirectory = Path.Combine(workingDirectory, "Tools");
            // The workspace Tools folder is compiled only when it exists and its path string
            // differs from the base tools path. A compare that differs only in case or separators
            // still counts as different.
            if (workspaceToolsDirectory != toolsDirectory && Directory.Exists(workspaceToolsDirectory))
            {
                StatusCallback?.Invoke("Compiling project tools...");
                Serilog.Log.Information("MainViewModel: Compiling project-specific tools from: {ProjectToolsDirectory}", workspaceToolsDirectory);
                // A second compiler is created for the workspace folder and given the same
                // managers as the base compiler, apart from the skill loader.
                var projectCompiler = new ToolCompiler(workspaceToolsDirectory);
                projectCompiler.StatusCallback = StatusCallback;
                projectCompiler.PumpUIMessages = ModelDownloader.PumpUIMessages;
                projectCompiler.SetTaskManager(_taskManager);
                projectCompiler.SetHistoryManager(_historyManager);
                projectCompiler.SetModeManager(_modeManager);
                projectCompiler.SetPlanningWorkflowManager(_planningWorkflowManager);
                projectCompiler.SetWorkingDirectoryProvider(workingDirProvider);

                // As with the base tools, compile errors are posted to the chat, and the tools
                // that compiled are merged.
                var workspaceTools = projectCompiler.CompileAndLoadTools();
                Serilog.Log.Information("MainViewModel: Project tools compiled: {ToolCount} tools", workspaceTools.Count);
                if (projectCompiler.CompilationErrors.Count > 0)
                {
                    foreach (var error in projectCompiler.CompilationErrors)
                    {
                        AddErrorMessage(error);
                    }
                }

                // Merge workspace tools into the main tool list
                // Workspace tools override same-named tools since they are more specific
                foreach (var tool in workspaceTools)
                {
                    // Merging by exact Name lets a workspace tool replace a base tool. For
                    // example, a workspace read_file removes the base read_file and is appended at
                    // the end. Two workspace tools with the same name leave only the later one,
                    // because the earlier one was already added to the list.
                    var existingTool = basicTools.FirstOrDefault(t => t.Name == tool.Name);
                    if (existingTool != null)
                    {
                        Serilog.Log.Warning("MainViewModel: Project tool '{ToolName}' overrides Syvanix tool with same name", tool.Name);
                        basicTools.Remove(existingTool);
                    }
                    basicTools.Add(tool);
                }
            }

            // Filter tools based on task profile
            StatusCallback?.Invoke("Filtering tools by profile...");
            Serilog.Log.Information("MainViewModel: Filtering tools by task profile...");
            // Filtering runs after the merge, so the task profile can also exclude workspace
            // tools.
            basicTools = _taskProfileManager.FilterTools(basicTools).ToList();
            Serilog.Log.Information("MainViewModel: Tools after filtering: {ToolCount}", basicTools.Count);

            // Register the loaded tools with the tool registry
            StatusCallback?.Invoke("Registering tools...");
            Serilog.Log.Information("MainViewModel: Registering {ToolCount} tools with ToolRegistry...", basicTools.Count);
            // From here on the registry holds the filtered, merged list; the provider's
            // RegisterTools call below draws from the same registry.
            _toolRegistry.RegisterTools(basicTools);
            Serilog.Log.Information("MainViewModel: Tool registry initialized with {ToolCount} tools", basicTools.Count);

            // Initialize LLM provider based on profile type
            StatusCallback?.Invoke("Initializing AI provider...");
            Serilog.Log.Information("MainViewModel: Creating LLM provider: {ProviderType}", providerType);
            // Only "Ollama" (any case) selects the Ollama branch. Every other provider value,
            // including the LMKit default, goes to TryInitializeLMKitProvider.
            if (providerType.Equals("Ollama", System.StringComparison.OrdinalIgnoreCase))
            {
                // Ollama configuration
                string ollamaEndpoint;
                string ollamaModel;
                bool supportsNativeToolCalling;
                
                // From the profile store, missing values fall back to defaults. From appsettings,
                // a missing or unparsable SupportsNativeToolCalling also falls back to true.
                if (profileJson != null) 
                {
                     ollamaEndpoint = profileJson["Endpoint"]?.GetValue<string>() ?? "http://localhost:11434";
                     ollamaModel = profileJson["ModelName"]?.GetValue<string>() ?? modelName ?? "glm-4.7:cloud";
                     supportsNativeToolCalling = profileJson["SupportsNativeToolCalling"]?.GetValue<bool>() ?? true;
                }
                else 
                {
                    var ollamaSection = configuration.GetSection($"Profiles:{profileName}");
                    ollamaEndpoint = ollamaSection["Endpoint"] ?? "http://localhost:11434";
                    ollamaModel = ollamaSection["ModelName"] ?? modelName ?? "glm-4.7:cloud";
                    supportsNativeToolCalling = bool.TryParse(ollamaSection["SupportsNativeToolCalling"], out var supportsToolCall) ? supportsToolCall : true;
                }

                Serilog.Log.Information("MainViewModel: Creating OllamaProvider...");
                // The provider is built before the wait below. Passing null for the
                // self-improvement manager leaves the provider to create its own, which
                // OnRecurringSolutionNeeded later reaches through it.
                var ollamaProvider = new OllamaProvider(
                    endpoint: ollamaEndpoint,
                    model: modelName ?? ollamaModel,  // Use ModelName from profile
                    toolRegistry: _toolRegistry,
                    workingDirectory: workingDirectory,
                    codingInstructionsPath: codingInstructionsPath,
                    workingMemoryPath: workingMemoryPath,
                    modeManager: _modeManager,
                    contextManager: _contextManager,
                    taskProfileManager: _taskProfileManager,
                    taskManager: _taskManager,
                    followUpManager: _followUpManager,
                    historyManager: _historyManager,
                    selfImprovementManager: null, // OllamaProvider will create its own
                    supportsNativeToolCalling: supportsNativeToolCalling
                );

                // Blocks until the provider's InitializationTask finishes, keeping the UI pumping
                // and showing a download dialog if progress callbacks arrive.
                WaitForOllamaInitializationWithProgress(ollamaProvider);

                _llmProvider = ollamaProvider;
                // The same expression as the provider's model argument, so the chat header names
                // the model that was requested.
                ModelName = modelName ?? ollamaModel;  // Use ModelName from profile
                Serilog.Log.Information("MainViewModel: OllamaProvider created successfully");
            }
            else
            {
                // LMKit configuration (default)
                Serilog.Log.Information("MainViewModel: Calling TryInitializeLMKitProvider for profile: {ProfileName}", profileName);
                // Returns through a model-file check that may show dialogs, prompt for a download
                // and rewrite appsettings.json. If the user picks an Ollama profile in the dialog,
                // it returns an OllamaProvider, and actualModelPath then holds that model name.
                _llmProvider = TryInitializeLMKitProvider(
                    configuration,
                    profileName,  // Pass the profile name instead of model path
                    workingDirectory,
                    codingInstructionsPath,
                    workingMemoryPath,
                    out var actualModelPath);

                Serilog.Log.Information("MainViewModel: LMKitProvider initialized, model path: {ModelPath}", actualModelPath ?? "null");

                // Use the actually selected model name from UI, not the hardcoded modelName from config
                ModelName = actualModelPath != null ? Path.GetFileName(actualModelPath) : (modelName ?? "Unknown");
            }

            // Initialize task extraction service
            Serilog.Log.Information("MainViewModel: Initializing task extraction service...");
            // Both services need the finished provider, so they are created only after the
            // provider branch.
            _taskExtractionService = new TaskExtractionService(_llmProvider, _taskManager, _modeManager);
            Serilog.Log.Information("MainViewModel: Task extraction service initialized with ModeManager access");

            StatusCallback?.Invoke("Initializing enrichment service...");
            // Initialize input enrichment service
            Serilog.Log.Information("MainViewModel: Initializing input enrichment service...");
            _inputEnrichmentService = new InputEnrichmentService(_llmProvider, workingDirectory, _modeManager);
            Serilog.Log.Information("MainViewModel: Input enrichment service initialized");

            StatusCallback?.Invoke("Finalizing tool registration...");
            // Register all tools with the provider using cached compilation - SAME TOOLS USED BY LLM
            Serilog.Log.Information("MainViewModel: Registering tools with LLM provider...");
            // The provider registers the tools only now, after the registry has been filled and
            // filtered.
            _llmProvider.RegisterTools(); // Uses cached compiled tools
            // Also set the cached LLM provider on the ToolRegistry for fallback processing
            _toolRegistry.SetProvider(_llmProvider);
            // Set the TaskManager on the ToolRegistry so it can enforce task state before tool calls
            _toolRegistry.SetTaskManager(_taskManager);
            // The registry gets the same history, follow-up and working directory instances that
            // the compilers received.
            _toolRegistry.SetHistoryManager(_historyManager);
            _toolRegistry.SetFollowUpManager(_followUpManager);
            _toolRegistry.SetWorkingDirectoryProvider(workingDirProvider);
            Serilog.Log.Information("MainViewModel: Tools registered with LLM provider");

            // Set up event handler for recurring problem detection (OllamaProvider only)
            if (_llmProvider is OllamaProvider activeOllamaProvider)
            {
                // The check is on the runtime type, so it also covers an OllamaProvider returned
                // from the LMKit path after a dialog switch.
                activeOllamaProvider.SelfImprovementManager.RecurringSolutionNeeded += OnRecurringSolutionNeeded;
                Serilog.Log.Information("MainViewModel: Subscribed to RecurringSolutionNeeded event");
            }

            // Initialize commands
            SendMessageCommand = new RelayCommand(async _ => await SendMessageAsync(), _ => CanSend);
            NewTaskCommand = new RelayCommand(_ => ShowNewTaskDialog());
            ExitCommand = new RelayCommand(_ => Application.Current?.Shutdown());
            // A command parameter that is not a string switches to "code".
            SetModeCommand = new RelayCommand(async mode => await SetModeAsync(mode as string ?? "code"));
            ReloadToolsCommand = new RelayCommand(_ => ReloadTools());
            ViewToolsDocumentationCommand = new RelayCommand(_ => ViewToolsDocumentation());
            ShowAboutCommand = new RelayCommand(_ => ShowAbout());
            ShowShortcutsCommand = new RelayCommand(_ => ShowShortcuts());
            ToggleFullScreenCommand = new RelayCommand(_ => ToggleFullScreen());
            // These handlers start async methods without awaiting them, so a failure after the
            // first await is not seen by the command.
            AddContextCommand = new RelayCommand(_ => ShowAddContextDialogAsync());
            DeleteContextCommand = new RelayCommand(_ => DeleteContextAsync());
            MarkResolvedCommand = new RelayCommand(_ => MarkContextResolvedAsync());
            // The tool comes from the command parameter; a parameter that is not a ToolViewModel
            // is ignored.
            ShowToolInfoCommand = new RelayCommand(ShowToolInfo);
            GenerateSummaryCommand = new RelayCommand(async _ => await GenerateSummaryAsync());
            GenerateTaskProgressCommand = new RelayCommand(async _ => await GenerateTaskProgressAsync());
            ClearChatCommand = new RelayCommand(_ => ClearChat());
            CopyChatCommand = new RelayCommand(_ => CopyChat());
            RefreshResearchNotesCommand = new RelayCommand(async _ => await LoadResearchNotesAsync());

            // Load context entries
            LoadContextEntriesAsync();
            // The context load started just above is not awaited and may still hold
            // _contextLoadLock, so another non-waiting load that starts in that window is skipped.
            LoadAvailableTools();
            LoadInputHistory();
            LoadTaskList();
            UpdateCurrentTask();
            InitializeAssetCategories();
            StatusCallback?.Invoke("Scanning project files...");
            // The project scan runs synchronously on the constructor's thread. It pumps UI
            // messages every 50 files so a splash screen can repaint.
            LoadAssets();
            StatusCallback?.Invoke("Loading research notes...");
            // Also creates the first research notes watcher, which later file writes use to
            // trigger reloads.
            _ = LoadResearchNotesAsync(); // fire-and-forget; updates UI when done

            // Subscribe to tool activity notifications for LLM-initiated tool executions
            ToolActivityNotifier.Activity += OnToolActivity;

            // Add initial system messages
            AddSystemMessage($"Syvanix initialized successfully.");
            // The startup lines go through AddChatMessage, so the conversation summary manager
            // records them like any other message.
            AddSystemMessage($"Provider: {ProviderName}");
            AddSystemMessage($"Model: {ModelName}");
            AddSystemMessage($"Working Directory: {WorkingDirectory}");
            AddSystemMessage("");
            AddSystemMessage("Type your message and press Enter to send.");
            AddSystemMessage("Use menu bar for additional features.");
            AddSystemMessage("");
            AddSystemMessage("Use Tools > Generate Conversation Summary to create project context.");

            // Auto-load existing conversation summary if it exists, then refresh and reload the context
            // panel, after any load still in progress
            _ = _conversationSummaryManager.CheckAndLoadExistingSummaryAsync()
                .ContinueWith(_ => LoadContextEntriesAsync(waitForLoadInProgress: true));

            // The summary check above continues with a load that waits for the lock instead of
            // skipping, so the context panel picks up a loaded summary even if another load holds
            // the lock at that moment. It may finish after the constructor returns.
            Serilog.Log.Information("MainViewModel: Initialization complete with {ToolCount} tools", ToolsCount);
            // Reached only when every step above succeeded.
            IsLoading = false;
            Serilog.Log.Information("MainViewModel: Constructor completed successfully");
        }

        /// <summary>
        /// Send a message to the AI assistant (public method for MCP server access)
        /// </summary>
        public void SendMessage(string message)
        {
            // The text travels through UserInput because SendMessageAsync reads it from there. A
            // second call before the dispatched send runs overwrites the first text, so only the
            // second is sent, once per queued send. The setter runs on the caller's thread.
            UserInput = message;
            // On the UI thread: sending changes the bound collections (chat, input history)
            _ = Application.Current.Dispatcher.InvokeAsync(SendMessageAsync);
        }

        /// <summary>
        /// The notifier's event is static, so without this removal it would keep this instance
        /// reachable and keep calling OnToolActivity after the window closes.
        /// </summary>
        public void OnClosing()
        {
            ToolActivityNotifier.Activity -= OnToolActivity;
            Serilog.Log.Information("MainViewModel closing");
        }

        /// <summary>
        /// Runs on the thread that raised the tool event. Recording and file tracking happen first,
        /// on that thread and whether or not a request is active. The chat and status updates are
        /// queued on the dispatcher only while IsProcessing is true. Events named "Syvanix" are
        /// LLM-level notifications that share one placeholder message, _currentLLMProgressMessage;
        /// every other tool name gets its own progress message, found again by
        /// FindActiveToolMessage.
        /// </summary>
        private void OnToolActivity(ToolActivityEvent toolEvent)
        {
            // Record tool activity for comprehensive summary generation (regardless of processing state)
            _conversationSummaryManager.RecordToolActivity(
                toolEvent.ToolName, 
                toolEvent.Type.ToString(), 
                DateTime.UtcNow, 
                toolEvent.Details);
            
            // Track files the file tools write, for the assets panel and the code editor
            if (toolEvent.Type == ToolActivityType.AfterExecute)
            {
                // Only these three tool names trigger tracking, and only after they finish, so
                // FileChanged carries the file as the tool left it.
                if (toolEvent.ToolName == "write_file" || toolEvent.ToolName == "create_file" || toolEvent.ToolName == "edit_file")
                {
                    TrackFileCreation(toolEvent);
                }
            }

            // Only update message progress when actively processing a user request.
            if (!IsProcessing)
                return;

            // Update message progress on UI thread (only when processing)
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // Computed inside the dispatcher callback: the event's ArgumentsJson, or Details
                // when Details holds a JSON object.
                var argsJson = ExtractArgumentsJson(toolEvent);

                // Thinking events for other tool names fall through all branches and change
                // nothing; other event types are not handled.
                switch (toolEvent.Type)
                {
                    // With a live placeholder, an LLM-level event only rewrites the placeholder's
                    // text. Without one, it goes to the branch below, and the new message it
                    // creates becomes the placeholder.
                    case ToolActivityType.BeforeExecute:
                        // If this is an LLM-level thinking notification, update the existing thinking message in-place
                        if (toolEvent.ToolName == "Syvanix" && _currentLLMProgressMessage != null)
                        {
                            _currentLLMProgressMessage.Content = BuildToolNotificationContent(toolEvent, argsJson, _currentLLMProgressMessage.Content);
                        }
                        else
                        {
                            // Find the message for this tool (the one with "Executing" status or matching tool name)
                            var existingToolMessage = FindActiveToolMessage(toolEvent.ToolName);
                            // Reuses the newest incomplete progress message for the same tool
                            // name. For example, a second read_file that starts after the first
                            // one completed gets a new message, while a repeat start before
                            // completion rewrites the same one.
                            if (existingToolMessage != null)
                            {
                                // Update existing tool message
                                existingToolMessage.Content = BuildToolNotificationContent(toolEvent, argsJson, existingToolMessage.Content);
                                existingToolMessage.Status = "Executing";
                                // The first captured arguments are kept; later events for the same
                                // message do not overwrite them.
                                if (existingToolMessage.ArgumentsJson == null)
                                    existingToolMessage.ArgumentsJson = argsJson;
                                existingToolMessage.IsComplete = false;
                            }
                            else
                            {
                                // Create new progress message for this tool's execution
                                var progressMessage = new ChatMessage(
                                    ChatMessageType.Progress,
                                    BuildToolNotificationContent(toolEvent, argsJson, $"Executing {toolEvent.ToolName}..."),
                                    DateTime.Now
                                )
                                {
                                    ToolName = toolEvent.ToolName,
                                    Status = "Executing",
                                    ArgumentsJson = argsJson,
                                    IsComplete = false
                                };

                                // This message is added straight to ChatMessages, so the summary
                                // manager does not record it.
                                _currentProgressMessage = progressMessage;
                                // This is the path that creates the placeholder from a
                                // BeforeExecute event when no Thinking event came first.
                                if (toolEvent.ToolName == "Syvanix")
                                    _currentLLMProgressMessage = progressMessage;
                                ChatMessages.Add(progressMessage);
                                ScrollToBottom = true;
                            }

                            // Both branches set the same status text; the outer one covers the
                            // in-place placeholder update.
                            StatusMessage = $"Executing: {toolEvent.ToolName}";
                            break;
                        }

                        StatusMessage = $"Executing: {toolEvent.ToolName}";
                        break;

                    // For "Syvanix" the placeholder is used directly instead of a search. When no
                    // message is found, only the console entry, result message and status below
                    // apply.
                    case ToolActivityType.AfterExecute:
                        // Find the message for this tool completion
                        var completedMessage = toolEvent.ToolName == "Syvanix"
                            ? _currentLLMProgressMessage
                            : FindActiveToolMessage(toolEvent.ToolName);
                        if (completedMessage != null)
                        {
                            completedMessage.Status = "Completed";
                            // The content is rebuilt in past tense. For example, write_file with
                            // file_path "a.cs" becomes "Wrote file: a.cs"; without a target, the
                            // fallback "<tool> completed successfully" applies unless Details is
                            // plain text.
                            completedMessage.Content = BuildToolNotificationContent(toolEvent, argsJson, $"{toolEvent.ToolName} completed successfully");
                            if (completedMessage.ArgumentsJson == null)
                                completedMessage.ArgumentsJson = argsJson;
                            completedMessage.Result = toolEvent.Result;
                            completedMessage.IsComplete = true;
                            // Clear the LLM progress message reference so the next cycle creates a fresh message
                            if (toolEvent.ToolName == "Syvanix")
                                _currentLLMProgressMessage = null;
                        }

                        // Create Console entry for execute_command
                        if (toolEvent.ToolName == "execute_command")
                        {
                            // Runs on the dispatcher, so ConsoleEntries is changed on the UI
                            // thread.
                            AddConsoleEntry(toolEvent, argsJson);
                        }

                        // Add tool result as a message for visibility (skip for the LLM-level summary, keep chat readable)
                        if (!string.IsNullOrEmpty(toolEvent.Result) && toolEvent.ToolName != "Syvanix")
                        {
                            // Results longer than 2000 characters are cut. For example, a
                            // 5000-character result shows its first 2000 characters followed by
                            // the truncation note.
                            var resultContent = toolEvent.Result.Length > 2000
                                ? toolEvent.Result.Substring(0, 2000) + "\n\n... (truncated, see logs for full output)"
                                : toolEvent.Result;

                            var resultMessage = new ChatMessage(
                                ChatMessageType.ToolResult,
                                resultContent,
                                DateTime.Now
                            )
                            {
                                ToolName = toolEvent.ToolName,
                                ArgumentsJson = argsJson
                            };

                            // Unlike the progress messages, the result goes through AddChatMessage
                            // and is therefore recorded by the summary manager.
                            AddChatMessage(resultMessage);
                            ScrollToBottom = true;
                        }

                        StatusMessage = $"Completed: {toolEvent.ToolName}";
                        break;

                    // A failure marks the message complete with status "Failed" but adds no result
                    // message, even when Result is set.
                    case ToolActivityType.ExecutionFailed:
                        // Find the message for this tool failure
                        var failedMessage = toolEvent.ToolName == "Syvanix"
                            ? _currentLLMProgressMessage
                            : FindActiveToolMessage(toolEvent.ToolName);
                        if (failedMessage != null)
                        {
                            failedMessage.Status = "Failed";
                            failedMessage.Content = BuildToolNotificationContent(toolEvent, argsJson, $"{toolEvent.ToolName} failed");
                            if (failedMessage.ArgumentsJson == null)
                                failedMessage.ArgumentsJson = argsJson;
                            failedMessage.IsComplete = true;
                            if (toolEvent.ToolName == "Syvanix")
                                _currentLLMProgressMessage = null;
                        }

                        StatusMessage = $"Failed: {toolEvent.ToolName}";
                        break;

                    // Only LLM-level thinking is shown. The first Thinking event of a cycle
                    // creates the placeholder, and later ones rewrite its text until an
                    // AfterExecute or ExecutionFailed event clears it.
                    case ToolActivityType.Thinking:
                        // If _currentLLMProgressMessage is the LLM-level placeholder, update it in-place
                        if (toolEvent.ToolName == "Syvanix" && _currentLLMProgressMessage != null)
                        {
                            _currentLLMProgressMessage.Content = BuildToolNotificationContent(toolEvent, argsJson, "Thinking...");
                            // Raised for the collection property after the in-place text change.
                            OnPropertyChanged(nameof(ChatMessages));
                        }
                        else if (toolEvent.ToolName == "Syvanix")
                        {
                            // First thinking event in this LLM cycle — create the placeholder
                            var thinkingMessage = new ChatMessage(
                                ChatMessageType.Progress,
                                BuildToolNotificationContent(toolEvent, argsJson, "Thinking..."),
                                DateTime.Now
                            )
                            {
                                ToolName = "Syvanix",
                                Status = "Executing",
                                IsComplete = false
                            };
                            // From here until completion, BeforeExecute events for "Syvanix"
                            // rewrite this message instead of adding new ones.
                            _currentLLMProgressMessage = thinkingMessage;
                            ChatMessages.Add(thinkingMessage);
                            ScrollToBottom = true;
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Returns the most recent progress message for that tool name that is not yet complete, or
        /// null. Completed and failed messages are never matched again.
        /// </summary>
        private ChatMessage? FindActiveToolMessage(string toolName)
        {
            return ChatMessages.LastOrDefault(m =>
                m.Type == ChatMessageType.Progress &&
                m.ToolName == toolName &&
                !m.IsComplete);
        }

        /// <summary>
        /// For "Syvanix", returns Details (or the fallback) cut to 160 characters. For known file
        /// and command tools with a readable target, returns "&lt;verb&gt;: &lt;target&gt;". For
        /// example, a failed write_file on "a.cs" with Details "disk full" gives "Writing file
        /// failed: a.cs (disk full)". Otherwise, returns plain-text Details cut to 160 characters,
        /// or the fallback when Details is empty or looks like JSON.
        /// </summary>
        private string BuildToolNotificationContent(ToolActivityEvent toolEvent, string? argumentsJson, string fallback)
        {
            if (toolEvent.ToolName == "Syvanix")
            {
                return TruncateNotificationText(toolEvent.Details ?? fallback, 160);
            }

            var target = TryGetToolTarget(toolEvent.ToolName, argumentsJson);
            if (!string.IsNullOrWhiteSpace(target))
            {
                // Only ExecutionFailed uses a different form; BeforeExecute and Thinking both use
                // the present-tense verb.
                var action = toolEvent.Type switch
                {
                    ToolActivityType.BeforeExecute => GetToolVerb(toolEvent.ToolName, false),
                    ToolActivityType.AfterExecute => GetToolVerb(toolEvent.ToolName, true),
                    ToolActivityType.ExecutionFailed => GetToolVerb(toolEvent.ToolName, false) + " failed",
                    ToolActivityType.Thinking => GetToolVerb(toolEvent.ToolName, false),
                    _ => "Processing"
                };

                if (toolEvent.Type == ToolActivityType.ExecutionFailed)
                {
                    // The failure reason is cut to 120 characters and is left out when Details is
                    // blank.
                    var suffix = string.IsNullOrWhiteSpace(toolEvent.Details)
                        ? string.Empty
                        : $" ({TruncateNotificationText(toolEvent.Details, 120)})";

                    return $"{action}: {target}{suffix}";
                }

                return $"{action}: {target}";
            }

            // JSON-looking Details are not shown as text, because they are usually the tool
            // arguments already captured separately.
            return !string.IsNullOrWhiteSpace(toolEvent.Details) && !IsLikelyJson(toolEvent.Details)
                ? TruncateNotificationText(toolEvent.Details, 160)
                : fallback;
        }

        /// <summary>
        /// Prefers the event's own ArgumentsJson. Otherwise it accepts Details only if, once
        /// trimmed, it starts with "{", ends with "}" and parses. It returns the trimmed text as
        /// is; the parsed document is used only as a check and is then disposed.
        /// </summary>
        private string? ExtractArgumentsJson(ToolActivityEvent toolEvent)
        {
            if (!string.IsNullOrWhiteSpace(toolEvent.ArgumentsJson))
                return toolEvent.ArgumentsJson;

            if (string.IsNullOrWhiteSpace(toolEvent.Details))
                return null;

            var trimmed = toolEvent.Details.Trim();
            if (!IsLikelyJson(trimmed))
                return null;

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(trimmed);
                return trimmed;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only checks the outer braces. For example, "  {\"a\":1} " is true, while a JSON array or
        /// "{broken" is false.
        /// </summary>
        private static bool IsLikelyJson(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var trimmed = value.Trim();
            return trimmed.StartsWith("{", StringComparison.Ordinal)
                && trimmed.EndsWith("}", StringComparison.Ordinal);
        }

        /// <summary>
        /// Null or whitespace gives an empty string. Longer text is trimmed, then cut to maxLength
        /// with "..." appended; for example, 200 characters with a limit of 160 gives 163
        /// characters.
        /// </summary>
        private static string TruncateNotificationText(string? text, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            var normalized = text.Trim();
            return normalized.Length <= maxLength
                ? normalized
                : normalized.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Picks the argument that names what the tool acts on: the file path for file tools, the
        /// folder for listing and creating folders, and the command, cut to 120 characters, for
        /// execute_command. Unknown tools, empty input and text that does not parse give null.
        /// </summary>
        private static string? TryGetToolTarget(string toolName, string? argumentsJson)
        {
            if (string.IsNullOrWhiteSpace(argumentsJson))
                return null;

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(argumentsJson);
                var root = doc.RootElement;

                // For each tool name, the keys are tried in the order listed; for execute_command,
                // "cmd" is checked before "command".
                return toolName switch
                {
                    "write_file" or "read_file" or "edit_file" or "create_file" or "delete_file" =>
                        GetArgumentValue(root, "file_path", "path"),
                    "list_files" =>
                        GetArgumentValue(root, "directory_path", "path"),
                    "create_directory" =>
                        GetArgumentValue(root, "directory_path", "path"),
                    "execute_command" =>
                        TruncateNotificationText(GetArgumentValue(root, "cmd", "command"), 120),
                    _ => null
                };
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// The first key present wins. A string value comes back without quotes, and any other kind
        /// comes back as raw JSON text; for example, {"path": 5} gives "5".
        /// </summary>
        private static string? GetArgumentValue(System.Text.Json.JsonElement root, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (root.TryGetProperty(key, out var value))
                {
                    return value.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Unknown tool names get the generic "Completed" or "Executing".
        /// </summary>
        private static string GetToolVerb(string toolName, bool isPastTense)
        {
            return toolName switch
            {
                "write_file" => isPastTense ? "Wrote file" : "Writing file",
                "read_file" => isPastTense ? "Read file" : "Reading file",
                "edit_file" => isPastTense ? "Edited file" : "Editing file",
                "create_file" => isPastTense ? "Created file" : "Creating file",
                "delete_file" => isPastTense ? "Deleted file" : "Deleting file",
                "list_files" => isPastTense ? "Listed files in" : "Listing files in",
                "create_directory" => isPastTense ? "Created directory" : "Creating directory",
                "execute_command" => isPastTense ? "Executed command" : "Executing command",
                _ => isPastTense ? "Completed" : "Executing"
            };
        }

        /// <summary>
        /// Handles a typed or queued message. While a request runs, the message is queued.
        /// Otherwise it is shown, and it is either routed to the pending clarification answer or
        /// saved to history and checked for vagueness, which can stop the request at a
        /// clarification prompt. Only then does it go to ProcessMessageAsync.
        /// </summary>
        private async Task SendMessageAsync()
        {
            if (string.IsNullOrWhiteSpace(UserInput))
                return;

            // The box is cleared before any await, so the UI empties at once and text typed during
            // processing is a new message.
            var message = UserInput.Trim();
            UserInput = string.Empty;

            // If already processing, queue the message
            if (IsProcessing)
            {
                // The count is read inside the lock so the message reports the queue size right
                // after this add; for example, a second message during one request reports "2
                // pending".
                int queueCount;
                lock (_pendingUserMessages)
                {
                    _pendingUserMessages.Add(message);
                    queueCount = _pendingUserMessages.Count;
                }

                AddSystemMessage($"Queued message ({queueCount} pending). It will be sent after current processing completes.");

                // Scroll to bottom to show the new message being queued
                ScrollToBottom = true;
                return;
            }

            // From here on, every path must clear IsProcessing again: the clarification prompt
            // does it here, and ProcessMessageAsync does it in its finally block.
            IsProcessing = true;
            ScrollToBottom = true;

            // Log the user message submission
            Serilog.Log.Information("=== USER MESSAGE SUBMISSION ===");
            Serilog.Log.Information("USER INPUT: {Message}", message);
            Serilog.Log.Information("TIMESTAMP: {Timestamp}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            Serilog.Log.Information("CURRENT MODE: {Mode}", CurrentMode);
            Serilog.Log.Information("CURRENT TASK PROFILE: {TaskProfile}", _taskProfileManager?.CurrentProfileName ?? "none");
            Serilog.Log.Information("PROCESSING STATE: IsProcessing={IsProcessing}, ToolsCount={ToolsCount}, ",
                IsProcessing, ToolsCount);
            
            StatusMessage = "Thinking and planning...";

            // The message is shown before the clarification check, so an answer to the prompt also
            // appears in the chat.
            AddUserMessage(message);

            // Check if user is responding to a clarification request
            // Only handle as clarification response if we have an active clarification state
            if (_pendingClarificationMessage != null && _pendingOriginalInput != null)
            {
                // Clarification answers skip the history file, the enrichment check and the
                // processing placeholder added below.
                await HandleClarificationResponseAsync(message);
                return;
            }

            // This placeholder is later removed, when a clarification prompt is shown, or renamed
            // before the LLM call.
            AddProcessingMessage("Analyzing your request...");

            // Save to input history
            _inputHistoryManager.AppendEntry(message);
            // The message is written to the history file, then shown at the top of the list. When
            // the list passes 50, the oldest shown entry is removed; for example, the 51st entry
            // removes index 50.
            InputHistory.Insert(0, message);
            if (InputHistory.Count > 50) // Limit history display
            {
                InputHistory.RemoveAt(InputHistory.Count - 1);
            }

            // Enrichment is advisory: any exception from the analysis is logged, and the original
            // message goes ahead.
            try
            {
                // Analyze input before processing (intelligent enrichment service)
                Serilog.Log.Information("Analyzing input for enrichment...");
                // Both conditions must hold. For example, NeedsClarification with confidence 75
                // shows the prompt, while confidence 85, or a clear message at any confidence,
                // goes on to processing.
                var analysis = await _inputEnrichmentService.AnalyzeInputAsync(message);

                // If significantly vague and needs clarification (confidence < 80%)
                if (analysis.NeedsClarification && analysis.ConfidenceLevel < 80)
                {
                    Serilog.Log.Information("Input needs clarification (confidence: {Confidence}%)", analysis.ConfidenceLevel);
                    
                    // Remove the processing message
                    var processingMsg = ChatMessages.LastOrDefault(m => m.Type == ChatMessageType.Processing);
                    // The placeholder is removed through the dispatcher, even though the
                    // clarification message below may be added directly.
                    if (processingMsg != null)
                    {
                        Application.Current?.Dispatcher.BeginInvoke(new Action(() => ChatMessages.Remove(processingMsg)));
                    }

                    // Create a clarification message that shows options
                    var clarificationMessage = new ChatMessage(
                        ChatMessageType.Clarification,
                        "Smart Clarification",
                        DateTime.Now)
                    {
                        EnrichmentAnalysis = analysis,
                        OriginalUserInput = message
                    };

                    // The clarification message carries the analysis and the original text;
                    // HandleClarificationResponseAsync later reads both back from the pending
                    // fields.
                    AddChatMessage(clarificationMessage);
                    
                    // Store the pending state
                    _pendingClarificationMessage = clarificationMessage;
                    _pendingOriginalInput = message;
                    
                    // Stop processing until the user responds
                    IsProcessing = false;
                    // IsProcessing is cleared so the next message the user sends is not queued but
                    // reaches the clarification branch. Messages already queued stay queued until
                    // a later ProcessMessageAsync drains them.
                    StatusMessage = "Waiting for your choice...";
                    ScrollToBottom = true;
                    
                    Serilog.Log.Information("Clarification prompt shown to user");
                    return; // Don't proceed with LLM call - wait for user to select an option
                }

                Serilog.Log.Information("Input is clear enough (confidence: {Confidence}%), proceeding...", analysis.ConfidenceLevel);
            }
            catch (Exception ex)
            {
                // Falling through here is identical to the "clear enough" case.
                Serilog.Log.Warning(ex, "Failed to analyze input for enrichment, proceeding with original input");
            }

            // Update the processing message content instead of removing it
            var processingMessage = ChatMessages.LastOrDefault(m => m.Type == ChatMessageType.Processing);
            // The newest Processing message is renamed rather than removed.
            if (processingMessage != null)
            {
                processingMessage.Content = "Thinking and planning...";
                OnPropertyChanged(nameof(ChatMessages));
            }

            // Process message without enrichment (not vague)
            await ProcessMessageAsync(message);
        }

        /// <summary>
        /// Consumes the pending clarification. "1" or any text containing "proceed" sends the
        /// original message. "2" or "clarify" drops the request and waits. "3", "enhance" or "auto"
        /// sends the analysis's enriched prompt. Anything else sends the original text with the
        /// reply appended as additional context. The checks run in that order, so "proceed, but
        /// clarify" counts as option 1.
        /// </summary>
        private async Task HandleClarificationResponseAsync(string response)
        {
            try
            {
                // Start processing again
                IsProcessing = true;
                StatusMessage = "Thinking and planning...";

                // The pending state is read and cleared before anything can fail, so a second
                // answer, or a new message after option 2, is treated as a fresh request.
                var originalInput = _pendingOriginalInput;
                var analysis = _pendingClarificationMessage?.EnrichmentAnalysis;
                
                // Clear pending state
                _pendingClarificationMessage = null;
                _pendingOriginalInput = null;

                // A button click that arrives after the state was already used ends here with the
                // lost-context error.
                if (originalInput == null || analysis == null)
                {
                    AddErrorMessage("Error: Lost clarification context");
                    IsProcessing = false;
                    return;
                }

                // Parse user's choice
                string inputToProcess;
                // Lower-cased so that the substring checks ignore case.
                var trimmedResponse = response.Trim().ToLower();

                // The button text such as "1 - Proceed with my request" is shown, but only the
                // bare digit is passed here.
                if (trimmedResponse == "1" || trimmedResponse.Contains("proceed"))
                {
                    // Option 1: Direct processing
                    AddSystemMessage("Proceeding with your original request...");
                    inputToProcess = originalInput;
                }
                else if (trimmedResponse == "2" || trimmedResponse.Contains("clarify"))
                {
                    // Option 2: Manual clarification
                    AddSystemMessage("Please provide more details for your request.");
                    IsProcessing = false;
                    StatusMessage = "Ready";
                    return; // Wait for next user input
                }
                else if (trimmedResponse == "3" || trimmedResponse.Contains("enhance") || trimmedResponse.Contains("auto"))
                {
                    // Option 3: Auto-enhanced processing
                    AddSystemMessage("Using AI-enhanced version of your request...");
                    // The enhanced prompt is also echoed to the chat so the user sees what was
                    // actually sent.
                    inputToProcess = analysis.EnrichedPrompt;
                    AddSystemMessage($"Enhanced request: {inputToProcess}");
                }
                else
                {
                    // Treat any other response as a clarification to the original
                    AddSystemMessage("Using your clarification...");
                    // For example, original "fix it" with reply "the login page" sends "fix it"
                    // followed by a blank line and "Additional context: the login page".
                    inputToProcess = originalInput + "\n\nAdditional context: " + response;
                }

                // Process the message
                AddProcessingMessage("Thinking and planning...");
                // ProcessMessageAsync clears IsProcessing in its finally block and then drains any
                // queued messages.
                await ProcessMessageAsync(inputToProcess);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error handling clarification response");
                AddErrorMessage($"Error: {ex.Message}");
                IsProcessing = false;
                StatusMessage = "Error occurred";
            }
        }

        /// <summary>
        /// Expects the caller to have set IsProcessing and to have added a Processing placeholder.
        /// It expands a skill call if there is one, lets the extraction service create or update a
        /// task (and switch modes for it), moves a new task to InProgress, sends the text to the
        /// provider, then runs the pending task items. It always ends by clearing IsProcessing, and
        /// then sends any queued messages.
        /// </summary>
        private async Task ProcessMessageAsync(string message)
        {
            try
            {
                // Only a leading "/name" that matches a loaded skill changes the message; an
                // unknown name leaves the text exactly as typed.
                var skillInvocation = TryParseSkillInvocation(message);
                if (skillInvocation.HasValue)
                {
                    message = skillInvocation.Value.ProcessedMessage;
                    // A match always carries a skill, so the notice is shown whenever the text was
                    // replaced.
                    if (skillInvocation.Value.Skill != null)
                        AddSystemMessage($"Skill invoked: /{skillInvocation.Value.Skill.Name}");
                }

                // Check if this input needs a task and create one if so (task extraction service)
                try
                {
                    // True selects the "Task created" messages below; false means an existing task
                    // was updated, or nothing changed.
                    bool taskActionTaken = await _taskExtractionService.ProcessUserInputAlwaysAsync(message);

                    // Refresh task list and current task
                    LoadTaskList();
                    // The extraction may have changed tasks without the TasksChanged refresh
                    // having run yet, so both views are reloaded here directly.
                    UpdateCurrentTask();

                    // The mode switch and task messages below apply only when a task exists after
                    // extraction.
                    var currentTask = _taskManager.CurrentTask;
                    if (currentTask != null)
                    {
                        var currentMode = _modeManager.CurrentMode;
                        var taskMode = currentTask.Mode;

                        // Check if the task requires a specific mode and switch to it
                        // Exception: architect mode can work on code mode tasks (e.g., editing architecture docs)
                        bool isArchitectToCodeTransition = currentMode == "architect" && taskMode == "code";
                        Serilog.Log.Information("DIAGNOSTIC: MainWindow mode check - currentMode='{CurrentMode}', taskMode='{TaskMode}', isArchitectToCode={IsArchitectToCode}",
                            currentMode, taskMode, isArchitectToCodeTransition);

                        // The mode follows the task's mode. For example, current "ask" with a
                        // "code" task switches to code, while current "architect" with a "code"
                        // task stays in architect. A task with no mode never causes a switch.
                        if (!string.IsNullOrEmpty(taskMode) && taskMode != currentMode && !isArchitectToCodeTransition)
                        {
                            var previousMode = _modeManager.CurrentMode;
                            // Used only for the display name. An unknown key is shown upper-cased;
                            // for example, "debug" becomes "DEBUG".
                            _ = _modeManager.Modes.TryGetValue(taskMode, out var modeInfo);
                            var targetModeDisplayName = modeInfo != null ? modeInfo.Name : taskMode.ToUpper();
                            await _modeManager.SwitchModeAsync(taskMode);
                            NotifyModePropertiesChanged();

                            // Add a system message about the mode switch in the chat
                            AddSystemMessage($"🔄 Auto-switched from {previousMode} → {targetModeDisplayName} mode (task requires this mode)");
                        }

                        // Both branches only post messages; task item execution itself starts
                        // later, in ExecutePendingTasksAsync.
                        if (taskActionTaken)
                        {
                            AddSystemMessage($"Task created: {currentTask.Title}");

                            // If task has task items, start automatic execution
                            if (currentTask.TaskItems != null && currentTask.TaskItems.Count > 0)
                            {
                                var totalItems = currentTask.GetTotalTaskItemCount();
                                AddSystemMessage($"Task has {totalItems} item(s). Starting execution...");
                            }
                        }
                        else
                        {
                            AddSystemMessage($"Current task updated: {currentTask.Title}");

                            if (currentTask.TaskItems != null && currentTask.TaskItems.Count > 0)
                            {
                                var totalItems = currentTask.GetTotalTaskItemCount();
                                var completedItems = currentTask.GetCompletedTaskItemCount();
                                AddSystemMessage($"Task progress: {completedItems}/{totalItems} items");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure anywhere in extraction or mode switching is logged, and the
                    // message is still sent to the LLM.
                    Serilog.Log.Warning(ex, "Task processing failed, continuing with normal message processing");
                    // Continue with normal message processing even if task processing fails
                }

                // If we have a current task, make it active when starting work on it
                var task = _taskManager.CurrentTask;
                // A task still in Created becomes InProgress before the LLM sees the message.
                if (task != null && task.Status == Syvanix.TaskStatus.Created)
                {
                    Serilog.Log.Information("Setting task {TaskId} to InProgress before LLM call", task.Id);
                    await _taskManager.UpdateTaskStatusAsync(task.Id, Syvanix.TaskStatus.InProgress);
                }

                // Log the LLM request parameters
                Serilog.Log.Information("SENDING MESSAGE TO LLM PROVIDER: {ProviderName}", ProviderName);
                // The possibly skill-expanded text is what the provider receives.
                var response = await _llmProvider.SendMessageAsync(message);

                // Log the raw response from LLM
                Serilog.Log.Information("LLM RESPONSE RECEIVED: {Length} characters", response.Length);
                Serilog.Log.Debug("LLM RESPONSE CONTENT:\n{Response}", response);

                // Added as an assistant message, so the summary manager records it.
                AddAssistantMessage(response);

                // Tools the LLM called may have changed tasks, so both views are reloaded before
                // task execution.
                LoadTaskList();
                UpdateCurrentTask();

                // If we have an active task that has been approved, proceed with execution
                await ExecutePendingTasksAsync();

                // When ExecutePendingTasksAsync completed the task, it has already posted "Task
                // complete", so the generic completion line is skipped.
                var finalTask = _taskManager.CurrentTask;
                if (finalTask == null || finalTask.Status != Syvanix.TaskStatus.Completed)
                {
                    // Only show "Response complete" if the task has not been completed
                    AddCompletionMessage("Response complete");
                }

                // Show plan approval UI after all processing is done (including task execution)
                if (_modeManager.CurrentMode == "architect" && _planningWorkflowManager.IsPlanReadyForApproval)
                {
                    // The plan approval message is shown only after task execution, and only in
                    // architect mode with a plan ready. ShowPlanApprovalMessage skips it if
                    // PlanApprovalRequested already added one.
                    Serilog.Log.Information("Architecture planning completed - showing plan approval UI after all processing");
                    ShowPlanApprovalMessage();
                }

                // "Ready" is set only on success; the catch blocks set their own status.
                StatusMessage = "Ready";

                // Log completion of message processing
                Serilog.Log.Information("=== USER MESSAGE PROCESSING COMPLETE ===");
            }
            catch (EmptyLLMResponseException ex)
            {
                // The LLMError message keeps the text that was actually sent, so
                // HandleLLMErrorRetry can send it again.
                Serilog.Log.Error(ex, "EMPTY LLM RESPONSE DETECTED");
                var errorMessage = new ChatMessage(
                    ChatMessageType.LLMError,
                    ex.Message,
                    DateTime.Now
                )
                {
                    OriginalUserInput = message
                };
                AddChatMessage(errorMessage);
                StatusMessage = "LLM returned empty response";
                ScrollToBottom = true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "ERROR PROCESSING MESSAGE");

                // An exception carrying an ActionUrl in its Data becomes an LLMError message with
                // a button; any other exception becomes a plain error message.
                if (TryCreateActionableLlmErrorMessage(ex, message, out var actionableMessage))
                {
                    AddChatMessage(actionableMessage);
                    StatusMessage = "LLM access error";
                }
                else
                {
                    AddErrorMessage($"Error: {ex.Message}");
                    StatusMessage = "Error occurred";
                }
            }
            finally
            {
                // Runs on success and on failure. Queued messages are drained only after this, so
                // they see IsProcessing as false.
                _currentProgressMessage = null;
                IsProcessing = false;
                ScrollToBottom = true;
            }

            // Check for pending queued messages after processing completes
            await ProcessPendingQueuedMessagesAsync();
        }

        /// <summary>
        /// Returns at once if a request is already running. Otherwise it takes and clears the whole
        /// queue under the lock and sends it through SendMessageAsync as one message. That call
        /// ends in ProcessMessageAsync, which drains again, so messages queued during the batch
        /// form the next batch.
        /// </summary>
        private async Task ProcessPendingQueuedMessagesAsync()
        {
            if (IsProcessing)
                return;

            string[] messagesToSend;
            // The copy and the clear happen under one lock, so a message queued at the same moment
            // lands either in this batch or in the next, and is not lost or sent twice.
            lock (_pendingUserMessages)
            {
                if (_pendingUserMessages.Count == 0)
                    return;
                messagesToSend = _pendingUserMessages.ToArray();
                _pendingUserMessages.Clear();
            }

            // For example, queued "a" and "b" become "a", a blank line, then "b".
            var composedMessage = string.Join("\n\n", messagesToSend);
            // The batch goes through UserInput because SendMessageAsync reads its text there. It
            // is then saved to history and checked for clarification like a typed message.
            UserInput = composedMessage;
            AddSystemMessage($"Sending {messagesToSend.Length} queued message(s) as a single batch.");
            await SendMessageAsync();
        }

        /// <summary>
        /// Shows a modal question dialog on the dispatcher. An answer goes to the follow-up
        /// manager; if the manager reports a mode change and the dialog has a mode selected, the
        /// app switches to that mode. Cancelling, or an empty answer, clears the question instead.
        /// The async work is not awaited by anyone, so all of its errors are caught inside.
        /// </summary>
        private void OnFollowUpQuestionCreated(object sender, FollowUpQuestion question)
        {
            // Switch to UI thread for dialog display
            Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                try
                {
                    var dialog = new DralaLio.UI.Dialogs.FollowUpQuestionDialog(question);
                    // Owned by the main window so that the dialog stays above it.
                    dialog.Owner = Application.Current.MainWindow;

                    // ShowDialog blocks this dispatcher callback until the dialog closes; the
                    // dispatcher keeps running in its nested loop.
                    if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedAnswer))
                    {
                        // User provided an answer
                        var (success, modeChange, message) = await _followUpManager.AnswerActiveQuestionAsync(dialog.SelectedAnswer);

                        // The question and answer are posted only after the manager accepts the
                        // answer; on failure, only the error is shown.
                        if (success)
                        {
                            AddSystemMessage($"Question: {question.Question}");
                            AddUserMessage($"Answer: {dialog.SelectedAnswer}");

                            // If user selected a mode and a mode change came back, switch modes
                            if (!string.IsNullOrWhiteSpace(modeChange) && !string.IsNullOrWhiteSpace(dialog.SelectedMode))
                            {
                                // The switch uses the dialog's selected mode; the returned
                                // modeChange value only has to be non-empty.
                                await _modeManager.SwitchModeAsync(dialog.SelectedMode);
                                _llmProvider?.UpdateSystemPrompt();

                                AddSystemMessage($"Switched to {dialog.SelectedMode} mode");
                                NotifyModePropertiesChanged();
                            }
                        }
                        else
                        {
                            AddErrorMessage($"Failed to answer question: {message}");
                        }
                    }
                    else
                    {
                        // User cancelled - just clear the question
                        AddSystemMessage("Follow-up question cancelled by user");
                        // Reached on cancel and on an empty answer alike.
                        await _followUpManager.ClearActiveQuestionAsync();
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error showing follow-up question dialog");
                    AddErrorMessage($"Error showing follow-up question: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Logs only: approval messages come from OnPlanApprovalRequested and from
        /// ProcessMessageAsync.
        /// </summary>
        private void OnPlanningWorkflowStateChanged(object sender, PlanningWorkflowState state)
        {
            // Plan approval messaging is handled by OnPlanApprovalRequested
            // This handler is for logging state changes only
            Serilog.Log.Information(
                "OnPlanningWorkflowStateChanged: HasPlan={HasPlan}, IsApproved={IsApproved}, CurrentMode={CurrentMode}",
                state.HasPlan, state.IsApproved, _modeManager.CurrentMode);
        }

        /// <summary>
        /// May be raised from any thread; ShowPlanApprovalMessage does its work on the dispatcher.
        /// </summary>
        private void OnPlanApprovalRequested(object sender, PlanningWorkflowState state)
        {
            Serilog.Log.Information("OnPlanApprovalRequested: Showing plan approval UI");
            ShowPlanApprovalMessage();
        }

        /// <summary>
        /// Adds at most one PlanApproval message. The existence check runs inside the queued
        /// action, so two calls queued together still produce a single message. The message is
        /// added directly and is not recorded by the summary manager.
        /// </summary>
        private void ShowPlanApprovalMessage()
        {
            // Switch to UI thread
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Check if approval message already exists (prevent duplicates)
                var approvalMessageExists = ChatMessages.Any(m => m.Type == ChatMessageType.PlanApproval);
                // Stays true until HandlePlanApproval removes the message, or the chat is cleared.
                if (approvalMessageExists)
                {
                    Serilog.Log.Information("Plan approval message already exists, skipping duplicate");
                    return;
                }

                // Create approval message with plan file info
                var planFileName = Path.GetFileName(_planningWorkflowManager.CurrentState.PlanFilePath);
                // Path.GetFileName of a null path gives null, which shows as empty quotes in this
                // text.
                var planSummary = $"I've created a plan in '{planFileName}'.\n\n" +
                                 $"You can:\n" +
                                 $"• Review the plan and ask me questions\n" +
                                 $"• Request changes or additions\n" +
                                 $"• Click 'Approve Plan' below when you're ready to start implementation";

                var approvalMessage = new ChatMessage(
                    ChatMessageType.PlanApproval,
                    planSummary,
                    DateTime.Now);

                ChatMessages.Add(approvalMessage);
                ScrollToBottom = true;

                Serilog.Log.Information("Added plan approval message to chat");
            }));
        }

        /// <summary>
        /// Handles clarification choice via button click
        /// </summary>
        public async void HandleClarificationChoice(int choice)
        {
            // Maps a button choice to a visible user line and to the bare digit the answer handler
            // parses. For example, choice 3 shows "3 - Auto-enhance my request" and passes "3".
            // With no pending clarification, the handler posts the lost-context error.
            Serilog.Log.Information("HandleClarificationChoice: Choice {Choice} selected via button", choice);
            
            // Map button click to user input
            string userInput = choice switch
            {
                1 => "1 - Proceed with my request",
                2 => "2 - Let me clarify",
                3 => "3 - Auto-enhance my request",
                _ => choice.ToString()
            };

            // Simulate user input
            AddUserMessage(userInput);
            
            // Process the response on the UI thread, as a typed answer is
            try
            {
                // Handled the same way as a typed answer; the input history is not touched.
                await HandleClarificationResponseAsync(choice.ToString());
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error handling clarification choice button");
                AddErrorMessage($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles LLM error retry - retries the last LLM request
        /// </summary>
        public async void HandleLLMErrorRetry(ChatMessage errorMessage)
        {
            // Resends the input stored on an LLMError message straight to ProcessMessageAsync,
            // which skips enrichment and history. IsProcessing and the Processing placeholder are
            // set here because ProcessMessageAsync expects the caller to set them.
            try
            {
                Serilog.Log.Information("HandleLLMErrorRetry: Retrying LLM request");
                
                // Get the original user input from the error message context
                var originalInput = errorMessage.OriginalUserInput;
                // An error message without stored input cannot be retried, and it stays in the
                // chat.
                if (string.IsNullOrWhiteSpace(originalInput))
                {
                    AddErrorMessage("Cannot retry: Original message not found.");
                    return;
                }

                // Remove the error message from chat
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Removed through the dispatcher, so the removal may land after the retry
                    // notice below.
                    ChatMessages.Remove(errorMessage);
                    Serilog.Log.Information("Removed LLM error message from chat");
                }));

                // Retry the LLM request
                AddSystemMessage("🔄 Retrying LLM request...");
                // A queued message drain runs again at the end of the retried ProcessMessageAsync.
                IsProcessing = true;
                AddProcessingMessage("Analyzing your request...");

                // Process the original message again
                await ProcessMessageAsync(originalInput);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error retrying LLM request");
                AddErrorMessage($"Error retrying: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles plan approval - switches to target mode and starts implementation
        /// </summary>
        public async void HandlePlanApproval(ChatMessage message)
        {
            // Approves the plan, removes the approval messages, switches to the plan's target
            // mode, aligns the current task's mode with it, and then sends a fixed implementation
            // prompt through ProcessMessageAsync. Approval comes first so that the architect-mode
            // guard in ExecutePendingTasksAsync lets the task items run.
            try
            {
                Serilog.Log.Information("HandlePlanApproval: Starting plan approval workflow");
                
                var state = _planningWorkflowManager.CurrentState;
                // A click with no plan, or on an already approved plan, only posts a message.
                if (!state.HasPlan)
                {
                    AddErrorMessage("No plan found to approve.");
                    return;
                }

                if (state.IsApproved)
                {
                    AddSystemMessage("This plan has already been approved.");
                    return;
                }

                // Approve the plan
                await _planningWorkflowManager.ApprovePlanAsync();

                // Remove the approval message from chat (it's no longer needed)
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // ToList takes a snapshot before removing, because the collection cannot
                    // change while it is being enumerated.
                    var approvalMessages = ChatMessages.Where(m => m.Type == ChatMessageType.PlanApproval).ToList();
                    foreach (var msg in approvalMessages)
                    {
                        ChatMessages.Remove(msg);
                    }
                    Serilog.Log.Information("Removed {Count} approval message(s) from chat", approvalMessages.Count);
                }));

                // Switch to target mode
                var targetMode = _planningWorkflowManager.CurrentState.TargetMode ?? "code";
                // Used only for the display name. An unknown key is shown upper-cased, as in
                // ProcessMessageAsync.
                _ = _modeManager.Modes.TryGetValue(targetMode, out var modeInfo);
                var targetModeDisplayName = modeInfo != null ? modeInfo.Name : targetMode.ToUpper();
                
                await _modeManager.SwitchModeAsync(targetMode);
                NotifyModePropertiesChanged();

                // Update active task mode to match target mode
                var currentTaskForMode = _taskManager.CurrentTask;
                // Without this, ProcessMessageAsync would see a task mode that differs from the
                // new mode and switch back. For example, an "architect" task after approval to
                // "code" would pull the session back to architect.
                if (currentTaskForMode != null && currentTaskForMode.Mode != targetMode)
                {
                    currentTaskForMode.Mode = targetMode;
                    await _taskManager.UpdateTaskAsync(currentTaskForMode);
                    Serilog.Log.Information("HandlePlanApproval: Updated task mode to {TargetMode}", targetMode);
                }

                // Show success message
                AddSystemMessage($"✓ Plan approved! Switched to {targetModeDisplayName} mode. Starting work...");
                ScrollToBottom = true;

                Serilog.Log.Information("HandlePlanApproval: Plan approval workflow completed successfully. Switched to {TargetMode}", targetMode);

                // Automatically start task execution
                string implementationPrompt;
                // A "code" target gets instructions to read the linked architecture documents and
                // build task items. Any other target gets a generic "follow the plan" prompt.
                if (targetMode == "code")
                {
                    implementationPrompt = "The plan has been approved. Please read the architecture document(s) linked to this task, then use update_task_items to create a task list based on the implementation plan, and begin implementing. Follow the architecture specifications carefully.";
                }
                else
                {
                    implementationPrompt = "The plan has been approved. Please proceed according to the plan document. Create task items if needed and begin work.";
                }
 
                // A fixed 500 ms wait before the prompt is sent.
                await Task.Delay(500); // Brief delay to ensure mode switch is complete

                // Add user message showing what prompt is being auto-sent
                UserInput = string.Empty;
                // IsProcessing and the placeholder are set by hand because ProcessMessageAsync
                // expects the caller to set them.
                IsProcessing = true;
                AddUserMessage(implementationPrompt);
                AddProcessingMessage("Analyzing your request...");
                ScrollToBottom = true;

                // For approved plans, bypass the mode check by directly calling ProcessMessageAsync
                await ProcessMessageAsync(implementationPrompt);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error handling plan approval");
                AddErrorMessage($"Error approving plan: {ex.Message}");
            }
        }

        /// <summary>
        /// Records the message with the summary manager on the caller's thread, then adds it to
        /// ChatMessages. It adds directly on the UI thread, or when there is no Application (for
        /// example, outside WPF); otherwise it queues the add with BeginInvoke. Messages from a
        /// background thread therefore appear in dispatcher queue order, possibly after later
        /// direct adds.
        /// </summary>
        private void AddChatMessage(ChatMessage chatMessage)
        {
            _conversationSummaryManager.RecordMessage(chatMessage.Type.ToString(), chatMessage.Content, chatMessage.Timestamp);
            var dispatcher = Application.Current?.Dispatcher;
            // CheckAccess is true only on the dispatcher's own thread, where a direct add is
            // allowed.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                ChatMessages.Add(chatMessage);
                return;
            }

            dispatcher.BeginInvoke(() => ChatMessages.Add(chatMessage));
        }

        /// <summary>
        /// These helpers differ only in the message type, which decides how the view styles the
        /// message and what type name the summary manager records.
        /// </summary>
        private void AddSystemMessage(string message)
        {
            AddChatMessage(new ChatMessage(ChatMessageType.System, message, DateTime.Now));
        }

        private void AddUserMessage(string message)
        {
            AddChatMessage(new ChatMessage(ChatMessageType.User, message, DateTime.Now));
        }

        private void AddAssistantMessage(string message)
        {
            AddChatMessage(new ChatMessage(ChatMessageType.Assistant, message, DateTime.Now));
        }

        private void AddErrorMessage(string message)
        {
            AddChatMessage(new ChatMessage(ChatMessageType.Error, message, DateTime.Now));
        }

        /// <summary>
        /// Only an exception with a non-blank string under Data["ActionUrl"] gives a message.
        /// Button text comes from Data["ActionButtonText"], or "Open Link" when that entry is
        /// missing or not a string.
        /// </summary>
        private static bool TryCreateActionableLlmErrorMessage(Exception ex, string originalUserInput, out ChatMessage? chatMessage)
        {
            chatMessage = null;

            // A non-string value under the key counts as missing.
            if (ex.Data["ActionUrl"] is not string actionUrl || string.IsNullOrWhiteSpace(actionUrl))
                return false;

            chatMessage = new ChatMessage(
                ChatMessageType.LLMError,
                ex.Message,
                DateTime.Now)
            {
                OriginalUserInput = originalUserInput,
                ActionButtonUrl = actionUrl,
                ActionButtonText = ex.Data["ActionButtonText"] as string ?? "Open Link"
            };

            return true;
        }

        /// <summary>
        /// SendMessageAsync later finds the newest message of this type to rename or remove it.
        /// </summary>
        private void AddProcessingMessage(string message)
        {
            AddChatMessage(new ChatMessage(ChatMessageType.Processing, message, DateTime.Now));
        }

        private void AddCompletionMessage(string message)
        {
            AddChatMessage(new ChatMessage(ChatMessageType.Completion, message, DateTime.Now));
        }

        /// <summary>
        /// Builds a console entry from the command arguments and the result text. The command is
        /// read from "command" and the folder from "working_directory", which defaults to the
        /// working folder. Success is set three ways: true when the result contains "EXIT CODE: 0"
        /// or "STATUS: SUCCESS", false when it contains any other "EXIT CODE:", and null when it
        /// contains neither. For example, "EXIT CODE: 1" gives false.
        /// </summary>
        private void AddConsoleEntry(ToolActivityEvent toolEvent, string? argumentsJson)
        {
            try
            {
                var command = "";
                // Missing arguments leave the command empty and the folder at the working folder.
                var workingDir = _workingDirectory;

                // Parse arguments to get command and working directory
                if (!string.IsNullOrEmpty(argumentsJson))
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(argumentsJson);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("command", out var cmdElement))
                    {
                        command = cmdElement.GetString() ?? "";
                    }

                    if (root.TryGetProperty("working_directory", out var wdElement))
                    {
                        workingDir = wdElement.GetString() ?? _workingDirectory;
                    }
                }

                // Determine success based on result content
                bool? isSuccess = null;
                // A null result counts as empty, which leaves the success state null.
                var result = toolEvent.Result ?? "";

                // The matches ignore case and look anywhere in the result text.
                if (!string.IsNullOrEmpty(result))
                {
                    // Check for explicit exit code in result
                    if (result.Contains("EXIT CODE: 0", StringComparison.OrdinalIgnoreCase) ||
                        result.Contains("STATUS: SUCCESS", StringComparison.OrdinalIgnoreCase))
                    {
                        isSuccess = true;
                    }
                    else if (result.Contains("EXIT CODE:", StringComparison.OrdinalIgnoreCase))
                    {
                        isSuccess = false;
                    }
                }

                // Create console entry
                var consoleEntry = new DralaLio.UI.Controls.ConsoleEntry
                {
                    Command = command,
                    WorkingDirectory = workingDir,
                    Output = result,
                    Timestamp = DateTime.Now,
                    IsSuccess = isSuccess
                };

                // An argument value that is not a string makes GetString throw; the catch below
                // logs it, and no entry is added.
                ConsoleEntries.Add(consoleEntry);
                Serilog.Log.Information("Added console entry for command: {Command}", command);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to add console entry for execute_command");
            }
        }

        /// <summary>
        /// Returns null unless the text starts with "/" followed by letters, digits or hyphens that
        /// name a loaded skill. For example, "/Fix-Bug  crash on save" looks up "fix-bug" with
        /// arguments "crash on save" and returns the skill's formatted prompt.
        /// </summary>
        private (Skill? Skill, string ProcessedMessage)? TryParseSkillInvocation(string message)
        {
            // Without RegexOptions.Singleline, the (.*) group stops at the first newline, so the
            // arguments hold only the rest of the first line.
            var match = System.Text.RegularExpressions.Regex.Match(message, @"^/([a-z0-9-]+)\s*(.*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;

            // Names are lower-cased before lookup, so "/Review" and "/review" find the same skill.
            var skillName = match.Groups[1].Value.ToLowerInvariant();
            var args = match.Groups[2].Value.Trim();

            // An unknown name is not an error: the caller keeps the original text.
            var skill = _skillLoader.GetSkill(skillName);
            if (skill == null)
                return null;

            var processedMessage = skill.FormatForPrompt(args);

            Serilog.Log.Information("Skill '{SkillName}' invoked via /{SkillName} syntax", skillName);
            return (skill, processedMessage);
        }

        /// <summary>
        /// Sends the current task's pending items to the LLM one at a time, for at most 100
        /// iterations. Each iteration re-reads the task, because the LLM can add, remove or reorder
        /// items through tools. It takes the first Pending item in flattened order, marks it
        /// InProgress, sends a prompt, and checks what state the item ends in; blocked or
        /// unfinished items get one follow-up prompt. Afterwards, leftover InProgress items are
        /// completed when no Pending items remain, and the task is set Completed or Blocked from
        /// the item counts.
        /// </summary>
        private async Task ExecutePendingTasksAsync()
        {
            // Safety check: never execute tasks in Architect mode with an unapproved plan
            if (_modeManager.CurrentMode == "architect" && !_planningWorkflowManager.CurrentState.IsApproved)
            {
                Serilog.Log.Information("ExecutePendingTasksAsync: In Architect mode with unapproved plan - NOT executing tasks. Waiting for user approval.");
                return;
            }

            // When no task exists, nothing runs and no summary message is posted.
            var currentTask = _taskManager.CurrentTask;
            if (currentTask == null)
            {
                Serilog.Log.Information("No current task to execute");
                return;
            }

            // Handle task status transitions when starting work
            if (currentTask.Status == Syvanix.TaskStatus.Created)
            {
                Serilog.Log.Information("Setting task {TaskId} status to InProgress", currentTask.Id);
                // A task still in Created is moved to InProgress and then re-read, because the
                // update may replace the task object.
                await _taskManager.UpdateTaskStatusAsync(currentTask.Id, Syvanix.TaskStatus.InProgress);

                // Reload to ensure we have the latest task state
                LoadTaskList();
                UpdateCurrentTask();
                currentTask = _taskManager.CurrentTask;
                // The status update can leave no current task; execution stops quietly.
                if (currentTask == null)
                    return; // Task disappeared (unlikely but safe)
            }

            // If the task has no task items (e.g. Research mode), there is nothing to iterate — exit early
            if (currentTask.TaskItems == null || currentTask.TaskItems.Count == 0)
            {
                // A task without items (for example, in Research mode) ends here without any
                // progress message.
                Serilog.Log.Information("No task items to execute (task is running without structured items, e.g. Research mode)");
                return;
            }

            // Flatten all task items in order
            var allTasks = GetAllTaskItemsInOrder(currentTask);
            // This count is only used for the opening message; the loop finds its own next item
            // each time.
            var pendingTasks = allTasks.Where(t => t.Status == Syvanix.TaskItemStatus.Pending).ToList();

            if (pendingTasks.Count == 0)
            {
                Serilog.Log.Information("No pending task items to execute");
                return;
            }

            Serilog.Log.Information("Found {Count} pending task items to execute", pendingTasks.Count);
            AddSystemMessage($"Executing {pendingTasks.Count} pending task item(s)...");

            // Execute task items one at a time in order, allowing LLM to modify the list as needed
            const int maxIterations = 100;  // Safety cutoff to prevent infinite loops
            // Counts every iteration: completed, blocked, removed and failed items alike, so a
            // list longer than 100 items cannot be finished in one call.
            int iteration = 0;

            // Besides the limit, the loop stops when the task or its items disappear, or no
            // Pending item is left.
            while (iteration < maxIterations)
            {
                iteration++;

                // Reload current task to get the latest state (LLM may have modified task items)
                currentTask = _taskManager.CurrentTask;
                // A task deleted or emptied by the LLM ends the loop.
                if (currentTask == null || currentTask.TaskItems == null || currentTask.TaskItems.Count == 0)
                {
                    Serilog.Log.Information("No current task or task items (iteration {Iteration})", iteration);
                    break;
                }

                // Get all task items in order (children come after their parent)
                var orderedTasks = GetAllTaskItemsInOrder(currentTask);
                // Only Pending items are picked up, so an item left InProgress or Blocked by an
                // earlier iteration is never retried by this loop.
                var nextPendingItem = orderedTasks.FirstOrDefault(t => t.Status == Syvanix.TaskItemStatus.Pending);

                if (nextPendingItem == null)
                {
                    Serilog.Log.Information("No more pending task items (iteration {Iteration})", iteration);
                    break;
                }

                try
                {
                    Serilog.Log.Information("Executing task item (iteration {Iteration}): {Description}",
                        iteration, nextPendingItem.Description);

                    // Add a message showing we're working on this task item
                    AddSystemMessage($"Working on: {nextPendingItem.Description}");

                    // Mark this item as in progress before sending to LLM
                    nextPendingItem.Status = Syvanix.TaskItemStatus.InProgress;
                    // The whole item list is saved, so the InProgress mark is persisted before the
                    // LLM call.
                    await _taskManager.UpdateTaskItemsAsync(currentTask.Id, currentTask.TaskItems);
                    LoadTaskList();
                    UpdateCurrentTask();

                    // Build context about the parent task
                    var contextMessage = BuildTaskItemContext(currentTask, nextPendingItem);

                    // Send to LLM with context about the parent task and current item
                    var taskPrompt = $@"
You are working on the following task item:

**Task:** {currentTask.Title}
**Current Item:** {nextPendingItem.Description}
**Status:** In Progress

{contextMessage}

**Instructions:**
1. Complete ONLY this specific task item
2. Use the available tools to implement the required functionality
3. When done, call update_task_items to mark this item as completed
4. You may modify the task list if needed (add, remove, or reorder items)
5. If you encounter an error, explain what went wrong

Focus on completing this task item now.";

                    // The prompt names the task, the item and the context block, and tells the LLM
                    // to mark the item done through update_task_items.
                    Serilog.Log.Information("Sending task item to LLM (iteration {Iteration}): {Description}",
                        iteration, nextPendingItem.Description);
                    
                    // Create auto-completion service to detect actual work done
                    var autoCompletion = new AutoTaskCompletion(_workingDirectory);
                    
                    // The auto-completion helper is created before this call and queried after it.
                    var response = await _llmProvider.SendMessageAsync(taskPrompt);

                    Serilog.Log.Information("LLM response for task item (iteration {Iteration}): {Length} characters",
                        iteration, response.Length);

                    AddAssistantMessage(response);

                    // Check for file changes that indicate work was actually done
                    var changedFiles = autoCompletion.DetectChangedFiles();
                    // The changed file list is logged and then used only for the auto-completion
                    // check below.
                    if (changedFiles.Count > 0)
                    {
                        Serilog.Log.Information("Detected {Count} file changes after LLM response", changedFiles.Count);
                        foreach (var file in changedFiles)
                        {
                            Serilog.Log.Debug("  - {File}", file);
                        }
                    }

                    // Reload task list to check if the task item was completed
                    LoadTaskList();
                    UpdateCurrentTask();
                    currentTask = _taskManager.CurrentTask;

                    // The current task can disappear during the call, which ends the loop.
                    if (currentTask == null)
                        break; // Task was deleted or completed

                    // Check the status of the item after LLM processing
                    nextPendingItem = GetAllTaskItemsInOrder(currentTask)
                        .FirstOrDefault(t => t.Id == nextPendingItem.Id);

                    // A removed item is fine; the next iteration picks the next Pending item.
                    if (nextPendingItem == null)
                    {
                        // Item was removed by the LLM, which is fine
                        Serilog.Log.Information("Task item removed or modified during execution");
                        continue; // Continue with the next available item
                    }

                    // Check for auto-completion based on file changes
                    if (nextPendingItem.Status == Syvanix.TaskItemStatus.InProgress && 
                        changedFiles.Count > 0 && 
                        autoCompletion.ShouldAutoComplete(nextPendingItem, changedFiles))
                    {
                        // Auto-completion applies only when the LLM left the item InProgress,
                        // files changed, and the helper agrees the changes match the item.
                        Serilog.Log.Information("🔄 Auto-completing task item based on file changes: {Description}",
                            nextPendingItem.Description);
                        
                        // Auto-mark as completed
                        var allItems = GetAllTaskItemsInOrder(currentTask);
                        // The item is looked up again in the task's current item tree before it is
                        // marked and saved.
                        var itemToComplete = allItems.FirstOrDefault(t => t.Id == nextPendingItem.Id);
                        if (itemToComplete != null)
                        {
                            itemToComplete.Status = Syvanix.TaskItemStatus.Completed;
                            itemToComplete.ModifiedAt = DateTime.UtcNow;
                            await _taskManager.UpdateTaskItemsAsync(currentTask.Id, currentTask.TaskItems);
                            LoadTaskList();
                            UpdateCurrentTask();
                            AddSystemMessage($"✓ Auto-completed (file changes detected): {nextPendingItem.Description}");
                            Serilog.Log.Information("✓ Task item auto-completed successfully");
                            
                            // Re-fetch the item to get updated status
                            nextPendingItem = allItems.FirstOrDefault(t => t.Id == nextPendingItem.Id);
                        }
                    }

                    // Handles the item's state after the call. Completed goes on to the next item.
                    // Blocked gets one retry prompt. InProgress gets one nudge prompt. Any other
                    // state is only reported. In every case the item is no longer Pending, so the
                    // loop moves to the next Pending item.
                    if (nextPendingItem.Status == Syvanix.TaskItemStatus.Completed)
                    {
                        // Task item completed successfully, continue to next item
                        Serilog.Log.Information("Task item completed successfully: {Description}",
                            nextPendingItem.Description);
                        AddSystemMessage($"✓ Completed: {nextPendingItem.Description}");
                        continue;
                    }
                    else if (nextPendingItem.Status == Syvanix.TaskItemStatus.Blocked)
                    {
                        // Task item is blocked, attempt to retry or analyze why
                        Serilog.Log.Warning("Task item blocked: {Description}", nextPendingItem.Description);
                        // A blocked item gets exactly one retry prompt per loop run.
                        AddSystemMessage($"⚠ Blocked: {nextPendingItem.Description}");

                        // Send retry message to LLM with same context, allowing it to revise if needed
                        var retryPrompt = $@"
The previous task item encountered an issue and is blocked:

**Task Item:** {nextPendingItem.Description}
**Status:** Blocked

Please analyze what went wrong and try to fix the issue. If you need more information or if the task cannot be completed, explain why.

You may also modify the task list if needed (e.g., break this into smaller sub-tasks, skip it, or mark it as cancelled).";

                        Serilog.Log.Information("Retrying blocked task item: {Description}",
                            nextPendingItem.Description);
                        // The retry reply is shown like any other assistant reply.
                        var retryResponse = await _llmProvider.SendMessageAsync(retryPrompt);
                        AddAssistantMessage(retryResponse);

                        // Check the status again after retry
                        LoadTaskList();
                        UpdateCurrentTask();
                        currentTask = _taskManager.CurrentTask;

                        if (currentTask == null)
                            break; // Task was deleted or completed

                        // The description is kept first, because the lookup below can return null
                        // and it is still needed for the log.
                        var blockedDescription = nextPendingItem.Description;
                        nextPendingItem = GetAllTaskItemsInOrder(currentTask)
                            .FirstOrDefault(t => t.Id == nextPendingItem.Id);

                        if (nextPendingItem == null)
                        {
                            // Item was removed by the LLM (e.g., skipped or broken into different structure)
                            Serilog.Log.Information("Task item removed after retry: {Description}",
                                blockedDescription);
                            continue; // Continue with the next available item
                        }

                        // After the retry, the result is only reported; a still-blocked item stays
                        // Blocked and counts toward a Blocked task below.
                        if (nextPendingItem.Status == Syvanix.TaskItemStatus.Completed)
                        {
                            Serilog.Log.Information("Task item completed after retry: {Description}",
                                nextPendingItem.Description);
                            AddSystemMessage($"✓ Completed (after retry): {nextPendingItem.Description}");
                        }
                        else if (nextPendingItem.Status == Syvanix.TaskItemStatus.Cancelled)
                        {
                            // LLM decided this task cannot be completed
                            Serilog.Log.Information("Task item cancelled: {Description}",
                                nextPendingItem.Description);
                            AddSystemMessage($"✗ Cancelled: {nextPendingItem.Description}");
                        }
                        else
                        {
                            // Still blocked after retry, give up and move to next item
                            Serilog.Log.Warning("Task item still blocked after retry: {Description}",
                                nextPendingItem.Description);
                            AddSystemMessage($"✗ Failed: {nextPendingItem.Description}");
                        }
                        continue;
                    }
                    else if (nextPendingItem.Status == Syvanix.TaskItemStatus.InProgress)
                    {
                        // LLM may still be working on this or didn't mark it complete
                        Serilog.Log.Warning("Task item still in progress (LLM may not have marked it complete): {Description}",
                            nextPendingItem.Description);
                        // An item left InProgress gets one nudge. Its state is not checked again
                        // here, and it may be force-completed after the loop.
                        AddSystemMessage($"⚠ Still in progress: {nextPendingItem.Description}");

                        // Send a message to LLM asking to either complete it or mark it as blocked
                        var prompt = $@"
The task item is still marked as 'in progress':

**Task Item:** {nextPendingItem.Description}
**Status:** In Progress

Please either:
1. Mark it as completed if the work is done (call update_task_items)
2. Continue working on it if more work is needed
3. Mark it as blocked if there's an issue
4. Mark it as cancelled if it's no longer needed";

                        // Whatever the LLM does in reply is picked up by the next iteration's
                        // reload.
                        var followUpResponse = await _llmProvider.SendMessageAsync(prompt);
                        AddAssistantMessage(followUpResponse);

                        // Reload task list to check if the task item was completed
                        LoadTaskList();
                        UpdateCurrentTask();
                        // Only the views are reloaded here; the next iteration re-reads
                        // CurrentTask itself.
                        continue; // Continue with next iteration
                    }
                    else
                    {
                        // Some other unexpected status
                        Serilog.Log.Warning("Task item has unexpected status: {Status}", nextPendingItem.Status);
                        // Covers states such as Cancelled set by the first call. They are reported
                        // and left as they are.
                        AddSystemMessage($"⚠ Status: {nextPendingItem.Status} - {nextPendingItem.Description}");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during an item marks it Blocked, adds the error to its notes,
                    // and saves the list. The loop then goes on with the next Pending item. If the
                    // save itself fails, the exception leaves the method.
                    Serilog.Log.Error(ex, "Error executing task item (iteration {Iteration}): {Description}",
                        iteration, nextPendingItem.Description);
                    AddErrorMessage($"Error executing task item: {ex.Message}");

                    // Mark as blocked due to error
                    nextPendingItem.Status = Syvanix.TaskItemStatus.Blocked;
                    // For example, empty notes become "Error: x", and notes "a" become "a", a
                    // newline, then "Error: x".
                    if (string.IsNullOrWhiteSpace(nextPendingItem.Notes))
                    {
                        nextPendingItem.Notes = $"Error: {ex.Message}";
                    }
                    else
                    {
                        nextPendingItem.Notes += $"\nError: {ex.Message}";
                    }

                    // Saves the whole item list, with the item now Blocked.
                    await _taskManager.UpdateTaskItemsAsync(currentTask.Id, currentTask.TaskItems);
                    LoadTaskList();
                    UpdateCurrentTask();
                }
            }

            // Shown whenever the counter reached 100, even if the loop stopped on that last
            // iteration for another reason.
            if (iteration >= maxIterations)
            {
                Serilog.Log.Warning("Task execution loop reached maximum iterations ({MaxIterations})", maxIterations);
                AddSystemMessage($"⚠ Task execution stopped after {maxIterations} iterations (safety limit)");
            }

            // Update the current task status based on results
            currentTask = _taskManager.CurrentTask;
            // The final status is computed from a fresh read of the task.
            if (currentTask != null && currentTask.TaskItems != null)
            {
                var allTaskItems = GetAllTaskItemsInOrder(currentTask);

                var inProgressTasks = allTaskItems.Where(t => t.Status == Syvanix.TaskItemStatus.InProgress).ToList();

                // Leftover InProgress items are completed only when nothing is Pending. For
                // example, [Completed, InProgress, Blocked] becomes [Completed, Completed,
                // Blocked], while [InProgress, Pending] after the iteration limit is left alone.
                if (inProgressTasks.Count > 0 && !allTaskItems.Any(t => t.Status == Syvanix.TaskItemStatus.Pending))
                {
                    Serilog.Log.Information("Force-completing {Count} InProgress item(s) not marked complete by LLM", inProgressTasks.Count);
                    foreach (var item in inProgressTasks)
                    {
                        item.Status = Syvanix.TaskItemStatus.Completed;
                        item.ModifiedAt = DateTime.UtcNow;
                    }
                    await _taskManager.UpdateTaskItemsAsync(currentTask.Id, currentTask.TaskItems);
                    LoadTaskList();
                    UpdateCurrentTask();

                    currentTask = _taskManager.CurrentTask;
                    if (currentTask == null) return;
                    allTaskItems = GetAllTaskItemsInOrder(currentTask);
                }

                // Counts come from the task's own methods; the pending and blocked counts below
                // come from the flattened list.
                var totalCount = currentTask.GetTotalTaskItemCount();
                var completedCount = currentTask.GetCompletedTaskItemCount();

                // For example, 3 of 3 posts "Task complete" and sets the task to Completed. A task
                // with 0 items matches neither branch and posts nothing.
                if (completedCount == totalCount && totalCount > 0)
                {
                    AddCompletionMessage($"✓ Task complete: {currentTask.Title} — {completedCount}/{totalCount} items done");
                    Serilog.Log.Information("All task items completed for task: {Title}", currentTask.Title);

                    // The task is looked up by id so the status check uses the stored copy; an
                    // already Completed task only refreshes the views.
                    var task = _taskManager.GetTask(currentTask.Id);
                    if (task != null && task.Status != Syvanix.TaskStatus.Completed)
                    {
                        Serilog.Log.Information("Setting task {TaskId} status to Completed", task.Id);
                        await _taskManager.UpdateTaskStatusAsync(task.Id, Syvanix.TaskStatus.Completed);
                        LoadTaskList();
                        UpdateCurrentTask();
                    }
                    else
                    {
                        LoadTaskList();
                        UpdateCurrentTask();
                    }
                }
                else if (totalCount > 0)
                {
                    // Counted over all items, including children, in flattened order.
                    var pendingCount = allTaskItems.Count(t => t.Status == Syvanix.TaskItemStatus.Pending);
                    var blockedCount = allTaskItems.Count(t => t.Status == Syvanix.TaskItemStatus.Blocked);

                    AddSystemMessage($"Task progress: {completedCount}/{totalCount} completed, {pendingCount} pending, {blockedCount} blocked");
                    Serilog.Log.Information("Task progress: {Completed}/{Total} completed, {Pending} pending, {Blocked} blocked for task: {Title}",
                        completedCount, totalCount, pendingCount, blockedCount, currentTask.Title);

                    // Set task status to Blocked if all remaining items are blocked
                    if (pendingCount == 0 && blockedCount > 0)
                    {
                        // A task becomes Blocked only when nothing is Pending and at least one
                        // item is Blocked. For example, 2 completed, 0 pending and 1 blocked sets
                        // it Blocked; 1 pending keeps the current status.
                        var task = _taskManager.GetTask(currentTask.Id);
                        if (task != null && task.Status != Syvanix.TaskStatus.Blocked)
                        {
                            Serilog.Log.Information("Setting task {TaskId} status to Blocked (no pending items, {BlockedCount} blocked)",
                                task.Id, blockedCount);
                            await _taskManager.UpdateTaskStatusAsync(task.Id, Syvanix.TaskStatus.Blocked);
                            LoadTaskList();
                            UpdateCurrentTask();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets all task items from a task in hierarchical order (parents first, then children)
        /// </summary>
        private List<Syvanix.TaskItem> GetAllTaskItemsInOrder(Syvanix.TaskEntry task)
        {
            // Top-level items are sorted by Order, and each contributes the list its own
            // GetAllTasksInOrder returns. A task with no item list gives an empty list.
            var result = new List<Syvanix.TaskItem>();
            if (task.TaskItems == null)
                return result;

            // Process top-level items in order
            foreach (var item in task.TaskItems.OrderBy(t => t.Order))
            {
                // Each top-level item supplies itself and its descendants in the order its own
                // method defines.
                var itemTasks = item.GetAllTasksInOrder();
                result.AddRange(itemTasks);
            }

            return result;
        }

        /// <summary>
        /// Builds the "**Context:**" block for an item prompt: the working folder, the current
        /// mode, overall progress (when the task has items), the task and item notes (when not
        /// blank), and a checked list of every completed item across the whole tree.
        /// </summary>
        private string BuildTaskItemContext(Syvanix.TaskEntry task, Syvanix.TaskItem taskItem)
        {
            var context = new System.Text.StringBuilder();

            // The block is Markdown-style text; the mode line uses CurrentMode, so it reflects any
            // switch made just before.
            context.AppendLine("**Context:**");
            context.AppendLine($"- Working Directory: {_workingDirectory}");
            context.AppendLine($"- Mode: {CurrentMode}");

            // Display overall task progress using hierarchical counters
            if (task.TaskItems != null && task.TaskItems.Count > 0)
            {
                var totalCount = task.GetTotalTaskItemCount();
                var completedCount = task.GetCompletedTaskItemCount();
                context.AppendLine($"- Overall Progress: {completedCount}/{totalCount} items");
            }

            // Notes are copied in full, with no cutting.
            if (!string.IsNullOrWhiteSpace(task.Notes))
            {
                context.AppendLine();
                context.AppendLine("**Task Notes:**");
                context.AppendLine(task.Notes);
            }

            if (!string.IsNullOrWhiteSpace(taskItem.Notes))
            {
                context.AppendLine();
                context.AppendLine("**Item Notes:**");
                context.AppendLine(taskItem.Notes);
            }

            // Show completed task items
            if (task.TaskItems != null)
            {
                // Completed items are listed in flattened order, parents before children.
                var flattenedItems = GetAllTaskItemsInOrder(task);

                var completed = flattenedItems.Where(t => t.Status == Syvanix.TaskItemStatus.Completed).ToList();

                if (completed.Count > 0)
                {
                    context.AppendLine();
                    context.AppendLine("**Completed Items:**");
                    foreach (var item in completed)
                    {
                        context.AppendLine($"- ✓ {item.Description}");
                    }
                }
            }

            return context.ToString();
        }

        /// <summary>
        /// Adds a context entry through the context manager and reloads the panel. The title
        /// argument is not passed on. The category name is parsed ignoring case; a blank category
        /// keeps General; a negative importance becomes 5.
        /// </summary>
        private async Task AddContextEntryAsync(string title, string text, string category = "", int importance = -1, List<string> tags = null)
        {
            // Determine category
            var type = ContextCategory.General;
            // For example, "specification" and "Specification" parse to the same category.
            if (!string.IsNullOrWhiteSpace(category))
            {
                Enum.TryParse(category, true, out type);
            }

            // Determine importance
            if (importance < 0) importance = 5;

            // Add to context manager
            await _contextManager.AddContextAsync(
                text,
                type,
                tags,
                importance: importance
            );

            // Refresh context view
            await LoadContextEntriesAsync();
        }

        // Ensures the context panel is never reloaded concurrently.
        // UpdateCurrentTask is called from UI events and background threads without
        // serialization, so multiple calls can race here. A non-blocking SemaphoreSlim
        // lets the first caller proceed and silently skips any concurrent caller that
        // arrives while a load is already running.
        private readonly SemaphoreSlim _contextLoadLock = new(1, 1);

        /// <summary>
        /// Rebuilds ContextEntries from three sources: the current task's architecture documents,
        /// the stored context entries, and the task's research notes entry. A semaphore allows one
        /// load at a time. A normal call returns at once when another load holds it, while
        /// waitForLoadInProgress makes the caller wait its turn, so that its reload is not lost.
        /// </summary>
        private async Task LoadContextEntriesAsync(bool waitForLoadInProgress = false)
        {
            // WaitAsync(0) checks without waiting: false means a load is running, and this call is
            // dropped.
            if (waitForLoadInProgress)
                await _contextLoadLock.WaitAsync();
            else if (!await _contextLoadLock.WaitAsync(0))
            {
                Serilog.Log.Information("LoadContextEntriesAsync: Skipping - another load is already in progress");
                return;
            }

            try
            {
                // The stored entries are fetched before any UI work, so the dispatcher step below
                // only copies lists.
                var entries = await _contextManager.GetEntriesAsync();
                
                // First, load architecture artifacts from task if they exist
                var currentTask = _taskManager.CurrentTask;
                var artifactEntries = new List<ContextEntryViewModel>();
                
                // Architecture documents are shown only for the current task, and only those whose
                // files exist.
                if (currentTask != null && currentTask.ArchitectureArtifacts != null && currentTask.ArchitectureArtifacts.Count > 0)
                {
                    // Use a HashSet to prevent loading duplicate artifacts (case-insensitive, handle relative/absolute paths)
                    var addedArtifacts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    
                    foreach (var artifactPath in currentTask.ArchitectureArtifacts)
                    {
                        try
                        {
                            // Normalize path for deduplication (remove ./ or .\ prefix)
                            var normalizedPath = artifactPath.Replace('/', '\\').TrimStart('.', '\\');
                            
                            // The key replaces "/" with "\" and trims leading dots and
                            // backslashes, compared ignoring case. For example, "./docs/Arch.md"
                            // and "docs\arch.md" both become "docs\arch.md", so the second is
                            // skipped. A name such as ".syvanix\x.md" becomes "syvanix\x.md" as a
                            // key only.
                            if (!addedArtifacts.Add(normalizedPath))
                            {
                                Serilog.Log.Information("Skipping duplicate architecture artifact: {Path}", artifactPath);
                                continue;
                            }
                            
                            // Relative paths are resolved against the working folder; the original
                            // string is kept in the entry for display.
                            var fullPath = Path.IsPathRooted(artifactPath) 
                                ? artifactPath 
                                : Path.Combine(WorkingDirectory, artifactPath);
                                
                            if (File.Exists(fullPath))
                            {
                                var fileName = Path.GetFileName(artifactPath);
                                // The preview is the first 500 characters followed by "...", which
                                // is appended even when the file is shorter.
                                var content = await File.ReadAllTextAsync(fullPath);
                                
                                // Create a synthetic context entry for the architecture document
                                var artifactEntry = new Syvanix.ContextEntry
                                {
                                    Id = $"artifact_{Guid.NewGuid()}",
                                    Content = $"📐 Architecture Document: {fileName}\n\nPath: {artifactPath}\n\n{content.Substring(0, Math.Min(500, content.Length))}...",
                                    Category = Syvanix.ContextCategory.Specification,
                                    Tags = new List<string> { "architecture", "design", fileName },
                                    Importance = 10,
                                    CreatedAt = File.GetCreationTimeUtc(fullPath),
                                    IsResolved = false,
                                    Metadata = new Dictionary<string, string>
                                    {
                                        ["Type"] = "ArchitectureArtifact",
                                        ["FilePath"] = artifactPath,
                                        ["FileName"] = fileName
                                    }
                                };
                                
                                // Each load gives the entry a new GUID-based id and importance 10,
                                // so artifact ids differ from one load to the next.
                                artifactEntries.Add(new ContextEntryViewModel(artifactEntry));
                            }
                        }
                        catch (Exception ex)
                        {
                            // One unreadable document is skipped without stopping the others.
                            Serilog.Log.Warning(ex, "Failed to load architecture artifact for context panel: {Path}", artifactPath);
                        }
                    }
                }
                
                // Clear and reload all items in a SINGLE dispatch to avoid intermediate empty states.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The clear and all adds happen in one dispatcher call, so the view never
                    // shows the panel half-filled between them.
                    ContextEntries.Clear();

                    // Add artifact entries first (appear at top)
                    foreach (var artifactEntry in artifactEntries)
                        ContextEntries.Add(artifactEntry);

                    // Then add regular context entries
                    foreach (var entry in entries)
                        ContextEntries.Add(new ContextEntryViewModel(entry));
                });

                // --- Research notes inline entry ---
                // Inserted at index 0 so it appears above the architecture artifacts.
                ContextEntryViewModel researchEntryViewModel = null;
                // The research notes entry is built only when there is a current task and its
                // notes file exists.
                if (currentTask != null)
                {
                    // The notes file path depends only on the task id; the same helper gives
                    // LoadResearchNotesAsync its path.
                    var fullPath = ResearchNoteHelper.GetNotesFilePath(currentTask.Id);
                    var notesFileName = Path.GetFileName(fullPath);
                    if (File.Exists(fullPath))
                    {
                        try
                        {
                            var json = await File.ReadAllTextAsync(fullPath);
                            // Invalid JSON throws and is logged, leaving no research entry. A null
                            // result counts as 0 findings.
                            var notes = System.Text.Json.JsonSerializer.Deserialize<List<Syvanix.ResearchNote>>(json);
                            var noteCount = notes?.Count ?? 0;

                            var researchEntry = new Syvanix.ContextEntry
                            {
                                Id = $"research_{currentTask.Id}",
                                Content = $"🔬 Research Notes: {notesFileName}\n\nPath: {notesFileName}\n\n{noteCount} finding(s) recorded during research phase.",
                                Category = Syvanix.ContextCategory.Specification,
                                Tags = new List<string> { "research", "notes", notesFileName },
                                Importance = 9,
                                CreatedAt = File.GetCreationTimeUtc(fullPath),
                                IsResolved = false,
                                Metadata = new Dictionary<string, string>
                                {
                                    ["Type"] = "ResearchNotes",
                                    ["FilePath"] = notesFileName,
                                    ["FileName"] = notesFileName,
                                    ["NoteCount"] = noteCount.ToString()
                                }
                            };
                            researchEntryViewModel = new ContextEntryViewModel(researchEntry);
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Warning(ex, "Failed to load research notes for context panel: {Path}", fullPath);
                        }
                    }
                }

                // Insert research notes at index 0 so it appears above architecture artifacts
                if (researchEntryViewModel != null)
                {
                    // A second dispatcher call puts the research entry at index 0, so for a moment
                    // the panel shows the list without it.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                        ContextEntries.Insert(0, researchEntryViewModel));
                }
            }
            finally
            {
                // Released only by a caller that acquired it; a skipped call returned before the
                // try block.
                _contextLoadLock.Release();
            }
        }

        /// <summary>
        /// Rebuilds the tool list from the registry. It must run on the UI thread, since it changes
        /// a bound collection directly.
        /// </summary>
        private void LoadAvailableTools()
        {
            AvailableTools.Clear();
            foreach (var tool in _toolRegistry.Tools)
            {
                AvailableTools.Add(new ToolViewModel(tool));
            }
        }

        /// <summary>
        /// Loads the full history file with no cap.
        /// </summary>
        private void LoadInputHistory()
        {
            InputHistory.Clear();
            // Inserting each entry at index 0 reverses the order; for example, file entries a, b,
            // c are shown as c, b, a.
            foreach (var entry in _inputHistoryManager.LoadHistory())
            {
                InputHistory.Insert(0, entry);
            }
        }

        // Safe to call from background threads; always marshals back to UI thread.
        private void LoadTaskList()
        {
            // Off the UI thread, the call re-queues itself and returns, so the list is refreshed
            // later, not by the time the call returns.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher
                    .BeginInvoke(new Action(LoadTaskList));
                return;
            }

            TaskList.Clear();
            // Newest task first; a fresh wrapper is created for each task on every reload.
            foreach (var task in _taskManager.Tasks.OrderByDescending(t => t.CreatedAt))
            {
                TaskList.Add(new TaskEntryViewModel(task));
            }
            OnPropertyChanged(nameof(TaskList));
        }

        /// <summary>
        /// Re-reads the current task into a new wrapper and notifies the view, then starts
        /// background reloads of the context panel and research notes. Off the UI thread, it
        /// re-queues itself the same way LoadTaskList does.
        /// </summary>
        private void UpdateCurrentTask()
        {
            // Marshal to UI thread before touching UI-bound state — TasksChanged fires
            // from background threads.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdateCurrentTask));
                return;
            }

            // Null clears the current task view.
            var currentTask = _taskManager.CurrentTask;
            if (currentTask != null)
            {
                CurrentTask = new TaskEntryViewModel(currentTask);
            }
            else
            {
                CurrentTask = null;
            }
            // Each call starts two background reloads. A context reload that overlaps a running
            // one is skipped by the semaphore, while research note reloads can overlap, each
            // swapping in its own watcher.
            OnPropertyChanged(nameof(CurrentTask));

            // Reload context entries whenever the current task changes so architecture artifacts
            // that arrive later are included. Fire-and-forget — self-updates the collection via Application.Current.Dispatcher.InvokeAsync.
            _ = Task.Run(async () => { try { await LoadContextEntriesAsync(); } catch (Exception ex) { Serilog.Log.Error(ex, "Error loading context entries"); } });
            // Also reload research notes in case the previous research task's notes were swapped out
            _ = Task.Run(async () => { try { await LoadResearchNotesAsync(); } catch (Exception ex) { Serilog.Log.Error(ex, "Error loading research notes"); } });
        }

        /// <summary>
        /// Watches and loads the research notes file of the current task, or of "default" when
        /// there is none. Each call creates a new watcher, retires the previous one, loads the
        /// notes, and rebuilds ResearchNotes on the dispatcher. A change event from the watcher
        /// calls this method again, so each reload also replaces the watcher that fired.
        /// </summary>
        private async Task LoadResearchNotesAsync()
        {
            try
            {
                // The "default" key gives a shared notes file when no task is current.
                var taskId = _taskManager.CurrentTask?.Id ?? "default";
                var notesPath = ResearchNoteHelper.GetNotesFilePath(taskId);

                var dir = Path.GetDirectoryName(notesPath) ?? ".";
                var fileName = Path.GetFileName(notesPath);
                // The folder must exist before FileSystemWatcher can be created on it.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // The filter is the exact file name, and creation is also watched, so a notes file
                // that does not exist yet is picked up when it is first written.
                var watcher = new FileSystemWatcher(dir, fileName)
                {
                    EnableRaisingEvents = true,
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName
                };
                watcher.Changed += OnResearchNotesChanged;
                watcher.Created += OnResearchNotesCreated;
                // Clean up previous watcher: swapped in one step, so loads running at once each dispose the one they replace
                Interlocked.Exchange(ref _researchNotesWatcher, watcher)?.Dispose();

                // Loaded after the watcher is in place, so a write during the load still raises an
                // event.
                var notes = await ResearchNoteHelper.LoadNotesAsync(notesPath);
                // The collection is cleared and refilled in one dispatcher call; with no
                // Application, the update is skipped.
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    ResearchNotes.Clear();
                    foreach (var note in notes)
                        ResearchNotes.Add(new ResearchNoteViewModel(note));
                    OnPropertyChanged(nameof(ResearchNotes));
                });
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "LoadResearchNotesAsync: failed to load notes");
            }
        }

        /// <summary>
        /// A single save can raise several Changed events; each one waits 200 ms and then reloads,
        /// so one save can cause more than one reload.
        /// </summary>
        private async void OnResearchNotesChanged(object sender, FileSystemEventArgs e)
        {
            // Debounce: small delay for file to finish writing
            await Task.Delay(200);
            await LoadResearchNotesAsync();
        }

        /// <summary>
        /// A newly created file is reloaded at once, with no delay.
        /// </summary>
        private async void OnResearchNotesCreated(object sender, FileSystemEventArgs e)
        {
            await LoadResearchNotesAsync();
        }
        /// <summary>
        /// Adds one System message listing "## name" and the description of each tool. It is added
        /// directly, so the summary manager does not record it.
        /// </summary>
        private void ViewToolsDocumentation()
        {
            var docs = string.Join("\n\n", AvailableTools.Select(t => $"## {t.Name}\n{t.Description}"));
            ChatMessages.Add(new ChatMessage(ChatMessageType.System, $"Available Tools:\n\n{docs}", DateTime.Now));
        }

        /// <summary>
        /// The tool's parameters are written as indented JSON inside a json code fence.
        /// </summary>
        private void ShowToolInfo(object parameter)
        {
            if (parameter is ToolViewModel tool)
            {
                var info = $"## {tool.Name}\n\n**Description:** {tool.Description}\n\n" +
                          $"**Parameters:**\n```json\n{System.Text.Json.JsonSerializer.Serialize(tool.Parameters, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })}\n```";
                ChatMessages.Add(new ChatMessage(ChatMessageType.System, info, DateTime.Now));
            }
        }

        /// <summary>
        /// Modal and owned by the main window; it returns when the dialog closes.
        /// </summary>
        private void ShowAbout()
        {
            var aboutDialog = new AboutDialog();
            aboutDialog.Owner = Application.Current.MainWindow;
            aboutDialog.ShowDialog();
        }

        /// <summary>
        /// Only displays this text in a message box; nothing here binds the keys.
        /// </summary>
        private void ShowShortcuts()
        {
            var shortcuts = @"
Keyboard Shortcuts:
----------------------------
Ctrl+Enter    Send message
Ctrl+N        New task
Ctrl+F        Find in chat
F11           Toggle full screen
Esc           Clear input / Close dialog
Arrow Up/Down Navigate input history";
            MessageBox.Show(shortcuts, "Keyboard Shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Only raises the event; this class keeps no full-screen state.
        /// </summary>
        private void ToggleFullScreen()
        {
            RequestToggleFullScreen?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks first. Only the displayed chat is cleared; what the summary manager already
        /// recorded is left as it was.
        /// </summary>
        private void ClearChat()
        {
            var result = MessageBox.Show("Are you sure you want to clear all chat messages?",
                "Clear Chat", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                ChatMessages.Clear();
                AddSystemMessage("Chat cleared.");
            }
        }

        /// <summary>
        /// Each message becomes "[Type] yyyy-MM-dd HH:mm:ss" on one line and its content below,
        /// with messages separated by blank lines. A clipboard failure, which can happen when
        /// another program holds the clipboard, is logged and shown in a message box.
        /// </summary>
        private void CopyChat()
        {
            try
            {
                // The text is built from the collection as it stands on this thread.
                var chatText = string.Join("\n\n", ChatMessages.Select(m => $"[{m.Type}] {m.Timestamp:yyyy-MM-dd HH:mm:ss}\n{m.Content}"));
                Clipboard.SetText(chatText);
                AddSystemMessage("Chat messages copied to clipboard.");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to copy chat to clipboard");
                MessageBox.Show("Failed to copy chat to clipboard.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The dialog creates the task itself through the managers it receives; a true result only
        /// refreshes the views and posts the title.
        /// </summary>
        private void ShowNewTaskDialog()
        {
            var dialog = new NewTaskDialog(_taskManager, _modeManager);
            var result = dialog.ShowDialog();

            if (result == true)
            {
                // Refresh the task list to show the newly created task
                LoadTaskList();

                // Update the current task display
                UpdateCurrentTask();

                AddSystemMessage($"New task created: {dialog.TaskTitle}");
            }
        }

        /// <summary>
        /// The dialog writes to the context manager itself; on success the panel is reloaded,
        /// waiting for no other load.
        /// </summary>
        private async Task ShowAddContextDialogAsync()
        {
            var dialog = new AddContextDialog(_contextManager);
            var result = dialog.ShowDialog();

            if (result == true)
            {
                await LoadContextEntriesAsync();
                AddSystemMessage("Context entry added.");
            }
        }

        /// <summary>
        /// Asks before deleting; the entry is removed by id from the context manager.
        /// </summary>
        private async Task DeleteContextAsync()
        {
            if (SelectedContextEntry == null)
                return;

            var result = MessageBox.Show(
                $"Delete context entry '{SelectedContextEntry.Title}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The following reload can be skipped if another load is running, and that running
                // load may already have read the entry before it was deleted.
                await _contextManager.DeleteContextAsync(SelectedContextEntry.Id);
                await LoadContextEntriesAsync();
                AddSystemMessage("Context entry deleted.");
            }
        }

        /// <summary>
        /// Marks the selected entry resolved without asking, then reloads the panel.
        /// </summary>
        private async Task MarkContextResolvedAsync()
        {
            if (SelectedContextEntry == null)
                return;

            await _contextManager.MarkAsResolvedAsync(SelectedContextEntry.Id);
            await LoadContextEntriesAsync();
            AddSystemMessage("Context entry marked as resolved.");
        }

        /// <summary>
        /// The summary text is shown as a System message. The status returns to "Ready" whether or
        /// not it succeeded.
        /// </summary>
        private async Task GenerateSummaryAsync()
        {
            StatusMessage = "Generating conversation summary...";

            try
            {
                var summary = await _conversationSummaryManager.GenerateConversationSummaryAsync();
                AddSystemMessage(summary);

                // Reload context entries to show any changes
                await LoadContextEntriesAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to generate conversation summary");
                AddErrorMessage($"Failed to generate summary: {ex.Message}");
            }
            finally
            {
                StatusMessage = "Ready";
            }
        }

        /// <summary>
        /// Works like GenerateSummaryAsync, but uses the task progress report.
        /// </summary>
        private async Task GenerateTaskProgressAsync()
        {
            StatusMessage = "Generating task progress report...";

            try
            {
                var progress = await _conversationSummaryManager.GenerateTaskProgressAsync();
                AddSystemMessage(progress);

                // Reload context entries to reflect task progress changes
                await LoadContextEntriesAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to generate task progress report");
                AddErrorMessage($"Failed to generate task progress: {ex.Message}");
            }
            finally
            {
                StatusMessage = "Ready";
            }
        }

        /// <summary>
        /// Notify the UI that mode-related properties have changed.
        /// This should be called whenever a mode is switched so that the AI Mode dropdown
        /// shows the correct selection.
        /// </summary>
        private void NotifyModePropertiesChanged()
        {
            // These properties are computed from the mode manager and raise nothing by themselves,
            // so each one must be listed here. A new Is*Mode property that is missing from this
            // list will not refresh.
            OnPropertyChanged(nameof(CurrentMode));
            OnPropertyChanged(nameof(CurrentModeDisplayName));
            OnPropertyChanged(nameof(IsCodeMode));
            OnPropertyChanged(nameof(IsArchitectMode));
            OnPropertyChanged(nameof(IsAskMode));
            OnPropertyChanged(nameof(IsDebugMode));
            OnPropertyChanged(nameof(IsOrchestratorMode));
            OnPropertyChanged(nameof(IsReviewMode));
            OnPropertyChanged(nameof(IsGeneralAssistantMode));
            OnPropertyChanged(nameof(IsWorkMode));
            OnPropertyChanged(nameof(IsResearchMode));
        }

        /// <summary>
        /// The mode manager's reply text is shown in the chat, then the mode flags, the system
        /// prompt and the context panel are refreshed. On failure, the status stays at "Switching
        /// to ... mode...".
        /// </summary>
        private async Task SetModeAsync(string mode)
        {
            try
            {
                StatusMessage = $"Switching to {mode} mode...";
                // The text the mode manager returns becomes the chat message.
                var result = await _modeManager.SwitchModeAsync(mode);
                AddSystemMessage(result);

                // Update UI properties
                NotifyModePropertiesChanged();

                // Update system prompt to reflect new mode
                _llmProvider.UpdateSystemPrompt();

                // Reload context to show mode-filtered items
                await LoadContextEntriesAsync();

                StatusMessage = "Ready";
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error switching mode");
                AddErrorMessage($"Failed to switch mode: {ex.Message}");
            }
        }


        /// <summary>
        /// Rebuilds the tool list from the registry after the registry reloads, and raises
        /// ToolsCount by hand because it is computed.
        /// </summary>
        private void ReloadTools()
        {
            try
            {
                StatusMessage = "Reloading tools...";
                // Only the registry reloads here; the workspace tool merge and the task profile
                // filter from startup are not repeated in this method.
                _toolRegistry.ReloadTools();
                LoadAvailableTools();
                OnPropertyChanged(nameof(ToolsCount));
                AddSystemMessage("Tools reloaded successfully.");
                StatusMessage = $"Ready - {ToolsCount} tools loaded";
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error reloading tools");
                AddErrorMessage($"Failed to reload tools: {ex.Message}");
            }
        }

        /// <summary>
        /// Each of the five categories gets a label and an icon; CategorizeFile maps every file to
        /// one of them.
        /// </summary>
        private void InitializeAssetCategories()
        {
            AssetCategories.Add(new AssetCategoryViewModel(AssetCategory.Documentation, "Documentation", "📄"));
            AssetCategories.Add(new AssetCategoryViewModel(AssetCategory.SourceCode, "Source Code", "💻"));
            AssetCategories.Add(new AssetCategoryViewModel(AssetCategory.Configuration, "Configuration", "⚙️"));
            AssetCategories.Add(new AssetCategoryViewModel(AssetCategory.Data, "Data", "📊"));
            AssetCategories.Add(new AssetCategoryViewModel(AssetCategory.Other, "Other", "📁"));
        }

        /// <summary>
        /// Clears every category and rescans the working folder synchronously. The folders named
        /// here are skipped at any depth (ignoring case), as are hidden folders and files. Errors
        /// in the whole scan are reported to the chat; errors for one folder or file are only
        /// logged.
        /// </summary>
        private void LoadAssets()
        {
            try
            {
                // Reset so that the progress reports count from zero on each scan.
                _scannedFileCount = 0;
                // Clear existing assets
                foreach (var category in AssetCategories)
                {
                    category.Assets.Clear();
                }

                // Scan working directory
                var excludedDirs = new[] { ".syvanix", "bin", "obj", "node_modules", ".git", ".vs", "packages", "Debug", "Release" };
                // A missing working folder leaves all categories empty without an error.
                if (Directory.Exists(_workingDirectory))
                {
                    ScanDirectory(_workingDirectory, excludedDirs);
                }

                // Notify property change
                OnPropertyChanged(nameof(AssetCategories));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error loading assets");
                AddErrorMessage($"Error loading assets: {ex.Message}");
            }
        }

        /// <summary>
        /// Recursive, depth first: the files of a folder come before its subfolders. A folder that
        /// fails to list, for example because access is denied, is logged and its whole subtree is
        /// skipped.
        /// </summary>
        private void ScanDirectory(string directory, string[] excludedDirs)
        {
            try
            {
                var files = Directory.GetFiles(directory);
                foreach (var file in files)
                {
                    _scannedFileCount++;
                    // Reports at each 50th file (50, 100, 150, ...) and pumps UI messages, so a
                    // splash screen stays responsive.
                    if (_scannedFileCount % 50 == 0)
                    {
                        StatusCallback?.Invoke($"Scanning project files ({_scannedFileCount})...");
                        ModelDownloader.PumpUIMessages?.Invoke();
                    }
                    try
                    {
                        var fileName = Path.GetFileName(file);
                        // Hidden means the name starts with a dot; file attributes are not
                        // checked.
                        if (fileName.StartsWith(".")) continue; // Skip hidden files

                        var fileInfo = new FileInfo(file);
                        var category = CategorizeFile(file);

                        var categoryViewModel = AssetCategories.FirstOrDefault(c => c.Category == category);
                        // The duplicate check compares exact path strings within the category.
                        if (categoryViewModel != null && categoryViewModel.Assets.FirstOrDefault(a => a.FilePath == file) == null)
                        {
                            var assetViewModel = new AssetViewModel(
                                file,
                                category,
                                fileInfo.CreationTime,
                                fileInfo.Length,
                                _taskManager.CurrentTask?.Id,
                                CurrentMode
                            );

                            categoryViewModel.Assets.Add(assetViewModel);
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "Error processing file: {File}", file);
                    }
                }

                var subDirs = Directory.GetDirectories(directory);
                foreach (var subDir in subDirs)
                {
                    var dirName = Path.GetFileName(subDir);
                    // A subfolder is entered only if its name matches none of the excluded names
                    // (ignoring case) and does not start with a dot.
                    if (!excludedDirs.Any(excluded => dirName.Equals(excluded, StringComparison.OrdinalIgnoreCase)) &&
                        !dirName.StartsWith("."))
                    {
                        ScanDirectory(subDir, excludedDirs);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch covers the file and folder listing; single files have their own catch
                // above.
                Serilog.Log.Warning(ex, "Error scanning directory: {Directory}", directory);
            }
        }

        /// <summary>
        /// Maps a file to a category by its lower-cased extension. For example, "README.MD" gives
        /// Documentation, "app.json" gives Configuration, and a file with no extension gives Other.
        /// </summary>
        private AssetCategory CategorizeFile(string filePath)
        {
            var extension = Path.GetExtension(filePath).ToLowerInvariant();

            // Checks run in order and the first match wins; no extension appears in two lists.
            if (extension == ".md" || extension == ".txt" || extension == ".pdf" || extension == ".doc" || extension == ".docx")
                return AssetCategory.Documentation;

            if (extension == ".cs" || extension == ".xaml" || extension == ".js" || extension == ".ts" ||
                extension == ".py" || extension == ".java" || extension == ".cpp" || extension == ".h" ||
                extension == ".c" || extension == ".go" || extension == ".rs" || extension == ".html" ||
                extension == ".css" || extension == ".scss")
                return AssetCategory.SourceCode;

            if (extension == ".json" || extension == ".xml" || extension == ".yaml" || extension == ".yml" ||
                extension == ".config" || extension == ".ini" || extension == ".toml")
                return AssetCategory.Configuration;

            if (extension == ".csv" || extension == ".sql" || extension == ".db" || extension == ".sqlite")
                return AssetCategory.Data;

            // Anything not listed, including images and binaries, falls into Other.
            return AssetCategory.Other;
        }

        /// <summary>
        /// Runs on the tool's thread after write_file, create_file or edit_file. It resolves the
        /// target path, raises FileChanged with the file's full current text, and adds the file to
        /// its asset category on the dispatcher if it is not there yet. edit_file is reported as
        /// Modified; the other two are reported as Created, even when they overwrite a file.
        /// </summary>
        private void TrackFileCreation(ToolActivityEvent toolEvent)
        {
            try
            {
                // Reads the path from the event's own ArgumentsJson only; no fallback to Details
                // here.
                var filePath = TryGetToolTarget(toolEvent.ToolName, toolEvent.ArgumentsJson);
                if (string.IsNullOrWhiteSpace(filePath)) return;

                // Resolve full path if relative
                if (!Path.IsPathRooted(filePath))
                {
                    // Relative targets are resolved against the working folder; for example,
                    // "src/a.cs" becomes the full path under it.
                    filePath = Path.GetFullPath(Path.Combine(_workingDirectory, filePath));
                }

                // Only track actual files (verify it exists)
                if (!File.Exists(filePath)) return;

                // Show the file as the tool left it in the code editor
                FileChanged?.Invoke(this, new FileChangeEvent(filePath,
                    toolEvent.ToolName == "edit_file" ? FileChangeDisplayType.Modified : FileChangeDisplayType.Created,
                    File.ReadAllText(filePath), DateTime.Now));

                // The file is read and measured on the tool's thread; the queued action below only
                // builds the view model.
                var fileInfo = new FileInfo(filePath);
                var category = CategorizeFile(filePath);

                // Find the appropriate category
                var categoryViewModel = AssetCategories.FirstOrDefault(c => c.Category == category);
                
                // The duplicate check runs here on the tool's thread, while the add happens later
                // on the dispatcher.
                if (categoryViewModel != null)
                {
                    // Check for duplicates to avoid spamming
                    if (categoryViewModel.Assets.FirstOrDefault(a => a.FilePath == filePath) == null)
                    {
                        // Queued so the bound Assets collection is changed on the UI thread.
                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var assetViewModel = new AssetViewModel(
                                filePath,
                                category,
                                fileInfo.CreationTime,
                                fileInfo.Length,
                                _taskManager.CurrentTask?.Id,
                                CurrentMode
                            );

                            categoryViewModel.Assets.Add(assetViewModel);
                            OnPropertyChanged(nameof(AssetCategories));
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error tracking file creation");
            }
        }

        /// <summary>
        /// Raised from whatever thread calls OnPropertyChanged; several setters run on background
        /// threads.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the property name when the caller passes none.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Initializes LMKit provider with profile from configuration.
        /// First checks if a profile's model path exists, then prompts for selection if not found.
        /// </summary>
        private ILLMProvider TryInitializeLMKitProvider(
            IConfiguration configuration,
            string preferredProfileName,
            string workingDirectory,
            string codingInstructionsPath,
            string workingMemoryPath,
            out string? actualModelPath)
        {
            // Returns an LMKitProvider, or an OllamaProvider when the user picks an Ollama profile
            // in the model selection dialog. It reads ModelPath, DownloadUrl and ModelName (store
            // first, then appsettings), derives a default path when ModelPath is blank, and tries
            // to find the file. If the file is missing, it asks the user to choose, and may
            // confirm a download. It then resolves or downloads the model while pumping the UI,
            // saves a moved path, and collects tool-call patterns. Cancelling throws
            // OperationCanceledException; a failed resolve throws InvalidOperationException.
            actualModelPath = null;

            // Read profile configuration.
            // Fallback chain: ModelPath → derived path .syvanix/Models/{ModelName};
            // throws InvalidOperationException if ModelName is missing too.
            string lmkitModelPath;
            string downloadUrl;
            string providerModel;
            // The same store-then-appsettings lookup as the constructor; profileJson stays null on
            // the appsettings path and selects the ModelUrl source below.
            if (UserProfileManager.TryGetProfile(preferredProfileName, out var profileJson) && profileJson != null)
            {
                lmkitModelPath = profileJson["ModelPath"]?.GetValue<string>()!;
                downloadUrl = profileJson["DownloadUrl"]?.GetValue<string>()!;
                providerModel = profileJson["ModelName"]?.GetValue<string>()!;
                Serilog.Log.Information("TryInitializeLMKitProvider: Loaded profile '{ProfileName}' from user profiles storage", preferredProfileName);
            }
            else
            {
                // Fallback to appsettings.json if not found in storage (for backward compatibility or defaults)
                var profileSection = configuration.GetSection($"Profiles:{preferredProfileName}");
                lmkitModelPath = profileSection["ModelPath"]!;
                downloadUrl = profileSection["DownloadUrl"]!;
                providerModel = profileSection["ModelName"]!;
                Serilog.Log.Information("TryInitializeLMKitProvider: Loaded profile '{ProfileName}' from appsettings.json", preferredProfileName);
            }

            // A blank ModelPath falls back to a relative .syvanix/Models/{ModelName} path. For
            // example, ModelName "m.gguf" gives ".syvanix/Models/m.gguf", which CheckModelExists
            // then finds under the working folder.
            if (string.IsNullOrWhiteSpace(lmkitModelPath))
            {
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    if (profileJson != null)
                    {
                        downloadUrl = profileJson["ModelUrl"]?.GetValue<string>()!;
                    }
                    else
                    {
                        var profileSection = configuration.GetSection($"Profiles:{preferredProfileName}");
                        downloadUrl = profileSection["ModelUrl"]!;
                    }
                }
                // DownloadUrl falls back to ModelUrl only on this branch, when ModelPath is blank.
                if (!string.IsNullOrWhiteSpace(providerModel))
                {
                    lmkitModelPath = Path.Combine(".syvanix", "Models", providerModel);
                    Serilog.Log.Information("TryInitializeLMKitProvider: ModelPath was empty, using default: {DefaultPath}", lmkitModelPath);
                }
                else
                {
                    // Without ModelPath or ModelName, no path can be derived, so startup stops
                    // here.
                    throw new InvalidOperationException($"Profile '{preferredProfileName}' is missing both ModelPath and ModelName configuration.");
                }
            }

            // Check if model actually exists (try original path, then workspace-relative path)
            if (!CheckModelExists(lmkitModelPath, workingDirectory, out string? adjustedPath))
            {
                // Model doesn't exist - show selection dialog
                Serilog.Log.Information("Model not found at {ModelPath}, showing selection dialog", lmkitModelPath);

                // Clear the splash screen before showing the dialog — the dialog becomes the
                // primary window and the splash is no longer needed at this stage.
                RequestClearSplashCallback?.Invoke();

                // The dialog is offered the profile's path so it can pre-select a matching entry;
                // the splash is cleared first because the dialog becomes the visible window.
                var selectionDialog = new DralaLio.UI.Dialogs.ModelSelectionDialog(
                    lmkitModelPath,  // Pass the profile's default path for pre-selection
                    configuration,
                    workingDirectory);

                // If cancelled, stop initialization
                var result = selectionDialog.ShowDialog();
                // A closed dialog and an empty selection both count as a cancel.
                if (result != true || selectionDialog.SelectedModel == null)
                {
                    throw new OperationCanceledException("User cancelled model selection");
                }

                var selectedModel = selectionDialog.SelectedModel;

                // Use the selected profile's configuration
                Serilog.Log.Information("User selected profile: {ProfileName} ({ProviderType})",
                    selectedModel.ProfileName,
                    selectedModel.ProviderType);

                // Handle Ollama profiles separately
                if (selectedModel.ProviderType == "Ollama")
                {
                    // For Ollama, create OllamaProvider with the selected profile configuration
                    var ollamaSection = configuration.GetSection($"Profiles:{selectedModel.ProfileName}");
                    // An Ollama profile chosen here reads its settings from appsettings only, not
                    // from the user profile store; a missing endpoint falls back to the same local
                    // default as the constructor.
                    var ollamaEndpoint = ollamaSection["Endpoint"] ?? "http://localhost:11434";
                    var ollamaModel = ollamaSection["ModelName"] ?? selectedModel.ModelName;
                    var supportsNativeToolCalling = bool.TryParse(ollamaSection["SupportsNativeToolCalling"], out var supportsToolCall) ? supportsToolCall : true;

                    Serilog.Log.Information("Switching to Ollama provider: {Endpoint}, Model: {Model}",
                        ollamaEndpoint, ollamaModel);

                    // Create and initialize Ollama provider
                    var ollamaProvider = new OllamaProvider(
                        endpoint: ollamaEndpoint,
                        model: ollamaModel,
                        toolRegistry: _toolRegistry,
                        workingDirectory: workingDirectory,
                        codingInstructionsPath: codingInstructionsPath,
                        workingMemoryPath: workingMemoryPath,
                        modeManager: _modeManager,
                        contextManager: _contextManager,
                        taskProfileManager: _taskProfileManager,
                        taskManager: _taskManager,
                        followUpManager: _followUpManager,
                        historyManager: _historyManager,
                        selfImprovementManager: null, // OllamaProvider will create its own
                        supportsNativeToolCalling: supportsNativeToolCalling);

                    // The same blocking wait with a progress dialog that the constructor's Ollama
                    // branch uses.
                    WaitForOllamaInitializationWithProgress(ollamaProvider);

                    // The returned "path" is the Ollama model name; the constructor shows it as
                    // ModelName.
                    actualModelPath = ollamaModel;  // Use Ollama model instead of file path
                    return ollamaProvider;
                }
                else
                {
                    // For LMKit, use the selected model path
                    lmkitModelPath = selectedModel.ModelPath;
                    // From here on the selected profile replaces the original one; its name also
                    // picks the tool-call patterns and the profile that UpdateProfileModelPath
                    // changes.
                    downloadUrl = selectedModel.DownloadUrl;
                    providerModel = selectedModel.ModelName;
                    preferredProfileName = selectedModel.ProfileName;

                    // After user selection, check if the model file exists
                    if (!CheckModelExists(lmkitModelPath, workingDirectory, out var selectedModelPath) && !string.IsNullOrWhiteSpace(downloadUrl))
                    {
                        // The download prompt appears only when the chosen model is not found and
                        // a URL exists; without a URL, resolving is left to the model downloader
                        // without asking.
                        var downloadResult = MessageBox.Show(
                            $"The selected model needs to be downloaded.\n\n" +
                            $"Model: {providerModel}\n" +
                            $"Profile: {preferredProfileName}\n\n" +
                            $"Do you want to download it now?",
                            "Confirm Download",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (downloadResult != MessageBoxResult.Yes)
                        {
                            throw new OperationCanceledException("User cancelled model download");
                        }
                    }
                    // The found path replaces the configured one only when the file was found.
                    lmkitModelPath = selectedModelPath ?? lmkitModelPath;
                } // end else (LMKit)
            }
            else if (adjustedPath != null)
            {
                // A file found under a different path (for example, under the working folder)
                // replaces the configured path.
                lmkitModelPath = adjustedPath;
            }

            // Check if model exists or needs download
            // Store models in .syvanix/Models folder so they persist across upgrades
            var modelDownloader = new ModelDownloader(Path.Combine(workingDirectory, ".syvanix", "Models"));
            // The downloader works in the working folder's .syvanix/Models, whatever the
            // configured path is.
            try
            {
                // Re-show the splash screen so the download progress is visible while the window is hidden.
                RequestShowSplashCallback?.Invoke();

                // Task.Run keeps the download off the UI thread, so its continuations do not need
                // the dispatcher, which is busy in the nested frame below.
                var getModelTask = Task.Run(async () => await modelDownloader.GetModelPathAsync(
                    lmkitModelPath,
                    downloadUrl,
                    providerModel));
                // Keeps the dispatcher pumping until the resolve finishes, then returns its path
                // or rethrows its exception.
                var resolvedModelPath = WaitForTaskWithPumping(getModelTask);

                // If model is downloaded to a different location, update the profile configuration
                if (resolvedModelPath != lmkitModelPath)
                {
                    // A path that changed (for example, after a fresh download) is saved, so the
                    // next start finds the model directly.
                    Serilog.Log.Information("Model downloaded to: {DownloadedPath}. Updating profile '{ProfileName}' configuration.",
                        resolvedModelPath, preferredProfileName);

                    // Persist the new model path so it is used next time
                    lmkitModelPath = resolvedModelPath;
                    UpdateProfileModelPath(preferredProfileName, lmkitModelPath);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to download or locate model");
                // Any failure, including a cancel inside the downloader, is rethrown as
                // InvalidOperationException with the original as inner exception.
                throw new InvalidOperationException($"Failed to initialize model: {ex.Message}", ex);
            }

            // Load profile-specific tool call patterns for optimal LLM performance using IConfiguration
            var profilePatterns = new List<ToolCallPattern>();
            // Profile patterns come only from appsettings Profiles:{name}:ToolCallPatterns.
            // Missing settings default to ToolNameGroup 1, ArgsGroup 2 and UsesJsonExtraction
            // true; for example, an entry with only Regex gets exactly those values.
            var patternsSection = configuration.GetSection($"Profiles:{preferredProfileName}").GetSection("ToolCallPatterns");

            foreach (var patternSection in patternsSection.GetChildren())
            {
                var pattern = new ToolCallPattern
                {
                    Name = patternSection["Name"] ?? "",
                    Description = patternSection["Description"] ?? "",
                    Regex = patternSection["Regex"] ?? "",
                    ToolNameGroup = int.TryParse(patternSection["ToolNameGroup"], out var tnGroup) ? tnGroup : 1,
                    UsesJsonExtraction = bool.TryParse(patternSection["UsesJsonExtraction"], out var jsonExt) ? jsonExt : true,
                    ArgsGroup = int.TryParse(patternSection["ArgsGroup"], out var argGroup) ? argGroup : 2
                };
                profilePatterns.Add(pattern);
            }

            // Load fallback patterns from shared configuration using IConfiguration
            var sharedPatterns = new List<ToolCallPattern>();
            // Shared fallback patterns are read the same way from
            // ToolCallPatterns:FallbackPatterns.
            var fallbackSection = configuration.GetSection("ToolCallPatterns:FallbackPatterns");

            foreach (var patternSection in fallbackSection.GetChildren())
            {
                var pattern = new ToolCallPattern
                {
                    Name = patternSection["Name"] ?? "",
                    Description = patternSection["Description"] ?? "",
                    Regex = patternSection["Regex"] ?? "",
                    ToolNameGroup = int.TryParse(patternSection["ToolNameGroup"], out var tnGroup) ? tnGroup : 1,
                    UsesJsonExtraction = bool.TryParse(patternSection["UsesJsonExtraction"], out var jsonExt) ? jsonExt : true,
                    ArgsGroup = int.TryParse(patternSection["ArgsGroup"], out var argGroup) ? argGroup : 2
                };
                sharedPatterns.Add(pattern);
            }

            // Combine profile-specific patterns with fallback patterns
            var allPatterns = new List<ToolCallPattern>();
            // The combined list puts the profile patterns ahead of the fallback patterns.
            allPatterns.AddRange(profilePatterns);
            allPatterns.AddRange(sharedPatterns);

            Serilog.Log.Information("Loaded {ProfileCount} profile-specific patterns and {FallbackCount} fallback patterns",
                profilePatterns.Count, sharedPatterns.Count);

            // Create LMKit provider with resolved model path and combined patterns
            var provider = new LMKitProvider(
                lmkitModelPath,
                _toolRegistry,
                workingDirectory,
                codingInstructionsPath,
                workingMemoryPath,
                _modeManager,
                _contextManager,
                _taskProfileManager,
                _taskManager,
                _followUpManager,
                _historyManager,
                onDownloadProgress: null,
                configuredPatterns: allPatterns);

            // The path reported back to the constructor is the one the provider was built with.
            actualModelPath = lmkitModelPath;

            Serilog.Log.Information("Successfully initialized LMKit with profile: {ProfileName}", preferredProfileName);
            return provider;
        }

        /// <summary>
        /// Checks whether a model file exists at the given path.
        /// On mismatch, attempts to locate the file inside the local workspace .syvanix/Models folder.
        /// </summary>
        private bool CheckModelExists(string modelPath, string workingDirectory, out string? adjustedPath)
        {
            // Tries, in order: the path as given; for a relative path, the path under the working
            // folder; for a rooted path, the part from ".syvanix" on, placed under the working
            // folder; and the bare file name in the working folder's .syvanix/Models. For example,
            // a rooted ".../other/.syvanix/Models/m.gguf" that is missing becomes "<working
            // folder>/.syvanix/Models/m.gguf". adjustedPath is set only when true is returned.
            adjustedPath = null;

            // Direct check
            if (File.Exists(modelPath))
            {
                adjustedPath = modelPath;
                return true;
            }

            // A relative path is also looked up under the working folder
            if (!Path.IsPathRooted(modelPath) && File.Exists(Path.Combine(workingDirectory, modelPath)))
            {
                // A relative path is tried only here and as given; the .syvanix and file name
                // steps apply only to rooted paths.
                adjustedPath = Path.Combine(workingDirectory, modelPath);
                return true;
            }

            // If ModelPath is invalid but looks like it contains a .syvanix component, it might be from a different system
            if (Path.IsPathRooted(modelPath))
            {
                // Find '.syvanix' index in the path
                var syvanixDirIndex = modelPath.IndexOf(".syvanix", StringComparison.OrdinalIgnoreCase);
                // Index 0 would mean the path starts with ".syvanix" and so is not rooted, which
                // cannot happen on this branch; any later index cuts the path there.
                if (syvanixDirIndex > 0)
                {
                    var relativePath = modelPath.Substring(syvanixDirIndex);
                    var localPath = Path.Combine(workingDirectory, relativePath);
                    if (File.Exists(localPath))
                    {
                        adjustedPath = localPath;
                        return true;
                    }
                }

                // Try matching the raw filename to the local .syvanix Models folder
                var fileName = Path.GetFileName(modelPath);
                // The file name step also covers rooted paths without a .syvanix part.
                if (!string.IsNullOrEmpty(fileName))
                {
                    var localModelsDir = Path.Combine(workingDirectory, ".syvanix", "Models");
                    if (Directory.Exists(localModelsDir))
                    {
                        var localMatch = Path.Combine(localModelsDir, fileName);
                        if (File.Exists(localMatch))
                        {
                            adjustedPath = localMatch;
                            return true;
                        }
                    }
                }
            }

            // Nothing matched; adjustedPath is still null.
            return false;
        }

        /// <summary>
        /// Updates the ModelPath in appsettings.json for the specified profile
        /// </summary>
        private void UpdateProfileModelPath(string profileName, string newPath)
        {
            // Writes a new ModelPath into the Profiles section of appsettings.json in the current
            // directory. Profiles that exist only in the user profile store are not found here and
            // only log a warning. Any failure is logged and not thrown.
            try
            {
                var configPath = Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json");
                if (!File.Exists(configPath))
                {
                    Serilog.Log.Warning("Could not find appsettings.json at {ConfigPath} to update ModelPath", configPath);
                    return;
                }

                // The same current-directory file that the constructor loaded; reloadOnChange
                // there picks up this write.
                var json = File.ReadAllText(configPath);
                var parseOptions = new System.Text.Json.JsonDocumentOptions
                {
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };

                // Comments are skipped and trailing commas allowed on read. The file is then
                // written from the parsed tree, so comments are not written back and the
                // indentation is reformatted.
                var rootNode = JsonNode.Parse(json, documentOptions: parseOptions);
                var profileNode = rootNode?["Profiles"]?[profileName] as JsonObject;

                if (profileNode != null)
                {
                    // Only ModelPath changes; the profile's other values stay as parsed.
                    profileNode["ModelPath"] = JsonValue.Create(newPath);
                    var writeOptions = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                    File.WriteAllText(configPath, rootNode!.ToJsonString(writeOptions));
                    Serilog.Log.Information("Persisted updated ModelPath for profile '{ProfileName}' to appsettings.json", profileName);
                }
                else
                {
                    Serilog.Log.Warning("Could not find profile section for '{ProfileName}' in appsettings.json", profileName);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to persist updated ModelPath to appsettings.json");
            }
        }

        /// <summary>
        /// Handles the <see cref="SelfImprovementManager.RecurringSolutionNeeded"/> event.
        /// 
        /// Triggered when a recurring problem threshold is reached. Dispatches to the UI thread and
        /// invokes the LLM provider's <see cref="OllamaProvider.SelfImprovementManager"/> to ask
        /// the LLM for a solution. Progress is communicated to the user via chat messages.
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="problem">The <see cref="LearnedProblem"/> instance indicating the detected recurring problem.</param>
        private void OnRecurringSolutionNeeded(object sender, LearnedProblem problem)
        {
            // Dispatch to UI thread
            Application.Current.Dispatcher.BeginInvoke(async () =>
            {
                // Runs on the dispatcher. The notice is always posted, but a solution is requested
                // only when the provider is an OllamaProvider. The async work is not awaited by
                // anyone, so its errors are caught here.
                try
                {
                    Serilog.Log.Information("Auto-triggering solution discovery for recurring problem {ProblemId}: {Type}",
                        problem.Id, problem.Type);

                    AddSystemMessage($"⚠️ Problem detected {problem.OccurrenceCount} times: {problem.Type}. Analyzing for solution...");

                    // Ask the LLM for a solution
                    if (_llmProvider is OllamaProvider ollamaProvider)
                    {
                        // The manager receives the problem id and the provider, which it uses to
                        // ask the LLM.
                        var success = await ollamaProvider.SelfImprovementManager.AskLLMForSolutionAsync(problem.Id, _llmProvider);

                        if (success)
                        {
                            AddSystemMessage($"✅ Solution discovered for recurring problem: {problem.Type}");
                            Serilog.Log.Information("Successfully discovered solution for problem {ProblemId}", problem.Id);
                        }
                        else
                        {
                            AddSystemMessage($"⚠️ Could not find automatic solution for: {problem.Type}");
                            Serilog.Log.Warning("Failed to discover solution for problem {ProblemId}", problem.Id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error in OnRecurringSolutionNeeded handler for problem {ProblemId}", problem.Id);
                }
            });
        }

        /// <summary>
        /// Waits for a task to complete while pumping the WPF dispatcher so the UI stays responsive.
        /// When called on the UI thread, sits inside a nested DispatcherFrame that gets exited
        /// by a continuation scheduled on the UI thread's SynchronizationContext after the task finishes.
        /// Falls back to a plain wait when not on the dispatcher thread.
        /// </summary>
        private void WaitForTaskWithPumping(Task task)
        {
            // On the dispatcher thread, it runs a nested message loop until the task ends. The
            // continuation is scheduled on the UI SynchronizationContext and sets Continue to
            // false, which makes PushFrame return. On any other thread it just blocks in
            // GetResult.
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null
                && System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                // One frame per wait; nested waits each have their own frame.
                var frame = new System.Windows.Threading.DispatcherFrame();
                task.ContinueWith(
                    _ => frame.Continue = false,
                    System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                // Returns only after the continuation has run, which needs the dispatcher to
                // process its queue, and that is what PushFrame does.
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            // Surface any exception stored in the task
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Generic overload of <see cref="WaitForTaskWithPumping(Task)"/> that also returns the task result.
        /// </summary>
        private T WaitForTaskWithPumping<T>(Task<T> task)
        {
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null
                && System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                var frame = new System.Windows.Threading.DispatcherFrame();
                task.ContinueWith(
                    _ => frame.Continue = false,
                    System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            // GetResult rethrows the task's original exception, not an AggregateException.
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Blocks until the provider's initialization task ends. It temporarily replaces the static
        /// OllamaProvider.ProgressCallback with one that forwards to the previous callback and
        /// drives a progress dialog. The dialog is created on the first progress report and closed
        /// on completion, or in the finally block. The previous callback is restored even if
        /// initialization fails.
        /// </summary>
        private void WaitForOllamaInitializationWithProgress(OllamaProvider provider)
        {
            // Saved so that reports still reach it during the wait, and so it can be restored
            // afterwards.
            var previousProgressCallback = OllamaProvider.ProgressCallback;
            ProgressDialog? progressDialog = null;
            var lastPercent = 0;
            var splashHiddenForDialog = false;

            // Called on the provider's thread for each progress report. It forwards the report,
            // then queues all dialog work on the dispatcher.
            void OnDownloadProgress(string modelName, string status, bool isComplete, bool isError)
            {
                previousProgressCallback?.Invoke(modelName, status, isComplete, isError);
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Creates the dialog once and clears the splash; the flag records that the
                    // splash must come back when the dialog closes.
                    void EnsureDialog()
                    {
                        if (progressDialog != null)
                            return;

                        // Close the splash before showing the dialog; the dialog becomes the new primary window.
                        MainViewModel.RequestClearSplashCallback?.Invoke();
                        splashHiddenForDialog = true;

                        progressDialog = new ProgressDialog($"Downloading {modelName}", allowCancel: false);

                        // Only set Owner when the main window is already visible; setting Owner
                        // to a window that has not been shown throws InvalidOperationException.
                        if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsVisible)
                        {
                            // Ownership is set only for a visible main window, since setting Owner
                            // to a window that was never shown throws.
                            progressDialog.Owner = Application.Current.MainWindow;
                            progressDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        }

                        progressDialog.Show();
                    }

                    // Closes the dialog and brings the splash back if this dialog had hidden it; a
                    // second call does nothing.
                    void CloseDialog()
                    {
                        if (progressDialog == null)
                            return;

                        progressDialog.Close();
                        progressDialog = null;

                        // Bring the splash back while the provider finishes initialising.
                        if (splashHiddenForDialog)
                        {
                            MainViewModel.RequestShowSplashCallback?.Invoke();
                            splashHiddenForDialog = false;
                        }
                    }

                    EnsureDialog();

                    // lastPercent keeps the last value between reports, so a status without a
                    // percentage keeps the bar. For example, a status with no number after "87%"
                    // still shows 87.
                    var extractedPercent = ExtractOllamaProgressPercent(status);
                    if (extractedPercent.HasValue)
                    {
                        lastPercent = extractedPercent.Value;
                    }
                    else if (isComplete && !isError)
                    {
                        // A successful completion without a percentage jumps to 100.
                        lastPercent = 100;
                    }

                    // The headline picks, in order: error, completion, a known percentage, or
                    // "preparing".
                    var headline = isError
                        ? $"Failed to download {modelName}."
                        : isComplete
                            ? $"{modelName} is ready to use."
                            : extractedPercent.HasValue
                                ? "Ollama is downloading the selected model."
                                : "Preparing model download...";
                    // The progress text is the percentage once one is known or the download is
                    // complete; before that it reads "Preparing...".
                    var progressText = isError
                        ? "Download failed"
                        : extractedPercent.HasValue || isComplete
                            ? $"{lastPercent}%"
                            : "Preparing...";
                    var details = FormatOllamaProgressDetails(status);

                    // Null-conditional because the dialog may already have been closed by an
                    // earlier report.
                    progressDialog?.UpdateProgress(lastPercent, headline, progressText, details);

                    // Completion closes the dialog, including an error report that is also marked
                    // complete.
                    if (isComplete)
                        CloseDialog();
                }));
            }

            // Set before the wait so that reports raised during initialization reach this
            // callback.
            OllamaProvider.ProgressCallback = OnDownloadProgress;
            try
            {
                // An initialization failure propagates to the caller after the finally block runs.
                WaitForTaskWithPumping(provider.InitializationTask);
            }
            finally
            {
                // Restores the callback first, so reports after this point no longer reach this
                // dialog.
                OllamaProvider.ProgressCallback = previousProgressCallback;
                // Invoke runs synchronously, so any dialog still open is closed, and the splash
                // restored, before the method returns.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                        progressDialog = null;
                        if (splashHiddenForDialog)
                        {
                            MainViewModel.RequestShowSplashCallback?.Invoke();
                            splashHiddenForDialog = false;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Returns the first one- to three-digit number directly before "%" that is not preceded by
        /// another digit, clamped to 0 to 100. For example, "pulling 45%" gives 45, "150%" gives
        /// 100, and "1234%" gives null because every shorter run is preceded by a digit.
        /// </summary>
        private static int? ExtractOllamaProgressPercent(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return null;

            // The lookbehind stops the match from starting in the middle of a longer number.
            var match = System.Text.RegularExpressions.Regex.Match(status, @"(?<!\d)(\d{1,3})%");
            if (!match.Success)
                return null;

            // The clamp keeps the progress bar within range.
            return int.TryParse(match.Groups[1].Value, out var percent)
                ? Math.Max(0, Math.Min(100, percent))
                : null;
        }

        /// <summary>
        /// Turns a raw status into a short detail line. Whitespace is collapsed, then size, speed
        /// and time left are extracted and joined with " | ". For example, "pulling 45% 1.2gb/4.5gb
        /// 12mb/s 3m20s" gives "1.2 GB / 4.5 GB | 12 MB/S | 3m 20s remaining". If none is found,
        /// the status is returned with its percentage tokens removed; for example, "verifying
        /// digest 100%" gives "verifying digest".
        /// </summary>
        private static string FormatOllamaProgressDetails(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return string.Empty;

            // Collapsing whitespace lets the patterns below match across spacing differences.
            var normalized = System.Text.RegularExpressions.Regex.Replace(status, @"\s+", " ").Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return string.Empty;

            // Size needs two amounts with units around a slash; units are upper-cased when shown.
            var sizeMatch = System.Text.RegularExpressions.Regex.Match(normalized, @"(\d+(?:\.\d+)?)\s*([KMGT]B)\s*/\s*(\d+(?:\.\d+)?)\s*([KMGT]B)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var speedMatch = System.Text.RegularExpressions.Regex.Match(normalized, @"(\d+(?:\.\d+)?)\s*([KMGT]B/s)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Time left is a run such as "1h2m", "3m20s" or "45s" standing alone as a word; "12mb"
            // does not match, because a letter follows the "m".
            var etaMatch = System.Text.RegularExpressions.Regex.Match(normalized, @"\b\d+h(?:\d+m)?(?:\d+s)?\b|\b\d+m(?:\d+s)?\b|\b\d+s\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            var parts = new List<string>();
            if (sizeMatch.Success)
                parts.Add($"{sizeMatch.Groups[1].Value} {sizeMatch.Groups[2].Value.ToUpperInvariant()} / {sizeMatch.Groups[3].Value} {sizeMatch.Groups[4].Value.ToUpperInvariant()}");
            if (speedMatch.Success)
                parts.Add($"{speedMatch.Groups[1].Value} {speedMatch.Groups[2].Value.ToUpperInvariant()}");
            if (etaMatch.Success)
                parts.Add($"{FormatOllamaDuration(etaMatch.Value)} remaining");

            // Only the parts found are joined, so a status with a speed only gives just that part.
            if (parts.Count > 0)
                return string.Join(" | ", parts);

            // The fallback removes each percentage and the whitespace after it, then trims.
            return System.Text.RegularExpressions.Regex.Replace(normalized, @"(?<!\d)(\d{1,3})%\s*", string.Empty).Trim();
        }

        /// <summary>
        /// Splits a compact duration into spaced lower-case parts. For example, "1H2m3s" gives "1h
        /// 2m 3s".
        /// </summary>
        private static string FormatOllamaDuration(string duration)
        {
            if (string.IsNullOrWhiteSpace(duration))
                return string.Empty;

            // Each number-and-unit pair becomes one part; anything else in the text is dropped.
            var parts = System.Text.RegularExpressions.Regex.Matches(duration, @"(\d+)([hms])", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                .Cast<System.Text.RegularExpressions.Match>()
                .Select(match => match.Groups[1].Value + match.Groups[2].Value.ToLowerInvariant());

            return string.Join(" ", parts);
        }
    }
}
