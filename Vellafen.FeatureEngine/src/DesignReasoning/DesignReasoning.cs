namespace Vellafen.FeatureEngine.DesignReasoning;

/// <summary>
/// The requirement facets extracted from a human's intent statement — values and what
/// kind of thing they constrain, nothing computed. Payload in kilograms because
/// that is what a question is asked in; <see cref="EffectiveForceN"/> is the one place
/// the gravitational conversion happens, so it cannot be applied twice.
/// </summary>
public sealed record ExtractedRequirement
{
    /// <summary>The mass the part must carry, when one was given.</summary>
    public double? PayloadKg { get; init; }

    /// <summary>A push or pull stated directly in newtons.</summary>
    public double? ForceN { get; init; }

    /// <summary>The reach the mechanism must cover, in millimetres, when one was given.</summary>
    public double? ReachMm { get; init; }

    /// <summary>The rotational speed, when one was given.</summary>
    public double? Rpm { get; init; }

    /// <summary>The degrees of freedom the mechanism must provide.</summary>
    public int? AxisCount { get; init; }

    /// <summary>A material named in the statement, as written, when one was.</summary>
    public string? MaterialHint { get; init; }

    /// <summary>Which kind of system is being built.</summary>
    public IReadOnlyList<string> DomainNouns { get; init; } = [];

    /// <summary>The load the mechanism must actually resist, in newtons.</summary>
    public double? EffectiveForceN =>
        ForceN ?? (PayloadKg is { } kg ? PreliminarySizing.KgToNewton(kg) : null);
}

/// <summary>
/// A candidate component, proposed together with why it is needed and how big it needs
/// to be — and explicitly NOT its realisation. The realisation, feature by feature, is
/// the caller's plan.
/// </summary>
public sealed record ProposedComponent(
    string Name,
    string Role,
    string Sizing,
    IReadOnlyList<string> Notes);
