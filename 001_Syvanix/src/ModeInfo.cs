using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Syvanix
{
    /// <summary>
    /// Represents a Syvanix operational mode.
    /// </summary>
    public class ModeInfo
    {
        /// <summary>
        /// Gets or sets the unique slug identifier for this mode.
        /// </summary>
        public string Slug { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the display name of the mode.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the description of what this mode does.
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the system prompt that defines this mode's behavior.
        /// </summary>
        public string SystemPrompt { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets whether this is the default mode.
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// Gets or sets mode-specific configuration overrides.
        /// </summary>
        public Dictionary<string, object> Configuration { get; set; } = new();

        /// <summary>
        /// Creates a copy of this mode.
        /// </summary>
        public ModeInfo Clone()
        {
            return new ModeInfo
            {
                Slug = Slug,
                Name = Name,
                Description = Description,
                SystemPrompt = SystemPrompt,
                IsDefault = IsDefault,
                Configuration = new Dictionary<string, object>(Configuration)
            };
        }
    }
}
