namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// The one place the shop-fit result shape and the one place the severity rule live.
///
/// Every shop-fit check answers the same three questions — which verdict, why, and what was
/// actually read — and each answers them in the same finding shape.
///
/// The severity rule: a <c>Blocker</c> wins and reports that the part is not manufacturable,
/// a clean pass reports that verdicts were emitted for the checks that ran, and anything short
/// says that at least one check could not run. It is deliberately not "a clean pass": a check
/// that could not run is not one that passed.
/// </summary>
public static class ToolingFitRule
{
    /// <summary>Stable ids. The evidence picks its check by name, so these never change.</summary>
    public const string CornerRadiusId = "corner_radius_vs_smallest_tool";
    public const string UndercutId = "undercut_vs_machine_axes";
    public const string EnvelopeId = "part_envelope_vs_machine_travel";
    public const string ReachId = "tool_reach";
    public const string FaceCoverageId = "faces_examined";

    /// <summary>
    /// Whether every face was examined before the verdict says the part is manufacturable.
    ///
    /// Faces are read up to a per-body cap. A body past the cap is not a clean body: the faces
    /// past it were never examined for a corner radius, an undercut or depth, so the finding
    /// is <c>Unverified</c> rather than a pass.
    /// </summary>
    public static ShopFitFinding FaceCoverage(bool facesTrimmed, int facesPerBodyCap)
    {
        // The Minor severity here is the passing outcome. Verdict treats everything that is
        // neither Blocker nor Unverified as a pass.
        if (!facesTrimmed)
        {
            return new(
                FaceCoverageId,
                "Minor",
                "every face is examined before the part is called manufacturable",
                "every face on every body was read.");
        }

        // Unverified rather than Blocker: the unread faces may be fine. Verdict then refuses to
        // call the part a clean pass.
        return new(
            FaceCoverageId,
            "Unverified",
            "every face is examined before the part is called manufacturable",
            $"at least one body carried more faces than the {facesPerBodyCap}-per-body read cap, so the " +
            "faces past it were never examined for corner radius, undercut or depth. Nothing below was " +
            "measured against them, so this is not a clean pass.");
    }

    /// <summary>
    /// An internal corner needs a cutter no larger than the corner it sits in.
    /// A missing reading is a failed read, reported as such, and it never falls back to a rule
    /// of thumb.
    /// </summary>
    public static ShopFitFinding CornerRadius(double? smallestInternalRadiusMm, CuttingTool? smallestTool)
    {
        // The tool is checked first, so an empty tool list reads as a missing tool even when the
        // radius is also missing.
        if (smallestTool is null)
        {
            return new(
                CornerRadiusId,
                "Unverified",
                "an internal corner needs a cutter no larger than the corner it sits in",
                "the shop capability lists no tools, so no cutter could be compared.");
        }

        // A null radius is never taken as "no corners". The part may still hold a corner smaller
        // than every listed tool.
        if (smallestInternalRadiusMm is not { } smallest)
        {
            return new(
                CornerRadiusId,
                "Unverified",
                "an internal corner needs a cutter no larger than the corner it sits in",
                "no internal radius could be read from this part. That is a failed read, not a pass — " +
                "the part may still hold a corner smaller than every tool listed.");
        }

        // Radius doubled to a diameter, since the messages speak in cutter diameters. Example: a
        // 1.5 mm internal corner allows at most a 3.00 mm cutter.
        var smallestAllowed = smallest * 2.0;
        // Written as a negated "<=" so that a NaN radius on either side compares false and lands
        // in the Blocker branch rather than passing.
        if (!(smallestTool.RadiusMm <= smallest))
        {
            return new(
                CornerRadiusId,
                "Blocker",
                $"the tightest internal corner is {smallest:F2} mm, which needs a cutter of at most {smallestAllowed:F2} mm diameter",
                $"the smallest tool listed is '{smallestTool.Name}' at {smallestTool.DiameterMm:F2} mm " +
                $"({smallestTool.RadiusMm:F2} mm radius). That corner cannot be cut on this list.");
        }

        return new(
            CornerRadiusId,
            "Minor",
            $"a {smallest:F2} mm internal corner needs a cutter of at most {smallestAllowed:F2} mm diameter",
            $"'{smallestTool.Name}' at {smallestTool.DiameterMm:F2} mm reaches it.");
    }

    /// <summary>
    /// Undercuts, read against the most axes the largest listed machine offers.
    /// Trapped faces are a Blocker below 5 axes and Major on a 5-axis machine; no trapped face
    /// but faces without a verdict reads Unverified; no machines listed reads Unverified.
    /// </summary>
    public static ShopFitFinding Undercuts(int trappedFaces, int? facesWithoutVerdict, int maxAxes)
    {
        // Zero or negative axes stands for an empty machine list. It must come before the
        // trapped-face checks, or the "maxAxes < 5" test would report a Blocker against machines
        // that do not exist.
        if (maxAxes <= 0)
        {
            return new(
                UndercutId,
                "Unverified",
                "a trapped face is unreachable on a 3-axis machine",
                "the shop capability lists no machines, so no axis count could be compared.");
        }

        if (trappedFaces == 0)
        {
            // A null count means the verdict count was not supplied. Unlike zero, it does not
            // leave the clean Minor result, since the unchecked faces are unknown.
            if (facesWithoutVerdict is <= 0)
            {
                return new(
                    UndercutId,
                    "Minor",
                    "a trapped face is unreachable on a 3-axis machine",
                    $"no trapped faces; a {maxAxes}-axis machine is not needed for reachability.");
            }

            return new(
                UndercutId,
                "Unverified",
                "a trapped face is unreachable on a 3-axis machine",
                $"no trapped face was found, but {facesWithoutVerdict?.ToString() ?? "an unknown number of"} face(s) returned no undercut verdict. " +
                "Those faces were not checked, so this is not a clean pass.");
        }

        // Any trapped face below 5 axes blocks the part. At 5 or more axes it is only Major,
        // because it is reachable with a multi-axis setup.
        if (maxAxes < 5)
        {
            return new(
                UndercutId,
                "Blocker",
                $"{trappedFaces} trapped face(s) cannot be reached along the pull direction",
                $"the largest machine listed has {maxAxes} axes. These faces need a 5-axis machine, a second " +
                "setup, or a design change.");
        }

        return new(
            UndercutId,
            "Major",
            $"{trappedFaces} trapped face(s) cannot be reached along the pull direction",
            $"the shop has a {maxAxes}-axis machine, so they are reachable — but only with a multi-axis " +
            "setup, not the 3-axis operation this part otherwise needs.");
    }

    /// <summary>
    /// The part must sit inside one machine's travel. Unverified when nothing could be compared;
    /// Blocker when no machine fits; Minor, listing the machines that fit, otherwise.
    /// </summary>
    public static ShopFitFinding Envelope(IReadOnlyList<MachineFit> fits)
    {
        // An empty list means nothing was compared, not that nothing fits. It must stay
        // Unverified, never a Blocker.
        if (fits.Count == 0)
        {
            return new(
                EnvelopeId,
                "Unverified",
                "the part must fit inside a machine's travel",
                "either the part extents or the machine list could not be read, so no envelope was compared.");
        }

        // The Blocker detail lists every machine with its reason. The passing detail lists only
        // the machines that fit.
        if (!MachineFitRule.FitsSomewhere(fits))
        {
            return new(
                EnvelopeId,
                "Blocker",
                "the part must fit inside a machine's travel",
                string.Join("; ", fits.Select(fit => $"{fit.Machine} {fit.Detail}")));
        }

        return new(
            EnvelopeId,
            "Minor",
            "the part must fit inside a machine's travel",
            string.Join("; ", fits.Where(fit => fit.Fits).Select(fit => $"{fit.Machine} {fit.Detail}")));
    }

    /// <summary>
    /// Whether the tool that reaches the internal corner also reaches the part's
    /// deepest feature.
    ///
    /// <c>Unverified</c> when no tool is on the list, when no depth was measured, or when no
    /// candidate tool carries a depth bound. A <c>Blocker</c> when no tool is small enough for
    /// the corner, or when the best reach falls short of the measured depth.
    /// </summary>
    public static ShopFitFinding Reach(
        double? deepestFeatureMm, double? smallestInternalRadiusMm, ShopCapability shop, string? stockAssumption)
    {
        // An empty tool list is checked before depth, so it is reported even when the depth is
        // also missing.
        if (shop.Tools.Count == 0)
        {
            return new(
                ReachId,
                "Unverified",
                "a cutter small enough for the corner must also stay rigid and reach to the bottom of it",
                "the shop capability lists no tools, so no reach could be compared.");
        }

        // The missing depth is reported with its own wording, so a clean corner-radius finding is
        // not read as proof of reach.
        if (deepestFeatureMm is not { } depth)
        {
            return new(
                ReachId,
                "Unverified",
                "a cutter small enough for the corner must also stay rigid and reach to the bottom of it",
                "NOT EVALUATED — no depth reading was available, so the reach on your tools was not compared " +
                "against anything. A clean corner-radius result says the corner fits the cutter, not that the " +
                "cutter gets to it.");
        }

        // With an internal corner the reach that matters is the corner's own tool. With none,
        // the same deepest-feature comparison still has to hold — but over every listed tool,
        // not an empty set.
        var candidates = smallestInternalRadiusMm is { } internalMm
            ? shop.Tools.Where(tool => tool.RadiusMm <= internalMm).ToArray()
            : shop.Tools.ToArray();
        // Reached only when an internal radius exists, because without one every listed tool is a
        // candidate. The :F2 in the message therefore always formats a real value.
        if (candidates.Length == 0)
        {
            return new(
                ReachId,
                "Blocker",
                "a cutter small enough for the corner must also stay rigid and reach to the bottom of it",
                $"no tool is small enough for the {smallestInternalRadiusMm:F2} mm corner, so none was checked " +
                "for reach." + Caveat(stockAssumption));
        }

        // The shop-wide ratio is passed to each tool, which derives a rigidity bound from its
        // diameter when it lists no reach of its own.
        var ratio = shop.DefaultMaxLengthToDiameterRatio;
        var reachable = candidates.Select(tool => (tool, reachMm: tool.UsableDepthMm(ratio))).ToArray();

        // A listed tool needs SOME depth bound: its own reachMm, or the shop ratio to derive
        // one from its diameter. A missing bound is not a blocker; it is the same unverified
        // bucket as no reading at all, and it asks for the one thing the operator can supply.
        if (reachable.All(row => row.reachMm is null))
        {
            return new(
                ReachId,
                "Unverified",
                "a cutter small enough for the corner must also stay rigid and reach to the bottom of it",
                $"the {depth:F1} mm depth could not be checked: no candidate tool lists a reachMm, and no " +
                "maxLengthToDiameterRatio was given to bound it by rigidity instead. Supply one or the other " +
                "rather than assuming a cutter is long enough." + Caveat(stockAssumption));
        }

        // Safe to call First here: the All-null check above guarantees at least one row has a
        // reach.
        var best = reachable
            .Where(row => row.reachMm is not null)
            .OrderByDescending(row => row.reachMm!.Value)
            .First();

        // Equal reach and depth counts as clearing the depth. Example: 30.0 mm reach against a
        // 30.0 mm feature is Minor.
        if (best.reachMm!.Value >= depth)
        {
            return new(
                ReachId,
                "Minor",
                "a cutter small enough for the corner must also stay rigid and reach to the bottom of it",
                $"'{best.tool.Name}' reaches {best.reachMm:F1} mm, bounded by {best.tool.LimitName(ratio)}, " +
                $"which clears the {depth:F1} mm depth." + Caveat(stockAssumption));
        }

        return new(
            ReachId,
            "Blocker",
            "a cutter small enough for the corner must also stay rigid and reach to the bottom of it",
            $"the deepest feature is {depth:F1} mm. The best candidate '{best.tool.Name}' at " +
            $"{best.tool.DiameterMm:F2} mm reaches only {best.reachMm:F1} mm, bounded by " +
            $"{best.tool.LimitName(ratio)}. A longer tool would chatter or snap before it cut." +
            Caveat(stockAssumption));
    }

    /// <summary>The stock assumption the depth rests on, when one was given.</summary>
    private static string Caveat(string? stockAssumption)
        => string.IsNullOrWhiteSpace(stockAssumption)
            ? ""
            : " Depth assumes " + stockAssumption;

    /// <summary>
    /// Fold the emitted findings into one human-facing sentence.
    /// A Blocker makes the part not-manufacturable. Any remaining failed read
    /// yields the second outcome below — not a clean pass.
    /// </summary>
    public static string Verdict(IReadOnlyList<ShopFitFinding> findings)
    {
        // Blocker is checked first, so one Blocker outweighs any number of Unverified findings.
        if (findings.Any(finding => finding.Severity == "Blocker"))
        {
            return "not manufacturable on this shop capability";
        }

        // An empty findings list satisfies All and reads as manufacturable "for the checks that
        // ran".
        if (findings.All(finding => finding.Severity != "Unverified"))
        {
            return "manufacturable on this shop capability, for the checks that ran";
        }

        return "no blocker found, but at least one check could not run — this is not a clean pass";
    }
}
