namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The field pair an edge-targeted tool reads its edge target(s) from. Most tools use the canonical
/// <c>edgeSelector</c> / <c>edgePids</c> pair, so the defaults are the zero-argument behaviour.
///
/// A tool that carries more than one target can name its own pair per target through <see cref="For"/>.
/// Passing the tool's field names here keeps every failure message naming the exact parameter the caller
/// must change.
/// </summary>
public readonly record struct EdgeTargetFields(string SelectorField, string PidField)
{
    /// <summary>
    /// The zero-argument pair: the canonical field names most edge-targeted tools read.
    /// </summary>
    public static EdgeTargetFields Default { get; } = new("edgeSelector", "edgePids");

    /// <summary>
    /// Used by tools with more than one target, so each failure message names that target's own
    /// fields.
    /// </summary>
    public static EdgeTargetFields For(string selectorField, string pidField) =>
        new(selectorField, pidField);
}
