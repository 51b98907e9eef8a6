using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Shared helpers for establishing sketch-edit context, selecting sketch segments by PID, and recovering.
///
/// <para><b>Sketch-edit workflow (normative):</b></para>
/// <list type="number">
///     <item><description>Resolve target by sketch name or persistent reference (never stable IDs).</description></item>
///     <item><description>If the document is an assembly, surface 'parts only' (or an explicit edit mode).</description></item>
///     <item><description>Enter sketch context (<see cref="TryEnterSketchEdit"/>) and refresh segments.</description></item>
///     <item><description>Select segments by their current PIDs, not stable IDs.</description></item>
///     <item><description>Apply mutation.</description></item>
///     <item><description>Exit — <see cref="ExitSketchSave"/> — or leave the edit on error — <see cref="AbortSketchEdit"/>.</description></item>
/// </list>
///
/// <para>
/// The sketch-EDIT family (<c>apply_sketch_transform</c>/<c>mirror_sketch</c>/<c>circular_pattern_sketch</c>/
/// <c>delete_sketch_entities</c>/<c>apply_sketch_dimension</c>/<c>fillet_sketch_corner</c>) shares this exact
/// open + PID-resolve + select + EditSketch/abort pattern; these are the family's reusable primitives.
/// </para>
/// </summary>
public static class SketchEditHelper
{
    /// <summary>
    /// Segment selection Mark for a mirror's <b>source</b> entities.
    /// </summary>
    public const int MirrorEntityMark = 1;

    /// <summary>
    /// Segment selection Mark for the mirror <b>line</b>.
    /// </summary>
    public const int MirrorCenterlineMark = 2;

    /// <summary>
    /// Resolves the sketch by PID first, then by name, selects it and opens it with EditSketch; on
    /// success the document is left in sketch-edit mode, so the caller must finish with
    /// ExitSketchSave or AbortSketchEdit.
    /// </summary>
    public static (ISketch? Sketch, IOperationResult? Failure) TryEnterSketchEdit(
        IModelDoc2 doc,
        string? sketchName,
        string? sketchPid = null)
    {
        if (doc is null)
            return (null,
                OperationResult.Error("No active document.", 0));

        // Resolve via sketchPid (persistent ref) first. The sketchPid is a ref from
        // list_features.featurePid or get_sketch_introspection.
        IFeature? featureFromPid = null;
        // A PID that is given but does not resolve fails at once, with no fallback to sketchName,
        // so a stale PID is never replaced silently by a name match.
        if (!string.IsNullOrWhiteSpace(sketchPid))
        {
            featureFromPid = TryResolveSketchFeature(doc, sketchPid!);
            if (featureFromPid is null)
                return (null,
                    OperationResult.PreconditionFailed(
                        "Could not resolve sketchPid to a sketch feature. The PID may be stale.",
                        "Call list_features() or get_sketch_introspection to obtain a fresh sketch reference."));
        }

        IFeature? feature = featureFromPid;

        if (feature is null)
        {
            // Having neither identifier is reported as VALIDATION_FAILED, while a name that is
            // given but not found is PRECONDITION_FAILED.
            if (string.IsNullOrWhiteSpace(sketchName))
                return (null,
                    OperationResult.ValidationFailed(
                        "sketchName or sketchPid is required. Pass sketchName from list_features() or sketchPid from get_sketch_introspection."));

            feature = FindSketchFeatureByName(doc, sketchName);
            if (feature is null)
                return (null,
                    OperationResult.PreconditionFailed(
                        $"Sketch '{sketchName}' not found. Use list_features() to discover sketch names.",
                        "Verify the sketch name and retry."));
        }

        // The resolved feature may be any feature type; only one whose specific feature is an
        // ISketch is accepted.
        var specObj = feature.GetSpecificFeature2();
        if (specObj is not ISketch sketch)
            return (null,
                OperationResult.PreconditionFailed(
                    $"Feature '{feature.Name}' is not a sketch.",
                    "Target a sketch feature (e.g. 'Sketch1')."));

        // Select the sketch in the FeatureManager and enter edit mode with EditSketch.
        var sketchName2 = feature.Name ?? sketchName;
        // The selection is cleared first so SelectByID2 with append false leaves the sketch as the
        // only selected item before EditSketch.
        doc.ClearSelection2(true);
        bool selected = doc.Extension.SelectByID2(
            sketchName2!, "SKETCH", 0, 0, 0, false, 0, null!, 0);

        if (!selected)
            return (null,
                OperationResult.PreconditionFailed(
                    $"Could not select sketch '{sketchName2}' for editing.",
                    "Unsuppress the sketch parent feature if suppressed, then retry."));

        doc.EditSketch();

        // EditSketch reports nothing back, so an active sketch afterwards is the only shown proof
        // that edit mode was entered.
        var activeSketch = doc.SketchManager?.ActiveSketch;
        if (activeSketch is null)
            return (null,
                OperationResult.PreconditionFailed(
                    $"Sketch '{sketchName2}' could not be opened for editing (no active sketch after EditSketch). It may be absorbed by a suppressed parent, owned by another component, or already open elsewhere.",
                    "Ensure the sketch's parent feature is unsuppressed and the part is the active document, then retry."));

        return (activeSketch, null);
    }

    /// <summary>
    /// Opens a NEW sketch on a specific face (PID-resolved) and returns the active sketch + its FeatureManager name, so the
    /// caller can add more entities via <see cref="SketchPrimitives"/> and then <see cref="ExitSketchSave"/> to commit.
    /// Part documents only.
    /// </summary>
    public static (ISketch? Sketch, string? NewSketchName, IOperationResult? Failure) TryOpenSketchOnFace(
        IModelDoc2 doc,
        string facePid)
    {
        // Checked before any selection change, so a non-part document is left untouched.
        if (!DocumentContext.IsPart(doc))
            return (null, null,
                OperationResult.PreconditionFailed(
                    "Opening a sketch on a face requires a Part document.",
                    "Open the part (.sldprt) directly and retry."));

        doc.ClearSelection2(true);
        if (!FacePidSelector.TrySelectFace(doc, facePid, append: false, mark: 0))
            return (null, null,
                OperationResult.PreconditionFailed(
                    "Could not resolve or select facePid.",
                    "Call locate_face or get_selection to obtain a fresh facePid, then retry."));

        var sketchMgr = doc.SketchManager;
        if (sketchMgr is null)
            return (null, null,
                OperationResult.Error("SketchManager is unavailable.", 0));

        try
        {
            // Opens the sketch on the currently selected face; this relies on the face selection
            // made just above still being in place.
            sketchMgr.InsertSketch(true); // open a sketch on the selected face
        }
        catch (Exception ex)
        {
            return (null, null,
                OperationResult.Error($"InsertSketch failed: {ex.Message}", 0));
        }

        var sketch = sketchMgr.ActiveSketch;
        if (sketch is null)
            return (null, null,
                OperationResult.Error("Failed to open a sketch on the selected face.", 0));

        string? name = null;
        // The name is optional in the result; a failed cast or read yields null, not a failure.
        try { name = (sketch as IFeature)?.Name; } catch { /* name best-effort */ }
        return (sketch, name, null);
    }

    /// <summary>
    /// Exits sketch editing (the success exit). Clears the selection, then, when a sketch is active,
    /// <c>InsertSketch(true)</c> toggles edit→exit.
    /// </summary>
    public static void ExitSketchSave(IModelDoc2 doc)
    {
        try
        {
            // The selection is cleared before exiting so leftover segment selections and marks do
            // not carry past the edit.
            doc.ClearSelection2(true);
            var mgr = doc.SketchManager;
            // InsertSketch(true) toggles the sketch state, so it is guarded by ActiveSketch to
            // avoid opening a new sketch when none is active.
            if (mgr?.ActiveSketch is not null) mgr.InsertSketch(true);   // commit + exit
        }
        catch { /* best-effort — the mutation is already applied to the in-session sketch */ }
    }

    /// <summary>
    /// Leaves sketch editing on an error path: when a sketch is active, <c>InsertSketch(true)</c> exits the edit
    /// context. Best-effort.
    /// </summary>
    public static void AbortSketchEdit(IModelDoc2 doc)
    {
        try
        {
            var mgr = doc.SketchManager;
            // Same toggle guard as ExitSketchSave; unlike that method, the selection is left as it
            // is.
            if (mgr?.ActiveSketch is not null) mgr.InsertSketch(true);   // exit sketch edit
        }
        catch { /* best-effort */ }
    }

    // ── segment selection ───────────────────────────────────────────────────────

    /// <summary>
    /// Selects the given segment PIDs (first replaces selection, rest append) so a subsequent dimension
    /// helper reads the marked entities. Each PID is resolved via <see cref="Context.SketchSegmentPidSelector"/>.
    /// <paramref name="mark"/> classifies the mirror roles: the mirror LINE is marked with
    /// <see cref="MirrorCenterlineMark"/> while the entities carry <see cref="MirrorEntityMark"/>.
    /// <c>0</c> (default) selects clean with no Mark classification.
    /// </summary>
    public static bool TrySelectSegments(IModelDoc2 doc, IReadOnlyList<string> segmentPids, int mark = 0)
    {
        // An empty PID list returns false without clearing the current selection.
        if (segmentPids.Count == 0)
            return false;

        doc.ClearSelection2(true);
        for (int i = 0; i < segmentPids.Count; i++)
        {
            // Stops at the first PID that fails to select and returns false, leaving the earlier
            // PIDs selected; append is false only for the first PID, which replaces the cleared
            // selection.
            if (!SketchSegmentPidSelector.TrySelectSegmentWithoutClear(
                    doc, segmentPids[i], append: i > 0, mark: mark))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Finds a feature named <paramref name="name"/> in <paramref name="doc"/>'s FeatureManager tree.
    /// </summary>
    public static IFeature? FindFeatureByName(IModelDoc2 doc, string name) =>
        FeatureNameSearch.FindByName(doc, name);

    public static IFeature? FindSketchFeatureByName(IModelDoc2 doc, string name) =>
        FeatureNameSearch.FindSketchByName(doc, name);

    private static IFeature? TryResolveSketchFeature(IModelDoc2 doc, string sketchPid)
    {
        // The resolved object may be any type; anything that is not an IFeature is treated as
        // unresolved.
        if (!PersistentReferenceResolver.TryResolve(doc, sketchPid, out var obj, out _))
            return null;
        return obj as IFeature;
    }
}
