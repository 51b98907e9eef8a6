using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations;
using Vellafen.FeatureEngine.Context;
using SwConst = SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>The uniform post-selection step for feature tools whose selection is edge(s), vertex(es) or
/// face(s): resolve edge PIDs / selectors through <see cref="EdgeTargetResolver"/>, then SELECT each resolved
/// object into the document's open selection, appending after the first.
///
/// <para><b>Edges are selected by IDENTITY:</b> the edge objects the resolution returned are handed to
/// <see cref="EntityMarkSelector"/> directly, so the selection is exactly the resolved set.</para>
///
/// <para>A resolution that cannot be selected in full is a hard fail — never a partial-selection pass — and
/// every failure names the tool's own selector / PID fields.</para>
/// </summary>
public sealed class EdgeTargetSelection(IModelDoc2 doc, string toolLabel)
{
    /// <summary>
    /// Shared across edges, vertices and faces so only the first selection replaces and every later
    /// one appends.
    /// </summary>
    private bool _anySelected;
    /// <summary>Total number of edges, vertices and faces selected through this instance.</summary>
    public int SelectedCount { get; private set; }

    public IOperationResult? SelectEdges(IReadOnlyList<string> edgePids, string? selector, EdgeTargetFields fields, out EdgeResolution? resolution)
    {
        // On failure the resolver's own result is returned unchanged and no selection is
        // attempted.
        if (!EdgeTargetResolver.TryResolve(doc, edgePids, selector, toolLabel, fields,
                out resolution, out var fail))
            return fail;

        // Select the resolved edges by object identity, keeping the index aligned with EdgePids so any edge
        // that refuses to select can be named by its PID. A resolution that does not select in full is
        // reported as a failure and the resolution is withheld.
        var skippedPids = new List<string>();
        int selected = 0;
        // Index i must stay aligned between Edges and EdgePids so a refused edge is reported by
        // its PID.
        for (int i = 0; i < resolution!.Edges.Count; i++)
        {
            if (Append(resolution.Edges[i])) selected++; else skippedPids.Add(resolution.EdgePids[i]);
        }
        // Success needs every edge selected; zero resolved edges also land below as a failure.
        if (selected > 0 && skippedPids.Count == 0)
        {
            // The count moves only on full success, although refused runs may already have left
            // some edges selected.
            SelectedCount += selected;
            return null;
        }
        int matched = resolution.Edges.Count;
        // Withheld so a caller cannot act on a resolution that was only partly selected.
        resolution = null;
        // None selectable is a different failure from partial selection and suggests re-walking
        // with the selector.
        if (selected <= 0) return NoTargetEdgeSelectable(fields, selector, matched);
        return EdgeTargetResolver.PartiallyResolvedPidFailure(malformedReason: null, toolLabel, fields, selected, skippedPids);
    }

    /// <summary>SELECT vertice(s) by PID. Returns a failure only when some, but not all, of the vertices
    /// selected; when none selected it returns null and <see cref="VerticesSelected"/> is 0.</summary>
    public IOperationResult? SelectVertices(IReadOnlyList<string> vertexPids, EdgeTargetFields fields)
    {
        var missing = new List<string>();
        int found = 0;
        foreach (var pid in vertexPids)
        {
            if (VertexPidSelector.TrySelectVertex(doc, pid, _anySelected))
            {
                _anySelected = true;
                found++;
                SelectedCount++;
            }
            else missing.Add(pid);
        }
        VerticesSelected = found;
        // Both all-missing and all-found return null; callers check VerticesSelected to tell them
        // apart.
        if (found <= 0 || missing.Count <= 0) return null;
        return EdgeTargetResolver.PartiallyResolvedPidFailure(
            malformedReason: null, toolLabel, fields, found, missing);
    }
    /// <summary>Count of vertices selected by the last <see cref="SelectVertices"/> call.</summary>
    public int VerticesSelected { get; private set; }

    /// <summary>SELECT face(s) by PID. Returns how many were selected.</summary>
    public int SelectFaces(IReadOnlyList<string> facePids)
    {
        int selected = 0;
        foreach (var pid in facePids)
        {
            // Faces that fail to select are skipped silently; only the returned count shows them.
            if (FacePidSelector.TrySelectFace(doc, pid, _anySelected))
            {
                _anySelected = true;
                selected++;
                SelectedCount++;   // SelectedCount counts faces too
            }
        }
        return selected;
    }

    /// <summary>
    /// The wording depends on whether a selector was given, so the hint names the field the caller
    /// actually used.
    /// </summary>
    private OperationResult NoTargetEdgeSelectable(EdgeTargetFields fields, string? selector, int resolvedCount)
    {
        // Both arms name the tool payload field to change.
        string noun = string.IsNullOrWhiteSpace(selector)
            ? $"the {resolvedCount} edge(s) named by {fields.PidField}"
            : $"the {resolvedCount} edge(s) matching {fields.SelectorField}='{selector}'";
        return OperationResult.PreconditionFailed(
            $"{toolLabel}: {noun} resolved on this body but SolidWorks refused to select any of " +
            "them — they were consumed or invalidated between the walk and the selection.",
            $"Re-issue {toolLabel} with {fields.SelectorField} (e.g. 'all sharp'), which re-walks the topology " +
            $"inside the tool. Do not resend {fields.PidField} captured before the last rebuild.");
    }

    /// <summary>Selects one resolved edge object, appending to the current selection after the first.
    /// Returns false when the edge will not select.</summary>
    private bool Append(object? edgeObj)
    {
        // The third argument appends only after the first successful selection on this instance.
        if (!EntityMarkSelector.TrySelect(doc, edgeObj, _anySelected))
            return false;
        _anySelected = true;
        return true;
    }
}
