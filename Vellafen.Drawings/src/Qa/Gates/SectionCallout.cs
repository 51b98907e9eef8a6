using System.Collections.Generic;

namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// A drawing's named <b>section</b> — the cutting-plane line drawn over the view it is
/// cut from on the standing sheet, its arrowheads, and its letters.
/// </summary>
/// <remarks>
/// The sheet and the view are where the line stands. <see cref="Label"/> is the letter the
/// callout is named — "A" for the callout "A-A" — or <c>null</c> where the drawing carries a
/// callout but no name, or carries source text this module has not yet decoded.
/// </remarks>
public sealed record SectionCallout(
    string Sheet,
    string View,
    string? Label,
    IReadOnlyList<(double X1, double Y1, double X2, double Y2)> Lines,
    IReadOnlyList<SheetBox> Letters)
{
    /// <summary>A stable name for a report to cite: "section A on DETAIL A".</summary>
    public string Id => "section " + (Label ?? "?") + " on " + View;
}
