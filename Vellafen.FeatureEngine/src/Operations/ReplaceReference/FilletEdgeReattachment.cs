using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// Reads and writes the edge set a simple fillet smooths, through its own fresh private
/// definition.
/// </summary>
internal static class FilletEdgeReattachment
{
    /// <summary>
    /// What the fillet smooths, read from its definition; empty when it cannot be read.
    /// </summary>
    internal static IReadOnlyList<object> ReadEdges(ISimpleFilletFeatureData2 data)
    {
        try
        {
            // Null entries are dropped, so the count may be lower than the raw array length.
            return data.Edges is object?[] arr
                ? arr.Where(e => e != null).Cast<object>().ToList()
                : Array.Empty<object>();
        }
        catch
        {
            // Any read failure gives an empty list, which Move and CommittedEdgesAre treat like
            // any other set.
            return Array.Empty<object>();
        }
    }

    /// <summary>
    /// Committed smoothed edges resolved to persistent ids, or null when any edge is not readable
    /// or carries no PID. A null is unreadable — never satisfied, never a write.
    /// </summary>
    internal static IReadOnlyList<string>? ReadEdgePids(IFeature feature, IModelDoc2 topDoc,
        IModelDoc2 targetDoc, IComponent2? component)
    {
        return InsideLease(feature, topDoc, component, (data, _) =>
        {
            var pids = ReadEdges(data).Select(edge => EntityPidReader.TryGetEntityPid(targetDoc, edge)).ToList();
            // One missing PID makes the whole result null rather than a shorter list that would
            // name fewer edges.
            return pids.Any(string.IsNullOrEmpty) ? null : pids.Select(pid => pid!).ToList();
        }, unavailable: (IReadOnlyList<string>?)null);
    }

    /// <summary>
    /// True only when the committed fillet smooths EXACTLY the edges the proposed set names and
    /// nothing else. Comparing counts alone would call a 2-edge fillet equal to a proposed
    /// {A,B} of different edges.
    /// </summary>
    internal static bool CommittedEdgesAre(IFeature feature, IModelDoc2 topDoc, IModelDoc2 targetDoc,
        IComponent2? component, IReadOnlyList<string> edgePids)
    {
        return InsideLease(feature, topDoc, component, (data, _) =>
        {
            var smoothed = ReadEdges(data);
            // Unequal counts reject early; equal counts still go through the set comparison below.
            if (smoothed.Count != edgePids.Count) return false;

            var wanted = Resolve(targetDoc, edgePids);
            return wanted is not null && ReferenceIdentity.SameSet(smoothed, wanted);
        }, unavailable: false);
    }

    internal static bool Move(IFeature feature, IModelDoc2 topDoc, IModelDoc2 targetDoc,
        IComponent2? component, IReadOnlyList<string> edgePids)
    {
        // An empty edge set is refused before any lease, so a fillet is never emptied.
        if (edgePids.Count == 0) return false;

        return InsideLease(feature, topDoc, component, (data, held) =>
        {
            var target = Resolve(targetDoc, edgePids);
            // If any PID fails to resolve nothing is written; a partial edge set is never
            // committed.
            if (target is null) return false;

            try
            {
                data.Edges = ComEntityArray.Of(target);
                // Whether the move happened depends on the commit, not on the Edges assignment
                // alone.
                return held.Commit(feature);
            }
            catch (Exception ex)
            {
                ReplaceReferenceDiagnostics.Unread("ISimpleFilletFeatureData2.Edges", ex);
                return false;
            }
        }, unavailable: false);
    }

    private static IReadOnlyList<object>? Resolve(IModelDoc2 targetDoc, IReadOnlyList<string> edgePids)
    {
        var resolved = new List<object>(edgePids.Count);
        foreach (var pid in edgePids)
        {
            // All-or-nothing: the first unresolved PID returns null.
            if (!EdgePidSelector.TryResolveEdge(targetDoc, pid, out IEdge? edge) || edge == null)
            {
                return null;
            }
            resolved.Add(edge);
        }
        return resolved;
    }

    /// <summary>
    /// The one definition path for this file: acquire → read/change → commit → release, all of it
    /// delegated to <see cref="FeatureDefinitionLease"/>.
    /// </summary>
    private static T InsideLease<T>(IFeature feature, IModelDoc2 topDoc, IComponent2? component,
        Func<ISimpleFilletFeatureData2, FeatureDefinitionLease, T> use, T unavailable)
    {
        object? specific;
        try { specific = feature.GetDefinition(); } catch (Exception ex) { ReplaceReferenceDiagnostics.Unread("IFeature.GetDefinition", ex); return unavailable; }
        // Only the simple fillet definition is handled; any other type returns the fallback
        // without a lease.
        if (specific is not ISimpleFilletFeatureData2)
        {
            return unavailable;
        }

        if (!FeatureDefinitionLease.TryAcquire(feature, SimpleFilletDefinitionAccessor.Instance, topDoc,
                component, feature.Name ?? "", out var lease, out _) || lease == null)
        {
            return unavailable;
        }

        using (lease)
        {
            // The lease is handed to the callback so a writer can commit within the same lease.
            return use((ISimpleFilletFeatureData2)lease.Definition, lease);
        }
    }
}
