/*
 * Fills the model's bounding box, its extents and aspect ratios, and the component count for
 * assemblies. CalculateDimensionsAndAspectRatio reads metadata.BoundingBox back through
 * ModelBoundingBox.TryReadCorners, so ExtractBoundingBox has to run first. Any failure leaves the
 * affected fields unchanged.
 */
using System;
using System.Collections.Generic;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.MetadataParts;

/// <summary>
///     Bounding box, derived dimensions / aspect ratio, and assembly component count.
/// </summary>
internal static class MetadataGeometryReader
{
    public static void ExtractBoundingBox(MetadataModel metadata, IModelDoc2 modelDoc)
    {
        try
        {
            var corners = ModelBoundingBox.TryReadMetres(modelDoc);
            // Fewer than six values leaves BoundingBox as it was, so the later dimension step also
            // finds nothing.
            if (corners is null || corners.Length < 6)
                return;

            var bboxDict = new Dictionary<string, double>(6);
            // Each value is stored under the key at the same index in ModelBoundingBox.CornerKeys,
            // so that key order defines the dictionary.
            for (var i = 0; i < 6; i++)
                bboxDict[ModelBoundingBox.CornerKeys[i]] = corners[i];

            metadata.BoundingBox = bboxDict;
        }
        catch
        {
        }
    }

    public static void CalculateDimensionsAndAspectRatio(MetadataModel metadata)
    {
        var corners = ModelBoundingBox.TryReadCorners(metadata.BoundingBox);
        if (corners is null)
            return;

        try
        {
            // Each extent pairs index i with index i + 3. Abs makes it independent of which corner
            // is larger. For example, corners (0, 0, 0, 0.1, 0.05, 0.02) give extents 0.1, 0.05
            // and 0.02.
            var dimX = Math.Abs(corners[3] - corners[0]);
            var dimY = Math.Abs(corners[4] - corners[1]);
            var dimZ = Math.Abs(corners[5] - corners[2]);

            metadata.Dimensions = [dimX, dimY, dimZ];

            // A zero Y or Z extent still sets Dimensions but skips AspectRatio to avoid dividing
            // by zero. With the example above, the ratios are 2, 5 and 2.5.
            if (dimY > 0 && dimZ > 0)
            {
                var aspectXY = dimX / dimY;
                var aspectXZ = dimX / dimZ;
                var aspectYZ = dimY / dimZ;

                metadata.AspectRatio = [aspectXY, aspectXZ, aspectYZ];
            }
        }
        catch
        {
        }
    }

    public static void ExtractComponentCount(MetadataModel metadata, IModelDoc2 modelDoc, int docType)
    {
        // swDocASSEMBLY
        if (docType != 2)
            return;

        try
        {
            if (modelDoc is IAssemblyDoc assemblyDoc)
            {
                // With false, GetComponents returns components at all levels, not only top-level
                // ones. A null result leaves ComponentCount unchanged.
                var components = ComReleaseScope.Own(assemblyDoc.GetComponents(false)) as object[];
                if (components is not null)
                    metadata.ComponentCount = components.Length;
            }
        }
        catch
        {
        }
    }
}
