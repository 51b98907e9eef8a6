namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The line a measured step leaves in a turn's conversation history.
/// <para>
/// The finding is a constructed value rather than a free string so that the same fact reaches the next
/// turn one way: <see cref="Subject"/> is the value's declared subject, <see cref="Verdict"/> the verdict
/// it has earned, and the statement and detail carry the adjudication and the measurement behind it.
/// </para>
/// </summary>
/// <param name="Subject">The value record the block leads with.</param>
/// <param name="Verdict">Exactly how the facts currently read.</param>
/// <param name="Statement">The adjudication, in the adapter's own vocabulary. Empty for a silent or confirmed step.</param>
/// <param name="Detail">What the machine emitted, eliding no quantity.</param>
internal readonly record struct MeasurementFinding(
    MeasuredSubject Subject,
    ClaimVerdict Verdict,
    string Statement,
    string Detail)
{
    /// <summary>
    /// The line for a step that observed nothing and carries no verdict — provenance only, never a claim
    /// asserting anything about the design.
    /// </summary>
    internal static MeasurementFinding Silent(MeasuredSubject subject) =>
        new(subject, ClaimVerdict.NotClaimed, string.Empty, string.Empty);

    /// <summary>
    /// The line for a step whose intended value the host reached exactly. Deliberately carries no prose: the
    /// verdict already says it.
    /// </summary>
    internal static MeasurementFinding Confirmed(MeasuredSubject subject) =>
        new(subject, ClaimVerdict.Confirmed, string.Empty, string.Empty);

    /// <summary>
    /// The step the host refused, where <paramref name="statement"/> carries the contradiction verdict and
    /// <paramref name="detail"/> the measurement that triggered it.
    /// </summary>
    internal static MeasurementFinding Contradicted(MeasuredSubject subject, string statement, string detail) =>
        new(subject, ClaimVerdict.Contradicted, statement, detail);
}
