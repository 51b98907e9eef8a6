namespace Vellafen.FeatureEngine.Operations.MirrorComponent;

/// <summary>How a mirrored instance is turned (its numeric value is the host's orientation code).</summary>
public enum MirrorComponentOrientation
{
    Mirrored,
    RotateX,
    RotateY,
    RotateXY,
}

/// <summary>One <c>mirror_component</c> call.</summary>
public sealed class MirrorComponentSpec
{
    /// <summary>Instance names of the components to mirror.</summary>
    public IReadOnlyList<string> ComponentPaths { get; init; } = Array.Empty<string>();

    /// <summary>A standard plane, a reference-plane name, or a planar face pid.</summary>
    public string MirrorPlaneName { get; init; } = "";

    /// <summary>True writes opposite-hand part files; false inserts mirrored instances of the same parts.</summary>
    public bool Opposite { get; init; }

    public MirrorComponentOrientation Orientation { get; init; } = MirrorComponentOrientation.Mirrored;

    /// <summary>File-name suffix of opposite-hand parts.</summary>
    public string OppositeHandSuffix { get; init; } = MirrorComponentInputNormalizer.DefaultSuffix;
}
