using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Applies a mate request to an active assembly via
/// <c>IAssemblyDoc.AddMate5</c> and turns the COM OUT-parameters into a
/// structured outcome.
///
/// Entities are selected through each COM entity's own
/// <c>IEntity.Select4(Append, Data)</c>, never through
/// <c>Extension.SelectByID2</c>. PIDs are resolved to live entities first
/// and then selected the same way.
/// </summary>
public static class AssemblyMateApplier
{
    /// <summary>
    /// SW mate type for a kind, taken verbatim from the vocabulary's <c>SwType</c>.
    /// </summary>
    public static swMateType_e MateKindToSwType(MateKind kind) => MateTypeVocabulary.For(kind).SwType;

    /// <summary>
    /// Apply using the ACTIVE selection (caller pre-selected entities — used
    /// internally and by sketch-entity tools).
    /// </summary>
    public static MateApplyOutcome ApplyToCurrentSelection(IModelDoc2 doc, in PairMateRequest request)
    {
        // AddMate5 exists only on assembly documents, so any other document type fails here before
        // the selection is read or cleared.
        if (doc is not IAssemblyDoc asm)
            return new MateApplyOutcome(false, -1, "Active document is not an assembly.");

        // The selection is captured before AddMate5 runs because the call and the finally block
        // both clear it; the snapshot is the only record left for the failure diagnosis.
        var pre = MateSelectionDiagnosis.Read(doc);
        var args = AddMate5Arguments.From(in request);
        int errorStatus;
        object? result;
        try
        {
            result = asm.AddMate5(args.MateTypeFromEnum, args.AlignFromEnum, args.Flip,
                args.Distance, args.DistanceAbsUpperLimit, args.DistanceAbsLowerLimit,
                args.GearRatioNumerator, args.GearRatioDenominator, args.Angle,
                args.AngleAbsUpperLimit, args.AngleAbsLowerLimit, args.ForPositioningOnly,
                args.LockRotation, args.WidthMateOption, out errorStatus);
        }
        catch (Exception ex)
        {
            // The finally block clears the selection again, so the selection is cleared twice on
            // this path; ClearSelection2 tolerates an empty selection.
            TryClear(doc);
            return new MateApplyOutcome(false, -1, "AddMate5 threw a COM exception: " + ex.Message,
                MateSelectionDiagnosis.Describe(pre, request.MateType));
        }
        finally
        {
            // Clear after the call so the selection list doesn't bleed into a retry.
            TryClear(doc);
        }

        // Dual check: swAddMateError_NoError AND a non-null result.
        if (result is null || !IsSuccess(errorStatus))
        {
            // Both checks are needed. A null result with a success code, or a result with an error
            // code, is still reported as a failure and carries the decoded code.
            return new MateApplyOutcome(
                false,
                errorStatus,
                $"swAddMateError code {errorStatus}: {DecodeAddMateError(errorStatus)}.",
                MateSelectionDiagnosis.Describe(pre, request.MateType));
        }
        // Success keeps errorStatus, which here is always the NoError value.
        return new MateApplyOutcome(true, errorStatus, "OK");
    }

    /// <summary>Pure: <c>swAddMateError_NoError == 1</c>.</summary>
    public static bool IsSuccess(int errorStatus) => errorStatus == (int)swAddMateError_e.swAddMateError_NoError;

    /// <summary>Human-readable decode of <c>swAddMateError_e</c>.</summary>
    public static string DecodeAddMateError(int code) => (swAddMateError_e)code switch
    {
        swAddMateError_e.swAddMateError_ErrorUknown =>
            "Unknown error (swAddMateError_ErrorUknown) — AddMate5 returned before applying the mate",
        swAddMateError_e.swAddMateError_NoError => "No error (success)",
        swAddMateError_e.swAddMateError_IncorrectMateType =>
            "Incorrect mate type for the selected entities (e.g. concentric requires two cylindrical faces)",
        swAddMateError_e.swAddMateError_IncorrectAlignment =>
            "Incorrect alignment — try alignment='antiAligned' or change the entity selection order",
        swAddMateError_e.swAddMateError_IncorrectSelections =>
            "Incorrect selections — ensure exactly two compatible entities are selected",
        swAddMateError_e.swAddMateError_OverDefinedAssembly =>
            "Over-defined assembly — this mate would conflict with existing constraints",
        swAddMateError_e.swAddMateError_IncorrectGearRatios =>
            "Incorrect gear ratios — the numerator or denominator is zero or negative",
        _ => $"Unrecognised swAddMateError code {code}"
    };

    /// <summary>
    /// Apply by entity PID strings: resolve each on the live assembly, select via
    /// the entity's <c>Select4</c>, then fire. A PID that cannot be used as a
    /// persistent reference is reported with the resolver's reason.
    /// </summary>
    public static MateApplyOutcome ApplyByPids(
        IModelDoc2 doc, string pid1, string pid2, in PairMateRequest request)
    {
        try
        {
            // The selection is cleared first so that the first entity, selected with append false,
            // starts a fresh list and earlier picks cannot join the mate.
            doc.ClearSelection2(true);
            var ok1 = TrySelectEntityByPid(doc, pid1, append: false, out var why1);
            // The second PID is still resolved and selected when the first one fails. Only the
            // first failure is named in the message.
            var ok2 = TrySelectEntityByPid(doc, pid2, append: true, out var why2);
            if (!ok1 || !ok2)
            {
                TryClear(doc);
                // The PID message is shown only when the resolver gave a reason. A null reason
                // means the PID parsed but no live entity matched, so it is reported as stale.
                var which = !ok1 ? "the first entity" : "the second entity";
                var detail = !ok1 ? why1 : why2;
                return new MateApplyOutcome(false, -1,
                    detail is not null
                        ? $"Could not select {which}: its PID is not a usable persistent reference — {detail}. " +
                          "Re-send the PID exactly as it was returned; nothing went stale."
                        : $"Could not select {which} by PID (stale reference — the face/edge may have been deleted or rebuilt).");
            }
        }
        catch (Exception ex)
        {
            TryClear(doc);
            return new MateApplyOutcome(false, -1, "Entity selection by PID failed: " + ex.Message);
        }

        // On this path the selection holds exactly the two PID entities, in order: first, then
        // second.
        return ApplyToCurrentSelection(doc, request);
    }

    /// <summary>
    /// Apply to an ordered entity list. Each COM entity is selected through its
    /// own <c>IEntity.Select4(Append, Data)</c> (or late-bound when it does not
    /// expose <see cref="IEntity"/>); if any entity cannot be selected the
    /// selection is cleared and the mate is not attempted.
    /// </summary>
    public static MateApplyOutcome ApplyToEntities(
        IModelDoc2 doc, IReadOnlyList<object> entities, in PairMateRequest request)
    {
        try
        {
            doc.ClearSelection2(true);
            // Only the first entity replaces the selection and every later one appends, so the
            // list order sets the entity order that AddMate5 sees. An empty list selects nothing
            // and still calls AddMate5, which then reports its own error.
            for (int i = 0; i < entities.Count; i++)
            {
                if (!TrySelectEntity(entities[i], append: i > 0))
                {
                    TryClear(doc);
                    return new MateApplyOutcome(false, -1,
                        $"Entity {i + 1} of {entities.Count} could not be added to the selection list, " +
                        "so AddMate5 had nothing to mate.");
                }
            }
        }
        catch (Exception ex)
        {
            TryClear(doc);
            return new MateApplyOutcome(false, -1, "Selecting the mate entities failed: " + ex.Message);
        }

        return ApplyToCurrentSelection(doc, request);
    }

    /// <summary>
    /// Select one COM entity via its OWN <c>Select4</c> when it is an
    /// <see cref="IEntity"/>; otherwise fall back to a late-bound Select4.
    /// </summary>
    private static bool TrySelectEntity(object entity, bool append)
    {
        if (entity is IEntity ent)
            return ent.Select4(append, null);
        // Entities that do not expose IEntity through the typed interop are tried through late
        // binding instead of being rejected.
        return LateBoundSelection.TrySelect4LateBound(entity, append);
    }

    /// <summary>Resolve a PID to a COM entity on the given doc; null on miss/malformed.</summary>
    public static bool TryResolveEntity(IModelDoc2 doc, string pidBase64, out object? entity, out string? malformedReason)
    {
        entity = null;

        // A false result or a null entity counts as a miss. malformedReason comes straight from
        // the resolver.
        if (!PersistentReferenceResolver.TryResolve(doc, pidBase64, out var resolved, out malformedReason) || resolved is null)
            return false;

        entity = resolved;
        return true;
    }

    /// <summary>
    /// Select one PID-resolved COM entity via its own <c>Select4</c>, falling
    /// back to a late-bound Select4.
    /// </summary>
    private static bool TrySelectEntityByPid(IModelDoc2 doc, string pidBase64, bool append, out string? malformedReason)
    {
        if (!TryResolveEntity(doc, pidBase64, out var entity, out malformedReason) || entity is null)
            return false;

        try
        {
            // A null from the casts or from Select4 falls through to the late-bound attempt. A
            // Select4 that returns false does not fall through.
            return (entity as IEntity
                    ?? (entity as IFace2) as IEntity
                    ?? (entity as IEdge) as IEntity)?.Select4(append, null)
                   ?? LateBoundSelection.TrySelect4LateBound(entity, append);
        }
        catch
        {
            // A COM fault while selecting counts as a failed selection, with no malformed reason,
            // so the caller reports it as stale.
            return false;
        }
    }

    /// <summary>
    /// The selection is cleared on a best-effort basis. Failures are swallowed so that cleanup
    /// never hides the outcome already being returned.
    /// </summary>
    internal static void TryClear(IModelDoc2? doc)
    {
        try { doc?.ClearSelection2(true); }
        catch { /* ignore */ }
    }
}
