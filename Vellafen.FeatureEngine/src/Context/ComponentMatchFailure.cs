namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Why an operation's component reference did not name exactly one live
/// component, as a value rather than an exception subtype, so a caller can branch
/// on the kind of absence.
/// </summary>
public enum ComponentMatchFailure
{
    /// <summary>No failure is known (default(ComponentMatchFailure)).</summary>
    None,

    /// <summary>The active document is not an assembly.</summary>
    NoAssembly,

    /// <summary>The assembly enumerated zero components.</summary>
    NoComponents,

    /// <summary>More than one live component carried the reference.</summary>
    Ambiguous,

    /// <summary>No live component carried the reference.</summary>
    NotFound,
}
