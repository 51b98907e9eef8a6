/*
 * Reads the plane that a sketch lies on and returns it as a property dictionary, or null. The
 * sketch's reference entity is handled in one of two ways. A reference plane gives its name, a
 * base or reference classification, its params and a persistent id. A planar face gives its name,
 * its surface's PlaneParams and a persistent id. Origins are stored in millimetres under
 * OriginKey, and normals are stored as given under NormalKey. Each step has its own catch, so one
 * unreadable property does not drop the others. A failure that escapes these catches is logged and
 * turns the whole result into null.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts
{
    /// <summary>The geometric reference plane of a sketch, with its origin in millimeters.</summary>
    public static class SketchPlaneReader
    {
        /// <summary>
        /// Origin coordinates stored under this key have been converted from metres by ToMm.
        /// </summary>
        public const string OriginKey = "planeOriginMm";
        /// <summary>
        /// The normal is a direction, not a length, so it is stored without the millimetre
        /// conversion.
        /// </summary>
        public const string NormalKey = "planeNormalUnit";

        /// <summary>
        /// Reads the sketch's own plane reference from the COM model.
        /// </summary>
        public static Dictionary<string, object>? Read(ISketch sketch, IModelDoc2 modelDoc)
        {
            // Opens the scope that the Own calls below register COM objects with. The using ends
            // the scope when Read returns by any path.
            using var _ = ComReleaseScope.Begin();
            try
            {
                object? reference = null;
                // A throwing GetReferenceEntity is treated the same as a null reference, so the
                // sketch just gets no plane data.
                try
                {
                    int status = 0;
                    reference = ComReleaseScope.Own(sketch.GetReferenceEntity(ref status));
                }
                catch { }

                // Returning here avoids building an empty dictionary for sketches with no
                // reference entity.
                if (reference == null) return null;

                // A reference that is neither an IRefPlane nor an IFace2 leaves this empty, and
                // the check at the end then turns it into null.
                var plane = new Dictionary<string, object>();

                // A built-in or user-created reference plane.
                if (reference is IRefPlane refPlane)
                {
                    try
                    {
                        string? planeName = ComInteropHelpers.TryGetEntityName(modelDoc, refPlane);
                        if (!string.IsNullOrEmpty(planeName))
                        {
                            plane["name"] = planeName;
                            // The classification matches by substring and ignores case. So a user
                            // plane named, say, "Offset Top Plane 2" is also marked "BasePlane". A
                            // plane without a readable name gets no "type" key at all.
                            if (planeName.Contains("Front Plane", StringComparison.OrdinalIgnoreCase))
                                plane["type"] = "BasePlane";
                            else if (planeName.Contains("Top Plane", StringComparison.OrdinalIgnoreCase)) plane["type"] = "BasePlane";
                            else if (planeName.Contains("Right Plane", StringComparison.OrdinalIgnoreCase)) plane["type"] = "BasePlane";
                            else
                                plane["type"] = "ReferencePlane";
                        }
                    }
                    catch { }

                    try
                    {
                        // Normal and origin are written together or not at all, so readers can
                        // rely on both keys being present together.
                        if (TryGetRefPlaneNormalOrigin(refPlane, out var normal, out var origin))
                        {
                            plane[NormalKey] = normal;
                            plane[OriginKey] = ToMm(origin);
                        }
                    }
                    catch { }

                    // This call sits outside the inner catches. If it throws, the outer handler
                    // discards everything gathered so far and Read returns null.
                    string? stableId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, refPlane);
                    if (!string.IsNullOrWhiteSpace(stableId))
                        plane["persistentReferenceId"] = stableId!;
                }
                else if (reference is IFace2 { } sketchFace)
                {
                    // A face-based sketch (sketch on an extruded face): the plane is the face's
                    // surface.
                    plane["type"] = "FaceBased";
                    // Unlike the plane branch, "type" is already set above. A face-based result is
                    // therefore never empty and is always returned, even with no name or geometry.
                    try
                    {
                        string? faceName = ComInteropHelpers.TryGetEntityName(modelDoc, sketchFace);
                        if (!string.IsNullOrEmpty(faceName))
                            plane["faceName"] = faceName!;
                    }
                    catch { }

                    try
                    {
                        // GetSurface's result is registered with the scope before use. A
                        // non-planar surface fails inside TryGetSurfacePlaneNormalOrigin, so the
                        // geometry keys are left out.
                        if (ComReleaseScope.Own(sketchFace.GetSurface()) is { } faceSurface
                            && TryGetSurfacePlaneNormalOrigin(faceSurface, out var normal, out var origin))
                        {
                            plane[NormalKey] = normal;
                            plane[OriginKey] = ToMm(origin);
                        }
                    }
                    catch { }

                    string? stableId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, sketchFace);
                    if (!string.IsNullOrWhiteSpace(stableId))
                        plane["persistentReferenceId"] = stableId!;
                }

                // Null means "no usable plane data", so callers never receive an empty dictionary.
                return plane.Count > 0 ? plane : null;
            }
            catch (Exception ex)
            {
                // An unreadable plane is not a reason to abandon the sketch's geometry: the plane is
                // simply left for the caller to handle.
                StaticLogger.LogDebug(ex, "SketchExtractor: sketch plane reference extraction failed");
                // The exception is logged at debug level only, so a missing plane does not stop
                // the rest of the sketch extraction.
                return null;
            }
        }

        /// <summary>
        /// Converts each coordinate separately through MeasurementPrecision.LengthMmFromMeters and
        /// returns a new array. The input array is left unchanged.
        /// </summary>
        private static double[] ToMm(double[] pointMeters)
            => Array.ConvertAll(pointMeters, MeasurementPrecision.LengthMmFromMeters);

        /// <summary>
        /// Reads <c>IRefPlane.GetRefPlaneParams</c>: the origin from the first three values and the
        /// normal from values 6 to 8, in metres.
        /// </summary>
        private static bool TryGetRefPlaneNormalOrigin(object refPlane, out double[] normal, out double[] origin)
        {
            normal = null!;
            origin = null!;

            // Anything other than a double array with at least nine values gives false. This
            // includes a failed invoke, a null result or a short array.
            if (ComInteropHelpers.SafeInvokeObject(refPlane, "GetRefPlaneParams") is not double[] {Length: >= 9} p)
                return false;

            // Values 3 to 5 of the params array are not read.
            origin = new[] { p[0], p[1], p[2] };
            normal = new[] { p[6], p[7], p[8] };
            return true;
        }

        /// <summary>
        /// Reads <c>PlaneParams</c> of a planar surface: the normal (X, Y, Z), then the location
        /// point (metres).
        /// </summary>
        private static bool TryGetSurfacePlaneNormalOrigin(object surface, out double[] normal, out double[] origin)
        {
            normal = null!;
            origin = null!;

            // Needs at least six values: three for the normal, then three for the location point.
            if (ComInteropHelpers.SafeInvokeObject(surface, "PlaneParams") is not double[] { Length: >= 6 } p)
                return false;

            // The order is the reverse of the ref-plane layout: normal first, then the point.
            // Swapping these indices would store the point as the normal.
            normal = new[] { p[0], p[1], p[2] };
            origin = new[] { p[3], p[4], p[5] };
            return true;
        }
    }
}
