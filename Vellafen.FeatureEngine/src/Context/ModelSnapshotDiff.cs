using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Context;

/// <summary>Reduces two <see cref="ModelSnapshot"/>s of the same document to a <see cref="ModelSnapshotDelta"/>: which features were added, removed, or changed, and a generic field-by-field account of each change, plus dimensions that moved. Features match by name; the comparison stays purely mechanical (strings only compare for equal, dimension values within tolerance).</summary>
public static class ModelSnapshotDiff
{
    /// <summary>The absolute tolerance under which two dimension values count as unchanged.</summary>
    public const double DimensionEpsilon = 1e-06;

    // Field names for the feature properties compared outside the serialized fact pairs.
    const string SuppressedKey = "suppressed";
    const string TypeKey = "type";

    /// <summary>The delta from <paramref name="before"/> to <paramref name="after"/>; both snapshots must be of the same document.</summary>
    public static ModelSnapshotDelta Between(ModelSnapshot before, ModelSnapshot after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var beforeFeatures = ByName(before.Features);
        var afterFeatures = ByName(after.Features);

        var added = after.Features.Where(f => !beforeFeatures.ContainsKey(f.Name)).ToList();
        var removed = before.Features.Where(f => !afterFeatures.ContainsKey(f.Name)).ToList();

        var changed = new List<FeatureChange>();
        var unchanged = 0;
        // Walks after-order so changed features keep the after snapshot's order; features only in
        // the before snapshot are counted as removed, not here.
        foreach (var feature in after.Features)
        {
            if (!beforeFeatures.TryGetValue(feature.Name, out var previous))
                continue;
            var fields = CompareFeature(previous, feature);
            if (fields.Count == 0)
                unchanged++;
            else
                changed.Add(new FeatureChange(feature.Name, feature.TypeName, fields));
        }

        return new ModelSnapshotDelta(added, removed, changed, CompareDimensions(before.Dimensions, after.Dimensions), unchanged);
    }

    static Dictionary<string, ModelSnapshotFeature> ByName(IReadOnlyList<ModelSnapshotFeature> features)
    {
        var map = new Dictionary<string, ModelSnapshotFeature>(StringComparer.OrdinalIgnoreCase);
        foreach (var feature in features)
            map[feature.Name] = feature;
        return map;
    }

    static List<FieldChange> CompareFeature(ModelSnapshotFeature before, ModelSnapshotFeature after)
    {
        var changes = new List<FieldChange>();

        // Type names compare ignoring case, so a case-only difference in type is not a change.
        if (!string.Equals(before.TypeName, after.TypeName, StringComparison.OrdinalIgnoreCase))
            changes.Add(new FieldChange(TypeKey, before.TypeName, after.TypeName));

        if (before.Suppressed != after.Suppressed)
            changes.Add(new FieldChange(SuppressedKey, Text(before.Suppressed), Text(after.Suppressed)));

        var beforeFacts = Facts(before.Facts);
        var afterFacts = Facts(after.Facts);
        // Fact keys compare case-sensitively here, unlike feature and dimension names. A key
        // present on one side only is reported with null on the other side.
        foreach (var key in beforeFacts.Keys.Concat(afterFacts.Keys).Distinct(StringComparer.Ordinal))
        {
            beforeFacts.TryGetValue(key, out var beforeValue);
            afterFacts.TryGetValue(key, out var afterValue);
            if (!string.Equals(beforeValue, afterValue, StringComparison.Ordinal))
                changes.Add(new FieldChange(key, beforeValue, afterValue));
        }

        return changes;
    }

    /// <remarks>A dimension present in both snapshots with an equal unit compares its values under an absolute tolerance; anything else is a change.</remarks>
    static List<DimensionChange> CompareDimensions(IReadOnlyList<ModelSnapshotDimension> before, IReadOnlyList<ModelSnapshotDimension> after)
    {
        var beforeByName = ByName(before);
        var afterByName = ByName(after);

        var changed = new List<DimensionChange>();
        // Keys are merged ignoring case, so a dimension renamed only in case is matched rather
        // than reported as removed and added.
        foreach (var name in beforeByName.Keys.Concat(afterByName.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            beforeByName.TryGetValue(name, out var prev);
            afterByName.TryGetValue(name, out var next);
            // A unit change is reported even when the numbers are equal. The tolerance is
            // absolute: 10.0000005 against 10.0000010 is unchanged, 10.0 against 10.000002 is
            // changed.
            if (prev is not null && next is not null
                && string.Equals(prev.Unit, next.Unit, StringComparison.Ordinal)
                && Math.Abs(prev.Value - next.Value) <= DimensionEpsilon)
            {
                continue;
            }
            // Unit and driven state come from the after side when it exists, falling back to the
            // before side; a dimension missing from both sides never reaches here.
            changed.Add(new DimensionChange(name, next?.Unit ?? prev?.Unit ?? "", prev?.Value, next?.Value, next?.Driven ?? prev?.Driven));
        }
        return changed;
    }

    static Dictionary<string, ModelSnapshotDimension> ByName(IReadOnlyList<ModelSnapshotDimension> dimensions)
    {
        var map = new Dictionary<string, ModelSnapshotDimension>(StringComparer.OrdinalIgnoreCase);
        foreach (var dimension in dimensions)
            map[dimension.Name] = dimension;
        return map;
    }

    static Dictionary<string, string> Facts(IReadOnlyList<string> facts)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var fact in facts)
        {
            // Only the first '=' splits, so a value may itself contain '='. Entries with no '=' or
            // a leading '=' (empty key) are dropped; a repeated key keeps its last value. Example:
            // "depth=10=mm" gives key "depth", value "10=mm".
            var separator = fact.IndexOf('=');
            if (separator > 0)
                map[fact[..separator]] = fact[(separator + 1)..];
        }
        return map;
    }

    /// <summary>
    /// Keeps null distinct from false, so a suppression state that became unknown still shows as a
    /// change.
    /// </summary>
    static string? Text(bool? value) => value switch
    {
        null => null,
        false => "false",
        _ => "true"
    };
}
