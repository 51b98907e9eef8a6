using System;

namespace Vellafen.FeatureEngine.DesignReasoning;

/// <summary>
/// The shared clamp for design-advice output that embeds a SolidWorks
/// model-validation report verbatim (<c>get_model_diagnostics</c>' FeatureWorks
/// report, <c>recommend_feature_sequence</c>' NX tree-reorder report — both
/// review follow-through).
///
/// <para>One constant server-side, as the <c>BundleOutputPolicy</c> doctrine
/// ("one clamp per family per capability", no offset-direction anywhere)
/// requires: a drift would bisect the two MCP families, the way the pre-owner
/// <c>BundlePack.BundleOutputPolicyRules.SummaryMaxChars</c> twin check
/// existed to stop. FeatureWorks' report can be 80-100,000+ chars, which
/// buried the sequence advice where the reasoning text used to push it past
/// the response cap (<c>DesignReasoningActions.SerializeAndCapWithTrace</c>).</para>
///
/// <para>Head+tail, the same shape as <c>MacroOperationResult.LogDisplayMaxChars</c>
/// (the <c>signal_run_complete</c> clamp): opening lines plus tail
/// carry the summary and the current actionable diagnostic while the middle —
/// the verbose cause analysis — is what the WARNING explicitly allows to be
/// dropped.</para>
/// </summary>
public static class RoutingTextWindow
{
    /// <summary>
    /// Kept from the start of the report: the opening lines carry the summary. 65536 chars here
    /// plus the 16384-char tail gives a cutoff of 81920.
    /// </summary>
    public const int HeadChars = 65536;
    public const int TailChars = 16384;
    public const int Threshold = HeadChars + TailChars;

    /// <summary>
    /// A null input comes back as an empty string, never as null. Text at or under Threshold is
    /// returned unchanged.
    /// </summary>
    public static string Clamp(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= Threshold)
        {
            return text ?? string.Empty;
        }

        // Over Threshold, the result is always HeadChars + 3 + TailChars = 81923 chars. For a
        // 100,000-char report, chars 65536 through 83615 are dropped. The "\n…\n" marker shows
        // where the middle was cut.
        return string.Concat(
            text.AsSpan(0, HeadChars),
            "\n…\n",
            text.AsSpan(text.Length - TailChars, TailChars));
    }
}
