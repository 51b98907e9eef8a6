namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Where a diagnostic was pulled from. The classification decides whether a new one is allowed to
/// fail the op, so it is assigned in exactly one place (
/// <see cref="RebuildErrorClassifier"/>) and nowhere else.
/// </summary>
public enum RebuildErrorOrigin
{
    /// <summary>A feature in the part's own tree — the sketch, the cut, the fillet.</summary>
    PartFeature,
    /// <summary>An assembly mate/constraint, reached through the assembly's feature tree.</summary>
    AssemblyMate,
    /// <summary>An external or in-context reference, on an assembly or a part.</summary>
    AssemblyRef,
}

/// <summary>
/// One diagnostic lifted out of SolidWorks — a feature that could not rebuild, or a constraint
/// the solver could not satisfy. This is the single shape every rebuild result is expressed in,
/// so the gate, the diagnostics tool, and the feature tools can never disagree about what was
/// observed.
///
/// It carries the numeric error code, not message text from SolidWorks; <see cref="Message"/> is a
/// summary built from the fields.
/// </summary>
public sealed record RebuildDiagnostic(
    string FeatureName,
    string TypeName,
    int ErrorCode,
    bool IsWarning,
    RebuildErrorOrigin Origin)
{
    /// <summary>
    /// A short, stable, machine-greppable summary built from the fields.
    /// </summary>
    public string Message => Origin switch
    {
        RebuildErrorOrigin.AssemblyMate => $"Mate conflict (non-fatal): '{FeatureName}' [{TypeName}] — code {ErrorCode}",
        RebuildErrorOrigin.AssemblyRef => $"External/in-context reference conflict (non-fatal): '{FeatureName}' [{TypeName}] — code {ErrorCode}",
        _ => $"Feature error on '{FeatureName}' [{TypeName}] — code {ErrorCode}",
    };
}
