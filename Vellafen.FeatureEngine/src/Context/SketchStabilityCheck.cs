using System.Runtime.InteropServices;

using SolidWorks.Interop.sldworks;

using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Turns a sketch's constrained status into one plain sentence — or nothing at all.
///
/// <para>
/// SolidWorks reports a sketch's definition state as a number: 2 under-defined,
/// 3 fully defined, 4 over-defined, 5 no solution, 6 an invalid solution.
/// </para>
/// </summary>
public static class SketchStabilityCheck
{
    /// <summary>
    /// Why a sketch's geometry cannot be trusted, or <see langword="null"/> when
    /// it can be.
    /// </summary>
    /// <param name="sketchName">the sketch's name, for the message only</param>
    /// <param name="constrainedStatus">the sketch's constrained status as SolidWorks reports it</param>
    /// <param name="space">which sketch space the sketch lives in; under-definition is reported only for a 2D sketch</param>
    public static string? DescribeInstability(
        string? sketchName, int constrainedStatus, SketchSpace space)
    {
        // Status 3 (fully defined) falls to the default arm and yields null, as does any number
        // not listed. Under-definition is reported only for a 2D sketch; a 3D sketch at status 2
        // also yields null.
        return (constrainedStatus, space) switch
        {
            (2, SketchSpace.Planar) =>
                $"Sketch '{sketchName}' is UNDER-DEFINED — its geometry "
                + "still has freedom to move, so this feature's position is provisional: a "
                + "later rebuild, drag, or added relation can shift it. Any coordinate "
                + "measured from it is a snapshot, not a guarantee. If the position must "
                + $"hold: {SketchDefinitionRemedy.ForUnderDefined(sketchName)}",

            (4, _) =>
                $"Sketch '{sketchName}' is OVER-DEFINED — it carries conflicting relations/dimensions. "
                + "SolidWorks solved it anyway, but the geometry may not be where the dimensions "
                + "say. Before trusting this feature's size or position: "
                + $"{SketchDefinitionRemedy.ForOverDefined(sketchName)}",

            (5, _) =>
                $"Sketch '{sketchName}' has NO SOLUTION — its constraints cannot be "
                + "satisfied, so its geometry is not where the dimensions claim. Fix the "
                + "sketch before building on it.",

            (6, _) =>
                $"Sketch '{sketchName}' solved to an INVALID solution — the profile is not "
                + "trustworthy and any feature built on it inherits that. Fix the sketch "
                + "before relying on this result.",

            _ => null,
        };
    }

    /// <summary>
    /// The reading for a feature, looked up by name on <paramref name="doc"/> —
    /// or <see langword="null"/> when there is nothing to report (no document,
    /// no such feature, or a feature that is not a sketch).
    /// </summary>
    /// <param name="doc">the part the feature lives in</param>
    /// <param name="sketchName">the sketch's name, exactly as it stands in the tree</param>
    public static string? TryDescribeInstability(IModelDoc2? doc, string? sketchName)
    {
        // A missing document or name is treated as "nothing to report", not as an error, so
        // callers can pass through whatever they hold.
        if (doc is null || sketchName is null) return null;

        // The lookup goes by the exact tree name; a feature that is not a sketch still comes back
        // null from DescribeSketch.
        IFeature? sketch = FeatureNameSearch.FindSketchByName(doc, sketchName);
        return sketch is null ? null : DescribeSketch(sketch);
    }

    /// <summary>
    /// Appends to <paramref name="result"/>'s <see cref="IOperationResult.Warnings"/>
    /// one reading per sketch this operation consumed, when the op wrote a
    /// feature and <paramref name="result"/> succeeded — otherwise returns
    /// <paramref name="result"/> unchanged. Readings already among the warnings
    /// are not repeated.
    /// </summary>
    /// <param name="featureDoc">the part the op wrote into — find the feature there</param>
    /// <param name="result">the op's result, unchanged except for the warnings appended</param>
    public static IOperationResult WarnAboutConsumedSketches(IModelDoc2 featureDoc, IOperationResult result)
    {
        // Only a successful op that added at least one feature is inspected. A failed op, or one
        // that changed nothing or removed features, keeps its result as is.
        if (!result.Success || result.FeatureCountDelta <= 0) return result;

        // The feature is found again by the name the result carries. If it cannot be found, the
        // result passes through without warnings.
        IFeature? feature = FeatureLookup.ByName(featureDoc, result.FeatureName);
        if (feature is null) return result;

        // OfType drops the null readings of stable sketches. The ordinal Contains skips a sentence
        // already present, so running this twice on one result adds nothing the second time.
        List<string> warnings = ConsumedSketches(feature)
            .Select(DescribeSketch)
            .OfType<string>()
            .Where(warning => !result.Warnings.Contains(warning, StringComparer.Ordinal))
            .ToList();

        // A new result is built only when something was added, so an unchanged result is the same
        // instance the caller passed in.
        return warnings.Count == 0
            ? result
            : OperationResult.From(result) with { Warnings = [.. result.Warnings, .. warnings] };
    }

    /// <summary>
    /// Yields every sketch among <paramref name="feature"/>'s subfeatures.
    /// </summary>
    private static IEnumerable<IFeature> ConsumedSketches(IFeature feature)
    {
        // The list is filled eagerly, so a COM failure halfway through still returns the sketches
        // found up to that point.
        var consumed = new List<IFeature>();

        // A COM error or a released object ends the walk quietly; the warnings are advisory and
        // must not fail the op.
        try
        {
            for (IFeature? sub = feature.GetFirstSubFeature() as IFeature;
                 sub is not null;
                 sub = sub.GetNextSubFeature() as IFeature)
            {
                // Only sketch subfeatures count; other subfeatures are skipped.
                if (sub.GetSpecificFeature2() is ISketch) consumed.Add(sub);
            }
        }
        catch (ExternalException) { }
        catch (InvalidComObjectException) { }

        return consumed;
    }

    /// <summary>
    /// The sentence for a feature that is a sketch, or <see langword="null"/>
    /// when it is not one (or no longer answers).
    /// </summary>
    private static string? DescribeSketch(IFeature feature)
    {
        // A feature whose COM object is gone yields null rather than throwing, the same as a
        // non-sketch.
        try
        {
            return feature.GetSpecificFeature2() is ISketch sketch
                ? DescribeInstability(
                    feature.Name,
                    sketch.GetConstrainedStatus(),
                    sketch.Is3D() ? SketchSpace.Spatial : SketchSpace.Planar)
                : null;
        }
        catch (ExternalException) { return null; }
        catch (InvalidComObjectException) { return null; }
    }
}
