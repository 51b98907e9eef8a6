namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a section cut landed AT, confirmed from the view it was read off — the half of a summary
/// line no stated request can supply.
/// </summary>
/// <param name="Landed">
/// <c>true</c> when the cut landed where it was asked, <c>false</c> when it did not, <c>null</c>
/// when it could not be measured and the line must then say it is unconfirmed rather than print a
/// guess.
/// </param>
/// <param name="Note">The middle clause of the summary line, in sentence form.</param>
public readonly record struct SectionCutCheck(bool? Landed, string Note)
{
    /// <summary>A cut SolidWorks reported placing where it was asked.</summary>
    public static SectionCutCheck On(string note) => new(true, note);

    /// <summary>A cut that could not be measured back — no readable position to contradict the request.</summary>
    public static SectionCutCheck Unmeasured(string note) => new(null, note);

    /// <summary>A cut SolidWorks did not place where it was asked — an orientation that came back the
    /// other way, or a position measurably its own.</summary>
    public static SectionCutCheck Missed(string note) => new(false, note);
}
