using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The document reads of the SolidWorks-thread switch (assembly structure, work planes, dimension values)
/// and the small helpers the other pieces of this class share.
/// </summary>
public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
{
    private const int DefaultAssemblyComponentBudget = 200;
    private const int DefaultAssemblyTreeDepth = 3;
    private const int DefaultFeatureTreeDepth = 8;

    /// <summary>The tools the SolidWorks-thread switch answers itself; any letter case.</summary>
    private static readonly HashSet<string> SwitchedProbeTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "get_active_document", "list_features", "list_features_ui_order", "get_feature_tree_single_pass",
        "get_assembly_top_summary", "get_assembly_components", "get_assembly_bottom_up_index",
        "inspect_assembly_component", "get_assembly_third_levels", "get_assembly_component_second_levels",
        "list_custom_properties", "list_materials", "get_mass_properties", "list_work_planes",
        "list_dimension_values", "list_equations",
    };

    /// <summary>The active document, or null when none is open or it cannot be read.</summary>
    private IModelDoc2? ActiveModelDoc()
    {
        try
        {
            return _swApp.ActiveDoc as IModelDoc2;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Probe] the active document could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The seam between handlers that answer JSON text and handlers that answer objects: text is parsed,
    /// so the envelope carries it as JSON rather than as one quoted string. Text that is not JSON, and
    /// every object, pass unchanged.
    /// </summary>
    private static object AddSeam(object raw)
    {
        if (raw is not string text) return raw;
        try
        {
            using var parsed = JsonDocument.Parse(text);
            return parsed.RootElement.Clone();
        }
        catch (JsonException)
        {
            return text;
        }
    }

    /// <summary>The document's folder on disk, read without touching the document; null while it is unsaved.</summary>
    private static string? GetDocumentDirectoryReadOnly(IModelDoc2 doc) => ModelDocumentDirOrNull(doc);

    /// <summary>The feature tree, walked to the listing depth and flattened in tree order.</summary>
    private List<FeatureTreeNode> ExtractFeatureTree(IModelDoc2 doc) =>
        FeatureTreeFlattener.Flatten(_extractor.ExtractToDepth(doc, FeatureListExtractionDepth));

    private static bool TryGetDirectionVector(string word, out double[] vector) =>
        GeometryEdgeLocator.TryDirectionVector(word, out vector);

    private static bool TryParseSingleDirection(string word, out double[] vector) =>
        GeometryEdgeLocator.TryDirectionVector(word, out vector);

    /// <summary>The merged properties and the order their names were first seen in.</summary>
    private struct PropertyMerge
    {
        public Dictionary<string, string> merged;
        public List<string> order;
    }

    /// <summary>Adds one property set to the merge; a later set's value wins, the first sighting keeps the position.</summary>
    private static void CollectProps(List<Dictionary<string, object?>> rows, Dictionary<string, string> merged, List<string> order)
    {
        var merge = new PropertyMerge { merged = merged, order = order };
        MergeProperties(rows, ref merge);
    }

    // ------------------------------------------------------------------ feature tree

    private string HandleListFeaturesUiOrder(IModelDoc2 doc, IReadOnlyDictionary<string, object?>? input) =>
        HandleListFeatures(doc, input ?? new Dictionary<string, object?>());

    /// <summary>The whole feature tree in one walk, nested as the tree shows it, to <c>maxDepth</c> levels.</summary>
    private object HandleGetFeatureTreeSinglePass(IModelDoc2 doc, IReadOnlyDictionary<string, object?>? input)
    {
        var depth = GetPositiveInt(input, "maxDepth", DefaultFeatureTreeDepth);
        var roots = _extractor.ExtractToDepth(doc, depth);
        var count = 0;
        object Node(FeatureTreeNode node)
        {
            count++;
            var row = new Dictionary<string, object?>
            {
                ["name"] = node.Name,
                ["type"] = node.TypeName ?? node.NodeType ?? "",
                ["pid"] = node.PersistentReferenceId ?? "",
            };
            if (node.Properties.TryGetValue("isSuppressed", out var suppressed) && suppressed is bool s) row["suppressed"] = s;
            if (node.Children is { Count: > 0 }) row["children"] = node.Children.Select(Node).ToList();
            return row;
        }
        var tree = roots.Select(Node).ToList();
        return new { maxDepth = depth, nodeCount = count, features = tree };
    }

    // ------------------------------------------------------------------ assembly structure

    /// <summary>
    /// The component tree from the top level down to <c>maxDepth</c>, within a node budget, with the
    /// per-document quantities of every instance in the assembly.
    /// </summary>
    private object HandleGetAssemblyComponents(IModelDoc2 doc, IReadOnlyDictionary<string, object?>? input)
    {
        var asm = (IAssemblyDoc)doc;
        var maxDepth = GetPositiveInt(input, "maxDepth", DefaultAssemblyTreeDepth);
        var budget = GetPositiveInt(input, "maxComponents", DefaultAssemblyComponentBudget);
        var includePlacement = GetBool(input, "includePlacement", false);

        var tree = new List<Dictionary<string, object?>>();
        var truncated = false;
        foreach (var root in Components(asm, topLevelOnly: true))
        {
            if (budget <= 0) { truncated = true; break; }
            tree.Add(BuildComponentTreeNode(doc, root, ref budget, maxDepth, 1, includePlacement));
        }

        var all = Components(asm, topLevelOnly: false);
        return new
        {
            components = tree,
            topLevelCount = tree.Count,
            totalComponentCount = all.Count,
            truncated,
            quantities = BuildComponentQuantityRollup(all.Select(FlatComponentRow).ToList()),
        };
    }

    /// <summary>
    /// Bottom-up: every referenced document once, parts before sub-assemblies, with its instance count
    /// and the components that hold its instances (the assembly root when held at the top level).
    /// </summary>
    private object HandleGetAssemblyBottomUpIndex(IModelDoc2 doc, IReadOnlyDictionary<string, object?>? input)
    {
        var asm = (IAssemblyDoc)doc;
        var rows = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        var withoutDocument = 0;
        foreach (var comp in Components(asm, topLevelOnly: false))
        {
            var path = SafeReferencedPath(comp);
            if (string.IsNullOrWhiteSpace(path)) { withoutDocument++; continue; }
            var key = LiveDocumentResolver.NormalizeDocumentPath(path);
            if (!rows.TryGetValue(key, out var row))
            {
                row = new Dictionary<string, object?>
                {
                    ["document"] = Path.GetFileName(path),
                    ["documentPath"] = path,
                    ["documentType"] = DescribeReferencedType(path),
                    ["instanceCount"] = 0,
                    ["instances"] = new List<string>(),
                    ["usedBy"] = new List<string>(),
                };
                rows[key] = row;
            }
            row["instanceCount"] = (int)row["instanceCount"]! + 1;
            ((List<string>)row["instances"]!).Add(SafeComponentName(comp));
            string parent;
            try { parent = (comp.GetParent() as IComponent2)?.Name2 ?? doc.GetTitle() ?? ""; }
            catch { parent = doc.GetTitle() ?? ""; }
            var usedBy = (List<string>)row["usedBy"]!;
            if (!usedBy.Contains(parent)) usedBy.Add(parent);
        }

        var ordered = rows.Values
            .OrderBy(r => string.Equals((string)r["documentType"]!, AssemblyDocumentType, StringComparison.Ordinal) ? 1 : 0)
            .ThenBy(r => (string)r["document"]!, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new { documents = ordered, distinctDocumentCount = ordered.Count, withoutDocument };
    }

    private string HandleInspectAssemblyComponent(IModelDoc2 doc, IReadOnlyDictionary<string, object?>? input) =>
        HandleGetComponentDetails(doc, input ?? new Dictionary<string, object?>());

    /// <summary>The direct children of the top-level components (or of the one named by <c>componentName</c>).</summary>
    private object HandleGetAssemblyComponentSecondLevels(IModelDoc2 doc, IReadOnlyDictionary<string, object?>? input) =>
        LevelBelow(doc, input, levels: 1);

    /// <summary>The grandchildren of the top-level components (or of the one named by <c>componentName</c>).</summary>
    private object HandleGetAssemblyThirdLevels(IModelDoc2 doc, IReadOnlyDictionary<string, object?>? input) =>
        LevelBelow(doc, input, levels: 2);

    private object LevelBelow(IModelDoc2 doc, IReadOnlyDictionary<string, object?>? input, int levels)
    {
        var asm = (IAssemblyDoc)doc;
        var under = FirstNonBlank(input, "componentName", "name");
        var current = Components(asm, topLevelOnly: true)
            .Where(c => under is null || Vellafen.FeatureEngine.Context.AssemblyComponentResolver.MatchesInstanceName(SafeComponentName(c), under))
            .Select(c => (Parent: SafeComponentName(c), Component: c))
            .ToList();
        if (under is not null && current.Count == 0)
            return new { error = $"No top-level component named '{under}'. Call list_components() for the instance names." };

        for (var level = 0; level < levels; level++)
        {
            current = current
                .SelectMany(pair => Children(pair.Component).Select(child => (Parent: SafeComponentName(pair.Component), Component: child)))
                .ToList();
        }

        var rows = current.Select(pair =>
        {
            var row = FlatComponentRow(pair.Component);
            row["parent"] = pair.Parent;
            return row;
        }).ToList();
        return new { level = levels + 1, count = rows.Count, components = rows };
    }

    private static List<IComponent2> Components(IAssemblyDoc asm, bool topLevelOnly)
    {
        try
        {
            return (asm.GetComponents(topLevelOnly) as object[])?.OfType<IComponent2>().ToList() ?? new List<IComponent2>();
        }
        catch
        {
            return new List<IComponent2>();
        }
    }

    private static IEnumerable<IComponent2> Children(IComponent2 comp) =>
        (ComInteropHelpers.SafeInvokeObject(comp, "GetChildren") as object[])?.OfType<IComponent2>() ?? Enumerable.Empty<IComponent2>();

    /// <summary>One instance as the quantity rollup reads it.</summary>
    private static Dictionary<string, object?> FlatComponentRow(IComponent2 comp)
    {
        var path = SafeReferencedPath(comp);
        return new Dictionary<string, object?>
        {
            ["name"] = SafeComponentName(comp),
            ["type"] = SuppressionLabel(SafeSuppression(comp)),
            ["configuration"] = SafeReferencedConfig(comp),
            ["referencedDocument"] = ReferencedDocumentNameOf(path),
            ["referencedDocumentPath"] = path ?? "",
        };
    }

    private static string? SafeReferencedPath(IComponent2 comp)
    {
        try { return LiveDocumentResolver.GetReferencedDocumentPath(comp); }
        catch { return null; }
    }

    // ------------------------------------------------------------------ document reads

    private string HandleListCustomProperties(IModelDoc2 doc, IReadOnlyDictionary<string, object?>? input) =>
        _documentReads.GetCustomProperties(doc);

    private string HandleListMaterials(IReadOnlyDictionary<string, object?>? input) =>
        MaterialLibraryProbe.List(_swApp, input ?? new Dictionary<string, object?>());

    private string HandleGetMassProperties(IModelDoc2 doc) => _documentReads.GetMassProperties(doc);

    private string HandleListEquations(IModelDoc2 doc) => _documentReads.GetEquations(doc);

    /// <summary>The reference planes of the document in tree order, with their pids and suppression.</summary>
    private static object HandleListWorkPlanes(IModelDoc2 doc)
    {
        var planes = new List<Dictionary<string, object?>>();
        IFeature? feature = null;
        try { feature = doc.FirstFeature() as IFeature; } catch { }
        while (feature is not null)
        {
            string type = "";
            try { type = feature.GetTypeName2() ?? ""; } catch { }
            if (string.Equals(type, "RefPlane", StringComparison.OrdinalIgnoreCase))
            {
                var row = new Dictionary<string, object?>
                {
                    ["name"] = feature.Name ?? "",
                    ["pid"] = ComInteropHelpers.TryGetPersistentReferenceId(doc, feature) ?? "",
                };
                try { row["suppressed"] = feature.IsSuppressed(); } catch { }
                planes.Add(row);
            }
            try { feature = feature.GetNextFeature() as IFeature; } catch { break; }
        }
        return new { planes, count = planes.Count };
    }

    /// <summary>
    /// Every settable dimension with its value (mm or deg) and whether something drives it, optionally
    /// only those whose name contains <c>nameFilter</c>.
    /// </summary>
    private static object HandleListDimensionValues(IModelDoc2 doc, IReadOnlyDictionary<string, object?>? input)
    {
        var filter = GetString(input, "nameFilter")?.Trim();
        var dimensions = CollectDocumentDimensions(doc)
            .Where(d => string.IsNullOrEmpty(filter) || d.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(d => new { name = d.Name, value = d.Value, unit = d.Unit, driven = d.Driven })
            .ToList();
        return new { dimensions, count = dimensions.Count, capped = dimensions.Count >= MaxSnapshotDimensions };
    }
}
