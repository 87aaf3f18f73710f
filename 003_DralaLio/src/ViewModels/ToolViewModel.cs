/*
 * Holds a tool's name, description and parameter schema for display.
 */
using System.Collections.Generic;
using Syvanix;

namespace DralaLio.ViewModels
{
    public class ToolViewModel
    {
        public string Name { get; }
        public string Description { get; }
        public Dictionary<string, object> Parameters { get; }

        public ToolViewModel(ISyvanixTool tool)
        {
            Name = tool.Name;
            Description = tool.Description;
            // The schema is requested from the tool only once, when the wrapper is built.
            Parameters = tool.GetParametersSchema();
        }
    }
}
