using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.MetadataParts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

/// <summary>
/// How many feature-parameter reads the last depth walk spent, out of how many it may spend, and
/// how many features it left without parameters once the budget ran out.
/// </summary>
public sealed record FeatureTreeDetailBudget(int Limit, int Spent, int Clipped)
{
    /// <summary>Before any walk: nothing spent, nothing clipped.</summary>
    public static readonly FeatureTreeDetailBudget Untouched = new(0, 0, 0);

    /// <summary>
    /// A sentence for the reader when parameters were left out; null when nothing was clipped.
    /// </summary>
    public string? Caveat => Clipped > 0
        ? $"Parameters were read for the first {Spent} features only; {Clipped} further feature(s) are listed without their parameters."
        : null;
}

public sealed partial class FeatureTreeExtractor
{
    /// <summary>
    /// Parameter reads one depth walk may spend; a larger model lists the remaining features by
    /// name and type only.
    /// </summary>
    internal const int DetailReadLimit = 400;

    /// <summary>
    /// Label of the row that stands for a subtree's unnamed features at <see cref="FeatureTreeDetail.Identity"/>
    /// and <see cref="FeatureTreeDetail.OwnParameters"/>.
    /// </summary>
    internal const string UnnamedFeaturesLabel = "(unnamed features)";

    private int _detailReadsSpent;
    private int _detailReadsClipped;

    /// <summary>
    /// Whether the last <see cref="ExtractToDepth"/> stopped at its depth limit above a feature
    /// that has sub-features, so the returned tree is not the whole tree.
    /// </summary>
    public bool LastWalkTruncatedAtMaxDepth { get; private set; }

    /// <summary>The parameter-read budget of the last <see cref="ExtractToDepth"/>.</summary>
    public FeatureTreeDetailBudget LastDetailBudget { get; private set; } = FeatureTreeDetailBudget.Untouched;

    /// <summary>
    /// Walks the feature list down to <paramref name="maxDepth"/> levels (1: top-level features
    /// only; -1: every level). Each feature row carries its name, type, id, suppression state and
    /// persistent id; <paramref name="detail"/> decides whether unnamed features are folded into
    /// one row per subtree and whether each feature's own parameters are read (and, at
    /// <see cref="FeatureTreeDetail.Full"/>, the features they point at).
    /// </summary>
    public List<FeatureTreeNode> ExtractToDepth(IModelDoc2 modelDoc, int maxDepth, FeatureTreeDetail detail = FeatureTreeDetail.OwnParameters)
    {
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));

        _nodeCounter = 0;
        _detailReadsSpent = 0;
        _detailReadsClipped = 0;
        LastWalkTruncatedAtMaxDepth = false;

        var references = detail.ResolvesWhatAFeaturePointsAt()
            ? FeatureReferences.ResolvedIn(modelDoc)
            : FeatureReferences.Unresolved;

        object? first = null;
        try { first = modelDoc.FirstFeature(); } catch (Exception ex) { StaticLogger.LogDebug(ex, "FirstFeature failed"); }

        var nodes = WalkFeatures(first as IFeature, modelDoc, maxDepth, 1, "", detail, references, topLevel: true);
        LastDetailBudget = new FeatureTreeDetailBudget(DetailReadLimit, _detailReadsSpent, _detailReadsClipped);
        return nodes;
    }

    /// <summary>
    /// The cheap document facts of the index outline: title, active configuration, component
    /// count (assemblies) and mass.
    /// </summary>
    public DocumentIndexFacts ExtractIndexFacts(IModelDoc2 modelDoc)
    {
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));

        int docType = ComInteropHelpers.GetSwDocumentType(modelDoc);
        string? title = null;
        try { title = modelDoc.GetTitle(); } catch (Exception ex) { StaticLogger.LogDebug(ex, "GetTitle failed"); }
        return new DocumentIndexFacts(
            title,
            MetadataConfigurationReader.ReadActiveConfigurationName(modelDoc),
            ExtractComponentCount(modelDoc),
            MetadataMassPropertiesReader.ReadMass(modelDoc, docType));
    }

    /// <summary>
    /// The number of component instances of an assembly; null for other documents or when the
    /// count cannot be read.
    /// </summary>
    public int? ExtractComponentCount(IModelDoc2 modelDoc)
    {
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));

        var metadata = new MetadataModel();
        MetadataGeometryReader.ExtractComponentCount(metadata, modelDoc, ComInteropHelpers.GetSwDocumentType(modelDoc));
        return metadata.ComponentCount;
    }

    /// <summary>
    /// <see cref="ExtractDocMetaOnly"/> plus, for each configuration, the features it suppresses
    /// and the dimensions it overrides.
    /// </summary>
    public MetadataModel ExtractDocMetaWithConfigurationDetails(IModelDoc2 modelDoc)
    {
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));

        return _metadataExtractor.ExtractDocMetaWithConfigurationDetails(modelDoc);
    }

    private List<FeatureTreeNode> WalkFeatures(IFeature? first, IModelDoc2 modelDoc, int maxDepth, int depth, string parentPath,
        FeatureTreeDetail detail, FeatureReferences references, bool topLevel)
    {
        var nodes = new List<FeatureTreeNode>();
        FeatureTreeNode? unnamed = null;
        var feature = first;
        while (feature != null)
        {
            var node = BuildFeatureRow(feature, modelDoc, maxDepth, depth, parentPath, detail, references);
            if (detail != FeatureTreeDetail.Full && string.IsNullOrWhiteSpace(node.Name))
            {
                unnamed ??= new FeatureTreeNode
                {
                    Id = $"node_{_nodeCounter++}",
                    Name = UnnamedFeaturesLabel,
                    NodeType = "Folder",
                    TypeName = "UnnamedFeatures",
                    Path = string.IsNullOrEmpty(parentPath) ? UnnamedFeaturesLabel : parentPath + "/" + UnnamedFeaturesLabel,
                    Properties = { ["isSynthetic"] = true, ["count"] = 0 }
                };
                unnamed.Properties["count"] = (int)unnamed.Properties["count"]! + 1;
                unnamed.Children.AddRange(node.Children);
            }
            else
            {
                nodes.Add(node);
            }

            object? next = null;
            try { next = topLevel ? feature.GetNextFeature() : feature.GetNextSubFeature(); }
            catch (Exception ex) { StaticLogger.LogDebug(ex, "Next feature read failed after {FeatureName}", node.Name); }
            feature = next as IFeature;
        }

        if (unnamed != null)
        {
            nodes.Add(unnamed);
        }
        return nodes;
    }

    private FeatureTreeNode BuildFeatureRow(IFeature feature, IModelDoc2 modelDoc, int maxDepth, int depth, string parentPath,
        FeatureTreeDetail detail, FeatureReferences references)
    {
        var node = new FeatureTreeNode
        {
            Id = $"node_{_nodeCounter++}",
            Name = ComInteropHelpers.SafeFeatureName(feature) ?? "",
            NodeType = "Feature"
        };
        node.Path = string.IsNullOrWhiteSpace(parentPath) ? node.Name : parentPath + "/" + node.Name;
        try { node.TypeName = feature.GetTypeName2(); } catch (Exception ex) { node.MarkUnreadable(ParameterReadFault.ScopeOf(nameof(IFeature), nameof(IFeature.GetTypeName2)), ex); }

        var isSuppressed = TryIsFeatureSuppressed(feature);
        if (isSuppressed.HasValue)
            node.Properties["isSuppressed"] = isSuppressed.Value;
        var featureId = ComInteropHelpers.SafeInvokeInt(feature, "GetID");
        if (featureId.HasValue)
            node.Properties["featureId"] = featureId.Value;

        node.PersistentReferenceId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, feature);
        node.StableId = ComputeStableId(node, feature);

        if (detail.ReadsOwnParameters())
        {
            ReadOwnParameters(feature, node, references);
        }

        object? firstSub = null;
        try { firstSub = feature.GetFirstSubFeature(); } catch (Exception ex) { StaticLogger.LogDebug(ex, "GetFirstSubFeature failed on {FeatureName}", node.Name); }
        if (firstSub is IFeature sub)
        {
            if (maxDepth < 0 || depth < maxDepth)
            {
                node.Children = WalkFeatures(sub, modelDoc, maxDepth, depth + 1, node.Path, detail, references, topLevel: false);
            }
            else
            {
                LastWalkTruncatedAtMaxDepth = true;
            }
        }

        return node;
    }

    /// <summary>
    /// Reads the feature's own parameters through its family's reader while the walk's budget
    /// lasts; a feature of a family without a reader spends nothing.
    /// </summary>
    private void ReadOwnParameters(IFeature feature, FeatureTreeNode node, FeatureReferences references)
    {
        var reader = FeatureFamilyReaderRegistry.Resolve(FeatureParameterExtractor.ClassifyFeatureFamily(node.TypeName));
        if (reader == null)
            return;

        if (_detailReadsSpent >= DetailReadLimit)
        {
            _detailReadsClipped++;
            node.Properties["parametersOmitted"] = true;
            return;
        }

        _detailReadsSpent++;
        ComReadGuard.Run(node, ParameterReadFault.ScopeOf(nameof(FeatureTreeExtractor), nameof(ReadOwnParameters)),
            () => reader.Read(feature, node, references));
    }
}
