using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Reads body counts, volume, extents and new-body gaps from a document; every COM read here
/// answers with a fallback instead of throwing.
/// </summary>
public static class GeometryStateCapture
{
    /// <summary>
    /// Reported for a part whose body array is empty, so an emptied part reads zero rather than
    /// unmeasured.
    /// </summary>
    private const double EmptyPartVolumeM3 = 0.0;

    // The read name a failed body extent is recorded under.
    internal const string BodyExtentRead = "GetExtremePoint";

    // Every pair is a ClosestDistance call; past this no separation is measured.
    private const int MaxSeparationPairs = 64;

    /// <summary>
    /// True only for a part. A null document or a failed type read answers false.
    /// </summary>
    public static bool IsPartContext(IModelDoc2? doc)
    {
        if (doc is null) return false;
        try { return DocumentContext.IsPart(doc); }
        catch { return false; }
    }

    /// <summary>
    /// True for a part or an assembly. A null document or a failed type read answers false.
    /// </summary>
    public static bool IsSupportedContext(IModelDoc2? doc)
    {
        if (doc is null) return false;
        try { return DocumentContext.IsPart(doc) || DocumentContext.IsAssembly(doc); }
        catch { return false; }
    }

    /// <summary>
    /// The document a probe for a pick should run in. In an assembly the component at
    /// <paramref name="componentPath" /> is resolved to its part document; anything that
    /// does not resolve keeps the original document.
    /// </summary>
    public static IModelDoc2 ResolveProbeDoc(IModelDoc2 doc, string? componentPath)
    {
        // A blank path means no component was picked, so the assembly or part itself is probed.
        if (string.IsNullOrWhiteSpace(componentPath)) return doc;
        try
        {
            if (!DocumentContext.IsAssembly(doc)) return doc;
            // Any resolver error falls back to the original document rather than failing the
            // probe.
            var (_, partDoc, error) = AssemblyComponentResolver.Resolve(doc, componentPath);
            return error is null && partDoc is not null
                ? partDoc
                : doc;
        }
        catch
        {
            return doc;
        }
    }

    /// <summary>
    /// Captures the model's geometry counts with the current selection set aside for the
    /// length of the read; the prior selection goes back however the read ends.
    /// </summary>
    public static GeometryCounts Capture(IModelDoc2 doc) =>
        MarkedSelectionSnapshot.Around(
            doc,
            () => CaptureCore(doc),
            SelectionFault.Log);

    private static GeometryCounts CaptureCore(IModelDoc2 doc)
    {
        bool isPart;
        try { isPart = DocumentContext.IsPart(doc); }
        catch { isPart = false; }

        // Assemblies and failed type reads get volume only; counts stay zero and NoGeometryRead
        // stays false.
        if (!isPart)
        {
            return new GeometryCounts(
                Bodies: 0,
                Faces: 0,
                Edges: 0,
                VolumeM3: TryGetSolidVolumeM3(doc),
                CountsKnown: false,
                BodyExtents: null,
                NewBodySeparation: null,
                Unread: null);
        }

        // Null means the body collection could not be obtained: the caller gets the
        // same shape it uses for a non-part, volume only.
        var bodies = TryReadSolidBodies(doc);
        if (bodies is null)
        {
            return new GeometryCounts(
                Bodies: 0,
                Faces: 0,
                Edges: 0,
                VolumeM3: TryGetSolidVolumeM3(doc),
                CountsKnown: false,
                BodyExtents: null,
                NewBodySeparation: null,
                Unread: null);
        }

        // An emptied part is a real answer, not a failed read.
        if (bodies.Length == 0)
        {
            return new GeometryCounts(
                Bodies: 0,
                Faces: 0,
                Edges: 0,
                // A part with no bodies is empty rather than unmeasured: zero volume
                // is true.
                VolumeM3: EmptyPartVolumeM3,
                CountsKnown: true,
                BodyExtents: null,
                NewBodySeparation: null,
                Unread: null);
        }

        // Every unread count rides with its subject, so a later comparison can tell
        // which read failed.
        var unread = new ComReadLog();
        // Faces and edges are counted before extents; both share one log so Unread lists every
        // failed read.
        var (faceTotal, edgeTotal) = CountFacesAndEdges(bodies, unread);
        var extents = ExtentsOf(bodies, unread);

        return new GeometryCounts(
            Bodies: bodies.Length,
            Faces: faceTotal,
            Edges: edgeTotal,
            VolumeM3: TryGetSolidVolumeM3(doc),
            CountsKnown: !unread.Any,
            BodyExtents: extents,
            NewBodySeparation: null,
            Unread: unread.Faults);
    }

    /// <summary>
    /// The part's solid bodies, or null when the collection itself would not come back. An
    /// empty array is a real answer — the part was emptied — and is NOT null.
    /// </summary>
    internal static object?[]? TryReadSolidBodies(IModelDoc2 doc)
    {
        try
        {
            var partDoc = doc as IPartDoc;
            if (partDoc is null) return null;
            // A non-array answer is treated as an emptied part, not a failed read.
            return partDoc.GetBodies2((int)swBodyType_e.swSolidBody, false) as object?[]
                ?? Array.Empty<object?>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A fresh read of the document's body extents, or null when the bodies cannot be read.
    /// </summary>
    internal static IReadOnlyList<BodyExtent>? CaptureBodyExtents(IModelDoc2 doc)
    {
        var bodies = TryReadSolidBodies(doc);
        return bodies is null ? null : ExtentsOf(bodies, new ComReadLog());
    }

    /// <summary>
    /// The name a body reports, or the positional "Body&lt;n&gt;" stand-in when it has
    /// none or the read fails.
    /// </summary>
    private static string NameOf(IBody2 body, int index)
    {
        // The fallback is one-based: the body at index 0 is named "Body1".
        var fallback = $"Body{index + 1}";
        try { return body.Name ?? fallback; }
        catch { return fallback; }
    }

    /// <summary>
    /// Each body's exact box in millimetres. A failed read is recorded and the body
    /// omitted; null when no extent was read at all.
    /// </summary>
    private static IReadOnlyList<BodyExtent>? ExtentsOf(object?[] raw, ComReadLog unread)
    {
        // Null rather than an empty list, so "no extents" has one shape for callers.
        if (raw.Length == 0) return null;

        var extents = new List<BodyExtent>(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            if (raw[i] is not IBody2 body) continue;

            var name = NameOf(body, i);
            // Fewer than six values counts as a failed read and the body is left out of the
            // result.
            var box = unread.Require(
                BodyExtentRead,
                name,
                () => ModelBoundingBox.ExactBodyBoxMetres(body),
                read => read.Length >= 6);
            if (box is null) continue;
            extents.Add(new BodyExtent(
                i,
                name,
                new[]
                {
                    UnitConvert.MetersToMm(box[0]), UnitConvert.MetersToMm(box[1]), UnitConvert.MetersToMm(box[2]),
                    UnitConvert.MetersToMm(box[3]), UnitConvert.MetersToMm(box[4]), UnitConvert.MetersToMm(box[5]),
                }));
        }

        return extents.Count > 0 ? extents : null;
    }

    /// <summary>
    /// The body names a capture already saw: those with extents, plus every body an
    /// extent read failed for.
    /// </summary>
    internal static HashSet<string> PriorBodyNames(GeometryCounts before) =>
        new((before.BodyExtents?.Select(extent => extent.Name)
                ?? Enumerable.Empty<string>())
            .Concat(ComReadFault.SubjectsOf(before.Unread, BodyExtentRead)),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The widest gap between a new body and its nearest prior body, in millimetres.
    /// Null for a non-part, fewer than two bodies, no prior names, too many pairs, or
    /// when no distance could be measured.
    /// </summary>
    public static BodySeparation? MeasureNewBodySeparation(IModelDoc2 doc, GeometryCounts before)
    {
        try
        {
            if (doc is not IPartDoc partDoc) return null;
            var raw = partDoc.GetBodies2((int)swBodyType_e.swSolidBody, false) as object?[];
            // With fewer than two bodies there is no pair to measure.
            if (raw is null || raw.Length < 2) return null;

            var priorNames = PriorBodyNames(before);
            // Without names from the earlier capture nothing can be called new.
            if (priorNames.Count == 0) return null;

            var fresh = new List<(string Name, IBody2 Body)>();
            var prior = new List<(string Name, IBody2 Body)>();
            for (var i = 0; i < raw.Length; i++)
            {
                if (raw[i] is not IBody2 body) continue;
                var name = NameOf(body, i);
                (priorNames.Contains(name) ? prior : fresh).Add((name, body));
            }
            // When the names do not split the bodies into new and prior, every body is
            // compared against every other.
            if (fresh.Count == 0 || prior.Count == 0)
            {
                // Both lists then hold every body; the ReferenceEquals skip below stops a body
                // being measured against itself.
                fresh.Clear();
                prior.Clear();
                for (var i = 0; i < raw.Length; i++)
                {
                    if (raw[i] is not IBody2 body) continue;
                    var identified = (NameOf(body, i), body);
                    fresh.Add(identified);
                    prior.Add(identified);
                }
            }

            // Checked before any ClosestDistance call so a large part costs nothing; 9 new times 8
            // prior is 72 and gives null.
            if (fresh.Count * prior.Count > MaxSeparationPairs) return null;

            // For each new body, the smallest distance to any prior body, and the widest
            // of those.
            var widest = double.NegativeInfinity;
            var nameA = "";
            var nameB = "";
            foreach (var (nameNew, bodyNew) in fresh)
            {
                var nearest = double.PositiveInfinity;
                var nearestName = "";
                // One failed pair disqualifies this new body entirely, since its nearest distance
                // would be uncertain.
                var recognised = true;
                foreach (var (nameOld, bodyOld) in prior)
                {
                    if (ReferenceEquals(bodyNew, bodyOld)) continue;
                    double measured;
                    try
                    {
                        measured = doc.ClosestDistance(bodyNew, bodyOld, out _, out _);
                    }
                    catch
                    {
                        // A read that will not answer is absent, never zero.
                        recognised = false;
                        continue;
                    }

                    // A non-finite or negative distance is an absence, not separation.
                    if (!double.IsFinite(measured) || measured < 0)
                    {
                        recognised = false;
                        continue;
                    }

                    if (measured < nearest)
                    {
                        nearest = measured;
                        nearestName = nameOld;
                    }
                }

                if (!recognised || !double.IsFinite(nearest)) continue;
                // Ties keep the first new body found.
                if (nearest <= widest) continue;

                widest = nearest;
                nameA = nameNew;
                nameB = nearestName;
            }

            var out_ = widest;
            // Stays negative infinity when every new body was disqualified, which yields null.
            return double.IsFinite(out_)
                ? new BodySeparation(UnitConvert.MetersToMm(out_), nameA, nameB)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static (int FaceTotal, int EdgeTotal) CountFacesAndEdges(object?[] raw, ComReadLog unread)
    {
        var faceTotal = 0;
        var edgeTotal = 0;
        for (var i = 0; i < raw.Length; i++)
        {
            if (raw[i] is not IBody2 body) continue;

            var name = NameOf(body, i);
            // A failed count adds 0 and is logged under the body's name.
            faceTotal += unread.Read("GetFaceCount", name, () => body.GetFaceCount(), 0);
            edgeTotal += unread.Read("GetEdgeCount", name, () => body.GetEdgeCount(), 0);
        }
        return (faceTotal, edgeTotal);
    }

    private static double? TryGetSolidVolumeM3(IModelDoc2 doc)
    {
        try
        {
            var extension = doc.Extension;
            if (extension is null) return null;
            // Goes through the gate so the volume is in system units and freshly recalculated,
            // i.e. cubic metres.
            var massProp = MassPropertyReader.Create(extension, out _);
            if (massProp is null) return null;
            try
            {
                var volume = massProp.Volume;
                if (double.IsFinite(volume)) return volume;
            }
            catch
            {
                // A volume that cannot be read is absent.
            }
        }
        catch
        {
            // Ignore mass property rebuild errors in lightweight contexts.
        }

        return null;
    }
}
