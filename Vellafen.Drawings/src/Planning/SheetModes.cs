using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Pairs a planning source with the plan it is judged against, so UsedFor never reads a different
/// sheet's plan.
/// </summary>
public sealed record SheetSource(PlanningSource Source, DrawingPlan Plan)
{
    /// <summary>
    /// The standard use of this sheet's source for a style, judged against the
    /// sheet's own plan.
    /// </summary>
    public StandardUse UsedFor(AssemblyStyle style, DrawingRequest request) =>
        Source.UsedFor(style, Plan, request);
}

public sealed record SheetPlanned(
    FollowedSheet Sheet,
    ReferenceSheet Reference,
    DrawingPlan Plan);

/// <summary>
/// The drawn model's own read facts: its material, what mirrors it, and what
/// it mirrors. Each consumer reads the field it decides on.
/// </summary>
public sealed record DrawnModel(
    PartMaterial Material,
    Func<IReadOnlyList<string>> MirroredBy,
    string? MirrorOf = null)
{
    /// <summary>
    /// A drawn model's read facts, gathered from the model the planner also
    /// reasoned over.
    /// </summary>
    public static DrawnModel Of(
        ModelContextSummary model,
        RequestedTitleBlock? requested,
        Func<IReadOnlyList<string>> mirroredBy)
    {
        // Both are dereferenced at once or stored for later calls, so null is refused here.
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mirroredBy);
        return new DrawnModel(
            PartMaterial.Of(
                new[] { TitleBlockPlanBuilder.MaterialOf(model, requested), model.Material },
                model.DocType,
                model.MassKg,
                model.VolumeM3),
            mirroredBy,
            Supplied.Text(model.MirrorOf));
    }

    /// <summary>Nothing read.</summary>
    public static readonly DrawnModel Unread = new(PartMaterial.Unread, Array.Empty<string>, null);
}
