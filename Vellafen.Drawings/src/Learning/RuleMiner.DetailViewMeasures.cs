namespace Vellafen.Drawings.Learning;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;

/// <summary>
///     Everything described in the section above, done from the library and from cases that each
///     already passed the gate. What a skeleton rule can know is the part that needed nothing but
///     geometry; the rest is written down to wait for the one that has.
/// </summary>
public sealed partial class RuleMiner
{
    private static readonly Func<ReferenceRecord, string?> NoRowTypes = _ => null;

    /// <summary>
    ///     Where on the parent's sheet does the view keep its pose, as a fraction of the view's own size
    ///     measured in the sheet's millimetres? That is the whole placement, when checking does not move
    ///     any of the views that were already laid down. The middle of the frame sits `-R·t` on the
    ///     sheet's own axes — `view_frame`'s transform, running the other way — and the centres of what
    ///     the view draws are taken instead when there are no frames, which for the front view is near
    ///     enough the same point and for a bare SecondProjection is the same point exactly.
    /// </summary>
    private static double[]? WhatTheViewIsCentredOn(DdmView? view)
    {
        var transform = view?.ModelToView;
        // Anything shorter than TransformLength has no translation in slots 9..11, so the view has
        // no centre to report.
        if (transform is null || transform.Length < TransformLength)
        {
            return null;
        }

        // The frame centre is -Rᵀ·t: for each axis, column `axis` of the 3×3 rotation in slots
        // 0..8 is dotted with the translation in slots 9..11. With identity rotation and t = (2,
        // 3, 4) the centre is (-2, -3, -4).
        return GeometryAxis.All.Select(axis =>
            -((transform[axis] * transform[9]) + (transform[axis + 3] * transform[10]) +
              (transform[axis + 6] * transform[11])))
            .ToArray();
    }

    private static JsonNode? CutOfParentExtent(IEnumerable<(DdmView Detail, DrawingDocumentModel Ddm)> details)
    {
        var offsets = new List<double[]>();
        foreach (var (detail, ddm) in details)
        {
            var parent = string.IsNullOrEmpty(detail.BaseViewName)
                ? null
                : ddm.Views.FirstOrDefault(v => v.Name == detail.BaseViewName);
            var drawn = DrawnBox(detail);
            var parentDrawn = DrawnBox(parent);
            if (drawn is null || parentDrawn is null)
            {
                continue;
            }

            // The box is read as [min0, min1, max0, max1], so index 2 minus index 0 is the first
            // axis and index 3 minus index 1 the second; the offsets below divide each axis by the
            // parent's extent on that same axis.
            var height = parentDrawn[2] - parentDrawn[0];
            var width = parentDrawn[3] - parentDrawn[1];
            // A parent with zero or negative extent would divide by zero or flip the sign, so it
            // is dropped rather than counted.
            if (height <= 0 || width <= 0)
            {
                continue;
            }

            offsets.Add([
                Math.Round(((drawn[0] + drawn[2] - (parentDrawn[0] + parentDrawn[2])) / 2.0) / height, 3),
                Math.Round(((drawn[1] + drawn[3] - (parentDrawn[1] + parentDrawn[3])) / 2.0) / width, 3)
            ]);
        }

        if (offsets.Count == 0)
        {
            return null;
        }

        // Each axis takes its own median, so the result need not be an offset any single drawing
        // had.
        return new JsonArray(
            JsonValue.Create(Math.Round(Percentile(offsets.Select(c => c[0]).OrderBy(v => v).ToList(), 0.5), 3)),
            JsonValue.Create(Math.Round(Percentile(offsets.Select(c => c[1]).OrderBy(v => v).ToList(), 0.5), 3)));
    }

    /// <summary>
    ///     The box the view draws in, in view-plane metres — what the Reader already pulled out of the
    ///     file, and the same box the refusal list is about the size of.
    /// </summary>
    private static double[]? DrawnBox(DdmView? view)
    {
        var polylines = view?.Polylines;
        return polylines is { Decoded: true, BboxView: { Length: >= 4 } box } ? box : null;
    }

    /// <summary>
    ///     Where the view is centred after the parent's centre is taken away, as a fraction of the
    ///     parent's sheet size — the placement standard said is there to be written down, and which the
    ///     first measurement of it showed the views put there anyway. The same arithmetic the rebuilt
    ///     drawing is ticked against (`ddm_conformance.compare`), run the other way: there the parent's
    ///     <c>view_frame</c> is the one *produced*, here it is the one as *drawn*.
    /// </summary>
    private static JsonNode? CentreOfParentSpan(IEnumerable<(DdmView Detail, DrawingDocumentModel Ddm)> details)
    {
        var offsets = new List<double[]>();
        foreach (var (detail, ddm) in details)
        {
            var parent = string.IsNullOrEmpty(detail.BaseViewName)
                ? null
                : ddm.Views.FirstOrDefault(v => v.Name == detail.BaseViewName);
            var here = WhatTheViewIsCentredOn(detail);
            var there = WhatTheViewIsCentredOn(parent);
            var span = ModelSpan(parent);
            // One span is shared by both axes, the longer side of the parent's sheet box divided
            // by its scale, so the two fractions stay in the same unit.
            if (here is null || there is null || span is null or <= 0)
            {
                continue;
            }

            offsets.Add(GeometryAxis.All.Select(axis => Math.Round((here[axis] - there[axis]) / span.Value, 3))
                .ToArray());
        }

        if (offsets.Count == 0)
        {
            return null;
        }

        return new JsonArray(GeometryAxis.All.Select(axis =>
                JsonValue.Create(
                    Math.Round(Percentile(offsets.Select(o => o[axis]).OrderBy(v => v).ToList(), 0.5), 3)))
            .ToArray());
    }

    /// <summary>
    ///     How far the cut reads on each of its parent's sides, as fractions of the parent — the same
    ///     arithmetic the pixels are: view 108 against 116 at scale 0.75 and cut 0.6, an <c>8×6.5 mm</c>
    ///     circle under a <c>100×55 mm</c> parent in the measured file, so <c>0.08</c> and <c>0.118</c>.
    ///     <see langword="null"/> when either view has not been read.
    /// </summary>
    private static double? CircleSpanOfParent(DdmView detail, DrawingDocumentModel ddm)
    {
        var parent = string.IsNullOrEmpty(detail.BaseViewName)
            ? null
            : ddm.Views.FirstOrDefault(v => v.Name == detail.BaseViewName);
        var cut = ModelSpan(detail);
        var parentSpan = ModelSpan(parent);
        // A zero or negative cut span still passes through as a ratio; only the parent's span is
        // guarded against dividing by zero.
        return cut is null || parentSpan is null or <= 0 ? null : Math.Round(cut.Value / parentSpan.Value, 3);
    }

    private static double? ModelSpan(DdmView? view)
    {
        var polylines = view?.Polylines;
        if (polylines is null or { Decoded: false } ||
            polylines is not { BboxSheetM.Length: >= 4 })
        {
            return null;
        }

        // Without a positive scale the sheet box cannot be turned into model size, so the view is
        // skipped rather than measured at 1:1.
        if (view!.ScaleDecimal is not { } scale || scale <= 0)
        {
            return null;
        }

        var box = polylines.BboxSheetM;
        // Dividing the sheet box by the scale turns sheet metres back into model size: a 0.1 m
        // side at scale 0.5 spans 0.2.
        return Math.Max(box[2] - box[0], box[3] - box[1]) / scale;
    }

    private static string DetailSubjectKind(DdmView view) =>
        view.DetailSubject?.FeatureType is { Length: > 0 } featureType
            ? featureType
            : (view.DetailSubject?.Component is not (null or "")
                ? LabelPerComponent
                : "unresolved");

    private static (string Direction, double Millimetres)? Placement(DdmView detail, DrawingDocumentModel ddm)
    {
        var parent = string.IsNullOrEmpty(detail.BaseViewName)
            ? null
            : ddm.Views.FirstOrDefault(v => v.Name == detail.BaseViewName);
        var parentBox = parent?.Polylines;
        var detailBox = detail.Polylines;
        if (parentBox is null or { Decoded: false } || detailBox is null or { Decoded: false } ||
            parentBox is not { BboxSheetM.Length: >= 4 } || detailBox is not { BboxSheetM.Length: >= 4 })
        {
            return null;
        }

        var parentBoundsSheetM = parentBox.BboxSheetM;
        var detailBoundsSheetM = detailBox.BboxSheetM;
        // The direction comes only from the difference between the two box centres; the gap is
        // then measured edge to edge along that direction.
        var frame = ProjectionFrames.PlacementFrom(
            ((detailBoundsSheetM[0] + detailBoundsSheetM[2]) / 2) - ((parentBoundsSheetM[0] + parentBoundsSheetM[2]) / 2),
            ((detailBoundsSheetM[1] + detailBoundsSheetM[3]) / 2) -
            ((parentBoundsSheetM[1] + parentBoundsSheetM[3]) / 2));
        if (frame is null)
        {
            return null;
        }

        double gap = frame.Value switch
        {
            ViewPlacement.Right => detailBoundsSheetM[0] - parentBoundsSheetM[2],
            ViewPlacement.Left => parentBoundsSheetM[0] - detailBoundsSheetM[2],
            ViewPlacement.Above => detailBoundsSheetM[1] - parentBoundsSheetM[3],
            _ => parentBoundsSheetM[1] - detailBoundsSheetM[3]
        };
        // A detail overlapping its parent gives a negative gap, and it is kept as a negative
        // value.
        return (ProjectionFrames.Name(frame.Value), Math.Round(gap * MetresToMm, 1));
    }

    private static string? ParentRole(DdmView detail, DrawingDocumentModel ddm)
    {
        if (string.IsNullOrEmpty(detail.BaseViewName))
        {
            return null;
        }

        var parent = ddm.Views.FirstOrDefault(v => v.Name == detail.BaseViewName);
        return parent is null ? null : DdmViewRoles.RoleOf(parent, ddm);
    }

    private static JsonNode? MostOften(IEnumerable<string> values)
    {
        // Empty and null texts are not votes; if nothing is left the rule has no value at all.
        var counted = values.Where(value => value is not null and not "").ToList();
        return counted.Count == 0
            ? null
            : (JsonNode?)counted.GroupBy(value => value, StringComparer.Ordinal)
                .OrderByDescending(group => group.Count()).ThenBy(group => group.Key, StringComparer.Ordinal)
                .First()
                .Key;
    }

    /// <summary>
    ///     The detail's factor as a fraction of its parent's: <c>0.5 / 0.75</c> for a canonical spaced
    ///     ratio, and <see langword="null"/> when either view has never been given an authored scale.
    /// </summary>
    private static double? DetailRatio(DdmView detail, DrawingDocumentModel ddm)
    {
        if (detail.ScaleDecimal is not { } detailScale || detailScale <= 0)
        {
            return null;
        }

        var parent = string.IsNullOrEmpty(detail.BaseViewName)
            ? null
            : ddm.Views.FirstOrDefault(v => v.Name == detail.BaseViewName);
        double? parentScale = parent?.ScaleDecimal;
        // A parent without its own scale, or no parent at all, falls back to the scale of the
        // sheet the detail sits on.
        if (parentScale is null)
        {
            var sheet = ddm.Sheets.FirstOrDefault(x => x.Id == detail.Sheet);
            parentScale = sheet is { ScaleNumerator: > 0, ScaleDenominator: > 0 }
                ? sheet.ScaleNumerator.Value / sheet.ScaleDenominator!.Value
                : null;
        }

        // Rounded to six places, so 0.5 / 0.75 is stored as 0.666667.
        return parentScale is (> 0 and var resolved) ? Math.Round(detailScale / resolved, 6) : null;
    }

    /// <summary>
    ///     One text read against the measured value on its dimension — the same agreement rule the rest
    ///     of the checking uses, with the allowance of the text's last printed place.
    /// </summary>
    private sealed record ReadDimension(
        ReferenceRecord Record, DrawingDocumentModel Ddm, DdmDimension Dim, DimensionTextReading Reading)
    {
        public bool Agrees(double millimetresPerUnit) =>
            Reading.IsReadable && millimetresPerUnit > 0 && Dim.SystemValueMm is { } measured &&
            Math.Abs(measured - (Reading.Value!.Value * millimetresPerUnit)) <=
            DimensionText.ToleranceMm(Reading, millimetresPerUnit);
    }

    /// <summary>
    ///     The drawing notes the way they are worded: which leader the note hangs off and what is written
    ///     on it.
    /// </summary>
    private sealed record AnnotationRead(
        ReferenceRecord Record, DrawingDocumentModel Ddm, IReadOnlyList<ReadLeaderNote> Notes);
}
