// Stand-in for the LM-Kit SDK (LM-Kit.NET is not served by NuGet): sampling settings.
namespace LMKit.TextGeneration.Sampling;

/// <summary>Random sampling settings. The stand-in's rules answer deterministically, so they are only kept.</summary>
public sealed class RandomSampling
{
    public float Temperature { get; set; }
}
