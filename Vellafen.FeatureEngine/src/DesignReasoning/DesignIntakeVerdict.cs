namespace Vellafen.FeatureEngine.DesignReasoning;

/// <summary>
/// What the intake read decided about a request.
/// </summary>
public enum DesignIntakeVerdict
{
    /// <summary>Concrete enough to build.</summary>
    Build,

    /// <summary>Filed as a brief, with what it would take to build.</summary>
    Brief,

    /// <summary>Ambiguous: present the options to choose from.</summary>
    Ambiguous,
}
