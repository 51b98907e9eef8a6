/*
 * Classifies a SolidWorks face's underlying surface as plane, cylinder, cone, torus or sphere and
 * packs that type's geometry into a SurfaceReading. Positions and radii go through
 * UnitConvert.MetersToMm, while direction vectors are stored as read. Read drives the work: it
 * tests the surface type, then runs one parameter block for that type. Each block is guarded
 * separately, so a failed read keeps the type but leaves its geometry empty. The other helpers
 * read UV bounds, probe normals across the bounding box, and evaluate and normalize surface
 * normals; the try-based ones return null on failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context
{
    internal static class SurfaceClassificationReader
    {
        /// <summary>
        /// Fields that do not belong to the detected type stay at SurfaceReading's defaults, so
        /// callers must check Type before using any geometry.
        /// </summary>
        internal static SurfaceReading Read(SolidWorks.Interop.sldworks.IFace2 face, double[] boxM, bool richProjection)
        {
            var reading = new SurfaceReading();
            try
            {
                var surf = face.GetSurface() as SolidWorks.Interop.sldworks.ISurface;
                if (surf != null)
                {
                    // The checks run in a fixed order and the first true one wins; a surface that
                    // matches none leaves Type unset, and then no parameter block below runs.
                    if (surf.IsPlane()) reading.Type = "plane";
                    else if (surf.IsCylinder()) reading.Type = "cylinder";
                    else if (surf.IsCone()) reading.Type = "cone";
                    else if (surf.IsTorus()) reading.Type = "torus";
                    else if (surf.IsSphere()) reading.Type = "sphere";

                    if (reading.Type == "cylinder")
                    {
                        try
                        {
                            // CylinderGeometry.FromParams decides whether the parameters are
                            // usable; only on success are the origin, unit axis and radius copied,
                            // with the radius rounded to 4 decimals after conversion.
                            if (CylinderGeometry.FromParams(surf.CylinderParams as double[], out var origin, out var unitDir, out var radiusM))
                            {
                                reading.AxisOriginMm = new[] { UnitConvert.MetersToMm(origin.X), UnitConvert.MetersToMm(origin.Y), UnitConvert.MetersToMm(origin.Z) };
                                reading.AxisNormal   = new[] { unitDir.X, unitDir.Y, unitDir.Z };
                                reading.RadiusMm     = Math.Round(UnitConvert.MetersToMm(radiusM), 4);
                            }
                        }
                        catch { /* skip */ }
                    }
                    else if (reading.Type == "cone")
                    {
                        try
                        {
                            // Layout read here: indices 0–2 are the axis origin, 3–5 the axis
                            // direction, 6 the radius and 7 the half-angle; fewer than eight
                            // values skips the block without error.
                            var cp = surf.ConeParams2 as double[];
                            if (cp != null && cp.Length >= 8)
                            {
                                reading.AxisOriginMm = new[] { UnitConvert.MetersToMm(cp[0]), UnitConvert.MetersToMm(cp[1]), UnitConvert.MetersToMm(cp[2]) };
                                reading.AxisNormal   = new[] { cp[3], cp[4], cp[5] };
                                reading.RadiusMm     = Math.Round(UnitConvert.MetersToMm(cp[6]), 4);
                                // The half-angle is treated as radians and rounded to 3 decimals,
                                // e.g. 0.5235988 becomes 30.0 degrees.
                                reading.HalfAngleDeg = Math.Round(cp[7] * (180.0 / Math.PI), 3);
                            }
                        }
                        catch { /* skip */ }
                    }
                    else if (reading.Type == "sphere")
                    {
                        try
                        {
                            // Indices 0–2 are the centre and 3 is the radius; a shorter array
                            // leaves CenterMm and RadiusMm unset.
                            if (surf.SphereParams is double[] sp && sp.Length >= 4)
                            {
                                reading.CenterMm = new[] { UnitConvert.MetersToMm(sp[0]), UnitConvert.MetersToMm(sp[1]), UnitConvert.MetersToMm(sp[2]) };
                                reading.RadiusMm = Math.Round(UnitConvert.MetersToMm(sp[3]), 4);
                            }
                        }
                        catch { /* skip */ }
                    }
                    else if (reading.Type == "torus")
                    {
                        try
                        {
                            // Index 6 is stored as RadiusMm and index 7 as MinorRadiusMm; both are
                            // converted, then rounded to 4 decimals.
                            if (surf.TorusParams is double[] tp && tp.Length >= 8)
                            {
                                reading.CenterMm      = new[] { UnitConvert.MetersToMm(tp[0]), UnitConvert.MetersToMm(tp[1]), UnitConvert.MetersToMm(tp[2]) };
                                reading.AxisNormal    = new[] { tp[3], tp[4], tp[5] };
                                reading.RadiusMm      = Math.Round(UnitConvert.MetersToMm(tp[6]), 4);
                                reading.MinorRadiusMm = Math.Round(UnitConvert.MetersToMm(tp[7]), 4);
                            }
                        }
                        catch { /* skip */ }
                    }
                    else if (reading.Type == "bspline" && richProjection)
                    {
                        reading.UvBounds        = TryReadUvBounds(face);
                        reading.NormalSpreadDeg = TryMeasureNormalSpreadDeg(face, surf, boxM);
                    }
                }
            }
            catch { /* skip */ }

            if (reading.Type == "plane")
            {
                // Plane normals are copied exactly as the face reports them, without the
                // normalization that TryGetFaceNormalAt applies.
                reading.Normal = face.Normal as double[];
            }

            return reading;
        }

        // ── Rich projection: surface UV parameter domain. ──
        internal static double[] TryReadUvBounds(SolidWorks.Interop.sldworks.IFace2 face)
        {
            try
            {
                // Only the first four values are kept, each rounded to 6 decimals; a short array,
                // a null result or an exception yields null.
                var uv = face.GetUVBounds() as double[];
                if (uv != null && uv.Length >= 4)
                {
                    return new[]
                    {
                        Math.Round(uv[0], 6), Math.Round(uv[1], 6),
                        Math.Round(uv[2], 6), Math.Round(uv[3], 6),
                    };
                }
            }
            catch { /* skip */ }
            return null;
        }

        // ── Rich projection: surface normal spread in degrees. ──
        // Snaps the 8 corners of the face's bounding box plus the box center onto the face
        // via GetClosestPointOn, evaluates the surface normal at each snapped point, and
        // reports the widest pairwise angle between those normals. Null when unavailable.
        private static double? TryMeasureNormalSpreadDeg(SolidWorks.Interop.sldworks.IFace2 face, SolidWorks.Interop.sldworks.ISurface surf, double[] boxM)
        {
            // At least six values are required because BoxProbePoints reads indices 0 through 5.
            if (boxM == null || boxM.Length < 6) return null;
            try
            {
                var normals = new List<double[]>(9);
                foreach (var pt in BoxProbePoints(boxM))
                {
                    double[] snapped = null;
                    try
                    {
                        // A failed or short snap drops only that probe, so the spread may come
                        // from fewer than nine normals.
                        if (face.GetClosestPointOn(pt[0], pt[1], pt[2]) is double[] cp && cp.Length >= 3)
                            snapped = cp;
                    }
                    catch { /* snap failed — point is skipped */ }

                    if (snapped != null)
                    {
                        var nrm = TryEvaluateSurfaceNormal(surf, snapped[0], snapped[1], snapped[2]);
                        if (nrm != null) normals.Add(nrm);
                    }
                }
                if (normals.Count < 2) return null;

                // minDot starts at 1 (a zero angle) and falls to the cosine of the widest pair;
                // e.g. normals (0,0,1) and (1,0,0) give a dot of 0, so 90.0 is returned.
                double minDot = 1.0;
                for (int i = 0; i < normals.Count; i++)
                    for (int j = i + 1; j < normals.Count; j++)
                        minDot = Math.Min(minDot, Dot3(normals[i], normals[j]));
                // The clamp keeps Acos from returning NaN when rounding pushes a dot product of
                // unit vectors slightly past ±1; the angle is rounded to one decimal.
                return Math.Round(Math.Acos(Math.Clamp(minDot, -1.0, 1.0)) * 180.0 / Math.PI, 1);
            }
            catch { return null; }
        }

        // The face's bounding-box probe set: the 8 corners plus the center.
        private static IEnumerable<double[]> BoxProbePoints(double[] boxM)
        {
            // Each bit of i picks, for one axis, either the first triple boxM[0..2] or the second
            // boxM[3..5]; e.g. i = 5 (binary 101) gives (boxM[3], boxM[1], boxM[5]).
            for (int i = 0; i < 8; i++)
            {
                yield return new[]
                {
                    (i & 1) != 0 ? boxM[3] : boxM[0],
                    (i & 2) != 0 ? boxM[4] : boxM[1],
                    (i & 4) != 0 ? boxM[5] : boxM[2],
                };
            }
            // The ninth probe is the midpoint of the two triples.
            yield return new[] { (boxM[0] + boxM[3]) / 2, (boxM[1] + boxM[4]) / 2, (boxM[2] + boxM[5]) / 2 };
        }

        // ── Rich projection: analytic surface type of a face, or null when unrecognized ──
        internal static string TryReadSurfaceType(SolidWorks.Interop.sldworks.IFace2 face)
        {
            if (face is null) return null;
            try
            {
                // This uses the same test order as Read, so both return the same type name for a
                // given surface.
                var surf = face.GetSurface() as SolidWorks.Interop.sldworks.ISurface;
                if (surf is null) return null;
                if (surf.IsPlane()) return "plane";
                if (surf.IsCylinder()) return "cylinder";
                if (surf.IsCone()) return "cone";
                if (surf.IsTorus()) return "torus";
                if (surf.IsSphere()) return "sphere";
                return null;
            }
            catch { return null; }
        }

        // ── Rich projection: face normal at a 3D point on a face ──
        internal static double[] TryGetFaceNormalAt(SolidWorks.Interop.sldworks.IFace2 face, double x, double y, double z)
        {
            if (face is null) return null;
            try
            {
                var surf = face.GetSurface() as SolidWorks.Interop.sldworks.ISurface;
                if (surf is null) return null;

                // A plane has one normal everywhere, so the face normal is used and the point is
                // ignored; if that read fails or is too short, control falls through to point
                // evaluation.
                if (surf.IsPlane())
                {
                    if (face.Normal is double[] nrm && nrm.Length >= 3)
                        return NormalizeOrNull(nrm);
                }
                return TryEvaluateSurfaceNormal(surf, x, y, z);
            }
            catch { return null; }
        }

        internal static double[] TryEvaluateSurfaceNormal(SolidWorks.Interop.sldworks.ISurface surf, double x, double y, double z)
        {
            try
            {
                // Only the first three entries of the evaluation result are normalized and
                // returned; fewer than three entries, or an exception, gives null.
                if (surf.EvaluateAtPoint(x, y, z) is double[] arr && arr.Length >= 3)
                    return NormalizeOrNull(arr);
            }
            catch { /* skip */ }
            return null;
        }

        internal static double[] NormalizeOrNull(double[] v)
        {
            // This reads v[0] to v[2], so v must hold at least three elements.
            var mag = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            // A near-zero vector returns null instead of being divided by almost zero; e.g.
            // (3,4,0) has magnitude 5 and becomes (0.6,0.8,0).
            if (mag < 1e-12) return null;
            return new[] { v[0] / mag, v[1] / mag, v[2] / mag };
        }

        /// <summary>
        /// For unit vectors this equals the cosine of the angle between them, which the spread
        /// calculation relies on.
        /// </summary>
        internal static double Dot3(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    }
}
