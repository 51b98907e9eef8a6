using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.MirrorFeature;

/// <summary>
/// A structured mirror-feature request: which named features of a part get
/// mirrored across which plane.
/// </summary>
public sealed record MirrorFeatureSpec : IComponentScopedSpec
{
    /// <summary>
    /// Defaults to empty rather than null, so an unset plane name reads as "" and fails a name
    /// check instead of throwing.
    /// </summary>
    private readonly string _mirrorPlaneName = "";
    /// <summary>
    /// Defaults to an empty list, so enumerating FeatureNames never meets null when no features are
    /// given.
    /// </summary>
    private readonly IReadOnlyList<string> _featureNames = Array.Empty<string>();
    private readonly bool _geometryPattern;
    private readonly bool _mirrorBodies;
    /// <summary>
    /// Has no initializer, so ComponentPath stays null unless set at construction.
    /// </summary>
    private readonly string _componentPath;

    /// <summary>The mirror plane, by name.</summary>
    public string MirrorPlaneName
    {
        get => _mirrorPlaneName;
        init => _mirrorPlaneName = value;
    }

    /// <summary>Which of the part's features to mirror, by name.</summary>
    public IReadOnlyList<string> FeatureNames
    {
        get => _featureNames;
        init => _featureNames = value;
    }

    /// <summary>Whether the mirror is a geometry pattern.</summary>
    public bool GeometryPattern
    {
        get => _geometryPattern;
        init => _geometryPattern = value;
    }

    /// <summary>Mirror solid bodies as well as features.</summary>
    public bool MirrorBodies
    {
        get => _mirrorBodies;
        init => _mirrorBodies = value;
    }

    /// <summary>The component being edited.</summary>
    public string ComponentPath
    {
        get => _componentPath;
        init => _componentPath = value;
    }
}
