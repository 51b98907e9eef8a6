using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>The overall sizes a drawing is expected to dimension, taken from its plan.</summary>
public sealed record OverallSizesWanted(
    IReadOnlyList<double> ExtentsMm,
    bool Rotational,
    double? SheetThicknessMm,
    LinearUnitKind Unit,
    RoundFaceAxes RoundFaces)
{
    /// <summary>The wanted sizes when the plan asks for overall dimensions, otherwise null.</summary>
    public static OverallSizesWanted? Of(DrawingPlan plan, RoundFaceAxes roundFaces)
    {
        // The QA check name is matched ignoring case; without it no overall sizes are checked,
        // even when extents exist.
        if (!plan.QaChecks.Contains("HasOverallDimensions", StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        return Asked(plan, roundFaces);
    }

    /// <summary>The wanted sizes when the plan carries at least three model extents, otherwise null.</summary>
    public static OverallSizesWanted? Asked(DrawingPlan plan, RoundFaceAxes roundFaces)
    {
        var dimensionPlan = plan.AnnotationPolicy?.DimensionPlan;
        // Fewer than three extents, or no dimension plan at all, means there is nothing to
        // compare, so null is returned.
        if (dimensionPlan is not { ModelExtentsMm: { Length: >= 3 } extents })
        {
            return null;
        }

        return new OverallSizesWanted(
            extents,
            dimensionPlan.RotationalEnvelope,
            dimensionPlan.SheetThicknessMm,
            LinearUnitVocabulary.Canonical(plan.Meta.Units),
            roundFaces);
    }

    /// <summary>
    /// The extents the given dimensions do not cover, or null when there are dimensions but
    /// none of them has a readable value.
    /// </summary>
    public IReadOnlyList<double>? MissingOn(IReadOnlyList<DimensionLayoutInfo> dimensions)
    {
        // An empty list is not null: with no dimensions, every extent is reported missing. Null
        // means only that none of the dimension values could be read.
        if (dimensions.Count > 0 && dimensions.All(dimension => !dimension.ValueMm.HasValue))
        {
            return null;
        }

        // Dimensions without a value are dropped before matching, so a partly readable set is
        // judged only on its readable values.
        return EnvelopeDimensionWriter.MissingExtents(
            ExtentsMm,
            dimensions
                .Where(dimension => dimension.ValueMm.HasValue)
                .Select(dimension => new PrintedSize(dimension.Type, dimension.ValueMm!.Value, dimension.Text)),
            RoundFaces,
            Rotational,
            SheetThicknessMm);
    }
}
