using System.Collections.Generic;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.ShellCreate;

/// <summary>
/// Typed input for the create_shell tool.
/// Metres are the SW API unit; UnitConvert.MmToMeters converts from mm at the wire boundary.
/// The JSON property names below define the wire contract.
/// </summary>
public sealed class ShellCreateSpec : IComponentScopedSpec
{
    /// <summary>
    /// Wall thickness in metres (SW API unit). NEVER accept millimetres directly.
    /// Call UnitConvert.MmToMeters before passing here.
    /// </summary>
    [JsonPropertyName("thicknessMeters")]
    public double ThicknessMeters { get; init; }

    /// <summary>
    /// When true, wall thickness extends outward from the solid surface.
    /// Defaults to false (inward shell).
    /// </summary>
    [JsonPropertyName("outward")]
    public bool Outward { get; init; }

    /// <summary>
    /// A null value means the request supplied no component path.
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }

    /// <summary>
    /// Empty means no face is opened. Each row carries a PID, a selector, or both.
    /// </summary>
    [JsonPropertyName("openFaces")]
    public IReadOnlyList<ShellOpenFace> OpenFaces { get; init; } = [];

    /// <summary>
    /// The values are millimetres, unlike the spec's ThicknessMeters; convert through
    /// ShellFaceThickness.ThicknessMeters.
    /// </summary>
    [JsonPropertyName("multiThicknessFaces")]
    public IReadOnlyList<ShellFaceThickness> MultiThicknessFaces { get; init; } = [];
}

/// <summary>
/// At least one field is non-null in every row that PairOpenFaces builds.
/// </summary>
public sealed record ShellOpenFace(string? Pid, string? Selector);

/// <summary>
/// One face with its own wall thickness for a multi-thickness shell.
/// </summary>
public sealed class ShellFaceThickness
{
    [JsonPropertyName("facePid")]
    public string FacePid { get; init; } = "";

    [JsonPropertyName("thicknessMm")]
    public double ThicknessMm { get; init; }

    /// <summary>
    /// Example: ThicknessMm 2.5 gives 0.0025 m.
    /// </summary>
    public double ThicknessMeters => UnitConvert.MmToMeters(ThicknessMm);
}
