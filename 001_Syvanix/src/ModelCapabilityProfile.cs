using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Syvanix
{
    /// <summary>
    /// Model capability tier based on reasoning and instruction-following ability.
    /// </summary>
    public enum ModelTier
    {
        /// <summary>Unknown or custom model</summary>
        Unknown = 0,

        /// <summary>Tier 1: GPT-4, Claude 3.5 Sonnet/Opus, Gemini Ultra (400B+ cloud models) - Can handle 40+ tool calls</summary>
        Tier1 = 1,

        /// <summary>Tier 2: GPT-3.5, Claude 3 Haiku, Llama 3.1 70B+, Mistral Large, Qwen 32B+ - Works with good prompts</summary>
        Tier2 = 2,

        /// <summary>Tier 3: Sub-40B models like Llama 3.1 8B, Mistral 7B - May struggle with complex tasks</summary>
        Tier3 = 3
    }

    /// <summary>
    /// Profile for a specific AI model with capability information.
    /// </summary>
    public class ModelCapabilityProfile
    {
        /// <summary>
        /// Model identifier (e.g., "llama3.1:8b", "gpt-4o").
        /// </summary>
        public string ModelIdentifier { get; set; } = string.Empty;

        /// <summary>
        /// Display name for the model.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Determined tier based on model capabilities.
        /// </summary>
        public ModelTier Tier { get; set; } = ModelTier.Tier2;

        /// <summary>
        /// Parameter count in billions (-1 if unknown/cloud model).
        /// </summary>
        public int ParameterCountBillions { get; set; } = -1;

        /// <summary>
        /// Whether the model is recommended for Syvanix applications.
        /// </summary>
        public bool IsRecommended { get; set; } = true;

        /// <summary>
        /// Warning message to show when this model is selected (null if none).
        /// </summary>
        public string? WarningMessage { get; set; }

        /// <summary>
        /// Known limitations discovered through testing.
        /// </summary>
        public List<string> KnownIssues { get; set; } = new();

        /// <summary>
        /// Suggested alternative models when this one is not recommended.
        /// </summary>
        public List<string> SuggestedAlternatives { get; set; } = new();

        /// <summary>
        /// Provider name (ollama, openai, anthropic, google).
        /// </summary>
        public string Provider { get; set; } = "unknown";

        /// <summary>
        /// Whether this model requires simplified instructions.
        /// </summary>
        public bool RequiresSimplifiedInstructions { get; set; }

        /// <summary>
        /// Whether this model needs explicit step-by-step verification prompts.
        /// </summary>
        public bool RequiresExplicitStepByStep { get; set; }

        /// <summary>
        /// Whether this model should have work verified by the framework.
        /// </summary>
        public bool RequiresWorkVerification { get; set; }

        /// <summary>
        /// Maximum recommended system prompt length for this model.
        /// </summary>
        public int MaxSystemPromptLength { get; set; } = 8000;

        /// <summary>
        /// Whether this model reliably handles complex JSON tool calls.
        /// </summary>
        public bool SupportsComplexJson { get; set; } = true;

        /// <summary>
        /// Whether parallel tool calls are supported.
        /// </summary>
        public bool SupportsParallelToolCalls { get; set; } = true;

        /// <summary>
        /// Whether the model can reliably handle multi-step workflows.
        /// </summary>
        public bool SupportsMultiStepWorkflows { get; set; } = true;

        /// <summary>
        /// Expected maximum attention span in tokens before quality degrades.
        /// </summary>
        public int MaxEffectiveContextTokens { get; set; } = 8192;
    }

    /// <summary>
    /// Manages model capability profiles and provides model-specific recommendations.
    /// </summary>
    public class ModelCapabilityManager
    {
        private static readonly ILogger Logger = Log.ForContext<ModelCapabilityManager>();
        private readonly Dictionary<string, ModelCapabilityProfile> _profiles;
        private readonly string? _configPath;

        /// <summary>
        /// Gets all available model capability profiles.
        /// </summary>
        public IReadOnlyDictionary<string, ModelCapabilityProfile> Profiles => _profiles;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelCapabilityManager"/> class.
        /// </summary>
        /// <param name="configPath">Optional path to custom model profiles JSON file.</param>
        public ModelCapabilityManager(string? configPath = null)
        {
            _configPath = configPath;
            _profiles = InitializeBuiltInProfiles();

            if (configPath != null && File.Exists(configPath))
            {
                LoadCustomProfiles(configPath);
            }

            Logger.Information("ModelCapabilityManager initialized with {Count} profiles", _profiles.Count);
        }

        /// <summary>
        /// Gets the capability profile for a specific model identifier.
        /// </summary>
        /// <param name="modelIdentifier">The model identifier (e.g., "llama3.1:8b").</param>
        /// <returns>The capability profile, or an auto-detected profile if not found.</returns>
        public ModelCapabilityProfile GetProfile(string modelIdentifier)
        {
            // Exact match first
            if (_profiles.TryGetValue(modelIdentifier, out var profile))
                return profile;

            // Try case-insensitive match
            var lowerId = modelIdentifier.ToLowerInvariant();
            var caseInsensitiveMatch = _profiles.Keys.FirstOrDefault(k =>
                k.ToLowerInvariant() == lowerId);

            if (caseInsensitiveMatch != null)
                return _profiles[caseInsensitiveMatch];

            // Try partial match (model name without specific version, or a variant tag of a listed size)
            var partialMatch = _profiles.Keys.FirstOrDefault(k =>
                k.StartsWith(lowerId, StringComparison.OrdinalIgnoreCase) ||
                lowerId.StartsWith(k, StringComparison.OrdinalIgnoreCase));

            if (partialMatch != null)
            {
                Logger.Debug("Using partial match profile {Key} for model {Model}", partialMatch, modelIdentifier);
                return _profiles[partialMatch];
            }

            // Default to unknown/custom model profile - auto-detect capabilities
            Logger.Information("No profile found for {Model}, auto-detecting capabilities", modelIdentifier);
            return AutoDetectProfile(modelIdentifier);
        }

        /// <summary>
        /// Checks if a model is in the "not recommended" category.
        /// </summary>
        /// <param name="modelIdentifier">The model identifier.</param>
        /// <returns>Warning message and alternatives if not recommended; no warning and an empty list otherwise.</returns>
        public (bool isNotRecommended, string? warningMessage, List<string>? alternatives) GetModelWarning(string modelIdentifier)
        {
            var profile = GetProfile(modelIdentifier);

            if (profile.IsRecommended)
                return (false, null, new List<string>());

            return (true, profile.WarningMessage, profile.SuggestedAlternatives);
        }

        /// <summary>
        /// Gets the appropriate prompt tier for a model.
        /// </summary>
        /// <param name="modelIdentifier">The model identifier.</param>
        /// <returns>The recommended prompt tier.</returns>
        public ModelTier GetPromptTier(string modelIdentifier)
        {
            var profile = GetProfile(modelIdentifier);
            return profile.Tier;
        }

        /// <summary>
        /// Auto-detects a profile for unknown models based on naming conventions.
        /// </summary>
        private ModelCapabilityProfile AutoDetectProfile(string modelIdentifier)
        {
            var lower = modelIdentifier.ToLowerInvariant();

            // Extract parameter count from model name if present (e.g., "llama3.1:8b", "qwen2.5:32b")
            var paramMatch = System.Text.RegularExpressions.Regex.Match(lower, @"(\d+)b");
            var paramCount = paramMatch.Success ? int.Parse(paramMatch.Groups[1].Value) : -1;

            var profile = new ModelCapabilityProfile
            {
                ModelIdentifier = modelIdentifier,
                DisplayName = modelIdentifier,
                ParameterCountBillions = paramCount,
                Provider = DetectProvider(lower)
            };

            // Classify based on known model families and parameter counts
            if (IsTier1Model(lower, paramCount))
            {
                profile.Tier = ModelTier.Tier1;
                profile.IsRecommended = true;
                profile.SupportsComplexJson = true;
                profile.SupportsParallelToolCalls = true;
                profile.SupportsMultiStepWorkflows = true;
                profile.MaxSystemPromptLength = 8000;
            }
            else if (IsTier2Model(lower, paramCount))
            {
                profile.Tier = ModelTier.Tier2;
                profile.IsRecommended = true;
                profile.SupportsComplexJson = true;
                profile.SupportsParallelToolCalls = true;
                profile.SupportsMultiStepWorkflows = true;
                profile.MaxSystemPromptLength = 4000;
            }
            else
            {
                // Default to Tier 3 for unknown or small models
                profile.Tier = ModelTier.Tier3;
                profile.IsRecommended = paramCount >= 7;  // Only 7B+ models get recommendation
                profile.SupportsComplexJson = false;
                profile.SupportsParallelToolCalls = false;
                profile.SupportsMultiStepWorkflows = false;
                profile.MaxSystemPromptLength = 2000;
                profile.RequiresSimplifiedInstructions = true;
                profile.RequiresExplicitStepByStep = true;
                profile.RequiresWorkVerification = true;

                if (paramCount > 0 && paramCount < 7)
                {
                    profile.IsRecommended = false;
                    profile.WarningMessage = $"This {paramCount}B parameter model may be too small for reliable coding assistance. " +
                        "Task completion may be unreliable and responses may be lower quality.";
                    profile.SuggestedAlternatives = GetAlternativesForProvider(profile.Provider);
                }
                else if (paramCount == -1)
                {
                    profile.WarningMessage = "Unknown model capabilities. Some features may not work correctly.";
                }
            }

            Logger.Information("Auto-detected profile for {Model}: Tier {Tier}, Recommended: {Recommended}",
                modelIdentifier, profile.Tier, profile.IsRecommended);

            return profile;
        }

        /// <summary>
        /// Checks if a model is Tier 1 based on known model families.
        /// </summary>
        private bool IsTier1Model(string lower, int paramCount)
        {
            // Large cloud models
            return lower.Contains("gpt-4") ||
                   lower.Contains("gpt-4o") ||
                   lower.Contains("claude-3-5") ||
                   lower.Contains("claude-3.5") ||
                   lower.Contains("claude-3-opus") ||
                   lower.Contains("gemini-ultra") ||
                   lower.Contains("gemini-1.5-pro") ||
                   lower.Contains("qwen3.5-72b") ||
                   lower.Contains("qwen3.5:72b") ||
                   lower.Contains("qwen3.5:122b") ||
                   lower.Contains("qwen3.5:397b-cloud") ||
                   lower.Contains("qwen3.5:cloud");
        }

        /// <summary>
        /// Checks if a model is Tier 2 based on known model families and parameter counts.
        /// </summary>
        private bool IsTier2Model(string lower, int paramCount)
        {
            // Medium-to-large cloud models
            if (lower.Contains("gpt-3.5") ||
                lower.Contains("claude-3-haiku") ||
                lower.Contains("claude-3-sonnet") ||
                lower.Contains("gemini-pro") ||
                lower.Contains("gemini-1.5-flash"))
            {
                return true;
            }

            // Large local models (70B+ parameters)
            if (paramCount >= 70)
                return true;

            // Mid-size local models (32B parameters)
            if (paramCount >= 32 && paramCount < 70)
                return true;

            // Specific large model families
            if ((lower.Contains("llama") && (lower.Contains("70b") || lower.Contains("90b"))) ||
                (lower.Contains("qwen2.5-32b") || lower.Contains("qwen2.5-72b") ||
                 lower.Contains("qwen3.5:35b") || lower.Contains("qwen3.5:27b") || lower.Contains("qwen3.5:9b")) ||
                lower.Contains("mistral-large") ||
                lower.Contains("mixtral"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Detects the provider from the model identifier.
        /// </summary>
        private string DetectProvider(string lower)
        {
            if (lower.Contains("ollama") || lower.Contains("llama") ||
                lower.Contains("mistral") || lower.Contains("qwen") ||
                lower.Contains("gemma") || lower.Contains("phi"))
            {
                return "ollama";
            }
            if (lower.Contains("gpt") || lower.Contains("o1-") || lower.Contains("o3-")) return "openai";
            if (lower.Contains("claude")) return "anthropic";
            if (lower.Contains("gemini")) return "google";
            return "unknown";
        }

        /// <summary>
        /// Gets alternative model suggestions based on provider.
        /// </summary>
        private List<string> GetAlternativesForProvider(string provider)
        {
            return provider switch
            {
                "ollama" => new List<string>
                {
                    "llama3.1:70b (recommended - excellent quality)",
                    "qwen2.5:32b (good balance of speed and quality)",
                    "mistral-small:24b (fast and capable)"
                },
                "openai" => new List<string> { "gpt-4o (recommended)", "gpt-4-turbo" },
                "anthropic" => new List<string> { "claude-3-5-sonnet (recommended)", "claude-3-opus" },
                "google" => new List<string> { "gemini-1.5-pro (recommended)" },
                _ => new List<string> { "Consider using a model with 32B+ parameters" }
            };
        }

        /// <summary>
        /// Initializes built-in model profiles with tiered capabilities.
        /// </summary>
        private Dictionary<string, ModelCapabilityProfile> InitializeBuiltInProfiles()
        {
            var profiles = new Dictionary<string, ModelCapabilityProfile>(StringComparer.OrdinalIgnoreCase);

            // ===== TIER 1: Frontier Models (GPT-4, Claude 3.5, Gemini Ultra - 400B+ cloud models) =====
            // Can handle 40+ complex tool calls reliably with full system prompts

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "gpt-4o",
                DisplayName = "GPT-4o",
                Tier = ModelTier.Tier1,
                ParameterCountBillions = -1,
                Provider = "openai",
                IsRecommended = true,
                MaxSystemPromptLength = 8000,
                SupportsComplexJson = true,
                SupportsParallelToolCalls = true,
                SupportsMultiStepWorkflows = true
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "gpt-4-turbo",
                DisplayName = "GPT-4 Turbo",
                Tier = ModelTier.Tier1,
                ParameterCountBillions = -1,
                Provider = "openai",
                IsRecommended = true,
                MaxSystemPromptLength = 8000
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "gpt-4",
                DisplayName = "GPT-4",
                Tier = ModelTier.Tier1,
                ParameterCountBillions = -1,
                Provider = "openai",
                IsRecommended = true,
                MaxSystemPromptLength = 8000
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "claude-3-5-sonnet-latest",
                DisplayName = "Claude 3.5 Sonnet",
                Tier = ModelTier.Tier1,
                ParameterCountBillions = -1,
                Provider = "anthropic",
                IsRecommended = true,
                MaxSystemPromptLength = 8000
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "claude-3-opus",
                DisplayName = "Claude 3 Opus",
                Tier = ModelTier.Tier1,
                ParameterCountBillions = -1,
                Provider = "anthropic",
                IsRecommended = true,
                MaxSystemPromptLength = 8000
            });

            // ===== TIER 2: Mid-Tier Models (GPT-3.5, Claude 3 Haiku, 70B+ local models) =====
            // Works well with good prompts and adequate examples

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "gpt-3.5-turbo",
                DisplayName = "GPT-3.5 Turbo",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = -1,
                Provider = "openai",
                IsRecommended = true,
                MaxSystemPromptLength = 4000
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "claude-3-haiku",
                DisplayName = "Claude 3 Haiku",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = -1,
                Provider = "anthropic",
                IsRecommended = true,
                MaxSystemPromptLength = 4000
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "llama3.1:70b",
                DisplayName = "Llama 3.1 70B",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = 70,
                Provider = "ollama",
                IsRecommended = true,
                MaxSystemPromptLength = 4000,
                SupportsComplexJson = true,
                SupportsParallelToolCalls = true,
                SupportsMultiStepWorkflows = true
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "llama3.2:90b",
                DisplayName = "Llama 3.2 90B",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = 90,
                Provider = "ollama",
                IsRecommended = true
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "qwen2.5:32b",
                DisplayName = "Qwen 2.5 32B",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = 32,
                Provider = "ollama",
                IsRecommended = true,
                MaxSystemPromptLength = 4000
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "qwen2.5:72b",
                DisplayName = "Qwen 2.5 72B",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = 72,
                Provider = "ollama",
                IsRecommended = true
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "mistral-small:24b",
                DisplayName = "Mistral Small 24B",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = 24,
                Provider = "ollama",
                IsRecommended = true,
                MaxSystemPromptLength = 4000
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "mixtral:8x7b",
                DisplayName = "Mixtral 8x7B",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = 47,
                Provider = "ollama",
                IsRecommended = true
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "qwen3.5:397b-cloud",
                DisplayName = "Qwen 3.5 397B Cloud",
                Tier = ModelTier.Tier1,
                Provider = "ollama",
                IsRecommended = true,
                SupportsComplexJson = true,
                SupportsParallelToolCalls = true,
                SupportsMultiStepWorkflows = true
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "qwen3.5:cloud",
                DisplayName = "Qwen 3.5 Cloud",
                Tier = ModelTier.Tier1,
                Provider = "ollama",
                IsRecommended = true,
                SupportsComplexJson = true,
                SupportsParallelToolCalls = true,
                SupportsMultiStepWorkflows = true
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "qwen3.5:35b",
                DisplayName = "Qwen 3.5 35B",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = 35,
                Provider = "ollama",
                IsRecommended = true,
                SupportsComplexJson = true,
                SupportsParallelToolCalls = true,
                SupportsMultiStepWorkflows = true
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "qwen3.5:27b",
                DisplayName = "Qwen 3.5 27B",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = 27,
                Provider = "ollama",
                IsRecommended = true,
                SupportsComplexJson = true,
                SupportsParallelToolCalls = true,
                SupportsMultiStepWorkflows = true
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "qwen3.5:9b",
                DisplayName = "Qwen 3.5 9B",
                Tier = ModelTier.Tier2,
                ParameterCountBillions = 9,
                Provider = "ollama",
                IsRecommended = true
            });

            // ===== TIER 3: Not Recommended Models (Sub-40B, struggles with complex tasks) =====

            // Llama 3.1 8B - the primary problem case
            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "llama3.1:8b",
                DisplayName = "Llama 3.1 8B",
                Tier = ModelTier.Tier3,
                ParameterCountBillions = 8,
                Provider = "ollama",
                IsRecommended = false,
                WarningMessage = "⚠️ llama3.1:8b is NOT recommended for coding assistance.\n\n" +
                    "This model has significant limitations:\n" +
                    "• May mark tasks complete without doing actual work\n" +
                    "• Struggles with complex multi-step workflows\n" +
                    "• Can produce malformed tool calls\n" +
                    "• Lower code quality and reliability\n\n" +
                    "For best results, use a larger model.",
                SuggestedAlternatives = new List<string>
                {
                    "llama3.1:70b (excellent quality, requires ~40GB VRAM)",
                    "qwen2.5:32b (good balance, requires ~20GB VRAM)",
                    "mistral-small:24b (fast, requires ~16GB VRAM)"
                },
                KnownIssues = new List<string>
                {
                    "Frequently marks tasks complete without performing work",
                    "Struggles with JSON tool call formatting",
                    "Poor at following multi-step instructions",
                    "May hallucinate progress"
                },
                RequiresSimplifiedInstructions = true,
                RequiresExplicitStepByStep = true,
                RequiresWorkVerification = true,
                SupportsComplexJson = false,
                SupportsParallelToolCalls = false,
                SupportsMultiStepWorkflows = false,
                MaxSystemPromptLength = 2000
            });

            // Llama 3.2 3B - too small
            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "llama3.2:3b",
                DisplayName = "Llama 3.2 3B",
                Tier = ModelTier.Tier3,
                ParameterCountBillions = 3,
                Provider = "ollama",
                IsRecommended = false,
                WarningMessage = "⚠️ llama3.2:3b is too small for reliable coding assistance.\n\n" +
                    "Models under 7B parameters lack the reasoning capability needed for complex coding tasks. " +
                    "Consider using a larger model.",
                SuggestedAlternatives = new List<string> { "llama3.1:70b", "qwen2.5:32b", "mistral-small:24b" },
                RequiresSimplifiedInstructions = true,
                RequiresExplicitStepByStep = true,
                RequiresWorkVerification = true
            });

            // Mistral 7B - borderline but often insufficient
            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "mistral:7b",
                DisplayName = "Mistral 7B",
                Tier = ModelTier.Tier3,
                ParameterCountBillions = 7,
                Provider = "ollama",
                IsRecommended = false,
                WarningMessage = "⚠️ mistral:7b may struggle with complex coding tasks.\n\n" +
                    "While capable for simple tasks, this model may have issues with:\n" +
                    "• Multi-step workflows\n" +
                    "• Complex tool calling\n\n" +
                    "Consider using mistral-small:24b or larger for coding.",
                SuggestedAlternatives = new List<string>
                {
                    "mistral-small:24b (recommended)",
                    "qwen2.5:32b",
                    "llama3.1:70b"
                },
                RequiresSimplifiedInstructions = true,
                RequiresWorkVerification = true,
                MaxSystemPromptLength = 3000
            });

            // General small model warnings
            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "gemma:7b",
                DisplayName = "Gemma 7B",
                Tier = ModelTier.Tier3,
                ParameterCountBillions = 7,
                Provider = "ollama",
                IsRecommended = false,
                WarningMessage = "⚠️ gemma:7b may struggle with complex coding tasks.\n\n" +
                    "Consider using a larger model for coding assistance.",
                RequiresSimplifiedInstructions = true,
                RequiresWorkVerification = true
            });

            AddProfile(profiles, new ModelCapabilityProfile
            {
                ModelIdentifier = "phi3:mini",
                DisplayName = "Phi-3 Mini",
                Tier = ModelTier.Tier3,
                ParameterCountBillions = 4,
                Provider = "ollama",
                IsRecommended = false,
                WarningMessage = "⚠️ phi3:mini is too small for reliable coding assistance.",
                RequiresSimplifiedInstructions = true,
                RequiresWorkVerification = true
            });

            return profiles;
        }

        /// <summary>
        /// Adds a profile to the dictionary.
        /// </summary>
        private void AddProfile(Dictionary<string, ModelCapabilityProfile> profiles, ModelCapabilityProfile profile)
        {
            profiles[profile.ModelIdentifier] = profile;
        }

        /// <summary>
        /// Loads custom model profiles from a JSON file.
        /// </summary>
        private void LoadCustomProfiles(string path)
        {
            try
            {
                var json = File.ReadAllText(path);
                var customProfiles = JsonSerializer.Deserialize<List<ModelCapabilityProfile>>(json);

                if (customProfiles != null)
                {
                    foreach (var profile in customProfiles)
                    {
                        _profiles[profile.ModelIdentifier] = profile;
                        Logger.Information("Loaded custom profile for {Model}", profile.ModelIdentifier);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load custom model profiles from {Path}", path);
            }
        }

        /// <summary>
        /// Gets a list of all recommended models sorted by tier.
        /// </summary>
        public List<ModelCapabilityProfile> GetRecommendedModels()
        {
            return _profiles.Values
                .Where(p => p.IsRecommended)
                .OrderBy(p => (int)p.Tier)
                .ThenBy(p => p.DisplayName)
                .ToList();
        }

        /// <summary>
        /// Gets a list of models that are not recommended.
        /// </summary>
        public List<ModelCapabilityProfile> GetNotRecommendedModels()
        {
            return _profiles.Values
                .Where(p => !p.IsRecommended)
                .OrderBy(p => p.ParameterCountBillions)
                .ThenBy(p => p.DisplayName)
                .ToList();
        }
    }
}
