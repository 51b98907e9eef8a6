using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// One kind of pattern definition (linear or circular): how its counts, spacing and skipped
/// instances are read and written.
/// </summary>
public interface IPatternDefinitionFamily
{
    /// <summary>What the pattern is called in messages, e.g. "linear pattern".</summary>
    string Label { get; }

    /// <summary>True when instances are spaced by an angle rather than a distance.</summary>
    bool SpacingIsAngular { get; }

    bool SupportsSecondDirection { get; }

    IFeatureDefinitionAccessor Accessor { get; }

    PatternGeometry ReadGeometry(object definition);

    void WriteGeometry(object definition, PatternGeometryEdit edit);

    int ReadTotalInstances(object definition);

    object? ReadSkippedItemArray(object definition);

    /// <summary>Writes the skipped instances as given; null writes an empty value.</summary>
    void WriteSkippedItemArray(object definition, object? skipped);

    /// <summary>Clears the skipped instances by writing a count of zero.</summary>
    void ClearSkippedItemsByCount(object definition);

    /// <summary>The number of skipped instances the feature's definition reads back.</summary>
    bool TryReadSkippedCount(IFeature feature, out int count);
}
