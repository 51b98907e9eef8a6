namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One user-set equation, reduced to its own indices and what it references.
///
/// <para>
/// Kept deliberately free of the editability and limit tables: those belong to the consumer, so
/// Feature Engine reports facts rather than opinions.
/// </para>
/// </summary>
/// <param name="Index">The equation's SolidWorks index.</param>
/// <param name="Expression">The full equation text, <c>"name = expression"</c>.</param>
/// <param name="Lhs">The bound dimension's name, or <c>""</c> for a measure equation.</param>
/// <param name="LhsOwner">
/// The owning feature of the bound dimension, when the graph can name one; <see langword="null"/> for a
/// measure, a global variable, or a dimension with no readable owner.
///
/// <para>
/// Read once while the graph is enumerated and carried here so no caller has to own a live dimension to
/// recover it later.
/// </para>
/// </param>
/// <param name="Value">The equation's current numeric value.</param>
/// <param name="IsGlobal">Whether this is a global variable rather than a dimension equation.</param>
/// <param name="References"><c>D&lt;n&gt;</c> names the equation's symbolic part refers to.</param>
public sealed record EquationRelation(
    int Index,
    string Expression,
    string Lhs,
    string? LhsOwner,
    double Value,
    bool IsGlobal,
    IReadOnlyList<string> References)
{
    /// <summary>
    /// The other features involved in this relation, in order. Empty unless set.
    /// </summary>
    public IReadOnlyList<string> ReferencedOwners { get; init; } = Array.Empty<string>();
}
