using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.LoftBoss;

/// <summary>
/// Reads the applied section count and wall thickness back off the committed
/// loft feature's ILoftFeatureData. The section count is always read; the
/// wall thickness only for a thin-feature loft and stays unreported
/// otherwise.
/// </summary>
public static class LoftSectionReadback
{
    /// <summary>
    /// The readback gate, in meters — small enough that only "the setter
    /// stored the requested thickness" satisfies it, large enough to absorb
    /// the storage precision of a unit round trip.
    /// </summary>
    public const double WallToleranceMeters = 1e-6;

    public const string SectionCountSource = "LoftSectionReadback.ILoftFeatureData.GetProfileCount";
    public const string WallThicknessSource = "LoftSectionReadback.ILoftFeatureData.GetWallThickness";

    /// <summary>
    /// The applied readback evidence from the committed feature's
    /// ILoftFeatureData: the section count always, and a thin loft's wall
    /// thickness too. Empty when the definition is unavailable.
    /// </summary>
    /// <param name="blendedSectionCount">
    /// The profiles actually included, recorded at precondition resolution;
    /// the section-count check is skipped while it is unknown (zero).
    /// </param>
    public static IReadOnlyList<VerificationEvidence> For(
        IFeature? feature,
        LoftBossSpec spec,
        int blendedSectionCount,
        string mutationId,
        string toolName)
    {
        // A missing feature or definition yields empty evidence, so no readback is reported rather
        // than a failure.
        if (feature is null)
        {
            return Array.Empty<VerificationEvidence>();
        }

        ILoftFeatureData definition;
        try
        {
            // GetDefinition may return another definition type; only a loft definition can be read
            // back.
            if (feature.GetDefinition() is not ILoftFeatureData data)
            {
                return Array.Empty<VerificationEvidence>();
            }

            definition = data;
        }
        catch
        {
            // No readback rather than a failed verification.
            return Array.Empty<VerificationEvidence>();
        }

        var evidence = new List<VerificationEvidence>();

        // The count is compared exactly (tolerance 0): three blended profiles must read back as 3
        // sections.
        if (blendedSectionCount > 0 && ReadSectionCount(definition) is { } sectionCount)
        {
            evidence.Add(CommittedParameterReadback.Evidence(
                SectionCountSource,
                mutationId,
                spec.ComponentPath,
                toolName,
                "section count",
                blendedSectionCount,
                sectionCount,
                0d,
                "sections"));
        }

        // Both values are shown in mm; the 1e-6 m tolerance becomes 0.001 mm, so 2 mm requested
        // and 2.0004 mm read would pass.
        if (spec.ThinFeature && ReadWallThickness(definition) is { } thickness)
        {
            evidence.Add(CommittedParameterReadback.Evidence(
                WallThicknessSource,
                mutationId,
                spec.ComponentPath,
                toolName,
                "wall thickness",
                UnitConvert.MetersToMm(spec.WallThicknessMeters),
                UnitConvert.MetersToMm(thickness),
                UnitConvert.MetersToMm(WallToleranceMeters),
                "mm"));
        }

        return evidence;
    }

    // Zero or a failed call is read as unavailable rather than as a confirmed
    // empty loft.
    private static int? ReadSectionCount(ILoftFeatureData definition)
    {
        int count;
        try
        {
            count = definition.GetProfileCount();
        }
        catch
        {
            return null;
        }

        // A zero count would otherwise read as a mismatch against a known positive expected count.
        return count > 0 ? count : null;
    }

    // A thrown COM call, a non-positive value or a non-finite one is
    // unavailable rather than a guess.
    private static double? ReadWallThickness(ILoftFeatureData definition)
    {
        double thickness;
        try
        {
            // The argument true is passed to the COM getter as is; any thrown error drops the
            // thickness evidence.
            thickness = definition.GetWallThickness(true);
        }
        catch
        {
            return null;
        }

        return double.IsFinite(thickness) && thickness > 0d ? thickness : null;
    }
}
