using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.MetadataParts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

public sealed partial class MetadataExtractor
{
    /// <summary>
    /// The facts a drawing needs about its model: identity, extents, component count, units,
    /// configurations, mass properties and the material of each configuration. No equations,
    /// colours or screenshots.
    /// </summary>
    public MetadataModel ExtractDrawingContextMetadata(IModelDoc2 modelDoc)
    {
        int docType = ComInteropHelpers.GetSwDocumentType(modelDoc);
        MetadataModel metadata = NewMetadata(modelDoc, docType);
        MetadataGeometryReader.ExtractBoundingBox(metadata, modelDoc);
        MetadataGeometryReader.CalculateDimensionsAndAspectRatio(metadata);
        MetadataGeometryReader.ExtractComponentCount(metadata, modelDoc, docType);
        Dictionary<string, string> units = MetadataUnitsReader.ExtractUnits(modelDoc);
        if (units.Count > 0)
        {
            metadata.Units = units;
        }
        MetadataConfigurationReader.ExtractConfigurationNames(modelDoc, metadata);
        MetadataMassPropertiesReader.ExtractMassProperties(metadata, modelDoc, docType);
        // Materials are read last: reading them activates each configuration in turn.
        Dictionary<string, MaterialModel> materialsByConfig = ExtractMaterials(modelDoc);
        if (materialsByConfig.Count > 0)
        {
            metadata.MaterialsByConfiguration = materialsByConfig;
        }
        // Reading materials leaves the last configuration active, so the original one is restored.
        if (metadata.ActiveConfiguration is string activeName && activeName.Length > 0)
        {
            ActivateConfiguration(modelDoc, activeName);
        }
        return metadata;
    }

    /// <summary>
    /// <see cref="ExtractDocMetaOnly"/> plus what each configuration suppresses and overrides.
    /// </summary>
    public MetadataModel ExtractDocMetaWithConfigurationDetails(IModelDoc2 modelDoc)
    {
        MetadataModel metadata = ExtractDocMetaOnly(modelDoc);
        MetadataConfigurationReader.ExtractConfigurationDetails(modelDoc, metadata);
        return metadata;
    }

    private static MetadataModel NewMetadata(IModelDoc2 modelDoc, int docType) => new MetadataModel
    {
        DocumentName = modelDoc.GetTitle() ?? "",
        Title = modelDoc.GetTitle() ?? "",
        FilePath = modelDoc.GetPathName() ?? "",
        DocumentType = SolidWorksConnection.GetDocumentTypeName(docType),
        ExtractedAt = DateTimeOffset.Now
    };
}
