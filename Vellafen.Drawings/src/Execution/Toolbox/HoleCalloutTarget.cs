using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The arc <c>add_hole_callout</c> will point at, resolved from the drafter's request before any callout
/// machinery runs.
/// </summary>
/// <remarks>
/// <para>
/// A hole callout names a diameter, and a view does not always show only one diameter among its circular
/// edges. A filleted plate laid face-on is the typical case: the fillet corners project to arcs just as the
/// drilled holes do, so the view carries several groups and no way to ask for one without saying which.
/// </para>
/// <para>
/// Two ways to be told which hole, and they are not equal. <see cref="Entity"/> is the exact edge the
/// request names, resolved from the model, so choosing it cannot be wrong. A requested diameter is the
/// weaker sibling: it names a <b>class</b>, every edge of that diameter in the view. With neither, the
/// first group the view shows is taken, and <see cref="Chosen"/> says so.
/// </para>
/// </remarks>
internal sealed record HoleCalloutTarget(
    double DiameterMm,
    VisibleEntity? Entity,
    IReadOnlyList<CircularEdgeGroup> Groups,
    bool Chosen,
    string? Refusal)
{
    private const string Tool = "add_hole_callout";
    private const string MmFormat = "0.###";

    /// <summary>
    /// Resolves what the drafter asked for, or refuses when nothing in the view is it.
    /// </summary>
    public static HoleCalloutTarget Resolve(
        ToolContext context,
        IView view,
        string viewName,
        DrawingEditRequest request)
    {
        var groups = ViewCircularEdgeSelector.CircularEdgeGroups(view);
        if (groups.Count == 0)
        {
            // An empty view is refused before the request is read. Even an explicit entity cannot
            // attach a callout where no circular edge is shown.
            return Refuse(
                groups,
                $"RC-NO-ENTITY: {Tool}: '{viewName}' shows no circular edge — a " +
                "hole callout must attach to one, and only a view looking along the hole's axis shows it as a circle");
        }

        if (request.EntityId is not null)
        {
            // Once an entity id is given, a failure to resolve it refuses outright. It never falls
            // back to matching by diameter or taking the first group.
            var target = CircularEdgeTarget.Resolve(context, Tool, request);
            if (target.Edge is not { } resolved)
            {
                return Refuse(groups, target.Refusal);
            }

            // Resolved by identity, and held as one: the same entity is what gets selected, so the diameter
            // and the selected edge can never come apart.
            return DiameterOf(resolved) is { } circleMm
                ? new HoleCalloutTarget(circleMm, resolved, groups, Chosen: true, null)
                : Refuse(
                    groups,
                    $"RC-NO-ENTITY: {Tool}: edge {resolved.Id} states no circle " +
                    $"diameter, so the callout could not be shown to describe it — '{viewName}' shows {Diameters(groups)}");
        }

        if (request.HoleDiameterMm is { } asked)
        {
            // Matching uses a 0.1 mm tolerance, so a request of 8 still matches a group read as
            // 8.05. Of several matching groups, the first in view order wins.
            var matching = groups.Where(group => Math.Abs(group.DiameterMm - asked) <= 0.1).ToList();
            return matching.Count == 0
                ? Refuse(
                    groups,
                    $"RC-NO-ENTITY: {Tool}: '{viewName}' shows no " +
                    $"D{Millimetres(asked)} mm circular edge — it shows {Diameters(groups)}")
                : new HoleCalloutTarget(matching[0].DiameterMm, null, groups, Chosen: true, null);
        }

        // With no entity and no diameter named, the first group is taken and Chosen stays false.
        // The caller can then tell a guess from a choice.
        return new HoleCalloutTarget(groups[0].DiameterMm, null, groups, Chosen: false, null);
    }

    /// <summary>Selects the circle the target names; returns 1 when the selection took, 0 otherwise.</summary>
    /// <remarks>
    /// With an entity, that entity is selected without appending to an earlier selection. With none, an edge
    /// of the chosen diameter is selected, because a diameter-only request names a class.
    /// </remarks>
    public int Select(IView view)
    {
        // A diameter-only target selects whichever edge of that diameter the selector finds. That
        // edge need not be the one a drafter had in mind.
        return Entity is { } entity
            ? entity.Select(false).ValueOr(false) ? 1 : 0
            : ViewCircularEdgeSelector.SelectCircularEdgeOfDiameter(view, DiameterMm) ? 1 : 0;
    }

    /// <summary>
    /// Reads the callout's dimension back and confirms it reports the diameter that was selected, qualifying
    /// the result when the view still carries another diameter.
    /// </summary>
    /// <remarks>
    /// Where the value cannot be read, the success says which edge the callout describes is unverified;
    /// where it reads back another diameter, the result is no longer a success.
    /// </remarks>
    public DrawingEditResult Confirm(DrawingEditResult result, string viewName)
    {
        // A result that already failed is passed back untouched, with no read-back and no
        // other-diameters warning.
        if (!result.Success)
        {
            return result;
        }

        // What is being proven, and against what.
        var selected = $"D{Millimetres(DiameterMm)}";
        // This uses the same 0.1 mm tolerance as the diameter match in Resolve. A group counted as
        // the selected diameter there is never listed here as another diameter.
        var others = Groups.Where(group => Math.Abs(group.DiameterMm - DiameterMm) > 0.1).ToList();

        // An unreadable value stays a success, but the message says the edge is unverified.
        if (result.Dimension?.ValueMm is not { } valueMm)
        {
            return Retold(result,
                $"{result.Message} — its value could not be read, so which of the edges in " +
                $"'{viewName}' the callout describes is unverified",
                success: true, others, viewName);
        }

        // A read-back more than 0.1 mm away turns the success into a failure. For example, 6.2
        // read against 6 selected fails.
        if (Math.Abs(valueMm - DiameterMm) > 0.1)
        {
            return Retold(result,
                $"{result.Message} — it reads back D{Millimetres(valueMm)} mm where {selected} mm " +
                "was asked for, so the callout describes a different hole than the program chose",
                success: false, others, viewName);
        }

        return Retold(result, $"{result.Message} — read back: {selected} mm", success: true, others, viewName);
    }

    /// <summary>Folds the other-diameters warning into the final result, if any.</summary>
    /// <remarks>
    /// A second diameter in the view is reported as a warning and never decides the outcome.
    /// </remarks>
    private static DrawingEditResult Retold(
        DrawingEditResult result, string message, bool success, IReadOnlyList<CircularEdgeGroup> others, string viewName)
    {
        var warnings = result.Warnings.ToList();
        if (others.Count > 0)
        {
            warnings.Add(
                $"{Tool}: '{viewName}' also shows {Diameters(others)} — one call describes one diameter");
        }

        // Changed is always set true here, whatever the outcome. Dimension, Note and View are
        // carried over from the tool's result unchanged.
        return new DrawingEditResult
        {
            Success = success,
            Changed = true,
            Message = message,
            Dimension = result.Dimension,
            Note = result.Note,
            View = result.View,
            Warnings = warnings,
        };
    }

    private static HoleCalloutTarget Refuse(IReadOnlyList<CircularEdgeGroup> groups, string? refusal)
    {
        // A refusal carries diameter 0 and no entity, so Refusal is the only field that means
        // anything on it.
        return new HoleCalloutTarget(0, null, groups, Chosen: false, refusal);
    }

    private static double? DiameterOf(VisibleEntity entity)
    {
        // The edge's parameters are its arc: index 6 is the radius, in metres.
        var parameters = CircularEdge.ClosedParamsOf(entity.Selectable);
        // Doubling the radius and converting to millimetres gives the diameter. For example, a
        // radius of 0.004 m gives D8 mm.
        return parameters is null ? null : UnitConvert.MetersToMm(parameters[6] * 2);
    }

    private static string Diameters(IEnumerable<CircularEdgeGroup> groups)
    {
        return string.Join(", ", groups.Select(group => $"{group.Count}x D{Millimetres(group.DiameterMm)}")) + " mm";
    }

    private static string Millimetres(double millimetres)
    {
        // Invariant culture keeps the decimal point as '.' in messages on any machine locale. For
        // example, 6.35 prints as "6.35", and 8.0 as "8".
        return millimetres.ToString(MmFormat, CultureInfo.InvariantCulture);
    }
}
