/*
 * Kinds of chat message, each of which selects its own display style in the chat view.
 */
using System.Text.Json;

namespace DralaLio.ViewModels;

/// <summary>
/// Type of chat message for different display styles.
/// </summary>
public enum ChatMessageType
{
    System,
    User,
    Assistant,
    ToolCall,
    ToolResult,
    Error,
    Processing,
    Progress,
    Completion,
    Clarification,
    PlanApproval,
    LLMError
}
