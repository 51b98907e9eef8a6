using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>
/// Decides which DXF/DWG write path a part export takes, and owns the loud
/// refusal when the request cannot be honoured.
///
/// Pulled out of the executor so the decision is a pure function of what a
/// fixture reports, and so the refusal is built in exactly one place rather
/// than copy-pasted at every early return.
/// </summary>
public static class SaveExportDxfRoute
{
    /// <summary>
    /// The <c>dxfSource</c> value that opts a NON-sheet-metal part into the
    /// planar-face projection. There is deliberately no synonym: this is a
    /// loosening the caller must ask for by name, not a bare boolean they can
    /// set without reading the consequence.
    /// </summary>
    public const string LargestPlanarFaceKeyword = "largestPlanarFace";

    /// <summary>
    /// Resolves the route from a live document.
    ///
    /// The planar-face distinction is deliberately NOT asked here: only the
    /// write knows which planar face is "largest", and the route must be chosen
    /// before that write runs — so the refusal is clean instead of leaving a
    /// projection sitting on disk.
    /// </summary>
    public static DxfWriteRoute Resolve(IModelDoc2 doc, SaveExportSpec spec)
        => Decide(spec.Format, GeometryStateCapture.IsPartContext(doc), () => SheetMetalFeatureScan.HasBaseFeature(doc), spec.DxfSource);

    /// <summary>Full decision over already-observed facts (fixture-pinnable).</summary>
    public static DxfWriteRoute Resolve(SaveExportFormat format, bool isPartContext, bool hasSheetMetalFeature, DxfSource requested)
        => Decide(format, isPartContext, () => hasSheetMetalFeature, requested);

    /// <summary>
    /// The sheet-metal check is passed as a function so the live feature scan runs only for a part
    /// exported to a flat-pattern format without the planar-face opt-in.
    /// </summary>
    private static DxfWriteRoute Decide(SaveExportFormat format, bool isPartContext, Func<bool> hasSheetMetalFeature, DxfSource requested)
    {
        // Non-DXF/DWG formats and drawings take the ordinary SaveAs path. Assemblies are refused
        // elsewhere by the precondition checks.
        if (!SaveExportInputNormalizer.IsFlatPatternFormat(format) || !isPartContext)
            return DxfWriteRoute.HandledBySaveAs;

        // An explicit planar-face request wins even when a sheet-metal feature exists, so that
        // feature is never scanned in this case.
        if (requested == DxfSource.LargestPlanarFace)
            return DxfWriteRoute.LargestPlanarFaceProjection;

        // NoSheetMetalFeature is the refusal route. The caller must stop here and write no file.
        return hasSheetMetalFeature.Invoke()
            ? DxfWriteRoute.SheetMetalFlatPattern
            : DxfWriteRoute.NoSheetMetalFeature;
    }

    /// <summary>
    /// The caller-facing statement of the refusal: what SolidWorks cannot give,
    /// why the planar-face projection is not a fallback, and that the building
    /// that would make it possible is out of this engine's reach.
    /// </summary>
    public static string RefusalMessage(SaveExportFormat format)
        => "save_or_export cannot write a flat pattern: this Part has NO sheet-metal feature, so SolidWorks " +
           "has no developed blank to unfold, and " + SaveExportInputNormalizer.DescribeFormat(format) +
           " would be the flat projection of a single planar face instead. VELLAFEN cannot add a base flange — " +
           "sheet-metal CREATION (base/edge/miter flange, bend, hem, jog, unfold) is not built here.";

    /// <summary>
    /// The resolution half of the refusal. Offers the one honest second attempt —
    /// a flat plate, asked for by name — and says plainly what that attempt
    /// produces, so it is never a silent wrong answer.
    /// </summary>
    public static string RefusalResolution(SaveExportFormat format)
        => "If the part is a FLAT PLATE and the outline of its largest planar face is what is wanted, re-issue with " +
           "dxfSource=\"" + LargestPlanarFaceKeyword + "\" and tell the user the file is that face's outline, NOT a " +
           "flat pattern. If the part is folded or bent, do NOT do that — the projection is one wall, not the " +
           "developed blank, and it is the wrong part at the laser house: ask the user to make it sheet metal in " +
           "SolidWorks (Insert > Sheet Metal > Base Flange/Tab) and re-export, or export a Drawing of the part to " +
           SaveExportInputNormalizer.DescribeFormat(format) + " instead.";
}
