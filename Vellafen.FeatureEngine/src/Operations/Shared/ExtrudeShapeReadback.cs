using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The instrument that proves an extrude's committed SHAPE is the shape that was ASKED: the draft
/// angle and its direction, and the wall thickness of a thin feature — a "thin" with no wall
/// thickness is a solid wearing the right words.
/// </summary>
public static class ExtrudeShapeReadback
{
    /// <summary>
    /// The hair of float jitter the draft ANGLE is handed to SolidWorks with and reads back with:
    /// radians, where <c>degrees · π / 180 ↔ radians · 180 / π</c> is a clean round trip — a parser
    /// typo and a measurement drift are orders of magnitude above it. The wall-thickness comparison
    /// uses the same value in metres.
    /// </summary>
    public const double DraftToleranceRadians = 1e-6;

    /// <summary>
    /// The committed wall thickness, read off the feature rather than off the request string: 0
    /// means no thin feature is there. Null when the authority could not be asked, or the request
    /// carried no positive thickness.
    /// </summary>
    public static VerificationEvidence? TryBuildThin(
        IFeature feature,
        double requestedThicknessM,
        string mutationId,
        string target,
        string toolName
    )
    {
        if (feature is null)
            return null;

        // A request for no thickness is not a request — there is no honest wall to regress against.
        if (requestedThicknessM <= 0.0)
            return null;

        double committed;
        bool? isThin;
        try
        {
            if (feature.GetDefinition() is not IExtrudeFeatureData2 def)
                return null;
            // Only Direction1's wall thickness is read; the thin verdict never looks at the second
            // wall.
            committed = def.GetWallThickness(true);
            // IsThinFeature is read through its own try so its failure leaves isThin null without
            // discarding the thickness already read.
            isThin = TryReadIsThinFeature(def);
        }
        catch
        {
            // Unlike the depth read, a failed thin read returns null rather than an unmeasured
            // row, leaving the caller on the plain success row.
            return null;
        }
        return CompareThin(requestedThicknessM, committed, isThin, mutationId, target, toolName);
    }

    /// <summary>
    /// OBSERVE-ONLY: the thin verdict from an already-read pair — the seam that can be exercised
    /// without a live SolidWorks session. A committed 0 under a positive request is the dangerous lie
    /// and says so; zero is real information when read, not an absence.
    /// </summary>
    public static VerificationEvidence? CompareThin(
        double requestedThicknessM,
        double committedThicknessM,
        bool? isThinFeature,
        string mutationId,
        string target,
        string toolName
    )
    {
        if (requestedThicknessM <= 0.0)
            return null;
        // A committed 0 passes this gate on purpose, so a missing wall becomes the THIN WALL
        // MISSING contradiction instead of vanishing.
        if (!double.IsFinite(committedThicknessM) || committedThicknessM < 0.0)
            return null;

        // The radians tolerance constant is reused as a metre tolerance, so thickness must agree
        // within one micrometre.
        var matches = Math.Abs(committedThicknessM - requestedThicknessM) <= DraftToleranceRadians;
        var requested = $"{UnitConvert.MetersToMm(requestedThicknessM):0.###} mm";
        var after = $"{UnitConvert.MetersToMm(committedThicknessM):0.###} mm";

        // The match arm comes first, so the missing-wall arm only ever sees a non-matching zero.
        var summary = matches switch
        {
            true =>
                $"{toolName} committed a thin wall of {after}, matching the requested {requested}.",
            _ when committedThicknessM <= 0.0 =>
                $"{toolName} THIN WALL MISSING: requested a {requested} wall but the feature reports no "
                + $"wall thickness — this is a SOLID extrusion, not a shell.",
            _ =>
                $"{toolName} WALL THICKNESS MISMATCH: requested {requested} but the feature committed {after}.",
        };

        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = "ExtrudeShapeReadback.IExtrudeFeatureData2.GetWallThickness",
            MutationId = mutationId,
            Target = target,
            Successful = true,
            Semantic = true,
            Changed = true,
            MatchesExpected = matches,
            ContradictsExpected = !matches,
            Before = null,
            After = after,
            Expected = requested,
            Summary = summary,
            Metadata = new Dictionary<string, string?>
            {
                ["isThinFeature"] = isThinFeature?.ToString(),
            },
        };
    }

    /// <summary>
    /// The wall-draft request's committed reality: the angle on the side the caller asked about,
    /// plus whether the taper opens OUTWARD or slopes INWARD. Null when the authority could not be
    /// asked, or the request carried no positive angle.
    /// </summary>
    /// <param name="forward">
    /// The SIDE to read, and it must be the side the taper was APPLIED to: <c>true</c> = direction 1
    /// (<c>GetDraftAngle(true)</c>), <c>false</c> = direction 2 (<c>GetDraftAngle(false)</c>).
    /// Reading the side that carries no taper is not a weaker check, it is the feature claiming a
    /// taper did not take.
    /// </param>
    public static VerificationEvidence? TryBuildDraft(
        IFeature feature,
        double requestedAngleDeg,
        bool requestedInward,
        bool forward,
        string mutationId,
        string target,
        string toolName
    )
    {
        if (feature is null)
            return null;

        // No positive angle was requested — there is no draft to regress against, and an
        // unconditional "draft matches" over a zero would be the evidence contradicting the request.
        if (requestedAngleDeg <= 0.0)
            return null;

        double committedRad;
        bool? committedOutward;
        try
        {
            if (feature.GetDefinition() is not IExtrudeFeatureData2 def)
                return null;
            committedRad = def.GetDraftAngle(forward);
            // The outward flag is read on the same side as the angle, so a direction mismatch
            // always refers to the side named in the verdict.
            committedOutward = TryReadDraftOutward(def, forward);
        }
        catch
        {
            return null;
        }
        return CompareDraft(
            requestedAngleDeg,
            requestedInward,
            committedRad,
            committedOutward,
            forward,
            mutationId,
            target,
            toolName
        );
    }

    /// <summary>
    /// OBSERVE-ONLY: constructs the draft readback from an already-read committed angle (radians)
    /// and outward flag — the seam that can be exercised without a live SolidWorks session.
    /// </summary>
    /// <param name="forward">
    /// Names the side in the verdict — a reader must be able to tell which side said "mismatch". Not
    /// an input to the comparison: the angles already arrive per side.
    /// </param>
    public static VerificationEvidence? CompareDraft(
        double requestedAngleDeg,
        bool requestedInward,
        double committedAngleRad,
        bool? committedOutward,
        bool forward,
        string mutationId,
        string target,
        string toolName
    )
    {
        // No positive angle was requested — no honest draft to regress against; an unconditional
        // "matches" over a zero angle is the evidence contradicting the request. null leaves the
        // caller on the plain success row.
        if (requestedAngleDeg <= 0.0)
            return null;
        // Zero committed angle passes, so a draft that did not take reads as an angle mismatch
        // rather than being dropped.
        if (!double.IsFinite(committedAngleRad) || committedAngleRad < 0.0)
            return null;

        var requestedRad = UnitConvert.DegreesToRadians(requestedAngleDeg);
        var angleMatches = Math.Abs(committedAngleRad - requestedRad) <= DraftToleranceRadians;
        // An unread outward flag never counts as wrong; only an outward value that was read and
        // disagrees with the request fails the row.
        var durationWrong =
            committedOutward.HasValue && committedOutward.Value != (!requestedInward);
        // A failure is any contradicted fact.
        var matches = angleMatches && !durationWrong;

        var requestedLabel = $"{requestedAngleDeg:0.###}°";
        var committedLabel = $"{UnitConvert.RadiansToDegrees(committedAngleRad):0.###}°";
        var inward = requestedInward ? "inward" : "outward";
        var committedLabelOutward = committedOutward switch
        {
            true => "outward",
            false => "inward",
            null => "unread",
        };

        var direction = forward ? "direction 1" : "direction 2";
        // Angle mismatch is checked before direction, so a row with both faults is worded as an
        // angle mismatch, with the read-back taper still in the text.
        var summary = (angleMatches, durationWrong, committedOutward)
        switch
        {
            (false, _, _) =>
                $"{toolName} DRAFT ANGLE MISMATCH on {direction}: requested {requestedLabel} but the feature "
                + $"committed {committedLabel} (taper reads back {committedLabelOutward}).",
            (true, true, _) =>
                $"{toolName} DRAFT DIRECTION MISMATCH on {direction}: requested a {inward} taper "
                + $"but the feature committed {committedLabelOutward}. The angle is right and the shape is inside out.",
            (true, _, null) =>
                $"{toolName} committed a {committedLabel} draft on {direction}, matching the requested {requestedLabel}. "
                + $"GetDraftOutward could not be read, so {inward} is UNVERIFIED.",
            (true, _, _) =>
                $"{toolName} committed a {committedLabel} {committedLabelOutward} draft on {direction}, matching "
                + $"the requested {requestedLabel} {inward} in both magnitude and direction.",
        };

        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = "ExtrudeShapeReadback.IExtrudeFeatureData2.GetDraftAngle("
            + (forward ? "direction 1" : "direction 2")
            + ")",
            MutationId = mutationId,
            Target = target,
            Successful = true,
            Semantic = true,
            Changed = true,
            MatchesExpected = matches,
            ContradictsExpected = !matches,
            Before = null,
            After = $"{committedLabel} {committedLabelOutward}",
            Expected = $"{requestedLabel} {inward}",
            Summary = summary,
            Metadata = new Dictionary<string, string?>
            {
                ["draftOutward"] = committedOutward?.ToString(),
                ["draftOutwardExpected"] = (!requestedInward).ToString(),
                ["extrudeDirection"] = forward ? "direction 1" : "direction 2",
            },
        };
    }

    private static bool? TryReadIsThinFeature(IExtrudeFeatureData2 def)
    {
        try
        {
            return def.IsThinFeature();
        }
        catch
        {
            // Ancillary context only — the wall thickness read alone is the authority.
            return null;
        }
    }

    private static bool? TryReadDraftOutward(IExtrudeFeatureData2 def, bool direction1)
    {
        try
        {
            return def.GetDraftOutward(direction1);
        }
        catch
        {
            // Ancillary context only: the draft angle itself is the authority for magnitude.
            return null;
        }
    }
}
