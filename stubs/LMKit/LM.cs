// Stand-in for the LM-Kit SDK (LM-Kit.NET is not served by NuGet): the model. Its "model file" is a JSON
// file of reply rules (see ReplyRules.cs).
namespace LMKit.Model;

/// <summary>A loaded model: the reply rules read from the model file.</summary>
public sealed class LM
{
    /// <summary>Loads the model file at <paramref name="modelUri"/>, reporting progress (0 to 1).</summary>
    public LM(Uri modelUri, Func<float, bool>? modelLoadingProgress = null)
    {
        Rules = ReplyRules.Load(modelUri.LocalPath);
        modelLoadingProgress?.Invoke(1.0f);
    }

    /// <summary>Loading by model ID needs the vendor's model catalogue, which the stand-in does not have.</summary>
    public static LM LoadFromModelID(string modelID, Func<float, bool>? modelLoadingProgress = null)
        => throw new NotSupportedException(
            $"Cannot load model '{modelID}': the LM-Kit stand-in has no model catalogue; give the path of a reply-rules model file instead.");

    /// <summary>Whether the model can call tools; the stand-in calls the tools its rules name.</summary>
    public bool HasToolCalls => true;

    internal List<ReplyRule> Rules { get; }
}
