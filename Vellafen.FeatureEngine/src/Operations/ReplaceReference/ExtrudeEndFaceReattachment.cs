using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// The face an extrude's end condition references, read and written through
/// <see cref="IExtrudeFeatureData2"/>.
/// </summary>
internal static class ExtrudeEndFaceReattachment
{
    /// <summary>
    /// Only the UpToSurface and OffsetFromSurface end conditions carry a face.
    /// </summary>
    internal static bool CarriesAFace(int endCondition)
        => endCondition == (int)swEndConditions_e.swEndCondUpToSurface
        || endCondition == (int)swEndConditions_e.swEndCondOffsetFromSurface;

    /// <summary>The end condition of one side, or -1 when it cannot be read.</summary>
    internal static int ReadEndCondition(IExtrudeFeatureData2 data, bool forward)
    {
        // -1 matches neither face-carrying end condition, so an unreadable side is never treated
        // as carrying a face.
        try { return data.GetEndCondition(forward); }
        catch { return -1; }
    }

    /// <summary>Raw committed read.</summary>
    internal static object? ReadFace(IExtrudeFeatureData2 data, bool forward)
    {
        try { return data.GetFace(forward); }
        catch { return null; }
    }

    /// <summary>Committed read through a fresh private definition.</summary>
    internal static object? ReadCommittedFace(IFeature feature, IModelDoc2 topDoc, IComponent2? component, bool forward)
    {
        object? specific;
        // Checks the definition type before taking a lease, so a non-extrude feature never
        // acquires one.
        try { specific = feature.GetDefinition(); }
        catch { return null; }
        if (specific is not IExtrudeFeatureData2)
        {
            return null;
        }

        // A failed acquire reads as no face, the same null an unreadable face gives.
        if (!FeatureDefinitionLease.TryAcquire(feature, ExtrudeDefinitionAccessor.Instance, topDoc,
                component, feature.Name ?? "", out var lease, out _) || lease == null)
        {
            return null;
        }

        // Disposing the lease releases the private definition; a read never commits.
        using (lease)
        {
            return ReadFace((IExtrudeFeatureData2)lease.Definition, forward);
        }
    }

    /// <summary>Writes the face of the side the caller measured, through one fresh private definition.</summary>
    internal static bool Move(IFeature feature, IModelDoc2 topDoc, IComponent2? component, bool forward, object face)
    {
        object? specific;
        try { specific = feature.GetDefinition(); }
        catch { return false; }
        if (specific is not IExtrudeFeatureData2)
        {
            return false;
        }

        if (!FeatureDefinitionLease.TryAcquire(feature, ExtrudeDefinitionAccessor.Instance, topDoc,
                component, feature.Name ?? "", out var lease, out _) || lease == null)
        {
            return false;
        }

        using (lease)
        {
            // Any exception from SetFace aborts before commit, leaving the feature unchanged.
            try { ((IExtrudeFeatureData2)lease.Definition).SetFace(forward, face); }
            catch { return false; }
            // True only when the lease's commit succeeds; a set face that never committed reports
            // false.
            return lease.Commit(feature);
        }
    }
}
