/*
 * Maps a pattern feature's type name to a singleton that reads and writes that pattern's
 * definition data, so callers can treat linear and circular patterns alike. Each family casts the
 * untyped definition object to its own feature-data interface. It also grants and releases
 * selection access, reads and writes instance counts, spacing and direction, and handles the
 * skipped-instance array. The linear family covers two directions, while the circular one has one
 * direction plus an equal-spacing flag. The shared TryReadSkippedCount reads a feature's
 * definition and counts its skipped instances, turning any exception into false.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>The pattern definition families, found by the feature's type name.</summary>
public static class PatternDefinitionFamilies
{
    /// <summary>
    /// Unknown type names give null, so callers must handle features that are neither linear nor
    /// circular patterns; the circular family answers to two type names.
    /// </summary>
    public static IPatternDefinitionFamily? For(string typeName) => typeName switch
    {
        FeatureTypeNames.LinearPattern => Linear.Instance,
        FeatureTypeNames.CircularPattern or "CircPattern" => Circular.Instance,
        _ => null,
    };

    /// <summary>
    /// Anything that is not an array, including null, counts as zero skipped instances.
    /// </summary>
    private static int CountOf(object? skipped) => skipped is Array array ? array.Length : 0;

    private static bool TryReadSkippedCount(IFeature feature, Func<object, object?> read, Func<object, bool> canRead, out int count)
    {
        count = 0;
        try
        {
            // A missing definition, or one that belongs to the other family, returns false, so a
            // failed read is not mistaken for zero skips.
            if (feature.GetDefinition() is not { } definition || !canRead(definition)) return false;
            count = CountOf(read(definition));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private sealed class Linear : IPatternDefinitionFamily, IFeatureDefinitionAccessor
    {
        public static readonly Linear Instance = new();
        public string Label => "linear pattern";
        public bool SpacingIsAngular => false;
        public bool SupportsSecondDirection => true;
        public IFeatureDefinitionAccessor Accessor => this;
        public string DefinitionTypeName => "ILinearPatternFeatureData";

        public bool CanAccess(object definition) => definition is ILinearPatternFeatureData;

        public void Access(object definition, IModelDoc2 topDoc, IComponent2 component)
        {
            // A false result is raised as an exception rather than returned; Release is the
            // matching call that gives up the access.
            if (!((ILinearPatternFeatureData)definition).AccessSelections(topDoc, component))
                throw new InvalidOperationException("AccessSelections returned false.");
        }

        public void Release(object definition) => ((ILinearPatternFeatureData)definition).ReleaseSelectionAccess();

        public PatternGeometry ReadGeometry(object definition)
        {
            var data = (ILinearPatternFeatureData)definition;
            // The null in the fourth slot stands for the equal-spacing flag, which linear patterns
            // do not have.
            return new PatternGeometry(data.D1TotalInstances, data.D1Spacing, data.D1ReverseDirection, null,
                data.D2TotalInstances, data.D2Spacing, data.D2ReverseDirection);
        }

        public void WriteGeometry(object definition, PatternGeometryEdit edit)
        {
            var data = (ILinearPatternFeatureData)definition;
            // Only the fields the edit sets are written; a null field leaves the current value in
            // the definition.
            if (edit.Instances is { } n) data.D1TotalInstances = n;
            if (edit.Spacing is { } s) data.D1Spacing = s;
            if (edit.Reversed is { } r) data.D1ReverseDirection = r;
            if (edit.Instances2 is { } n2) data.D2TotalInstances = n2;
            if (edit.Spacing2Meters is { } s2) data.D2Spacing = s2;
            if (edit.Reversed2 is { } r2) data.D2ReverseDirection = r2;
        }

        public int ReadTotalInstances(object definition)
        {
            var data = (ILinearPatternFeatureData)definition;
            // Both directions are multiplied, with a second count below 1 treated as 1: 4 by 3
            // gives 12, and 4 with a second count of 0 gives 4.
            return data.D1TotalInstances * Math.Max(1, data.D2TotalInstances);
        }

        public object? ReadSkippedItemArray(object definition) => ((ILinearPatternFeatureData)definition).SkippedItemArray;

        public void WriteSkippedItemArray(object definition, object? skipped) =>
            ((ILinearPatternFeatureData)definition).SkippedItemArray = skipped;

        /// <summary>
        /// Skips are cleared by passing a count of 0 with an empty index array.
        /// </summary>
        public void ClearSkippedItemsByCount(object definition) =>
            ((ILinearPatternFeatureData)definition).ISetSkippedItemArray(0, Array.Empty<int>());

        public bool TryReadSkippedCount(IFeature feature, out int count) =>
            PatternDefinitionFamilies.TryReadSkippedCount(feature, ReadSkippedItemArray, CanAccess, out count);
    }

    private sealed class Circular : IPatternDefinitionFamily, IFeatureDefinitionAccessor
    {
        public static readonly Circular Instance = new();
        public string Label => "circular pattern";
        public bool SpacingIsAngular => true;
        public bool SupportsSecondDirection => false;
        public IFeatureDefinitionAccessor Accessor => this;
        public string DefinitionTypeName => "ICircularPatternFeatureData";

        public bool CanAccess(object definition) => definition is ICircularPatternFeatureData;

        public void Access(object definition, IModelDoc2 topDoc, IComponent2 component)
        {
            if (!((ICircularPatternFeatureData)definition).AccessSelections(topDoc, component))
                throw new InvalidOperationException("AccessSelections returned false.");
        }

        public void Release(object definition) => ((ICircularPatternFeatureData)definition).ReleaseSelectionAccess();

        public PatternGeometry ReadGeometry(object definition)
        {
            var data = (ICircularPatternFeatureData)definition;
            // The three second-direction slots are null because circular patterns have a single
            // direction.
            return new PatternGeometry(data.TotalInstances, data.Spacing, data.ReverseDirection, data.EqualSpacing,
                null, null, null);
        }

        public void WriteGeometry(object definition, PatternGeometryEdit edit)
        {
            var data = (ICircularPatternFeatureData)definition;
            if (edit.Instances is { } n) data.TotalInstances = n;
            // When an edit sets both, EqualSpacing is written before Spacing.
            if (edit.EqualSpacing is { } equal) data.EqualSpacing = equal;
            if (edit.Spacing is { } s) data.Spacing = s;
            if (edit.Reversed is { } r) data.ReverseDirection = r;
        }

        public int ReadTotalInstances(object definition) => ((ICircularPatternFeatureData)definition).TotalInstances;

        public object? ReadSkippedItemArray(object definition) => ((ICircularPatternFeatureData)definition).SkippedItemArray;

        public void WriteSkippedItemArray(object definition, object? skipped) =>
            ((ICircularPatternFeatureData)definition).SkippedItemArray = skipped;

        public void ClearSkippedItemsByCount(object definition) =>
            ((ICircularPatternFeatureData)definition).ISetSkippedItemArray(0, Array.Empty<int>());

        public bool TryReadSkippedCount(IFeature feature, out int count) =>
            PatternDefinitionFamilies.TryReadSkippedCount(feature, ReadSkippedItemArray, CanAccess, out count);
    }
}
