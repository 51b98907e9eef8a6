namespace Vellafen.Drawings.Model;

/// <summary>
/// A recommended cut laid onto a named exterior view, expressed in that view's own coordinates.
/// </summary>
/// <remarks>
/// The solver's offset is measured along a <i>model</i> axis, but every exterior view is drawn
/// in its own basis. A front view shows X across and Y upward with Z out of the screen, so a
/// Z cut has no line to be placed on in that view.
/// </remarks>
/// <param name="Vertical">
/// <c>true</c> when the cut appears as a vertical line, <c>false</c> when it appears as a
/// horizontal line; either way the line lies <see cref="OffsetModelMetres"/> from the view centre.
/// </param>
/// <param name="OffsetModelMetres">Along the screen axis the cut line moves in.</param>
/// <param name="Basis">
/// What the offset is measured from, in words, for the drawing to carry.
/// </param>
public sealed record SectionCutPlacement(
    bool Vertical,
    double OffsetModelMetres,
    string Basis);
