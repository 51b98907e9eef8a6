namespace Vellafen.Drawings.Qa;

using Vellafen.Drawings.Contracts;

/// <summary>
/// The one question the sheet-metal layout checks turn on: <i>does the sheet's main profile come
/// from the flat blank</i>.
///
/// <para>The question is answered here once, both from the laid-out snapshot and from the
/// authored plan, so the geometry check and the certificate issued from the plan cannot
/// disagree about it.</para>
/// </summary>
public static class SheetMetalBlank
{
    /// <summary>
    /// True when the snapshot carries the flat blank of a sheet-metal part.
    ///
    /// <para>Both conditions are needed: the flat pattern's presence says the sheet has a blank
    /// here, and the subject the check was handed confirms it is a <i>sheet-metal</i> part
    /// being measured.</para>
    /// </summary>
    /// <param name="isSheetMetal">Whether the measured model is a sheet-metal part.</param>
    /// <param name="snapshot">The laid-out sheet.</param>
    public static bool DefinesTheProfile(bool isSheetMetal, DrawingLayoutSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The flat-pattern view must both exist and show the blank; a sheet-metal part whose
        // flat-pattern view does not show it gives false.
        return isSheetMetal
            && (DrawingQaChecker.FindFlatPatternView(snapshot) is { } flatPattern)
            && DrawingQaChecker.ShowsTheBlank(flatPattern);
    }

    /// <summary>
    /// True when the authored plan is a sheet-metal sheet with a flat-pattern view: the same
    /// mark, off the view list plus the model kind, for the certificate that must agree with
    /// the geometry check.
    /// </summary>
    public static bool DefinesTheProfile(bool isSheetMetal, DrawingPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The plan form only asks whether any sheet has a flat-pattern view, since the plan has no
        // laid-out geometry to test for the blank.
        return isSheetMetal
            && plan.Sheets.SelectMany(sheet => sheet.Views)
                .Any(view => DrawingViewKinds.Is(view.Kind, "flat_pattern"));
    }

    /// <summary>
    /// Whether one hole is a blind cavity as the <i>spec</i> says: it carries a positive depth
    /// and is not marked <see cref="IndexedHole.IsThrough"/>.
    ///
    /// <para>The depth must be positive: a hole at depth <c>0</c> or less is not a drilled
    /// cavity, and would otherwise read as blind.</para>
    /// </summary>
    /// <param name="hole">One hole of the part.</param>
    public static bool BlindBySpec(IndexedHole hole)
    {
        ArgumentNullException.ThrowIfNull(hole);
        // A null depth is not blind, and IsThrough wins over any depth.
        return hole.DepthMm is double depth && depth > 0d && !hole.IsThrough;
    }

    /// <summary>
    /// The holes the sheet must call out — every hole of the part, and on a sheet whose profile
    /// is the flat blank only the blind ones.
    ///
    /// <para>The single definition of "blind" for the whole audit, so the geometry check and the
    /// certificate cannot come to disagree about which holes a profile must call out.</para>
    /// </summary>
    /// <param name="geometry">The part.</param>
    /// <param name="profileFromFlatPattern">True when the sheet's profile is the flat blank.</param>
    public static IEnumerable<IndexedHole> HolesTheSheetMustCallOut(
        ModelGeometryIndex geometry, bool profileFromFlatPattern)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        // On a flat-blank profile only blind holes must be called out; any other profile requires
        // every hole.
        return profileFromFlatPattern ? geometry.Holes.Where(BlindBySpec) : geometry.Holes;
    }
}
