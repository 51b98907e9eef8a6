namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Whether one injection argues against another.
///
/// "Argue against" is logic, not an ordering, so it is stated as logic: an
/// <see cref="NudgeIntent.Act"/> opposes a push to stop or to report, in either direction.
/// </summary>
public static class NudgeIntents
{
    /// <summary>
    /// Symmetric by construction: Oppose(Act, PushToStop) and Oppose(PushToStop, Act) are both
    /// true, while two Acts, or PushToStop against PushToReport, do not oppose.
    /// </summary>
    public static bool Oppose(NudgeIntent a, NudgeIntent b) =>
        IsDirectedOpposition(a, b) || IsDirectedOpposition(b, a);

    /// <summary>
    /// Precedence makes this act is Act &amp;&amp; (other is PushToStop or PushToReport); the `or`
    /// pattern binds inside the `is`.
    /// </summary>
    private static bool IsDirectedOpposition(NudgeIntent act, NudgeIntent other) =>
        act is NudgeIntent.Act
        && other is NudgeIntent.PushToStop or NudgeIntent.PushToReport;
}
