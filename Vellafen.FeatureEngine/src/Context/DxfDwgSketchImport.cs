using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Geometric DXF / DWG exchange: the file's lines/arcs/polylines are converted straight into a
/// 2D sketch in a new part. Use it when the client asks to open a DXF/DWG as a sketch.
///
/// SolidWorks resolves the format with <see cref="ISldWorks.GetImportFileData"/> for the file's
/// extension; the returned options object is handed to <see cref="ISldWorks.LoadFile4"/> as its
/// <c>FileDetails</c> argument. The options chosen:
/// ImportMethod = 2 (sketch entities), LengthUnit = the file's declared unit (so a metre-declared
/// file keeps its scale), AddSketchConstraints = true, ImportDimensions = false,
/// merge-coincident-points on at 0.01 mm.
///
/// <para>
/// Extent is measured from the <b>converted sketch's own segment geometry</b> (see
/// <see cref="SketchExtentReader"/>). The import fails when the options are not accepted, when
/// no document is loaded, or when the loaded part holds no sketch.
/// </para>
/// </summary>
public static class DxfDwgSketchImport
{
    /// <summary>
    /// Not referenced by any member shown here; the option setters below pass their own empty sheet
    /// name.
    /// </summary>
    private const string ImportedSheetKey = "";

    /// <summary>
    /// 0.01 mm expressed in SolidWorks' internal metre units — the merge-coincident-points
    /// tolerance.
    /// </summary>
    private const double MergePointsToleranceMeters = 0.00001;

    /// <summary>Import method value that converts the file into sketch entities.</summary>
    private const int SketchEntitiesImportMethod = 2;

    /// <summary>
    /// Returns a failure outcome rather than throwing for every bad input except a null
    /// application; Doc is set only once LoadFile4 has produced a document.
    /// </summary>
    public static DxfDwgImportOutcome Import(ISldWorks swApp, string path, swLengthUnit_e fileUnit)
    {
        ArgumentNullException.ThrowIfNull(swApp);

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Failed($"'{path}' does not exist on this machine.");

        // Guards against other CAD formats that the file-handling table routes elsewhere, before
        // SolidWorks is asked for options.
        if (CadFileHandling.For(path) != CadFileLoad.ImportToPartSketch)
            return Failed($"'{Path.GetExtension(path)}' is not a DXF or DWG file.");

        var dxfOpts = swApp.GetImportFileData(path) as IImportDxfDwgData;
        if (dxfOpts is null)
            return Failed($"SolidWorks returned no DXF/DWG import options for '{Path.GetFileName(path)}' — the file is not a DXF/DWG this SolidWorks build can read.");

        // Each option is written through the empty-string sheet argument, the same one that is
        // read back below.
        dxfOpts.ImportMethod[""] = SketchEntitiesImportMethod;
        // The file's announced unit, not SolidWorks' document unit.
        dxfOpts.LengthUnit[""] = (int)fileUnit;
        dxfOpts.AddSketchConstraints[""] = true;
        dxfOpts.ImportDimensions[""] = false;
        // The tolerance is in metres, so 0.00001 m is 0.01 mm.
        dxfOpts.SetMergePoints("", true, MergePointsToleranceMeters);

        // Read the options back: importing on defaults SolidWorks did not accept would produce a
        // drawing, or geometry at the wrong scale.
        int actualMethod = dxfOpts.ImportMethod[""];
        // Only method and unit are verified; constraint, dimension and merge settings are not read
        // back.
        int actualUnit = dxfOpts.LengthUnit[""];
        if (actualMethod != SketchEntitiesImportMethod
            || actualUnit != (int)fileUnit)
        {
            return Failed(
                $"SolidWorks did not accept the import options for '{Path.GetFileName(path)}' " +
                $"(method {actualMethod}, unit {actualUnit}). Importing on those defaults would have " +
                "produced a drawing, or geometry at the wrong scale, and reported success.");
        }

        // FileDetails is opaque (System.Object) — hand it the options interface itself.
        var fileDetails = dxfOpts as object;

        int errors = 0;
        // errors is passed by ref and carries LoadFile4's error code into the outcome, even on
        // success.
        var doc = swApp.LoadFile4(path, string.Empty, fileDetails, ref errors);
        if (doc is null)
            return new DxfDwgImportOutcome(
                Document: null, SketchNames: [], SketchExtentMeasurement.None, Errors: errors,
                Failure: $"SolidWorks could not import '{Path.GetFileName(path)}' (LoadFile4 errors={errors}). " +
                         "The file is malformed, or uses a DXF/DWG revision this SolidWorks build rejects.");

        // The converted sketch(es).
        var sketchNames = SketchTreeHelper.CollectSketchNames(doc);
        // The document is still returned with the failure, so the caller holds the loaded part it
        // may need to close.
        if (sketchNames.Count == 0)
        {
            return new DxfDwgImportOutcome(
                Document: doc, sketchNames, SketchExtentMeasurement.None, Errors: errors,
                Failure: $"'{Path.GetFileName(path)}' imported into a part but produced no sketch — the file carries no model-space geometry SolidWorks could convert.");
        }

        // Measure from the converted sketch's own segments (the last sketch collected).
        var extent = MeasureExtent(doc, sketchNames[^1]);

        // Failure is null only on this path; extent may still be None or Partial here.
        return new DxfDwgImportOutcome(Document: doc, sketchNames, extent, Errors: errors, Failure: null);
    }

    /// <summary>
    /// Measures the extent of the named sketch on the doc. Walks <c>FirstFeature()</c> for a
    /// <see cref="ISketch"/> whose feature name matches; <see cref="SketchExtentReader.Read"/>
    /// inspects and bounds its segment geometry.
    /// </summary>
    private static SketchExtentMeasurement MeasureExtent(IModelDoc2 doc, string sketchName)
    {
        // Walks the whole feature tree from the first feature; the first name match that is a
        // sketch wins.
        IFeature? feature = (IFeature?)doc.FirstFeature();
        while (feature is not null)
        {
            string name = feature.Name ?? "";
            // Status prefixes are stripped and case is ignored so the tree name matches the
            // collected sketch name.
            if (string.Equals(SketchTreeHelper.StripSwStatusPrefix(name), sketchName, StringComparison.OrdinalIgnoreCase))
            {
                if (feature.GetSpecificFeature2() is ISketch sketch)
                {
                    return SketchExtentReader.Read(sketch);
                }
            }
            feature = (IFeature?)feature.GetNextFeature();
        }
        // Reached when no feature with that name yields an ISketch.
        return SketchExtentMeasurement.None;
    }

    private static DxfDwgImportOutcome Failed(string failure)
        => new(Document: null, SketchNames: [], SketchExtentMeasurement.None, Errors: 0, Failure: failure);
}
