// Stand-in for the LM-Kit SDK (LM-Kit.NET is not served by NuGet): kinds of generated text.
namespace LMKit.TextGeneration.Chat;

/// <summary>What a segment of generated text is.</summary>
public enum TextSegmentType { Thought, ToolInvocation, UserVisible }
