/*
 * Serves as the base for family readers that work on a raw, late-bound definition object and write
 * loose node properties. Read fetches the definition under one ComReadGuard scope. Only when a
 * definition is returned does it stamp featureFamily and run the subclass's ReadDefinition under a
 * second guard keyed by the family marker. Helper methods let subclasses record seed features and
 * parent features as ReferenceEntity lists inside references.Resolve, where the model is
 * available. Seeds must be written before parents, because the parent list drops names already
 * listed as seeds.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using ReferenceEntity = Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters.ReferenceEntity;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>Reads a feature's <c>GetDefinition()</c> definition under the faulted-feature guard,
/// marks the node with its family, and emits referenced seed/feature lists.</summary>
internal abstract class FeatureDefinitionFamilyReader : IFeatureFamilyReader
{
    private const string SeedFeaturesMember = "PatternFeatureArray";

    protected abstract string FamilyMarker { get; }

    public void Read(SolidWorks.Interop.sldworks.IFeature feature, FeatureTreeNode node, FeatureReferences references)
    {
        ReadGuardedDefinition(
            node,
            () => ComReleaseScope.Own<object>(feature.GetDefinition()),
            defObj => ReadDefinition(defObj, feature, node, references));
    }

    /// <summary>
    /// A fault while getting the definition is scoped as family plus GetDefinition. A fault inside
    /// readDefinition is scoped by the family marker alone, so the two cases can be told apart on
    /// the node.
    /// </summary>
    internal void ReadGuardedDefinition(FeatureTreeNode node, Func<object> getDefinition, Action<object> readDefinition)
    {
        var scope = ParameterReadFault.ScopeOf(FamilyMarker, nameof(IFeature.GetDefinition));
        var defObj = ComReadGuard.Read(node, scope, getDefinition);
        if (defObj is null)
        {
            // A faulted feature carries no definition; do not stamp the family marker on it, since nothing was read.
            return;
        }

        node.Properties["featureFamily"] = FamilyMarker;
        ComReadGuard.Run(node, FamilyMarker, () => readDefinition(defObj));
    }

    protected abstract void ReadDefinition(object defObj, SolidWorks.Interop.sldworks.IFeature feature, FeatureTreeNode node, FeatureReferences references);

    protected static void EmitSeedFeatures(object defObj, SolidWorks.Interop.sldworks.IFeature feature, FeatureTreeNode node, FeatureReferences references, string seedsKey, string referencedKey)
    {
        // Order matters here: EmitReferencedFeatures reads the seed list that EmitReferences has
        // just stored under seedsKey.
        references.Resolve(model =>
        {
            EmitReferences(defObj, SeedFeaturesMember, node, model, seedsKey);
            EmitReferencedFeatures(feature, node, seedsKey, referencedKey);
        });
    }

    protected static void EmitReferences(object defObj, string memberName, FeatureTreeNode node, IModelDoc2 model, string propertyKey)
    {
        var value = ComInteropHelpers.SafeInvokeObject(defObj, memberName);
        if (value == null)
        {
            return;
        }

        // A single non-array result is wrapped as a one-item array, so both shapes go through the
        // same loop. Null items are skipped.
        var items = value as object[] ?? [value];
        var references = new List<ReferenceEntity>(items.Length);
        foreach (var item in items)
        {
            if (item == null)
            {
                continue;
            }

            references.Add(new ReferenceEntity
            {
                Name = ComInteropHelpers.TryGetEntityName(model, item) ?? (item is IFeature itemFeature ? ComInteropHelpers.SafeFeatureName(itemFeature) : null),
                EntityType = ReferenceEntityTypeName(node, item),
                PersistentReferenceId = ComInteropHelpers.TryGetPersistentReferenceId(model, item)
            });
        }

        // An empty result writes no key, so a missing key means nothing was referenced.
        if (references.Count > 0)
        {
            node.Properties[propertyKey] = references;
        }
    }

    private static void EmitReferencedFeatures(SolidWorks.Interop.sldworks.IFeature feature, FeatureTreeNode node, string seedsKey, string propertyKey)
    {
        // If no seed list was stored, or it has another type, the set is empty and every named
        // parent is kept.
        var seedNames = node.Properties.TryGetValue(seedsKey, out var seedsValue) && seedsValue is List<ReferenceEntity> seeds
            ? seeds.Select(seed => seed.Name).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

        // A GetParents fault is recorded under an IFeature scope rather than the family marker. A
        // null result, or one that is not an array, emits nothing.
        var parents = ComReadGuard.Read(
            node,
            ParameterReadFault.ScopeOf("IFeature", nameof(IFeature.GetParents)),
            () => ComReleaseScope.Own<object>(feature.GetParents()) as object[]);
        if (parents == null)
        {
            return;
        }

        var list = new List<ReferenceEntity>();
        foreach (var parent in parents.OfType<IFeature>())
        {
            var name = ComInteropHelpers.SafeFeatureName(parent);
            // Drops parents with empty names, seeds, and repeats. For example, parents Sketch1,
            // Boss1 and Sketch1 with seed Boss1 give a list holding only Sketch1.
            if (!string.IsNullOrEmpty(name) && !seedNames.Contains(name) && !list.Any(entity => entity.Name == name))
            {
                list.Add(new ReferenceEntity { Name = name, EntityType = FeatureTypeName(node, parent) });
            }
        }

        if (list.Count > 0)
        {
            node.Properties[propertyKey] = list;
        }
    }

    /// <summary>
    /// IFeature is tested first, so a feature item gets its SolidWorks type name rather than a
    /// generic label.
    /// </summary>
    private static string ReferenceEntityTypeName(FeatureTreeNode node, object item) => item switch
    {
        IFeature feature => FeatureTypeName(node, feature),
        ISketch => "Sketch",
        IFace2 => "Face",
        IEdge => "Edge",
        IVertex => "Vertex",
        _ => "Unknown"
    };

    /// <summary>
    /// A null type name becomes "Feature". A throw marks the node and returns "&lt;unreadable&gt;",
    /// so one bad feature does not abort the surrounding list.
    /// </summary>
    private static string FeatureTypeName(FeatureTreeNode node, IFeature feature)
    {
        try
        {
            return feature.GetTypeName2() ?? "Feature";
        }
        catch (Exception exception)
        {
            node.MarkUnreadable(ParameterReadFault.ScopeOf(nameof(IFeature), nameof(IFeature.GetTypeName2)), exception);
            return "<unreadable>";
        }
    }
}
