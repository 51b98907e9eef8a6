using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.FeatureRename;

/// <summary>
/// Specification for renaming a SolidWorks entity (feature, component, configuration, body).
/// </summary>
public sealed record FeatureRenameSpec : IComponentScopedSpec
{
    /// <summary>
    /// Holds the current, existing name of the item to rename.
    /// </summary>
    public required string FeatureName { get; init; }

    public required string NewName { get; init; }

    // IComponentScopedSpec.ComponentPath / EntityType (init-only).
    public string? ComponentPath { get; init; }

    public string? EntityType { get; init; }
}
