/*
 * Weighs a surface report built here against a shop of one machine and one cutter using
 * ShopFit.Evaluate. Report makes one body with one face whose internal radius, trapped flag and
 * depth the caller sets. Shop fixes travel at 500/400/300 mm and a 40 mm reach while varying axes
 * and cutter diameter. Evaluate also takes the part's three dimensions in millimetres. The tests
 * read a finding's severity by its rule id, check the overall verdict text, and check whether the
 * machine fits.
 */
using Vellafen.FeatureEngine.Context.Manufacturability;
using Xunit;

namespace Vellafen.Tests.FeatureEngine;

/// <summary>The manufacturability review weighed against a named shop, on a surface report built here.</summary>
public class ShopFitTests
{
    /// <summary>
    /// The draft on this face is positive, so corner, undercut and envelope findings come only from
    /// the arguments.
    /// </summary>
    private static ManufacturabilityReport Report(double? internalRadiusMm, bool? trapped, double? depthMm = 10)
    {
        var report = new ManufacturabilityReport { PullDirection = [0, 0, 1], RequiredDraftDeg = 1 };
        var body = new BodyManufacturability { BodyName = "Body1", FacesRead = 1 };
        body.Faces.Add(new FaceManufacturability
        {
            FaceIndex = 0,
            Draft = new DraftReading(2, 2, DraftVerdict.Positive, 4),
            InternalRadiusMm = internalRadiusMm,
            Undercut = new UndercutReading(trapped, trapped == true ? 3 : 0, trapped == true ? 0 : 3, 3),
            DepthAlongPullMm = depthMm,
        });
        report.Bodies.Add(body);
        return report;
    }

    /// <summary>
    /// One 3- or 5-axis machine and one end mill are the shop's whole capability.
    /// </summary>
    private static ShopCapability Shop(int axes, double toolDiameterMm) => new(
        [new Machine("VMC", axes, TravelXMm: 500, TravelYMm: 400, TravelZMm: 300)],
        [new CuttingTool("End mill", toolDiameterMm, ReachMm: 40)]);

    /// <summary>
    /// Single requires each rule id to produce exactly one finding.
    /// </summary>
    private static ShopFitFinding Finding(ShopFitReport report, string id) =>
        report.Findings.Single(f => f.Id == id);

    [Fact]
    public void A_corner_tighter_than_the_smallest_cutter_blocks_the_part()
    {
        // A 6 mm end mill leaves a 3 mm corner radius, which cannot cut a 1 mm internal corner, so
        // the part is blocked.
        var fit = ShopFit.Evaluate(Report(internalRadiusMm: 1.0, trapped: false), Shop(axes: 3, toolDiameterMm: 6), [100, 80, 40]);

        Assert.Equal(ShopFitSeverities.Blocker, Finding(fit, ToolingFitRule.CornerRadiusId).Severity);
        Assert.Equal("not manufacturable on this shop capability", fit.Verdict);
    }

    [Fact]
    public void Trapped_faces_block_a_three_axis_shop_but_not_a_five_axis_one()
    {
        // A 5 mm corner clears the 3 mm cutter radius, so only the trapped faces vary between the
        // two shops.
        var report = Report(internalRadiusMm: 5.0, trapped: true);

        var threeAxis = ShopFit.Evaluate(report, Shop(axes: 3, toolDiameterMm: 6), [100, 80, 40]);
        var fiveAxis = ShopFit.Evaluate(report, Shop(axes: 5, toolDiameterMm: 6), [100, 80, 40]);

        Assert.Equal(ShopFitSeverities.Blocker, Finding(threeAxis, ToolingFitRule.UndercutId).Severity);
        // Five axes lower the same undercut from Blocker to Major without clearing it.
        Assert.Equal(ShopFitSeverities.Major, Finding(fiveAxis, ToolingFitRule.UndercutId).Severity);
    }

    [Fact]
    public void A_part_longer_than_every_axis_but_fitting_when_turned_fits_the_machine()
    {
        // 450 mm exceeds the 400 mm Y and 300 mm Z travel but fits along the 500 mm X travel.
        var fit = ShopFit.Evaluate(Report(internalRadiusMm: 5.0, trapped: false), Shop(axes: 3, toolDiameterMm: 6), [120, 450, 60]);

        // The single entry belongs to the shop's one machine.
        Assert.True(fit.MachineFits.Single().Fits);
        Assert.NotEqual(ShopFitSeverities.Blocker, Finding(fit, ToolingFitRule.EnvelopeId).Severity);
    }

    [Fact]
    public void A_part_with_no_readable_corner_is_not_a_clean_pass()
    {
        // With no corner radius read, the corner check cannot run and is marked Unverified, not
        // passed.
        var fit = ShopFit.Evaluate(Report(internalRadiusMm: null, trapped: false), Shop(axes: 3, toolDiameterMm: 6), [100, 80, 40]);

        Assert.Equal(ShopFitSeverities.Unverified, Finding(fit, ToolingFitRule.CornerRadiusId).Severity);
        Assert.Equal("no blocker found, but at least one check could not run — this is not a clean pass", fit.Verdict);
    }
}
