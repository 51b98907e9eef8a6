namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// The part checked against one named shop.
/// </summary>
/// <param name="Findings">One record per requirement weighed.</param>
/// <param name="MachineFits">One verdict per machine the shop named.</param>
/// <param name="Verdict">The overall verdict over the findings.</param>
/// <param name="StockAssumption">The fit assumption, carried rather than invented.</param>
public sealed record ShopFitReport(
    IReadOnlyList<ShopFitFinding> Findings,
    IReadOnlyList<MachineFit> MachineFits,
    string Verdict,
    string StockAssumption);

/// <summary>
/// Check the part's buildable envelope against one named shop.
/// </summary>
/// <remarks>
/// <para>
/// This is the shop port. It <b>composes</b> the surface interpretation's
/// <see cref="ManufacturabilityReport"/> with a <see cref="ShopCapability"/> the client supplied.
/// It adds <b>no second geometry analysis</b>: every number it weighs - the internal radii, the
/// trapped pockets, the pocket depths - was already read off the realized body.
/// </para>
/// <para>
/// It reports, it does not reject: the operator chooses.
/// </para>
/// </remarks>
public static class ShopFit
{
    /// <summary>
    /// Weigh a realized part against one shop's machines and tooling.
    /// </summary>
    public static ShopFitReport Evaluate(
        ManufacturabilityReport report,
        ShopCapability shop,
        double[] partExtentsMm)
    {
        // Faces from every body are pooled, so each requirement is weighed against the whole part
        // rather than per body.
        var faces = report.Bodies.SelectMany(body => body.Faces).ToList();

        // The smallest internal radius any face carries is the binding internal-corner requirement.
        var innerRadius = faces.Select(f => f.InternalRadiusMm).Where(r => r is > 0).DefaultIfEmpty().Min();
        // With no measured depth, DefaultIfEmpty yields a null nullable, and Max over it returns
        // null rather than 0.
        var deepestPocket = faces.Select(f => f.DepthAlongPullMm).Where(d => d.HasValue).DefaultIfEmpty().Max();
        // Only a definite true counts as trapped; faces with no verdict are counted separately
        // through FacesWithoutUndercutVerdict.
        var trapped = faces.Count(f => f.Undercut.Trapped == true);
        var undecided = report.Bodies.Sum(body => body.FacesWithoutUndercutVerdict);

        // Machine fits are worked out once and shared: they feed the envelope finding and also go
        // into the report.
        var machineFits = MachineFitRule.Evaluate(partExtentsMm, shop.Machines);

        // The report holds exactly five findings in this fixed order, one per requirement.
        var findings = new List<ShopFitFinding>
        {
            ToolingFitRule.CornerRadius(innerRadius, shop.SmallestTool),
            ToolingFitRule.Undercuts(trapped, undecided, shop.MaxAxes),
            ToolingFitRule.Envelope(machineFits),
            ToolingFitRule.Reach(deepestPocket, innerRadius, shop, StockDepthRule.StockAssumption),
            ToolingFitRule.FaceCoverage(report.FacesTrimmed, 600),
        };

        // The verdict is derived from the findings alone, so adding or removing a rule changes
        // what the verdict weighs.
        return new ShopFitReport(
            findings,
            machineFits,
            ToolingFitRule.Verdict(findings),
            StockDepthRule.StockAssumption);
    }
}
