using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Selection of a loft's profiles and guide curves.
///
/// A sketch belongs to exactly one feature: a sketch already consumed by another feature is
/// refused as a profile, guide curve or centerline, because reusing it re-runs the ORIGINAL
/// profile.
/// </summary>
public static class LoftSectionSelection
{
    // SelectionMgr mark conventions: a profile participates as a contour (1); a guide curve keeps
    // its OWN mark (2). Conflating the two classifies the curve as part of the profile's contours.
    // A centerline is likewise a path, not a contour (4).
    public const int ProfileMark = 1;
    /// <summary>
    /// Marks must stay distinct; sharing mark 1 would fold the guide curve into the profile's
    /// contours.
    /// </summary>
    public const int GuideCurveMark = 2;
    public const int CenterlineMark = 4;

    /// <summary>
    /// Clears the part selection and selects every profile, guide curve and centerline. Returns the
    /// resolved profile names, the cause when the profiles came from the current batch
    /// instead of the requested names, and the structured failure, or null on success.
    /// </summary>
    public static (List<string> Selected, string? FallbackCause, IOperationResult? Failure)
        Select(
            IModelDoc2 topDoc,
            IModelDoc2 targetDoc,
            IComponent2? component,
            string toolName,
            IReadOnlyList<string> profileNames,
            IReadOnlyList<string>? guideCurveNames,
            string? centerlineName)
    {
        var selected = new List<string>();
        topDoc.ClearSelection2(true);
        // The profile list may be replaced by the batch's created sketches, in which case
        // fallbackCause says why.
        var (profiles, fallbackCause) = ProfilesToBlend(targetDoc, toolName, profileNames);
        foreach (var raw in profiles)
        {
            // Consumption is checked before selection, since a consumed sketch may still select
            // but would re-run its original profile.
            if (SketchTreeHelper.TryFindConsumingFeature(targetDoc, raw, out var owner))
                return (selected, fallbackCause, Consumed(topDoc, raw, owner!, "loft profile", toolName));
            if (!SketchTreeHelper.TrySelectSketchByName(topDoc, targetDoc, component, raw, ProfileMark, true))
            {
                // Clearing on every failure keeps a partial selection from leaking into the next
                // operation.
                topDoc.ClearSelection2(true);
                return (selected, fallbackCause, OperationResult.Error(
                    $"Loft profile sketch '{raw}' not found." +
                    SketchTreeHelper.AvailableSketchHint(targetDoc) +
                    " Call list_features() to confirm sketch names, then retry with the profiles in blend order.", 0));
            }
            selected.Add(raw);
        }

        // Blank names are dropped earlier, so ["A", " "] arrives here as one profile and is
        // refused.
        if (selected.Count < 2)
        {
            // Count resolved profiles: a loft needs at least two to blend.
            topDoc.ClearSelection2(true);
            return (selected, fallbackCause, OperationResult.Error(
                $"{toolName} resolved only {selected.Count} valid profile sketch(es); at least two are required " +
                "to blend. Verify the profile names with list_features().", 0));
        }

        if (guideCurveNames is not null)
        {
            foreach (var curve in guideCurveNames)
            {
                // Null and blank entries are skipped rather than failing, so an unused guide-curve
                // slot is harmless.
                var cleanCurve = SketchTreeHelper.StripSwStatusPrefix(curve ?? "");
                if (string.IsNullOrWhiteSpace(cleanCurve))
                    continue;
                if (SketchTreeHelper.TryFindConsumingFeature(targetDoc, cleanCurve, out var owner))
                    return (selected, fallbackCause, Consumed(topDoc, cleanCurve, owner!, "loft guide curve", toolName));
                if (!SketchTreeHelper.TrySelectSketchByName(topDoc, targetDoc, component, cleanCurve, GuideCurveMark, true))
                {
                    topDoc.ClearSelection2(true);
                    return (selected, fallbackCause, OperationResult.Error(
                        $"Loft guide curve '{cleanCurve}' not found. Guide curves are typically 2D/3D " +
                        "sketches. Call list_features() to confirm the name, or omit guideCurveNames " +
                        "for a plain profile loft.", 0));
                }
            }
        }

        // The centerline is optional; a blank name selects nothing and is not an error.
        if (!string.IsNullOrWhiteSpace(centerlineName))
        {
            var cleanCenter = SketchTreeHelper.StripSwStatusPrefix(centerlineName);
            if (SketchTreeHelper.TryFindConsumingFeature(targetDoc, cleanCenter, out var owner))
                return (selected, fallbackCause, Consumed(topDoc, cleanCenter, owner!, "loft centerline", toolName));
            if (!SketchTreeHelper.TrySelectSketchByName(topDoc, targetDoc, component, cleanCenter, CenterlineMark, true))
            {
                topDoc.ClearSelection2(true);
                return (selected, fallbackCause, OperationResult.Error(
                    $"Loft centerline '{cleanCenter}' not found. Call list_features() to confirm the name, or omit centerlineName.", 0));
            }
        }

        // On success the selection is left in place for the feature call that follows.
        return (selected, fallbackCause, null);
    }

    /// <summary>
    /// The numbered list of causes for a loft that fails without an error from SolidWorks.
    /// </summary>
    public static string SilentFailureCauses =>
        "  1. Profiles cannot be blended: incompatible/self-intersecting contours, or a profile is empty.\n" +
        "  2. A profile sketch was still in edit mode (exit all sketches before lofting).\n" +
        "  3. closed=true with fewer than three profiles AND open guide curves — a closed loft needs closed guide curves in that case.\n" +
        "  4. Guide curve does not span all profiles, or is not pierced by every profile.\n";

    /// <summary>
    /// Status prefixes are stripped and blanks dropped before the batch comparison, so counts
    /// compare cleaned names.
    /// </summary>
    private static (List<string> Names, string? FallbackCause) ProfilesToBlend(
        IModelDoc2 targetDoc, string toolName, IReadOnlyList<string> profileNames)
    {
        var requested = new List<string>();
        foreach (var raw in profileNames)
        {
            var clean = SketchTreeHelper.StripSwStatusPrefix(raw ?? "");
            if (!string.IsNullOrWhiteSpace(clean))
                requested.Add(clean);
        }

        // The resolvable list is passed as a delegate so the document is walked only when the
        // batch fallback is possible.
        return BatchAuthoredProfiles(toolName, requested, ToolBatchScope.CreatedSketches,
            () => ResolvableNames(targetDoc, requested));
    }

    /// <summary>
    /// Every profile sketch that exists when the loft runs, and every profile name the caller asked
    /// for that is consumed by a feature — so a name that resolves but is consumed is still reported
    /// as such, rather than as missing.
    /// </summary>
    private static IReadOnlyList<string> ResolvableNames(IModelDoc2 targetDoc, IReadOnlyList<string> requested)
    {
        // Starts from the sketches present in the document; consumed names are appended so they
        // count as resolving.
        var resolvable = new List<string>(SketchTreeHelper.CollectSketchNames(targetDoc));
        foreach (var name in requested)
        {
            // An owning feature with no sketch left under its folder is still a name the caller
            // may have had in mind.
            if (SketchTreeHelper.TryFindConsumingFeature(targetDoc, name, out _))
                resolvable.Add(name);
        }

        return resolvable;
    }

    /// <summary>
    /// Resolves a loft's profile-sketch list when none of its names is a sketch in the document.
    ///
    /// SolidWorks names a sketch, not the caller, so names predicted before create_sketch returned may
    /// not exist. When the caller named as many profiles as <paramref name="authoredThisBatch"/> holds
    /// and none of them resolves, the batch is used whole, in creation order.
    /// <paramref name="namesThatResolve"/> is read lazily, and only when that question arises.
    /// </summary>
    public static (List<string> Names, string? FallbackCause) BatchAuthoredProfiles(
        string toolName,
        IReadOnlyList<string> requested,
        IReadOnlyList<string> authoredThisBatch,
        Func<IReadOnlyList<string>> namesThatResolve)
    {
        var named = requested.ToList();
        // Fallback needs an exact count match: three names against a batch of three sketches can
        // fall back, three against two never does.
        if (requested.Count == 0 || requested.Count != authoredThisBatch.Count)
            return (named, null);

        // When any of the caller's own names resolves, the document is authoritative.
        var resolvable = namesThatResolve();
        foreach (var name in requested)
        {
            // One resolving name is enough to keep the caller's list unchanged, even if the others
            // are missing.
            if (resolvable.Any(known => string.Equals(known, name, StringComparison.OrdinalIgnoreCase)))
                return (named, null);
        }

        // The batch is returned whole and in creation order, not matched name by name.
        return (authoredThisBatch.ToList(), BlendedWhatTheBatchAuthored(toolName, requested, authoredThisBatch));
    }

    private static string BlendedWhatTheBatchAuthored(string toolName, IReadOnlyList<string> requested, IReadOnlyList<string> authored) =>
        $"None of the profile sketches {toolName} named ({string.Join(", ", requested)}) exists in this " +
        $"document, so it blended {string.Join(" → ", authored)} — the sketches created earlier in this same " +
        "batch, in creation order. SolidWorks names a sketch, not the caller, so a name predicted before " +
        "create_sketch returned does not have to match.";

    private static IOperationResult Consumed(IModelDoc2 topDoc, string sketchName, string owner, string role, string toolName)
    {
        topDoc.ClearSelection2(true);
        return OperationResult.PreconditionFailed(
            $"Sketch '{sketchName}' is already consumed by feature '{owner}' and cannot be reused as a {role}. " +
            "A sketch absorbed by another feature belongs to it; reusing it re-runs the ORIGINAL profile.",
            $"Create a NEW sketch with create_sketch, then call {toolName} with that new sketch's name.");
    }
}
