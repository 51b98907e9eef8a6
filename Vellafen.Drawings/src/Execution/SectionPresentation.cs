using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Drafting conventions for a section view, which SolidWorks' own section
/// callout does not apply on its own.
/// </summary>
internal static class SectionPresentation
{
    private const int SectionLabelStyleToggle = 242;
    private const int SectionLabelViewOrientationToggle = 338;

    /// <summary>
    /// Set the drawing's section label preferences: the first toggle on, the
    /// second off.
    /// </summary>
    public static void EnsureSectionLabelStyle(
        IModelDoc2? drawingModelDoc,
        List<string> warnings)
    {
        if (drawingModelDoc is null)
            return;
        try
        {
            drawingModelDoc.SetUserPreferenceToggle(
                SectionLabelStyleToggle,
                true);
            drawingModelDoc.SetUserPreferenceToggle(
                SectionLabelViewOrientationToggle,
                false);
        }
        catch (Exception exception)
        {
            // The failure becomes a warning, and section placement carries on.
            warnings.Add($"section label style prefs failed ({exception.GetType().Name}) — SECTION A-A may sit above the view");
        }
    }

    /// <summary>
    /// Apply the conventions SolidWorks' own section view does not: cross-
    /// hatched face fill, and cut-direction arrows aligned with where the
    /// section sits relative to its parent.
    /// </summary>
    public static void ApplySectionConventions(
        IView? sectionView,
        double[]? parentOutline,
        bool verticalCut,
        string sectionLabel,
        List<string> warnings)
    {
        if (sectionView is null)
            return;
        IDrSection? section = null;
        try { section = sectionView.GetSection() as IDrSection; } catch { section = null; }
        if (section is null)
        {
            warnings.Add($"section '{sectionLabel}': GetSection returned null — hatch/arrow conventions skipped");
            return;
        }
        try
        {
            var autoHatch = section.GetAutoHatch();
            // The setter is called only when hatching is off, so an already hatched section is not
            // written again.
            if (!autoHatch)
                section.SetAutoHatch(true);
        }
        catch (Exception exception)
        {
            warnings.Add($"section '{sectionLabel}': SetAutoHatch failed ({exception.GetType().Name}) — cut faces may lack cross-hatching");
        }
        AlignCutDirectionWithPlacement(sectionView, section, parentOutline, verticalCut, sectionLabel, warnings);
    }

    /// <summary>
    /// Align a section's cut-direction arrows with where the section sits
    /// relative to its parent.
    /// </summary>
    public static void AlignCutDirection(
        IView? sectionView,
        double[]? parentOutline,
        bool verticalCut,
        string sectionLabel,
        List<string> warnings)
    {
        if (sectionView is null)
            return;
        IDrSection? section = null;
        try { section = sectionView.GetSection() as IDrSection; } catch { section = null; }
        // Unlike ApplySectionConventions, a missing section adds no warning here.
        if (section is null)
            return;
        AlignCutDirectionWithPlacement(sectionView, section, parentOutline, verticalCut, sectionLabel, warnings);
    }

    /// <summary>
    /// The arrows' displacement in the cut's axis, from the GetArrowInfo
    /// geometry blob.
    /// </summary>
    internal static double? ArrowAxisComponent(double[]? arrowInfo, bool verticalCut)
    {
        if (arrowInfo is null || arrowInfo.Length < 4)
            return null;
        // A length divisible by three is read as 3-D points, otherwise as 2-D; for example 6
        // values gives a stride of 3 and 4 values gives 2.
        var perArrow = arrowInfo.Length % 3 == 0 ? 3 : 2;
        if (arrowInfo.Length < perArrow * 2)
            return null;
        var axis = verticalCut ? 0 : 1;
        // A vertical cut compares X and a horizontal cut compares Y, taking the second arrow point
        // minus the first.
        return arrowInfo[perArrow + axis] - arrowInfo[axis];
    }

    /// <summary>
    /// True when both are measurable and the arrows' displacement and the
    /// section's side of the parent's centre disagree in sign.
    /// </summary>
    /// <param name="tolerance">Displacements at or below this are treated as unmeasurable.</param>
    internal static bool ShouldReverseCutDirection(
        double[]? parentOutline,
        double sectionCentreX,
        double sectionCentreY,
        bool verticalCut,
        double? arrowAxisComponent,
        double tolerance = 1e-9)
    {
        if (parentOutline is null || parentOutline.Length < 4)
            return false;
        // An arrow displacement within the tolerance carries no usable sign, so nothing is
        // reversed.
        if (arrowAxisComponent is not { } axis || Math.Abs(axis) <= tolerance)
            return false;
        // The parent's centre on the cut axis is the reference point; the section's offset from it
        // gives its side.
        var parentInnerEdge = verticalCut
            ? (parentOutline[0] + parentOutline[2]) / 2d
            : (parentOutline[1] + parentOutline[3]) / 2d;
        var sectionOuterSide = (verticalCut ? sectionCentreX : sectionCentreY) - parentInnerEdge;
        // A section centred on the parent has no side, so its arrows are left alone.
        if (Math.Abs(sectionOuterSide) <= tolerance)
            return false;
        return Math.Sign(axis) != Math.Sign(sectionOuterSide);
    }

    private static void AlignCutDirectionWithPlacement(
        IView sectionView,
        IDrSection section,
        double[]? parentOutline,
        bool verticalCut,
        string sectionLabel,
        List<string> warnings)
    {
        // Without a parent outline the side cannot be judged, so the arrows are not touched.
        if (parentOutline is null || parentOutline.Length < 4)
            return;
        double[]? sectionPosition;
        try { sectionPosition = sectionView.Position as double[]; }
        catch { return; }
        if (sectionPosition is null || sectionPosition.Length < 2)
            return;
        double[]? arrowInfo;
        try { arrowInfo = section.GetArrowInfo() as double[]; }
        catch { arrowInfo = null; }
        var axisComponent = ArrowAxisComponent(arrowInfo, verticalCut);
        if (axisComponent == null)
        {
            warnings.Add(
                $"section '{sectionLabel}': arrow direction could not be measured — cut arrows left as SolidWorks created them");
            return;
        }
        var reverse = ShouldReverseCutDirection(
            parentOutline, sectionPosition[0], sectionPosition[1],
            verticalCut, axisComponent);
        if (!reverse)
            return;
        try
        {
            // The current flag is flipped rather than set, because the decision is relative to the
            // arrows as measured now.
            section.SetReversedCutDirection(!section.GetReversedCutDirection());
        }
        catch (Exception exception)
        {
            warnings.Add($"section '{sectionLabel}': cut-direction align failed ({exception.GetType().Name}) — arrows may face away from the section");
        }
    }
}
