using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchConvert;

/// <summary>
/// When a face is given, its boundary is projected before EdgePids, and the edges add to it.
/// </summary>
public sealed record SketchConvertSpec : IFeatureTargetedSpec
{
    /// <summary>
    /// This stays null when only OpenOnFacePid is given, because no sketch name is known before the
    /// sketch is opened.
    /// </summary>
    public string? TargetFeatureName => SketchName;

    public string? SketchName { get; init; }

    public string? SketchPid { get; init; }

    /// <summary>Open (or create) a NEW sketch on this face, then convert its boundary into it.</summary>
    public string? OpenOnFacePid { get; init; }

    public IReadOnlyList<string> EdgePids { get; init; } = Array.Empty<string>();

    public string? FacePid { get; init; }

    public bool Chain { get; init; } = true;

    public bool InnerLoops { get; init; } = true;
}
