namespace Vellafen.Drawings.Qa;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

/// <summary><para>One readability repair: the edit request that fixes a gap and the
/// reason it was planned.</para></summary>
/// <param name="Request">The one edit request.</param>
/// <param name="Why">The repair vocabulary token naming the gap it fixes.</param>
public sealed record ReadabilityRepair(DrawingEditRequest Request, string Why);

/// <summary><para>Plans, without touching SolidWorks, the edit requests that fix the
/// readability findings still listed. A request is not a fix: the caller applies
/// it.</para></summary>
public static class ReadabilityRepairs {
    /// <summary><para>The repairs for an explicit work list. Legible-view repairs win
    /// whenever any apply; otherwise the table-seat repairs are returned, followed by
    /// the text-seat repairs when <paramref name="ddm"/> is given.
    /// <paramref name="sheet"/> and <paramref name="toRepair"/> are required.</para></summary>
    public static IReadOnlyList<ReadabilityRepair> Plan(
        DrawingDocumentModel? ddm, DrawingLayoutSnapshot sheet,
        DrawingPlan plan, ReadabilityWorkList toRepair,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(toRepair);
        var legible = LegibleViews.Plan(sheet, plan);
        var seated = TableSeats.Plan(sheet, plan, toRepair);
        // All three plans are built before the choice below, so a cancellation requested during
        // text planning still throws even when legible-view repairs end up returned.
        var text = ddm is null ? [] : TextSeats.Plan(ddm, toRepair, cancellationToken);
        // Legible-view repairs replace the rest rather than join them; table and text seats are
        // planned again on a later round once the views read.
        if (legible.Count > 0) return legible;
        // Table-seat repairs always come before text-seat repairs; with no model the text part is
        // empty and only table seats return.
        return [.. seated, .. text];
    }

    /// <summary>Whether any item still listed to repair names this gate on this view.</summary>
    internal static bool ListsGate(
        ReadabilityWorkList toRepair, string code, string view) =>
        toRepair.Markers.Any(marker =>
            marker.Code == $"gate.{code}" &&
            string.Equals(marker.ViewName, view, StringComparison.Ordinal));
}
