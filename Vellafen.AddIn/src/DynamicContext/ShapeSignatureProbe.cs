/*
 * Measures the active part's solid bodies and returns the result as a JSON string. Read turns away
 * non-part documents with an error object. It returns a short hint when the part has no solid
 * body. Otherwise it rounds the ShapeSignature figures and adds a prose note, whose wording
 * depends on whether ShapeMath judges the body a constant-section extrusion.
 */
using System;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Read-only description of whatever solid bodies the active part holds: where the profile sits, what it spans, and how well its
/// bounding box is filled. No transforms, no recorded actions: pure measurement, so calling it has no model side effect.
/// </summary>
internal static class ShapeSignatureProbe
{
    internal static string Read(IModelDoc2 doc, int? documentType, bool isPart)
    {
        if (!isPart)
        {
            // The error passes the tool name get_shape_signature and the expected part type, so
            // the caller learns why nothing was measured.
            return JsonSerializer.Serialize(new { error = ProbeErrors.RequiresDocumentType("get_shape_signature", documentType, swDocumentTypes_e.swDocPART) });
        }

        var shape = ShapeSignatureReader.Of(doc);
        var signature = shape.Signature;

        // Without a solid body the remaining measurements are left out; only the zero count, any
        // unreadable reads and the hint are returned.
        if (signature.SolidBodies == 0)
        {
            return JsonSerializer.Serialize(new
            {
                solidBodies = 0,
                unreadableReads = Reported(shape),
                hint = "This part has no solid body yet, so it has no form to measure. Build the base feature first, then call this again."
            });
        }

        var constantSection = ShapeMath.ReadsAsAConstantSectionExtrusion(signature);

        // Each field has its own rounding: volume to 0.1 mm³, extents to 0.01 mm and fill ratio to
        // four places, so a fill ratio of 0.123456 becomes 0.1235.
        return JsonSerializer.Serialize(new
        {
            solidBodies = signature.SolidBodies,
            volumeMm3 = Math.Round(signature.VolumeMm3, 1),
            extentsMm = signature.ExtentsMm.Select(v => Math.Round(v, 2)).ToArray(),
            fillRatio = Math.Round(signature.FillRatio, 4),
            aspectRatio = Math.Round(signature.AspectRatio, 3),
            sectionBoxAreaProfileMm2 = signature.SectionBoxAreaProfileMm2.Select(v => Math.Round(v, 1)).ToArray(),
            maxSectionConstancy = Math.Round(signature.MaxSectionConstancy, 4),
            extrusionAxis = signature.AxisName,
            readsAsConstantSectionExtrusion = constantSection,
            planarFaces = signature.PlanarFaces,
            curvedFaces = signature.CurvedFaces,
            unreadableReads = Reported(shape),
            shape = signature.Describe(),
            note = constantSection
                ? ConstantSectionNote(signature)
                : VaryingSectionNote(signature)
        });
    }

    /// <summary>
    /// Null when every read succeeded, so the field serializes as null; otherwise only the first
    /// eight unreadable reads are kept.
    /// </summary>
    private static string[]? Reported(ShapeSignatureRead read)
        => read.UnreadableReads.Count == 0 ? null : read.UnreadableReads.Take(8).ToArray();

    /// <summary>
    /// The 0.85 threshold on MinSectionConstancy picks the second sentence: at 0.9 the other axes
    /// barely change, while at 0.6 it names VaryingAxisName and prints the constancy as 0.60.
    /// </summary>
    internal static string ConstantSectionNote(ShapeSignature signature) =>
        $"Prismatic along {signature.AxisName}: every section across it is the same silhouette. " +
        (signature.MinSectionConstancy >= 0.85
            ? "Sections along the other axes barely change either."
            : $"Along {signature.VaryingAxisName} the sections change (constancy {NumberTokens.Text(signature.MinSectionConstancy, "0.00")}), so the body tapers or " +
              "steps in that direction.");

    private static string VaryingSectionNote(ShapeSignature signature) =>
        $"The cross-section varies along {signature.AxisName}. Read sectionBoxAreaProfileMm2 as the silhouette and check it rises and falls where the brief says it should: a fuselage swells amidships, a blade thins toward its tip, a bottle necks in at the top.";
}
