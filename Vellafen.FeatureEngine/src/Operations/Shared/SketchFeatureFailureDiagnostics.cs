using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// When a feature-creating API (FeatureExtrusion2 and its siblings) fails, it hands back null and
/// says nothing about why. Several causes leave fingerprints the host can read: a sketch already
/// consumed by another feature, a sketch still open in edit mode, a sketch missing from the tree,
/// or an empty selection at the call. This class captures that evidence and turns it into a
/// message naming the cause, or saying explicitly that no single cause was confirmed.
/// </summary>
public static class SketchFeatureFailureDiagnostics
{
    public readonly record struct Evidence(
        int SelectedCount,
        bool? SketchStillSelected,
        string? ConsumedBy,
        bool? SketchIsEditing,
        bool? SketchStillTopLevel,
        IReadOnlyList<string>? TopLevelSketches,
        string? DocumentTitle,
        IReadOnlyList<string>? FeatureTree);

    /// <summary>
    /// Names the document's top-level features (with their type), so a failure shows whether the
    /// target sketch is really absent from the tree. Bounded and best-effort like the rest of the
    /// evidence.
    /// </summary>
    private static IReadOnlyList<string>? TopLevelFeatureNames(IModelDoc2 doc)
    {
        try
        {
            var names = new List<string>();
            // Stops after 40 features so a large tree cannot make the failure message unbounded. A
            // document with more features yields a truncated list with no marker.
            for (var f = (IFeature?)doc.FirstFeature(); f != null && names.Count < 40; f = (IFeature?)f.GetNextFeature())
            {
                // A feature whose name or type cannot be read is skipped rather than aborting the
                // walk; the loop still advances through GetNextFeature.
                try { names.Add(f.Name + "[" + f.GetTypeName2() + "]"); } catch { /* row evidence */ }
            }
            return names;
        }
        catch
        {
            // Null tells Describe that the tree could not be read, as distinct from an empty list.
            return null;
        }
    }

    public static Evidence Capture(IModelDoc2 doc, string sketchName)
    {
        // -1 is the "not measured" sentinel, kept apart from a measured zero selection.
        var count = -1;
        bool? selectedIsSketch = null;
        try
        {
            if (doc.SelectionManager is ISelectionMgr sel)
            {
                // -1 asks for the count across all marks rather than one specific mark.
                count = sel.GetSelectedObjectCount2(-1);
                // Index 1 is the first selected item, so it is only queried when at least one item
                // exists.
                if (count > 0)
                {
                    // swSelSKETCHES = 9: the sketch survived to the call and is still selected.
                    selectedIsSketch = sel.GetSelectedObjectType3(1, -1) == 9;
                }
            }
        }
        catch
        {
            // Selection introspection is best-effort evidence, never a requirement.
        }

        // The single most direct cause: a sketch can only be absorbed by ONE feature, and
        // selecting a consumed sketch still succeeds — so FeatureExtrusion2 silently returns a
        // null feature. Naming the consumer turns an opaque null into an actionable answer.
        string? consumedBy = null;
        try
        {
            if (SketchTreeHelper.TryFindConsumingFeature(doc, sketchName, out var by)) consumedBy = by;
        }
        catch
        {
            // Best-effort; the other causes still apply.
        }

        bool? editing = null;
        try
        {
            // A non-null active sketch means some sketch is in edit mode, not necessarily the
            // target one.
            editing = doc.SketchManager?.ActiveSketch != null;
        }
        catch
        {
            // Some surfaces raise instead of returning null.
        }

        // The document state at the call: whether the sketch is still a free top-level sketch,
        // which free sketches exist, and the document title. Recording what the document reported
        // lets the caller tell a changed tree from a wrong sketch name.
        bool? sketchStillPresent = null;
        IReadOnlyList<string>? free = null;
        try
        {
            // Each field stays null when its probe fails, so Describe can tell "unknown" from a
            // measured false or an empty list.
            var present = SketchTreeHelper.TryCollectSketchNames(doc, out var names);
            free = present ? names : null;
            // Names are compared after stripping the status prefix, ignoring case, so a decorated
            // tree name still matches the plain sketch name.
            if (present)
                sketchStillPresent = names!.Exists(n =>
                    string.Equals(SketchTreeHelper.StripSwStatusPrefix(n), sketchName, StringComparison.OrdinalIgnoreCase));
        }
        catch { /* evidence only */ }

        string? title = null;
        try { title = doc.GetTitle(); } catch { /* evidence only */ }

        // The feature tree is captured even when the sketch is present, though Describe prints it
        // only when no free sketches are reported.
        return new Evidence(count, selectedIsSketch, consumedBy, editing, sketchStillPresent, free, title,
            TopLevelFeatureNames(doc));
    }

    public static string Describe(
        string apiName,
        string sketchName,
        Evidence evidence,
        bool openProfileIsValid,
        string? terminatingEndCondition = null,
        IReadOnlyList<string>? measuredCauses = null)
    {
        // Filled only after every early-return cause has been ruled out, so the "Measured" suffix
        // never appears alongside a confident single-cause message.
        var measured = new List<string>();
        // Causes are checked in a fixed priority order: consumed, open sketch, missing from the
        // tree, empty selection. The first match returns, so reordering changes which cause a
        // caller is told about.
        if (evidence.ConsumedBy != null)
        {
            return
                $"{apiName} returned no feature for sketch '{sketchName}': that sketch is ALREADY " +
                $"consumed by feature '{evidence.ConsumedBy}'. A sketch can only be absorbed by one " +
                $"feature, and selecting a consumed sketch still succeeds, which is why this reads as a " +
                $"silent failure rather than a selection error. Create a new sketch for this extrude, " +
                $"or edit the existing feature instead.";
        }
        if (evidence.SketchIsEditing == true)
        {
            return
                $"{apiName} returned no feature for sketch '{sketchName}': a sketch is still OPEN in " +
                $"edit mode, and these APIs fail silently while one is. Exit the sketch (close the " +
                $"sketch editor), then retry.";
        }
        // Reached only when the consumer lookup found nothing and no sketch is open, so a missing
        // name here is not explained by either of those checks.
        if (evidence.SketchStillTopLevel == false)
        {
            // The sketch resolved before the call, so an absence here means the tree changed
            // underneath the caller: the sketch was consumed by a feature, the document was
            // reopened/reverted, or the active document switched.
            var free = evidence.TopLevelSketches;
            // An unreadable title leaves out the document clause instead of printing an empty
            // name.
            var where = evidence.DocumentTitle == null ? "" : $" (document '{evidence.DocumentTitle}')";
            // Null means the sketch listing itself failed, which is different from a listing that
            // succeeded and came back empty; only the empty case prints the feature tree.
            if (free is { Count: 0 })
            {
                // EMPTY is not "none found" — it is a confident claim that there are NO free sketches.
                // Print the tree so the caller can see it instead of having to take that claim on trust.
                var tree = evidence.FeatureTree;
                var treeText = tree is null || tree.Count == 0 ? "" : $" Feature tree: {string.Join(", ", tree)}.";
                return
                    $"{apiName} returned no feature for sketch '{sketchName}': the document{where} reports no FREE " +
                    $"top-level sketches, yet '{sketchName}' resolved moments earlier.{treeText} Candidates, " +
                    $"not yet separated: the sketch was consumed by a " +
                    $"feature (a consumed sketch is no longer top-level, and selecting one still succeeds); " +
                    $"the document was reopened/reverted; or the active document changed (operations bind to " +
                    $"whichever document is active). Call list_features() to see the tree as it stands, then retry.";
            }
            // An unreadable sketch list omits this sentence entirely rather than claiming none
            // exist.
            var free2 = free is null ? "" : $" Top-level sketches present: {string.Join(", ", free)}.";
            return
                $"{apiName} returned no feature for sketch '{sketchName}': no top-level sketch by that " +
                $"name exists in the feature tree{where}.{free2} " +
                $"Call list_features() to confirm the sketch name, then retry.";
        }
        // SelectedCount is -1 when the selection manager was unavailable or threw, so only a real
        // zero reaches this branch; -1 falls through with no selection note added.
        if (evidence.SelectedCount == 0)
        {
            // Nothing was selected at the API call itself, so the feature API had no profile to
            // build from.
            return
                $"{apiName} returned no feature for sketch '{sketchName}': the selection was EMPTY when " +
                $"the API ran, so it had no profile to extrude. The sketch resolved but its mark-0 " +
                $"selection did not survive to the call. Retry the operation.";
        }
        // Null (nothing selected, or the type query threw) adds no note. False names the mismatch,
        // and true with a positive count records a correct selection.
        if (evidence.SketchStillSelected == false)
        {
            measured.Add($"the selection at the call was not a sketch ({evidence.SelectedCount} entity/ies selected)");
        }
        else if (evidence.SelectedCount > 0)
        {
            measured.Add($"the sketch was correctly selected ({evidence.SelectedCount} entity/ies)");
        }

        // Example: one sketch selected gives " Measured: the sketch was correctly selected (1
        // entity/ies)."
        var suffix = measured.Count > 0 ? $" Measured: {string.Join("; ", measured)}." : "";

        // A cause we measured beats a guess: the caller gets the specific fault and the exact fix,
        // instead of being told to go hunt for one of several plausible ones.
        if (measuredCauses is { Count: > 0 })
        {
            return
                $"{apiName} returned no feature for sketch '{sketchName}'.{suffix} The host MEASURED " +
                $"a cause: {string.Join(" ", measuredCauses)} Act on that before re-authoring the profile — a " +
                $"sketch whose solved geometry disagrees with its dimensions extrudes to nothing, and " +
                $"drawing a replacement leaves the original free in the tree and makes the next profile-consuming " +
                $"call ambiguous.";
        }

        // A terminating end condition stops against geometry and ignores the depth, so with
        // nothing ahead of the profile the feature is not created at all.
        if (!openProfileIsValid && terminatingEndCondition is { Length: > 0 } condition)
        {
            return
                $"{apiName} returned no feature for sketch '{sketchName}'.{suffix} The end condition was " +
                $"{condition}, which STOPS AGAINST GEOMETRY and ignores any depth you gave it. If nothing " +
                $"lies ahead of the profile along the extrude direction there is nothing to stop against, " +
                $"so the feature is not created at all rather than coming out short — a flipped direction " +
                $"produces exactly this. Re-issue with endCondition='blind' and an explicit depthMm, or keep " +
                $"the end condition and set flipDirection to the opposite value. A profile that is not " +
                $"fully closed produces the same empty result, so confirm closure with get_sketch_introspection " +
                $"if the direction was already right.";
        }

        // openProfileIsValid marks the thin-wall path; there an open profile is legal, so the
        // closure advice would mislead and is replaced with thin-wall causes.
        var threadCauses = openProfileIsValid
            ? " Thin-wall accepts an open or closed profile, so 'not closed' is not a candidate here. The " +
              "two causes specific to thin-wall are: a wall thickness at or above the smallest radius or gap " +
              "in the profile, which makes the offset self-intersect and yields no body; and a terminating " +
              "end condition (up-to-next, up-to-surface, up-to-vertex, up-to-body, through-all) with no " +
              "geometry to stop against along the extrusion direction — those conditions ignore the depth " +
              "entirely, so a wrong direction produces nothing rather than a short feature."
            : " The most common remaining cause is a profile that is not fully closed — open segments prevent " +
              "a solid extrusion. get_sketch_introspection answers this directly: read contour.closed, and " +
              "contour.gaps for the coordinates of each open end.";

        return
            $"{apiName} returned no feature for sketch '{sketchName}'.{suffix} No single cause was " +
            $"confirmed by measurement.{threadCauses} Also check for zero-length or self-intersecting " +
            $"segments. Verify the profile, then retry.";
    }
}
