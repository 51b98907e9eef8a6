using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// Casts a batch of rays into one document's solid geometry in a single
/// RayIntersections call, and hands back every crossing of every ray.
/// </summary>
/// <remarks>
/// <para>
/// Origins and directions are passed flat, three entries per ray. The crossings
/// are read back through GetRayIntersectionsPoints and parsed by RayHitReader.
/// </para>
/// <para>
/// An empty batch is answered from here without asking the host, and so is a
/// run with no solid body at all.
/// </para>
/// <para>
/// <c>RayIntersections</c> returns the intersection count; zero or less is
/// answered as nothing hit.
/// </para>
/// </remarks>
internal sealed class RayCaster
{
    /// <summary>
    /// The ray radius, in metres.
    /// </summary>
    private const double HitRadiusM = 0.0001;

    /// <summary>
    /// No offset: the analyzer already moved every origin off its face.
    /// </summary>
    private const double RayStartOffsetM = 0.0;

    /// <summary>
    /// Each ray takes three entries in the flat arrays: entries r*3 to r*3+2 belong to ray r.
    /// </summary>
    private const int Axes = 3;

    private readonly IModelDoc2 _doc;
    private readonly IBody2[] _bodies;

    internal RayCaster(IModelDoc2 doc, IReadOnlyList<IBody2> bodies)
    {
        _doc = doc;
        // The list is copied into an array because RayIntersections takes an array of bodies; the
        // copy is made once, at construction.
        _bodies = new IBody2[bodies.Count];
        for (int b = 0; b < bodies.Count; b++)
        {
            _bodies[b] = bodies[b];
        }
    }

    /// <summary>
    /// Whether there is any solid body to cast into.
    /// </summary>
    internal bool CanCast => _bodies.Length != 0;

    /// <param name="rays">
    /// Rays with origins in metres and their unit directions.
    /// </param>
    internal RayCast Cast(IReadOnlyList<Ray> rays)
    {
        // The empty check comes first, so an empty batch counts as measured even when there is no
        // body.
        if (rays.Count == 0)
        {
            return RayCast.NothingAsked;
        }
        if (!CanCast)
        {
            return RayCast.Unmeasured;
        }

        // For example, 4 rays fill 12 entries in each of the two arrays.
        double[] originsM = new double[rays.Count * Axes];
        double[] vectors = new double[rays.Count * Axes];
        for (int r = 0; r < rays.Count; r++)
        {
            for (int a = 0; a < Axes; a++)
            {
                originsM[r * Axes + a] = rays[r].OriginM[a];
                vectors[r * Axes + a] = rays[r].DirectionUnit[a];
            }
        }

        try
        {
            // The return value is the hit count, which is passed to RayHitReader to read the flat
            // points array.
            int points = _doc.RayIntersections(
                _bodies,
                originsM,
                vectors,
                (int)swRayPtsOpts_e.swRayPtsOptsTOPOLS,
                HitRadiusM,
                RayStartOffsetM);
            // Zero or a negative count is taken as measured with nothing hit, not as a failure.
            if (points <= 0)
            {
                return RayCast.NothingHit;
            }
            // A null points array is passed on to RayHitReader as it is, not turned into
            // Unmeasured here.
            return RayCast.Of(RayHitReader.Parse(_doc.GetRayIntersectionsPoints() as double[], points));
        }
        catch (Exception)
        {
            // Unmeasured, NEVER "no hit": zero hits would read as a finding.
            return RayCast.Unmeasured;
        }
    }
}
