using System;
using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

public static class FacePlaneHelper
{
    /// <summary>
    /// Minimum plausible cut depth (m). Below this, the profile and termination planes are the
    /// same plane and the measured distance is pure floating-point noise — refusing is the only
    /// honest answer; emitting a sketch-on-the-contact-plane with a zero-depth cut would just
    /// fail opaquely downstream.
    /// </summary>
    private const double MinDepthM = 1e-6; // 1 µm — far below any manufacturable cut

    /// <summary>
    /// Resolves target_face_pid against the top document first, then against the target
    /// document when that is a different document.
    /// </summary>
    public static bool TryResolveFace(IModelDoc2 topDoc, IModelDoc2 targetDoc,
                                      string pidBase64, out IFace2 face)
    {
        // Cleared before either lookup so a failed resolve always leaves null, whatever the
        // selector wrote into it.
        face = null;

        // The top document is tried first; a face found there wins even when the target document
        // also holds that PID.
        if (FacePidSelector.TryResolveFace(topDoc, pidBase64, out face) && face is not null)
            return true;

        // A second lookup in the same document would only repeat the first miss, so it runs only
        // when the target is a different document.
        if (!ReferenceEquals(topDoc, targetDoc)
            && FacePidSelector.TryResolveFace(targetDoc, pidBase64, out face) && face is not null)
            return true;

        return false;
    }

    /// <summary>
    /// The representative outward normal of <paramref name="face"/>.
    ///
    /// Uses <c>IFace2::Normal</c> for a planar face — a planar face has exactly one normal, so
    /// <c>Normal</c> is authoritative.
    ///
    /// A non-planar face (a hole's cylinder, a corner's torus) has no single normal. For those
    /// this returns the surface's normal evaluated at a point on the face, reversed when
    /// <see cref="CylinderConcavity"/> classifies the face as a bore.
    ///
    /// <paramref name="isPlanar"/> tells the caller which it got.
    /// </summary>
    public static bool TryGetRepresentativeNormal(
        IFace2 face,
        out double normalX, out double normalY, out double normalZ,
        out bool isPlanar)
    {
        // A planar face has exactly one normal and IFace2::Normal reports it. Any other face has
        // a different normal at every point, so the surface normal is sampled at a point on it.
        normalX = normalY = normalZ = 0;
        // The planar path returns the IFace2::Normal reading, already unit length; only a
        // non-planar face reaches the sampling below.
        isPlanar = TryGetOutwardNormal(face, out normalX, out normalY, out normalZ);
        if (isPlanar) return true;

        // The planar attempt may have written partial values before failing; clearing them again
        // means a false return always carries a zero vector.
        normalX = normalY = normalZ = 0;
        try
        {
            if (face.GetSurface() is not ISurface surface) return false;
            // The sample point is the box centre projected onto the face; if the projection fails
            // it is the box centre itself, which may lie off a curved face.
            if (!TryGetPointOnFace(face, out var px, out var py, out var pz)) return false;

            // The sampled normal is passed through without renormalising, unlike the planar path,
            // so its length is whatever the surface evaluator returns.
            var n = SurfaceClassificationReader.TryEvaluateSurfaceNormal(surface, px, py, pz);
            if (n is null || n.Length < 3) return false;

            // The surface's own normal points away from a bore's axis, into the material; it is
            // reversed for a bore so the result faces outward.
            if (CylinderConcavity.IsBore(face))
            {
                normalX = -n[0]; normalY = -n[1]; normalZ = -n[2];
            }
            else
            {
                normalX = n[0]; normalY = n[1]; normalZ = n[2];
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The plane a face lies in — a point on it and its normal — or <c>false</c> when the face is not
    /// planar (a cylinder, cone, torus or freeform patch has no single plane).
    ///
    /// SolidWorks reports a planar face's plane through <c>ISurface::PlaneParams</c>: a
    /// six-element array, first the normal <c>{A,B,C}</c>, then a point <c>{I,J,K}</c>. That
    /// point is the <b>root point of the plane</b>, not the face's bounding-box centre.
    /// </summary>
    public static bool TryGetFacePlane(IFace2 face,
        out double originX, out double originY, out double originZ,
        out double normalX, out double normalY, out double normalZ)
    {
        originX = originY = originZ = normalX = normalY = normalZ = 0;
        try
        {
            if (face.GetSurface() is not ISurface surface) return false;
            if (!surface.IsPlane()) return false;

            // Fewer than six elements means the normal or the point would be read past the end, so
            // the face is treated as unreadable.
            if (surface.PlaneParams is not double[] p || p.Length < 6) return false;

            normalX = p[0]; normalY = p[1]; normalZ = p[2];
            // Elements 3 to 5 are the plane's root point, which can lie anywhere on the infinite
            // plane, not necessarily inside the face.
            originX = p[3]; originY = p[4]; originZ = p[5];

            // SW documents the normal as a unit vector; renormalise rather than trust it, since a
            // degenerate plane must not silently poison every downstream projection.
            double len = Math.Sqrt(normalX * normalX + normalY * normalY + normalZ * normalZ);
            // A near-zero length cannot be divided out; for example a reported normal of
            // (0,0,1e-13) is refused rather than scaled up.
            if (len < 1e-12) return false;
            normalX /= len; normalY /= len; normalZ /= len;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Outward normal (unit vector) of a planar face, as reported by <c>IFace2::Normal</c>.
    ///
    /// Returns <c>false</c> for a non-planar face or when it cannot be read, so a caller without a
    /// planar normal can fall back on its own geometry.
    /// </summary>
    public static bool TryGetOutwardNormal(IFace2 face, out double normalX, out double normalY, out double normalZ)
    {
        normalX = normalY = normalZ = 0;
        try
        {
            if (face.GetSurface() is not ISurface surface || !surface.IsPlane()) return false;
            // The planar test comes first because IFace2::Normal is read here only for planar
            // faces; a cylinder is refused before Normal is read.
            if (face.Normal is not double[] n || n.Length < 3) return false;

            double len = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            if (len < 1e-12) return false;
            normalX = n[0] / len; normalY = n[1] / len; normalZ = n[2] / len;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Geometry-only bounding-box center of a face, in metres — the reference point for deciding
    /// which side of a plane (or which radial direction) lies "toward" a termination face.
    /// </summary>
    public static bool TryGetFaceBoxCenter(IFace2 face,
        out double cx, out double cy, out double cz)
    {
        cx = cy = cz = 0;
        if (!TryGetFaceBox(face, out var min, out var max)) return false;
        cx = 0.5 * (min.X + max.X);
        cy = 0.5 * (min.Y + max.Y);
        cz = 0.5 * (min.Z + max.Z);
        return true;
    }

    /// <summary>
    /// Geometry-only axis-aligned bounding box of a face, in metres — min and max as X/Y/Z records,
    /// read through <c>IFace2::GetBox</c>.
    /// </summary>
    public static bool TryGetFaceBox(IFace2 face, out (double X, double Y, double Z) min, out (double X, double Y, double Z) max)
    {
        // IFace2::GetBox is deprecated in favour of GetBox2, but still resolves.
        min = max = default;
        try
        {
            // The six values are read as min X,Y,Z then max X,Y,Z; a shorter array is refused
            // rather than half-read.
            if (face.GetBox() is not double[] h || h.Length < 6) return false;
            min = (h[0], h[1], h[2]);
            max = (h[3], h[4], h[5]);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A point on the face — its bounding-box center, projected onto the face through
    /// <c>IFace2.GetClosestPointOn</c>. False only when the face has no bounding box.
    /// </summary>
    public static bool TryGetPointOnFace(IFace2 face, out double px, out double py, out double pz)
    {
        px = py = pz = 0;
        if (!TryGetFaceBoxCenter(face, out double cx, out double cy, out double cz)) return false;
        return TryProjectPointOntoFace(face, cx, cy, cz, out px, out py, out pz);
    }

    /// <summary>
    /// Closest point on <paramref name="face"/> to <paramref name="cx"/>,<paramref name="cy"/>,<paramref name="cz"/>.
    /// When SolidWorks cannot answer, the input point is returned unchanged.
    /// </summary>
    public static bool TryProjectPointOntoFace(IFace2 face,
        double cx, double cy, double cz,
        out double px, out double py, out double pz)
    {
        // The outputs start as the input point, so a null or short reply, or an exception, leaves
        // them unchanged and the method still returns true.
        px = cx; py = cy; pz = cz;
        try
        {
            if (face.GetClosestPointOn(cx, cy, cz) is double[] p && p.Length >= 3)
            {
                px = p[0]; py = p[1]; pz = p[2];
            }
        }
        catch { /* fall back to the bbox center */ }
        // Always true: a caller cannot tell a projected point from the unchanged input.
        return true;
    }

    /// <summary>
    /// Blind-depth result for a "to face" / "up to plane" termination — measured along the profile
    /// face's NORMAL, NOT between bounding-box centres.
    ///
    /// <para>The depth is the distance from the planar profile face to the termination plane's root
    /// point, or to the termination face's bounding-box centre when that face is not planar
    /// (<see cref="BlindDepthToFaceMeasurement.TerminationApproximated"/>). A zero depth, a non-planar
    /// profile face, or a termination face that cannot be read comes back with
    /// <see cref="BlindDepthToFaceMeasurement.Succeeded"/> false and a diagnostic naming why.</para>
    /// </summary>
    public readonly record struct BlindDepthToFaceMeasurement(
        bool Succeeded,
        double DepthMeters,
        bool FlipDirection,
        bool TerminationApproximated,
        Vec3? TerminationPointM,
        string Diagnostic);

    /// <summary>
    /// The same measurement as <see cref="MeasureBlindDepthToFace"/>, unpacked into out parameters.
    /// </summary>
    public static bool TryComputeBlindDepthToFace(
        IFace2 profileFace, IFace2 terminationFace,
        out double depthMeters, out bool flipDirection, out string diagnostic)
    {
        var measurement = MeasureBlindDepthToFace(profileFace, terminationFace);
        depthMeters = measurement.DepthMeters;
        flipDirection = measurement.FlipDirection;
        diagnostic = measurement.Diagnostic;
        return measurement.Succeeded;
    }

    /// <summary>
    /// Planar profile: the depth is measured along its unit normal. Planar termination: to its root
    /// point. Otherwise to its box centre.
    /// </summary>
    public static BlindDepthToFaceMeasurement MeasureBlindDepthToFace(IFace2 profileFace, IFace2 terminationFace)
    {
        // Bounding-box centres, for the diagnostics and the non-planar fallback.
        bool haveProfileBox = TryGetFaceBoxCenter(profileFace, out double profBcX, out double profBcY, out double profBcZ);
        // Both box centres are read up front because the diagnostic closures below capture them
        // for every return path.
        bool haveTermBox = TryGetFaceBoxCenter(terminationFace, out double termBcX, out double termBcY, out double termBcZ);

        string ProfileBoxNote() => haveProfileBox
            ? $"profile face centre=({profBcX * 1000:F1},{profBcY * 1000:F1},{profBcZ * 1000:F1}) mm"
            : "profile face has no bounding box";
        string TermBoxNote() => haveTermBox
            ? $"termination face centre=({termBcX * 1000:F1},{termBcY * 1000:F1},{termBcZ * 1000:F1}) mm"
            : "termination face has no bounding box";

        // The profile plane's root point, and its outward normal as reported by the face.
        if (!TryGetFacePlane(profileFace, out double posX, out double posY, out double posZ,
                out double nx, out double ny, out double nz) ||
            !TryGetOutwardNormal(profileFace, out nx, out ny, out nz))
        {
            // TryGetOutwardNormal overwrites the plane's normal, so the sign of the depth follows
            // IFace2::Normal rather than PlaneParams.
            return new BlindDepthToFaceMeasurement(false, 0, false, false, null,
                "profile face is not planar (cannot host a 2D sketch — Up-to-Surface needs a planar profile). "
                + ProfileBoxNote() + ".");
        }

        // Termination: a plane reports its root point; anything else falls back to its bbox centre.
        double respX = 0, respY = 0, respZ = 0;
        bool approx;
        string respLabel;
        // Only the termination's point matters here; its normal is discarded because depth runs
        // along the profile normal.
        if (TryGetFacePlane(terminationFace, out respX, out respY, out respZ, out _, out _, out _))
        {
            approx = false;
            respLabel = "termination plane origin";
        }
        else if (haveTermBox)
        {
            respX = termBcX; respY = termBcY; respZ = termBcZ;
            approx = true;
            respLabel = "termination face bounding-box centre (non-planar)";
        }
        else
        {
            return new BlindDepthToFaceMeasurement(false, 0, false, false, null,
                "termination face has neither PlaneParams nor a usable GetBox — cannot measure depth. "
                + ProfileBoxNote() + ".");
        }

        // The move is along the profile NORMAL, so the depth is the SIGNED distance from the
        // profile plane to the termination point along that normal — not |a - b| between box
        // centres.
        double signedDist = (respX - posX) * nx + (respY - posY) * ny + (respZ - posZ) * nz;

        // Example: profile at z=10 mm with normal +Z and termination root at z=10.0004 mm gives
        // 0.0004 mm, under the 1 µm floor, so it is refused.
        if (Math.Abs(signedDist) < MinDepthM)
        {
            string axis = DescribeNormalAxis(nx, ny, nz);
            return new BlindDepthToFaceMeasurement(false, 0, false, approx, new Vec3(respX, respY, respZ),
                $"profile and termination lie on the SAME plane (signed distance {signedDist * 1000:F4} mm < 1 µm — "
                + $"zero-depth cut). {ProfileBoxNote()}. {TermBoxNote()}. "
                + $"Profile normal points along {axis}, so both faces share the same {axis}-coordinate. "
                + "A cut needs depth: the profile face must sit at a DIFFERENT height than the termination face along the profile normal.");
        }

        // Example: profile at z=10 mm, normal +Z, termination at z=25 mm: signed distance +15 mm,
        // depth 15 mm, flip true.
        double depth = Math.Abs(signedDist);
        // A positive distance means the termination lies along the outward normal, so flip is set
        // to turn the cut that way.
        bool flip = signedDist > 0;
        return new BlindDepthToFaceMeasurement(true, depth, flip, approx, new Vec3(respX, respY, respZ),
            $"measured {depth * 1000:F2} mm from profile plane to {respLabel}"
            + (flip ? " (direction reversed to face the termination)" : "")
            + (approx ? ". The termination face is NOT planar, so this depth reaches its bounding-box CENTRE, "
                + "not the surface — the cut lands short or long wherever the face curves away from that point." : ""));
    }

    /// <summary>Names the axis a (unit-ish) normal lies along, in the SW frame. Diagnostic only.</summary>
    private static string DescribeNormalAxis(double nx, double ny, double nz)
    {
        double ax = Math.Abs(nx), ay = Math.Abs(ny), az = Math.Abs(nz);
        // Oblique normals such as (0.7,0.7,0) fail every test and fall through to the generic
        // label.
        if (ax > 0.95 && ay < 0.2 && az < 0.2) return nx > 0 ? "+X" : "-X";
        if (ay > 0.95 && ax < 0.2 && az < 0.2) return ny > 0 ? "+Y" : "-Y";
        if (az > 0.95 && ax < 0.2 && ay < 0.2) return nz > 0 ? "+Z" : "-Z";
        return "an oblique axis";
    }
}
