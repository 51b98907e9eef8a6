using System;
using System.Collections.Generic;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>Places section views ahead of the arbiter, so it respects them.</summary>
/// <remarks>
/// Each section gets a locked reservation beside its parent, solved by <see cref="SectionAnchorSolver"/>, so
/// <see cref="ViewPlacementSolver"/> can only place the other views around it. <see cref="Reflow"/> moves a
/// reservation again once the views around it have been placed.
/// </remarks>
internal static class SectionSlotReserver
{
    /// <summary>Marks an id that names a spot to reserve rather than a view to draw in it.</summary>
    public const string IdPrefix = "reserved:";

    /// <summary>Whether <paramref name="id"/> is a reserved spot (<see cref="IdPrefix"/> above).</summary>
    public static bool IsReservation(string id) =>
        id is not null && id.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The section a reserved spot belongs to — <paramref name="id"/> unchanged when it is neither.</summary>
    public static string SectionIdOf(string id) =>
        IsReservation(id) ? id[IdPrefix.Length..] : id;

    /// <summary>
    /// The locked spot for each section, solved beside its parent's outline. A remembered centre in
    /// <c>PreferredCentreMetres</c> is handed to the solver as the preferred spot.
    /// </summary>
    /// <remarks>
    /// <paramref name="keepOuts"/> is what every spot is kept out of, together with the parents' own outlines.
    /// Each new reservation is added to it once placed, so two sections chosen together cannot overlap one another.
    /// </remarks>
    public static List<ViewPlacementSolver.Item> Build(
        IReadOnlyList<Request> requests,
        double[] drawableArea,
        double annotationReserveMetres,
        IReadOnlyList<double[]>? keepOuts = null)
    {
        // An empty list, not null, is what a caller gets when there is nothing to reserve; null
        // from Reflow means a failure instead.
        var slots = new List<ViewPlacementSolver.Item>();
        if (requests is null) return slots;

        // One gap, derived from the annotation reserve, is shared by every section in this batch.
        var gap = SectionAnchorSolver.GapForReserve(annotationReserveMetres);

        // A reservation must never be placed over a parent view, so every parent's outline is kept out as well.
        var keepOut = new List<double[]>(keepOuts ?? []);
        foreach (var request in requests)
        {
            // Outlines shorter than four values are skipped here and again below, so a malformed
            // parent neither blocks space nor gets a reservation.
            if (request?.ParentOutline is { Length: >= 4 } parent) keepOut.Add(parent);
        }

        foreach (var request in requests)
        {
            if (request is null || string.IsNullOrWhiteSpace(request.SectionId)) continue;
            var outline = request.ParentOutline;
            if (outline is null || outline.Length < 4) continue;
            // Abs lets a parent outline given with its corners in either order still yield a
            // positive size.
            var width = Math.Abs(outline[2] - outline[0]);
            var height = Math.Abs(outline[3] - outline[1]);
            // A zero-width or zero-height parent would give an empty reservation that collides
            // with nothing, so it is skipped.
            if (width <= 0d || height <= 0d) continue;
            // Only a direction that fixes the cut axis can turn the cut away from vertical.
            var vertical = !ViewProjectionDirections.FixesCutAxis(request.SectionDirection)
                || ViewProjectionDirections.ImpliesVerticalCut(request.SectionDirection);

            // The cut is assumed through the middle of the parent, e.g. an outline of 0.1, 0.2,
            // 0.3, 0.4 cuts at 0.2, 0.3.
            double[] cut = [(outline[0] + outline[2]) / 2.0, (outline[1] + outline[3]) / 2.0];
            var axis = ViewAlignmentPolicy.FreeAxisFor(request.CreationIntent, vertical);
            var centre = SectionAnchorSolver.Solve(outline, vertical, keepOut, drawableArea, cut,
                gap, request.PreferredCentreMetres, null, axis);
            // This is what stops a later section in the same call from landing on this one; the
            // slot below gets its own copy of the box.
            keepOut.Add(Box(centre[0], centre[1], width, height));
            slots.Add(new ViewPlacementSolver.Item
            {
                Id = IdPrefix + request.SectionId,
                Outline = Box(centre[0], centre[1], width, height),
                Axis = axis,
                Locked = true,
                AnnotationReserveMetres = annotationReserveMetres,
                CentreFidelity = ViewCenterSources.Fidelity(
                    request.CentreWasLearned && request.PreferredCentreMetres is { Length: >= 2 } ? "learned" : null),
            });
        }
        return slots;
    }

    /// <summary>
    /// Re-lays <paramref name="slots"/> once the arbiter has placed the views they stand beside. A reservation
    /// that still fits keeps its spot; one that now collides moves to the nearest free spot, kept clear of every
    /// placed view. <c>null</c> when a reservation is degenerate or finds no free spot.
    /// </summary>
    public static List<ViewPlacementSolver.Item>? Reflow(
        IReadOnlyList<ViewPlacementSolver.Item> slots,
        IReadOnlyList<double[]> placedOutlines,
        double[]? drawableArea,
        IReadOnlyList<double[]>? keepOuts)
    {
        // Null rather than an empty list, so a caller treats nothing to reflow the same as a
        // failed reflow.
        if (slots.Count == 0) return null;

        var taken = new List<double[]>(keepOuts ?? []);
        // Placed views are grown by the minimum gap, so a reservation that merely touches a grown
        // box still sits that gap away.
        foreach (var outline in placedOutlines)
            if (outline is { Length: >= 4 }) taken.Add(Grown(outline));

        var settled = new List<ViewPlacementSolver.Item>(slots.Count);
        foreach (var slot in slots)
        {
            // Unlike Build, no Abs here: slots are expected to come from Build with their corners
            // ordered, and a reversed one fails the whole reflow.
            var width = slot.Outline[2] - slot.Outline[0];
            var height = slot.Outline[3] - slot.Outline[1];
            if (width <= 0d || height <= 0d) return null;
            var wanted = DerivedViewCandidates.Centre(slot.Outline);

            // A slot that still fits keeps its exact centre, so a learned spot is not disturbed
            // without cause.
            var centre = Fits(slot.Outline, drawableArea, taken)
                ? wanted
                : FreeCentre(width, height, wanted, drawableArea, taken, slot.Axis);
            // One slot with no free spot fails the whole reflow rather than returning a partial
            // layout.
            if (centre is null) return null;

            var outline = Box(centre[0], centre[1], width, height);
            // Each settled slot is added grown too, so later slots keep the same gap from it as
            // from placed views.
            taken.Add(Grown(outline));
            settled.Add(new ViewPlacementSolver.Item
            {
                Id = slot.Id,
                Outline = outline,
                Axis = slot.Axis,
                Locked = true,
                AnnotationReserveMetres = slot.AnnotationReserveMetres,
                CentreFidelity = slot.CentreFidelity,
            });
        }
        return settled;
    }

    /// <summary>
    /// The first clear spot near <paramref name="preferNear"/> across the free space along the alignment's free
    /// axis, or <c>null</c> when there is none.
    /// </summary>
    private static double[]? FreeCentre(
        double width,
        double height,
        double[] preferNear,
        double[]? drawableArea,
        IReadOnlyList<double[]> blocked,
        ViewPlacementSolver.FreeAxis freeAxis)
    {
        // Candidates come nearest first around the wanted centre, so the first that fits is taken.
        foreach (var candidate in DerivedViewCandidates.AcrossFreeSpace(
            drawableArea, width, height, preferNear, freeAxis, lockedTo: preferNear))
        {
            if (Fits(Box(candidate[0], candidate[1], width, height), drawableArea, blocked)) return candidate;
        }
        return null;
    }

    private static double[] Grown(double[] box) =>
    [
        box[0] - DrawingLayoutConstants.MinViewGapMetres,
        box[1] - DrawingLayoutConstants.MinViewGapMetres,
        box[2] + DrawingLayoutConstants.MinViewGapMetres,
        box[3] + DrawingLayoutConstants.MinViewGapMetres,
    ];

    private static bool Fits(double[] box, double[]? drawableArea, IReadOnlyList<double[]> taken)
    {
        // With no usable drawable area, only collisions are checked and the sheet edge is not
        // enforced.
        if (drawableArea is { Length: >= 4 } && !RectGeometry.Contains(drawableArea, box)) return false;
        foreach (var other in taken) if (RectGeometry.Intersect(box, other)) return false;
        return true;
    }

    private static double[] Box(double centreX, double centreY, double width, double height) =>
    [
        centreX - width / 2.0, centreY - height / 2.0, centreX + width / 2.0, centreY + height / 2.0,
    ];

    /// <summary>One section to reserve a spot for.</summary>
    public sealed class Request
    {
        public string SectionId { get; init; } = "";
        public double[]? ParentOutline { get; init; }
        public double[]? PreferredCentreMetres { get; init; }

        /// <summary>Whether <see cref="PreferredCentreMetres"/> came from a remembered plan.</summary>
        public bool CentreWasLearned { get; init; }

        /// <summary>The section's projection direction; <c>null</c> when unknown.</summary>
        public string? SectionDirection { get; init; }

        /// <summary>The section function's own creation intent, which picks the alignment's free axis.</summary>
        public string? CreationIntent { get; init; }
    }
}
