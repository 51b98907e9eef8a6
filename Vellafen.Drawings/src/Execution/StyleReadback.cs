namespace Vellafen.Drawings.Execution;

/// <summary>The outcome of replaying style entries onto a drawing.</summary>
public sealed record StyleReplayReport(
    int Applied,
    int Verified,
    int Refused,
    int Skipped,
    IReadOnlyList<string> Mismatches,
    IReadOnlyList<string> VerifiedPreferences,
    IReadOnlyList<string> VerifiedFormats);

/// <summary>A style value that differs from the entry's spelling.</summary>
public sealed record StyleDrift(string Key, string Detail)
{
    /// <summary>
    /// ToString returns only Detail, so interpolating or joining a StyleDrift shows the message
    /// without the Key or record syntax.
    /// </summary>
    public override string ToString() => Detail;
}

/// <summary>
/// The outcome of reading a drawing's style back. Differing text formats are reported
/// under their own key.
/// </summary>
public sealed record StyleReadReport(
    int Read,
    int Matching,
    IReadOnlyList<StyleDrift> Differing,
    IReadOnlyList<StyleDrift> DifferingFormats)
{
    /// <summary>
    /// Lists every text drift first, then every format drift. Nothing is sorted or deduplicated,
    /// and the sequence is lazy, so each enumeration reads both lists again.
    /// </summary>
    public IEnumerable<StyleDrift> AllDiffering => Differing.Concat(DifferingFormats);
}
