// Stand-in for the LM-Kit SDK (LM-Kit.NET is not served by NuGet): the runtime settings.
namespace LMKit.Global;

/// <summary>Process-wide settings of the engine.</summary>
public static class Runtime
{
    /// <summary>How much the engine logs.</summary>
    public enum LMKitLogLevel { Warning }

    /// <summary>The engine's log level; the stand-in writes no log of its own.</summary>
    public static LMKitLogLevel LogLevel { get; set; } = LMKitLogLevel.Warning;

    /// <summary>Prepares the engine. The stand-in has no native backend, so there is nothing to prepare.</summary>
    public static void Initialize() { }
}
