/*
 * Reads a SolidWorks part's solid bodies through its COM API into a ShapeSignatureRead. Of gathers
 * the bodies and sums their volume, then Measure walks every face, counting planar against curved
 * faces and collecting tessellated vertices in millimetres for ShapeMath.From. Every API call is
 * wrapped so that a failure appends a reason to one shared list and reading carries on. Volume is
 * read before Measure runs, so its reasons come first.
 */
using System.Collections;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>Reads a <see cref="ShapeSignature"/> off a part.</summary>
/// <remarks>
/// <c>IPartDoc.GetBodies2</c> returns the part's solid bodies; each body's <c>IBody2.GetFaces()</c> is <c>IFace2[]</c>,
/// <c>ISurface.IsPlane()</c> names a planar face, <c>IBody2.GetMassProperties</c>'s array's element <c>3</c> is volume
/// in cubic metres (converted here to cubic millimetres), and <c>IFace2.GetTessTriangles</c> is a triangle list in metres
/// (tessellated off every face).
/// </remarks>
public static class ShapeSignatureReader
{
    /// <summary>Bounds the vertices collected for the section profile rather than keeping every vertex of a dense tessellation.</summary>
    private const int MaxVertices = 400_000;

    /// <summary>Millimetres per metre—SolidWorks's model unit and every signature field's unit respectively.</summary>
    private const double MillimetresPerMetre = 1000d;

    /// <summary><c>IBody2.GetMassProperties</c>' density argument; the volume read here does not depend on it.</summary>
    private const int MassPropertyAccuracy = 1;

    /// <summary>Index of volume (cubic metres) in <c>IBody2.GetMassProperties</c>'s returned array.</summary>
    private const int MassPropertyVolumeIndex = 3;

    /// <summary>Cubic millimetres per cubic metre.</summary>
    private const double CubicMillimetresPerCubicMetre = MillimetresPerMetre * MillimetresPerMetre * MillimetresPerMetre;

    /// <summary>Floats per GetTessTriangles triangle: three vertices, each X/Y/Z.</summary>
    private const int TessTriangleStride = 9;

    /// <summary>Reads a document's signature; a failed read reports an empty signature and a reason rather than throwing.</summary>
    public static ShapeSignatureRead Of(IModelDoc2 doc)
    {
        var unreadable = new List<string>();
        var bodies = SolidBodies(doc, unreadable);
        // No bodies gives Empty; a document that is not a part, or a GetBodies2 result that is not
        // an array, gives Empty with no reason, while a GetBodies2 that throws leaves one.
        return bodies.Count == 0
            ? new ShapeSignatureRead(ShapeSignature.Empty, unreadable)
            : new ShapeSignatureRead(Measure(bodies, VolumeMm3Of(bodies, unreadable), unreadable), unreadable);
    }

    private static ShapeSignature Measure(List<IBody2> bodies, double volumeMm3, ICollection<string> unreadable)
    {
        var vertices = new List<double[]>();
        int planarFaces = 0, curvedFaces = 0;
        foreach (var body in bodies)
            foreach (var face in FacesOf(bodies, body, unreadable))
            {
                // Items that are not IFace2 are skipped and counted as neither planar nor curved.
                if (face is not IFace2 typedFace) continue;
                // Faces are counted even after the vertex cap stops collection, and a face whose
                // surface cannot be read counts as curved.
                if (IsPlanar(typedFace, unreadable)) planarFaces++; else curvedFaces++;
                // Each triangle appends exactly three vertices, so the list stays a multiple of
                // three and ShapeMath.From's triples keep lining up with triangles across faces.
                if (vertices.Count < MaxVertices)
                    AppendTriangleVertices(typedFace, vertices, unreadable);
            }
        return ShapeMath.From(vertices, volumeMm3, bodies.Count, planarFaces, curvedFaces);
    }

    private static object[] FacesOf(List<IBody2> bodies, IBody2 body, ICollection<string> unreadable)
    {
        // A result that is not an object array reads as a body with no faces, without a message.
        try { return body.GetFaces() as object[] ?? Array.Empty<object>(); }
        catch (Exception failure)
        {
            unreadable.Add("IBody2.GetFaces on '" + BodyLabel(bodies, body) + "': " + failure.Message);
            return Array.Empty<object>();
        }
    }

    private static bool IsPlanar(IFace2 face, ICollection<string> unreadable)
    {
        try { return face.GetSurface() is ISurface surface && surface.IsPlane(); }
        catch (Exception failure) { unreadable.Add("ISurface.IsPlane on one face: " + failure.Message); return false; }
    }

    /// <summary>Tessellated triangles stream off the face as <c>GetTessTriangles(true)</c>'s float array rather than one <see cref="IVertex"/> COM object per unique vertex.</summary>
    /// <remarks>
    /// <c>float[]</c>, 9 floats per triangle (3 vertices × X/Y/Z), in metres per the API's model unit.
    /// </remarks>
    private static void AppendTriangleVertices(IFace2 face, List<double[]> sink, ICollection<string> unreadable)
    {
        float[]? triangles;
        try { triangles = face.GetTessTriangles(true) as float[]; }
        catch (Exception failure) { unreadable.Add("IFace2.GetTessTriangles on one face: " + failure.Message); return; }
        if (triangles == null) return;
        // The loop stops before a partial triangle: 20 floats give triangles at 0 and 9, and the
        // last two floats are ignored.
        for (int triangle = 0; triangle + TessTriangleStride - 1 < triangles.Length; triangle += TessTriangleStride)
        {
            // corner steps 0, 3, 6 over the three vertices; each float is widened to double and
            // scaled, so 0.5 m becomes 500 mm.
            for (int corner = 0; corner < TessTriangleStride; corner += 3)
                sink.Add(
                [
                    triangles[triangle + corner] * MillimetresPerMetre,
                    triangles[triangle + corner + 1] * MillimetresPerMetre,
                    triangles[triangle + corner + 2] * MillimetresPerMetre,
                ]);
            // The cap is checked per triangle, so collection stops at the first multiple of three
            // reaching 400,000, which is 400,002 vertices or 133,334 triangles; later faces add
            // none.
            if (sink.Count >= MaxVertices) return;
        }
    }

    private static double VolumeMm3Of(List<IBody2> bodies, ICollection<string> unreadable)
    {
        double total = 0;
        foreach (var body in bodies)
            try
            {
                // A body whose array is too short, or whose call throws, adds nothing to the total
                // and leaves a reason, but still counts as a body in the signature.
                if (body.GetMassProperties(MassPropertyAccuracy) is double[] properties && properties.Length > MassPropertyVolumeIndex)
                    total += properties[MassPropertyVolumeIndex];
                else unreadable.Add("IBody2.GetMassProperties on '" + BodyLabel(bodies, body) + "' returned no volume");
            }
            catch (Exception failure)
            {
                unreadable.Add("IBody2.GetMassProperties on '" + BodyLabel(bodies, body) + "': " + failure.Message);
            }
        // The volume is summed in cubic metres and converted once: 2e-6 m3 × 1e9 gives 2,000 mm3.
        return total * CubicMillimetresPerCubicMetre;
    }

    /// <summary>
    /// One-based position in the body list, so the first body reads as body 1.
    /// </summary>
    private static string BodyLabel(List<IBody2> bodies, IBody2 body) => "body " + (bodies.IndexOf(body) + 1);

    private static List<IBody2> SolidBodies(IModelDoc2 doc, ICollection<string> unreadable)
    {
        var bodies = new List<IBody2>();
        if (doc is not IPartDoc part) return bodies;
        object raw;
        try { raw = part.GetBodies2((int)swBodyType_e.swSolidBody, false); }
        catch (Exception failure) { unreadable.Add("IPartDoc.GetBodies2: " + failure.Message); return bodies; }
        if (raw is not object[] many) return bodies;
        foreach (var item in many)
            if (item is IBody2 typed) bodies.Add(typed);
        return bodies;
    }
}
