namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// The planned spatial effect of an exploded view: the axis the components are pulled apart
/// along, and the ordered sequence of explode steps that moves them.
/// </summary>
public sealed record ExplodeLayout(
    int AxisIndex,
    bool ReverseDirection,
    double SpacingMeters,
    bool SpacingDerived,
    IReadOnlyList<ExplodeStepPlan> Steps)
{
    /// <summary>
    /// The axis as the agent names it, e.g. "+X" or "-Z".
    /// </summary>
    public string AxisName => ExplodeLayoutPlanner.AxisName(AxisIndex, ReverseDirection);
}

/// <summary>
/// One explode step: the components in <paramref name="ComponentNames"/>, shifted by
/// <paramref name="DistanceMeters"/> along the layout's axis.
/// </summary>
public sealed record ExplodeStepPlan(
    IReadOnlyList<string> ComponentNames,
    double DistanceMeters);
