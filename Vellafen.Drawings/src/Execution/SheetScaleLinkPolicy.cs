namespace Vellafen.Drawings.Execution;

/// <summary>
/// When a scale-arrows drawing's sheet is genuinely in line with its plan (I-16, U-21):
/// the plan must name a real scale, and the sheet and the placed view must both read
/// that scale.
///
/// SolidWorks links a drawing's scale label to its base view when the view adopts the
/// label the document's scale-arrows flag names, and a label shown on a mismatched
/// drawing is the failure this line exists to strike, so the unchecked tooling act must
/// be taken, and only under those conditions: a fit-to-span plan writes no scale, and a
/// view that holds its own scale must not drive the label (SF cp.14, U-21).
/// </summary>
public static class SheetScaleLinkPolicy
{
    /// <summary>
    /// Absolute tolerance on scale ratios: 0.5 and 0.5000005 agree, 0.5 and 0.501 do not.
    /// </summary>
    internal const double ScaleTolerance = 1e-6;

    /// <summary>
    /// True only when the plan names a positive scale close to the sheet scale and the
    /// view finished on the same scale within tolerance. A plan scale (fit-to-span) is not
    /// exact gearing and must not drive the label.
    /// </summary>
    public static bool ShouldLinkToSheetScale(
        double? planScale,
        double sheetScale,
        double finalViewScale,
        bool sheetScaleApplied)
    {
        // A scale that was never written to the sheet must not drive the label, however the
        // numbers compare.
        if (!sheetScaleApplied)
        {
            return false;
        }

        // Zero or negative scales are unreadable, not a match.
        if (sheetScale <= 0 || finalViewScale <= 0)
        {
            return false;
        }

        if (Math.Abs(finalViewScale - sheetScale) > ScaleTolerance)
        {
            return false;
        }

        // A missing or non-positive plan scale (fit-to-span) is not a match, and a named plan
        // scale must agree with the sheet.
        if (planScale is not > 0 || Math.Abs(planScale.Value - sheetScale) > ScaleTolerance)
        {
            return false;
        }

        return true;
    }
}
