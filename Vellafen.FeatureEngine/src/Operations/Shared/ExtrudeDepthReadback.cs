using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The read-back that proves an extrude's committed depth is the depth that was ASKED — the same
/// instrument <see cref="ExtrudeShapeReadback"/> is for draft, and with the same reason for being
/// separate from the mutation: the committed distance comes off the feature, not off the request
/// string, because a user unit read as SI (or any drifted conversion) makes the depth land wrong
/// while the evidence stays green, and every later verdict is then about the wrong part.
/// </summary>
public static class ExtrudeDepthReadback
{
    /// <summary>
    /// The hair of float jitter SolidWorks carries a length through its definition with: the depth
    /// is handed to SolidWorks as metres and read back as metres. One micrometre is far over that
    /// jitter and far under any depth anyone models.
    /// </summary>
    public const double ToleranceMeters = 1e-6;

    /// <summary>
    /// Reads the committed depth off the feature and compares it to the requested metres.
    /// <para>
    /// <b>Depthless end conditions are out of scope BY CONSTRUCTION.</b> Through-all / up-to-next /
    /// up-to-vertex / up-to-surface are "extend until this solid ends", so the depth is a consequence
    /// of the model and there is NO honest requested depth to regress against. Those rows return NULL,
    /// and the caller is expected to leave them on the plain success row.
    /// </para>
    /// <para>
    /// A null <paramref name="feature"/> or a non-positive <paramref name="requestedDepthM"/> also
    /// yields null, because either way there is no honest requested depth to regress against — the
    /// same legitimacy gate <see cref="ExtrudeShapeReadback"/> applies for the draft and wall rows.
    /// </para>
    /// <para>
    /// If the read itself fails — no definition, or a COM throw on an unreadable depth — the result
    /// is NOT evidence: it is an UNMEASURED row that says <i>could not read back, unconfirmed</i> —
    /// never "measured as the requested value", never a contradiction. Carries
    /// <see cref="VerificationEvidenceKind.Readback"/> and is neither successful nor semantic, so the
    /// result cannot read as confirmed.
    /// </para>
    /// </summary>
    /// <param name="feature">the freshly committed feature</param>
    /// <param name="endCondition">
    /// the <c>IExtrudeFeatureData2</c> end condition — <paramref name="requestedDepthM"/> is only
    /// comparable against the depth SolidWorks reads back for this condition
    /// </param>
    /// <param name="requestedDepthM">the depth the caller ASKED for, in metres</param>
    /// <param name="mutationId">the owning operation's mutation id</param>
    /// <param name="target">the feature being read, e.g. the new feature's name or index</param>
    /// <param name="toolName">the tool named in the summary, so the agent knows who said it</param>
    /// <param name="readDirection1">
    /// the committed-depth direction to read: <c>true</c> = Direction1 (<c>GetDepth(true)</c>),
    /// <c>false</c> = Direction2 (<c>GetDepth(false)</c>). <b>Defaults to <c>true</c></b>. A mid-plane
    /// end condition is always read on Direction1.
    /// </param>
    public static VerificationEvidence? TryBuild(
        IFeature feature,
        int endCondition,
        double requestedDepthM,
        string mutationId,
        string target,
        string toolName,
        bool readDirection1 = true
    )
    {
        if (feature is null)
            return null;

        // Depthless end conditions: the depth is a consequence, not a request. No regression to draw.
        if (ExtrudeDepthConvention.IsDepthless(endCondition))
            return null;

        // A non-positive request has no honest depth to regress against — same legitimacy gate the
        // draft and wall rows apply. Better to leave the depth row out and let the caller stay on the
        // plain success row than emit a vacuous "matching the requested" claim.
        if (requestedDepthM <= 0.0)
            return null;

        double committedDepthM;
        try
        {
            // A definition of any other type is reported as unmeasured with its own blocker text,
            // so the caller can tell a wrong definition type from a thrown read.
            if (feature.GetDefinition() is not IExtrudeFeatureData2 def)
                return Unmeasured(
                    "IFeature.GetDefinition did not answer with IExtrudeFeatureData2",
                    requestedDepthM,
                    mutationId,
                    target,
                    toolName
                );

            // A mid-plane extrude is always read on Direction1 whatever readDirection1 says, so a
            // caller passing false for a mid-plane row still compares against the depth SolidWorks
            // holds.
            committedDepthM = def.GetDepth(readDirection1 || ExtrudeDepthConvention.IsMidPlane(endCondition));
        }
        catch (Exception ex)
        {
            // Any exception becomes an unmeasured row naming only the exception type, never a
            // mismatch, so a failed COM read cannot turn into a false contradiction.
            return Unmeasured(
                $"IExtrudeFeatureData2.GetDepth threw {ex.GetType().Name}",
                requestedDepthM,
                mutationId,
                target,
                toolName
            );
        }
        // The request-side gates are checked again inside Compare, so a direct caller of Compare
        // gets the same null for depthless or non-positive requests.
        return Compare(requestedDepthM, committedDepthM, endCondition, mutationId, target, toolName);
    }

    /// <summary>
    /// The depth could not be read back off the feature, so the requested depth was NOT confirmed to
    /// have been built — asserting "matching" or "contradicting" from a number that was never read
    /// would be a false verdict either way. Never a measured-looking after, never semantic, never
    /// either verdict. The blocker is what SolidWorks said — an observed cause, never an invented one.
    /// </summary>
    private static VerificationEvidence Unmeasured(
        string blocker,
        double requestedDepthM,
        string mutationId,
        string target,
        string toolName
    ) =>
        new()
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = "ExtrudeDepthReadback.IExtrudeFeatureData2.GetDepth",
            MutationId = mutationId,
            Target = target,
            Successful = false,
            Semantic = false,
            Changed = false,
            MatchesExpected = false,
            ContradictsExpected = false,
            Expected = $"{UnitConvert.MetersToMm(requestedDepthM):0.###} mm",
            Summary =
                $"{toolName} could not read the depth it committed back off the feature ({blocker}), so the "
                + $"requested {UnitConvert.MetersToMm(requestedDepthM):0.###} mm is UNCONFIRMED. Measure it with "
                + "get_feature_dimensions before treating this size as built.",
        };

    /// <summary>
    /// OBSERVE-ONLY: constructs the readback evidence from an already-read committed depth (in
    /// metres) and the requested depth (in metres). Separated from
    /// <see cref="TryBuild"/> so the matching / contradicting branches can be exercised without a
    /// live SolidWorks session. <see cref="TryBuild"/> reads the live depth and routes it here.
    ///
    /// Returns null for a depthless end condition (no honest requested depth to regress against),
    /// for a non-positive requested depth (no honest contradiction to draw), or for a NaN or
    /// non-positive committed depth.
    /// </summary>
    public static VerificationEvidence? Compare(
        double requestedDepthM,
        double committedDepthM,
        int endCondition,
        string mutationId,
        string target,
        string toolName
    )
    {
        // Repeats the TryBuild gates because Compare is public and can be called without going
        // through TryBuild.
        if (ExtrudeDepthConvention.IsDepthless(endCondition))
            return null;
        if (requestedDepthM <= 0.0)
            return null;
        // A NaN, zero or negative committed depth yields no row at all rather than a mismatch, so
        // a junk read never becomes a contradiction; infinity is not filtered here and would fall
        // through to a mismatch.
        if (double.IsNaN(committedDepthM) || committedDepthM <= 0.0)
            return null;

        var after = committedDepthM;
        var delta = after - requestedDepthM;
        // Tolerance is absolute in metres, so requesting 10 mm (0.01 m) and reading back 0.0100005
        // m gives a delta of 5e-7 m, which matches; 0.010002 m is 2 µm off and contradicts.
        var matches = Math.Abs(delta) <= ToleranceMeters;
        // Every depthful condition other than mid-plane is labelled "blind" in the summary.
        var conditionLabel = ExtrudeDepthConvention.IsMidPlane(endCondition) ? "midPlane" : "blind";

        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = "ExtrudeDepthReadback.IExtrudeFeatureData2.GetDepth",
            MutationId = mutationId,
            Target = target,
            Successful = true,
            Semantic = true,
            Changed = true,
            MatchesExpected = matches,
            ContradictsExpected = !matches,
            // Before is null — no pre-existing depth was ever asked for, so the before/after split
            // degrades to "what we asked vs. what was built".
            Before = null,
            After = $"{UnitConvert.MetersToMm(after):0.###} mm",
            Expected = $"{UnitConvert.MetersToMm(requestedDepthM):0.###} mm",
            Summary = matches
                ? $"{toolName} committed depth reads back as {UnitConvert.MetersToMm(after):0.###} mm, matching the requested "
                    + $"{UnitConvert.MetersToMm(requestedDepthM):0.###} mm ({conditionLabel})."
                : $"{toolName} DEPTH MISMATCH: requested {UnitConvert.MetersToMm(requestedDepthM):0.###} mm ({conditionLabel}) but the feature "
                    + $"committed {UnitConvert.MetersToMm(after):0.###} mm "
                    + $"— off by {UnitConvert.MetersToMm(delta):+0.###;-0.###} mm. The geometry is NOT the size that was asked for.",
        };
    }
}
