namespace Vellafen.FeatureEngine.DesignReasoning;

/// <summary>
/// Routing decision emitted by <see cref="DesignIntakeClassifier"/> for every operator message.
/// Callers use this to choose a response path: a <see cref="DesignIntakeVerdict.Brief"/> must
/// be answered by <see cref="DesignProposalComposer"/> — NEVER by generating CAD ops from
/// thin air.
/// </summary>
public sealed record DesignIntent(
    DesignIntakeVerdict Verdict,
    double Confidence,
    string Reason)
{
    /// <summary>
    /// Only Brief counts; Build and Ambiguous are both false here, and IsAmbiguous tells those two
    /// apart.
    /// </summary>
    public bool IsDesignBrief => Verdict == DesignIntakeVerdict.Brief;
    public bool IsAmbiguous => Verdict == DesignIntakeVerdict.Ambiguous;
}
