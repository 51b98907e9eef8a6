namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// One named exploded-view step's readback after the operation has run.
/// </summary>
/// <param name="Name">The step name.</param>
/// <param name="DistanceMeters">The step's explode distance, or <see langword="null"/> when the step has no readable distance.</param>
/// <param name="ComponentCount">How many components the step moves.</param>
public sealed record ExplodeStepReadback(string Name, double? DistanceMeters, int ComponentCount);

/// <summary>The outcome of adding an exploded view, carrying measured readback for the JSON response.</summary>
/// <param name="ViewName">The new view's name after the run, or <see langword="null"/> when neither run created one.</param>
/// <param name="ViewWasCreated">Whether this run added a new exploded-view configuration.</param>
/// <param name="ExplodedViewCount">How many exploded-view configurations the model had at readback.</param>
/// <param name="Steps">Every step of the view, by name, with its explode distance and component count.</param>
/// <param name="ModelIsExploded">Whether the new view is exploded; <see langword="null"/> when it was not readable as a Boolean.</param>
/// <param name="Failures">A human-readable note per problem that blocked the ideal result.</param>
/// <param name="Fault">When non-null, names an unrecoverable selection fault.</param>
public sealed record ExplodedViewOutcome(
    string? ViewName,
    bool ViewWasCreated,
    int ExplodedViewCount,
    IReadOnlyList<ExplodeStepReadback> Steps,
    bool? ModelIsExploded,
    IReadOnlyList<string> Failures,
    string? Fault = null)
{
    /// <summary>An outcome that did not reach an attempt to add the view.</summary>
    public static ExplodedViewOutcome Failed(string fault) =>
        new(null, false, 0, Array.Empty<ExplodeStepReadback>(), null, Array.Empty<string>(), fault);

    /// <summary>An outcome whose single attempt failed, leaving this run's view.</summary>
    public static ExplodedViewOutcome FailedLeaving(string? createdView, int explodedViewCount, string fault) =>
        new(createdView, true, explodedViewCount, Array.Empty<ExplodeStepReadback>(), null, Array.Empty<string>(), fault);

    /// <summary>Whether the operation ended on an unrecoverable selection fault.</summary>
    public bool Faulted => Fault is not null;
}
