/*
 * Reads a SolidWorks part or assembly into a ModelContextSummary for drawing generation, and
 * caches the result by path and, when asked, by configuration. ReadModel checks the cache first;
 * otherwise it borrows the model through BorrowedModel and ReadDocument fills the summary. If the
 * file read produces no summary and the active SolidWorks document matches the path, the active
 * document is read instead. ReadDocument builds a shallow feature tree and passes it to Project,
 * which derives the document type, material, sizes, feature flags and inventory; it then adds
 * properties, material, holes, sheet metal, flat blank, weldment, a geometry index and annotation
 * counts. Most failures return as ModelReadResult values, but argument checks throw and the
 * borrowed-model reads let OffTheSolidWorksThreadException propagate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Turns a model document into a summary without throwing on most SolidWorks call failures;
/// per-document state lives in the summary and tree passed between methods.
/// </summary>
public sealed class ModelContextProjector
{
    /// <summary>
    /// Decimal places used when rounding both the sheet thickness in millimetres and the K-factor.
    /// </summary>
    private const int SheetThicknessDigits = 4;

    /// <summary>
    /// Compared whole and case-insensitively against the collected type names; a match sets the
    /// "cut" flag even when no type name contains "cut".
    /// </summary>
    public const string CutExtrudeTypeName = "ICE";

    /// <summary>
    /// Case-insensitive substrings; any match in a non-weldment feature type name marks the model
    /// as sheet metal.
    /// </summary>
    private static readonly string[] SheetMetalMarkers =
    {
        "sheetmetal", "sheet metal", "flatpattern", "flat-pattern",
        "smbaseflange", "edgeflange", "basebend", "sketchbend",
    };

    public ModelContextProjector(FeatureTreeExtractor extractor)
    {
        ArgumentNullException.ThrowIfNull(extractor);
    }

    /// <summary>
    /// Always returns a summary: when the read fails or the model is held, the fallback carries
    /// only the file name, e.g. "parts/bracket.sldprt" gives File "bracket.sldprt".
    /// </summary>
    public ModelContextSummary FromFile(
        ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp,
        string modelPath, string configuration = null)
        => ReadModel(solidWorksThread, swApp, modelPath, configuration).Summary
           ?? new ModelContextSummary { File = FileNameOf(modelPath) };

    /// <summary>
    /// The whole-model read runs first because the configuration result is built on the whole
    /// summary; only properties and material differ per configuration.
    /// </summary>
    public ModelReadResult ReadModel(
        ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp,
        string modelPath, string configuration)
    {
        var whole = ReadModel(solidWorksThread, swApp, modelPath);
        // Without a configuration, or when the whole read failed or was held, that result is
        // returned unchanged.
        if (configuration is null || whole.Summary is null) return whole;

        // The cache key is the path plus the configuration name, so each configuration is cached
        // separately from the whole model.
        var withConfiguration = ModelContextCache.TryGet(modelPath, configuration);
        if (withConfiguration is not null) return ModelReadResult.Ok(withConfiguration);

        var narrowed = InConfiguration(solidWorksThread, swApp, modelPath, whole.Summary, configuration);
        // Only successful results are cached, so a failed or held read is tried again on the next
        // call.
        if (narrowed.Summary is not null) ModelContextCache.Store(modelPath, narrowed.Summary, configuration);
        return narrowed;
    }

    /// <summary>
    /// A null dispatcher or application throws, but a blank path returns a Failed result and never
    /// reaches the cache.
    /// </summary>
    public ModelReadResult ReadModel(
        ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string modelPath)
    {
        ArgumentNullException.ThrowIfNull(solidWorksThread);
        if (swApp is null) throw new ArgumentNullException(nameof(swApp));

        if (string.IsNullOrWhiteSpace(modelPath))
            return ModelReadResult.Failed("no part or assembly path was given");

        // A null configuration is the key for the whole-model entry, which the configuration
        // overload also reads through this method.
        var cached = ModelContextCache.TryGet(modelPath, null);
        if (cached is not null) return ModelReadResult.Ok(cached);

        var result = ReadModelUncached(solidWorksThread, swApp, modelPath);
        if (result.Summary is not null) ModelContextCache.Store(modelPath, result.Summary, null);
        return result;
    }

    /// <summary>
    /// Reopens the model and swaps in the configuration's custom properties and, for parts only,
    /// that configuration's material; assemblies keep the material of the whole summary.
    /// </summary>
    private static ModelReadResult InConfiguration(
        ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string modelPath,
        ModelContextSummary summary, string configuration)
    {
        try
        {
            using var borrowed = BorrowedModel.Of(solidWorksThread, swApp, modelPath);
            var heldBy = borrowed.HeldByNamesake;
            // A holder reported by the borrow becomes a Held result rather than a failure, so
            // callers can tell the two apart.
            if (heldBy is not null) return ModelReadResult.Held(heldBy);

            var open = borrowed.Failure;
            if (open is not null)
                return ModelReadResult.Failed(
                    $"its configuration '{configuration}' was not read — {open}");

            var doc = borrowed.Doc;
            return ModelReadResult.Ok(summary.InConfiguration(
                configuration,
                PropertiesIn(doc, configuration),
                (doc as IPartDoc) is { } part ? MaterialIn(part, configuration) : summary.Material));
        }
        catch (Exception ex) when (ex is not OffTheSolidWorksThreadException)
        {
            return ModelReadResult.Failed(
                $"its configuration '{configuration}' was not read — {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Falls back to the active document only when the file read gave no summary and the active
    /// document stands for the same model; if that fallback also fails, the file's own failure is
    /// returned.
    /// </summary>
    private ModelReadResult ReadModelUncached(
        ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string modelPath)
    {
        var whole = ReadModelFile(solidWorksThread, swApp, modelPath);
        if (whole.Summary is not null || !ActiveDocumentRepresents(swApp, modelPath)) return whole;

        var active = ReadActiveDocument(swApp);
        return active.Summary is not null ? active : whole;
    }

    private ModelReadResult ReadModelFile(
        ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string modelPath)
    {
        var name = FileNameOf(modelPath);
        // A null kind means the path is not a part or assembly; the extension check only chooses
        // which message to return.
        var kind = DrawingDocumentKind.ModelDocumentType(modelPath);
        if (kind is null)
        {
            var extension = DrawingDocumentKind.FromFileExtension(modelPath);
            return ModelReadResult.Failed(extension == "drawing"
                ? $"'{name}' is a drawing — open the part or assembly it was made from and ask again"
                : $"'{name}' is not a SolidWorks part or assembly — a drawing is generated from a .sldprt or .sldasm file");
        }

        try
        {
            // The borrow is disposed at the end of this block, so ReadDocument must finish all
            // SolidWorks calls on the document before it returns.
            using var borrowed = BorrowedModel.Of(solidWorksThread, swApp, modelPath);
            var heldBy = borrowed.HeldByNamesake;
            if (heldBy is not null) return ModelReadResult.Held(heldBy);

            var open = borrowed.Failure;
            if (open is not null) return ModelReadResult.Failed(open);

            var summary = new ModelContextSummary { File = name };
            ReadDocument(borrowed.Doc, summary);
            return ModelReadResult.Ok(summary);
        }
        catch (Exception ex) when (ex is not OffTheSolidWorksThreadException)
        {
            return ModelReadResult.Failed(
                $"reading '{name}' failed — {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads whatever document SolidWorks shows. Unlike the file read, this catch takes every
    /// exception, including OffTheSolidWorksThreadException.
    /// </summary>
    private ModelReadResult ReadActiveDocument(ISldWorks swApp)
    {
        try
        {
            if (swApp.ActiveDoc is not IModelDoc2 doc)
                return ModelReadResult.Failed("no document is open in SolidWorks");

            var type = DrawingDocumentKind.FromDocumentType(doc.GetType());
            if (type is not ("part" or "assembly"))
                return ModelReadResult.Failed(
                    "the active document is not a part or assembly — open the model the drawing is for");

            var title = doc.GetTitle();
            var summary = new ModelContextSummary
            {
                File = string.IsNullOrWhiteSpace(title) ? "ActiveModel" : title,
            };
            ReadDocument(doc, summary);
            return ModelReadResult.Ok(summary);
        }
        catch (Exception ex)
        {
            return ModelReadResult.Failed(
                $"reading the active document failed — {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Any failure during the check is logged and counts as a mismatch, so the file result is kept.
    /// </summary>
    private static bool ActiveDocumentRepresents(ISldWorks swApp, string modelPath)
    {
        try
        {
            if (swApp.ActiveDoc is not IModelDoc2 doc) return false;

            // An empty path means the active document has no saved file; it then matches only when
            // the requested path is a draft path.
            var activePath = doc.GetPathName() ?? "";
            return string.IsNullOrWhiteSpace(activePath)
                ? DrawingModelPathResolver.IsDraftPath(modelPath)
                : string.Equals(activePath, modelPath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[DrawingContext] active-document identity check failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// A null path yields an empty file name instead of throwing.
    /// </summary>
    private static string FileNameOf(string modelPath)
        => Path.GetFileName(modelPath ?? "");

    /// <summary>
    /// Step order matters here: later steps read or replace what earlier ones wrote on the same
    /// summary.
    /// </summary>
    private void ReadDocument(IModelDoc2 doc, ModelContextSummary summary)
    {
        var timing = Stopwatch.StartNew();
        var docType = doc.GetType();
        var tree = new FeatureTreeDocument
        {
            Metadata = new MetadataExtractor().ExtractDrawingContextMetadata(doc),
            FeatureTree = ReadDrawingFeatures(doc, docType),
        };

        summary.ShowsNoGeometry = ModelWithoutGeometry.Is(doc);

        // Project sets IsSheetMetal, ActiveConfiguration and a fresh Inventory. ApplyDocumentKind
        // then overrides DocType from the numeric document type and resets the sheet-metal fields
        // for assemblies.
        Project(tree, summary);
        ApplyDocumentKind(summary, docType);
        summary.FeatureCount = tree.FeatureTree.Count;

        // Custom properties use the ActiveConfiguration that Project set; the active material then
        // overwrites the material Project took from the metadata, even with null.
        ReadCustomProperties(doc, summary);
        ReadActiveMaterial(doc, summary);

        // Assemblies get an empty hole list, so the geometry index always receives a list.
        var isPart = docType == (int)swDocumentTypes_e.swDocPART;
        var wizardHoles = isPart
            ? WizardHoleReader.ReadAll(doc)
            : new List<HoleGroupInfo>();

        if (isPart)
        {
            // Runs after Project because Project replaces Inventory, which would drop the wizard
            // hole groups. Sheet-metal enrichment depends on the IsSheetMetal flag set by Project.
            ApplyWizardHoleInventory(summary, wizardHoles);
            EnrichSheetMetalInventory(doc, summary);
            EnrichFlatBlank(doc, summary);
            EnrichWeldmentProfile(doc, summary, tree.FeatureTree);
        }

        // The geometry index must exist before CountDimensionCandidates, which counts the
        // dimensions it holds.
        EnrichGeometryIndex(doc, tree.Metadata, summary, wizardHoles);

        if (isPart)
        {
            CountDimensionCandidates(doc, summary);
        }

        Logger.Info($"[DrawingContext] read '{summary.File}' type={summary.DocType} " +
                    $"features={tree.FeatureTree.Count} elapsedMs={timing.ElapsedMilliseconds}");
    }

    private static void EnrichGeometryIndex(IModelDoc2 doc, MetadataModel metadata, ModelContextSummary summary, IReadOnlyList<HoleGroupInfo> wizardHoles)
    {
        // A digest that renders empty is stored as null, so consumers test for null rather than
        // for an empty string.
        var index = new ModelGeometryIndexReader().Read(doc, metadata, wizardHoles);
        summary.Geometry = index;
        var digest = ModelGeometryDigest.Render(index);
        summary.GeometryDigest = digest.Length > 0 ? digest : null;
    }

    /// <summary>
    /// An unrecognised document type leaves the DocType chosen by Project in place.
    /// </summary>
    private static void ApplyDocumentKind(ModelContextSummary summary, int docType)
    {
        var kind = DrawingDocumentKind.FromDocumentType(docType);
        if (kind is null) return;

        summary.DocType = kind;

        // An assembly cannot be sheet metal even when its components' feature names matched the
        // markers, so those fields are cleared.
        if (kind == "assembly")
        {
            summary.IsSheetMetal = false;
            summary.HasFlatPattern = false;
            summary.FlatPatternConfigName = null;
        }

        // The guess is computed again because the assembly branch may have just cleared
        // IsSheetMetal.
        summary.PartTypeGuess = ResolvePartTypeGuess(summary);
    }

    /// <summary>
    /// Example: a part with IsSheetMetal true gives "sheet_metal", a part without it gives
    /// "machined", and an assembly always gives "assembly".
    /// </summary>
    private static string ResolvePartTypeGuess(ModelContextSummary summary)
    {
        if (summary.DocType == "assembly") return "assembly";
        return summary.IsSheetMetal ? "sheet_metal" : "machined";
    }

    /// <summary>
    /// Parts include one level of sub-features; assemblies list top-level features only.
    /// </summary>
    private static List<FeatureTreeNode> ReadDrawingFeatures(IModelDoc2 doc, int docType)
        => ReadShallowFeatures(doc, docType == (int)swDocumentTypes_e.swDocPART);

    /// <summary>
    /// If a SolidWorks call throws, the walk stops and keeps the features already gathered.
    /// </summary>
    private static List<FeatureTreeNode> ReadShallowFeatures(IModelDoc2 doc, bool includeSubFeatures)
    {
        var top = new List<FeatureTreeNode>();
        IFeature feature;
        try { feature = doc.FirstFeature() as IFeature; }
        catch { return top; }

        while (feature is not null)
        {
            top.Add(ReadFeature(feature, includeSubFeatures));
            try { feature = feature.GetNextFeature() as IFeature; }
            catch { break; }
        }

        return top;
    }

    /// <summary>
    /// Each getter has its own try, so a failing name or type read leaves "" instead of losing the
    /// node. Sub-features get no children of their own, so the tree is at most two levels deep.
    /// </summary>
    private static FeatureTreeNode ReadFeature(IFeature feature, bool includeSubFeatures)
    {
        var node = new FeatureTreeNode();
        try { node.Name = feature.Name ?? ""; }
        catch { node.Name = ""; }
        try { node.TypeName = feature.GetTypeName2() ?? ""; }
        catch { node.TypeName = ""; }

        if (!includeSubFeatures) return node;

        // Children is created before any sub-feature is read, so part nodes have a list, possibly
        // empty, while assembly nodes keep whatever FeatureTreeNode defaults to.
        node.Children = new List<FeatureTreeNode>();
        IFeature subFeature;
        try { subFeature = feature.GetFirstSubFeature() as IFeature; }
        catch { return node; }

        while (subFeature is not null)
        {
            var child = new FeatureTreeNode();
            try { child.Name = subFeature.Name ?? ""; }
            catch { child.Name = ""; }
            try { child.TypeName = subFeature.GetTypeName2() ?? ""; }
            catch { child.TypeName = ""; }
            node.Children.Add(child);
            try { subFeature = subFeature.GetNextSubFeature() as IFeature; }
            catch { break; }
        }

        return node;
    }

    /// <summary>
    /// Assemblies keep the material from Project. For parts, if the configuration read throws, the
    /// older single-argument call is tried, and if that also fails the previous value stays.
    /// </summary>
    private static void ReadActiveMaterial(IModelDoc2 doc, ModelContextSummary summary)
    {
        if (doc is not IPartDoc part) return;

        try
        {
            // With no active configuration, an empty configuration name is passed to the material
            // read.
            var config = doc.ConfigurationManager?.ActiveConfiguration?.Name ?? "";
            summary.Material = MaterialIn(part, config);
        }
        catch
        {
            try { summary.Material = NormalizeMaterial(part.GetMaterialPropertyName(out _)); }
            catch { }
        }
    }

    private static string MaterialIn(IPartDoc part, string configuration)
        => NormalizeMaterial(part.GetMaterialPropertyName2(configuration, out _));

    /// <summary>
    /// Accepts a null tree or null metadata. Feature flags are still set, all false, and Inventory
    /// is still replaced.
    /// </summary>
    public void Project(FeatureTreeDocument tree, ModelContextSummary summary)
    {
        if (tree?.Metadata is { } meta)
        {
            // Any value other than "Assembly", in any letter case, counts as a part.
            summary.DocType = string.Equals(meta.DocumentType, "Assembly", StringComparison.OrdinalIgnoreCase)
                ? "assembly" : "part";

            if (meta.MaterialsByConfiguration is { Count: > 0 })
            {
                // Uses the active configuration's material; when it is missing from the map, the
                // first entry in the map is used.
                var active = meta.ActiveConfiguration is not null &&
                             meta.MaterialsByConfiguration.TryGetValue(meta.ActiveConfiguration, out var m)
                    ? m
                    : meta.MaterialsByConfiguration.Values.FirstOrDefault();
                summary.Material = NormalizeMaterial(active?.Name);
            }

            // Only the first three values are used, converted from metres to millimetres; fewer
            // than three leaves the bounding box unset.
            if (meta.Dimensions is { } dims && dims.Length >= 3)
                summary.BoundingBoxMm = dims.Take(3)
                                                .Select(FeatureEngine.Base.UnitConvert.MetersToMm)
                                                .ToArray();

            if (meta.Units is not null &&
                meta.Units.TryGetValue("length", out var lenUnit) &&
                !string.IsNullOrWhiteSpace(lenUnit))
                summary.LinearUnit = lenUnit.Trim();

            // Zero or negative mass and volume are ignored, so earlier values survive.
            if (meta.Mass is { } mass && mass > 0) summary.MassKg = mass;
            if (meta.Volume is { } volume && volume > 0) summary.VolumeM3 = volume;

            summary.ActiveConfiguration = meta.ActiveConfiguration;
            if (meta.Configurations is { Count: > 0 })
            {
                summary.Configurations = meta.Configurations
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .ToList();
                // The flat-pattern configuration is the first non-blank configuration name that
                // the predicate accepts, or null if none does.
                summary.FlatPatternConfigName = summary.Configurations
                    .FirstOrDefault(ModelFeatureTypes.IsFlatPatternConfiguration);
            }
        }

        // typeNames holds every type name, while candidates drops weldment and cut-list types so
        // their names cannot trip the substring markers.
        var (typeNames, substringCandidates) = CollectTypeNames(tree?.FeatureTree);
        summary.IsSheetMetal =
            HasAny(substringCandidates, SheetMetalMarkers);

        summary.HasFlatPattern = HasAny(substringCandidates,
            new[] { "flatpattern", "flat-pattern" });

        // Exact type names are checked against the full list, so "RevCut" still counts even where
        // substring matching on candidates would miss it.
        summary.FeatureFlags["revolve"] =
            HasAny(substringCandidates, new[] { "revolve", "revolution" })
            || HasTypeName(typeNames, "RevCut");
        summary.FeatureFlags["holeWizard"] = HasAny(substringCandidates, new[] { "hole", "wzd" });
        summary.FeatureFlags["circularPattern"] = HasAny(substringCandidates, new[] { "circpattern", "circularpattern" });
        summary.FeatureFlags["linearPattern"] = HasAny(substringCandidates, new[] { "lpattern", "linearpattern" });
        // "extru" covers both extrude and extrusion spellings.
        summary.FeatureFlags["extrude"] = HasAny(substringCandidates, new[] { "extru", "boss" });
        summary.FeatureFlags["cut"] =
            HasAny(substringCandidates, new[] { "cut" })
            || HasTypeName(typeNames, CutExtrudeTypeName);

        summary.FeatureFlags["fillet"] = HasAny(substringCandidates, new[] { "fillet" });
        summary.FeatureFlags["chamfer"] = HasAny(substringCandidates, new[] { "chamfer" });
        summary.FeatureFlags["shell"] = HasAny(substringCandidates, new[] { "shell" });
        summary.FeatureFlags["rib"] = HasAny(substringCandidates, new[] { "rib" });

        // A bore is inferred whenever both a revolve and a cut are present anywhere in the tree,
        // not from one feature.
        summary.FeatureFlags["bore"] = summary.FeatureFlags["revolve"] && summary.FeatureFlags["cut"];

        summary.HasInternalFeatures =
            summary.FeatureFlags["holeWizard"]
            || summary.FeatureFlags["bore"]
            || summary.FeatureFlags["shell"]
            || HasAny(substringCandidates, new[] { "counterbore", "countersink", "cbore", "csink" });

        // Counts Hole Wizard features at every depth, including sub-features.
        var holeFeatures = 0;
        CountHoleFeatures(tree?.FeatureTree, ref holeFeatures);

        if (holeFeatures > 0)
        {
            // Created only when holes were counted; CountDimensionCandidates can later fill the
            // other counts in the same object.
            summary.DimensionCandidates ??= new DimensionCandidates();
            summary.DimensionCandidates.HoleCalloutCandidateCount = holeFeatures;
        }

        summary.PartTypeGuess = ResolvePartTypeGuess(summary);

        // The inventory is rebuilt here, replacing any earlier inventory on the summary.
        summary.Inventory = BuildInventory(tree, summary);
    }

    private FeatureInventory BuildInventory(FeatureTreeDocument tree,
        ModelContextSummary summary)
    {
        // HasRevolvedGeometry copies the revolve flag, which Project must already have set.
        var inventory = new FeatureInventory
        {
            HasRevolvedGeometry = summary.FeatureFlags.TryGetValue("revolve", out var rev) && rev
        };

        // ThreadsOutsideHoleWizard is set to false only for a non-empty tree; an empty tree keeps
        // the FeatureInventory default.
        if ((tree?.FeatureTree?.Count ?? 0) > 0)
            inventory.ThreadsOutsideHoleWizard = false;

        CollectInventoryNodes(tree?.FeatureTree, inventory, insideHoleWizard: false);
        return inventory;
    }

    /// <summary>
    /// Walks the tree depth first, carrying insideHoleWizard down so that cosmetic threads under a
    /// Hole Wizard feature are not counted as outside one.
    /// </summary>
    private static void CollectInventoryNodes(
        List<FeatureTreeNode> nodes,
        FeatureInventory inventory,
        bool insideHoleWizard)
    {
        if (nodes is null) return;
        foreach (var node in nodes)
        {
            var typeName = node.TypeName ?? "";
            var isHoleWizard = IsHoleWizard(typeName);

            if (isHoleWizard)
            {
                // Tree-derived groups carry only the feature name; ApplyWizardHoleInventory may
                // later replace them with full reader results.
                inventory.HoleGroups.Add(new HoleGroupInfo { FeatureName = node.Name });
            }

            if (typeName.Contains("CosmeticThread", StringComparison.OrdinalIgnoreCase))
            {
                inventory.HasCosmeticThreads = true;
                if (!insideHoleWizard)
                    inventory.ThreadsOutsideHoleWizard = true;
            }

            if (typeName.Contains("RefAxis", StringComparison.OrdinalIgnoreCase))
            {
                inventory.HasReferenceAxes = true;
            }

            // Example: "SketchBend" counts, while "FlattenBends" and "ProcessBends" are excluded
            // by the second and third checks.
            if (typeName.Contains("bend", StringComparison.OrdinalIgnoreCase) &&
                !typeName.Contains("flatten", StringComparison.OrdinalIgnoreCase) &&
                !typeName.Contains("process", StringComparison.OrdinalIgnoreCase))
            {
                inventory.BendCount++;
            }

            CollectInventoryNodes(node.Children, inventory, insideHoleWizard || isHoleWizard);
        }
    }

    /// <summary>
    /// Wizard results replace the tree-derived groups only when the reader found at least one hole;
    /// otherwise the groups from the tree stay.
    /// </summary>
    private static void ApplyWizardHoleInventory(ModelContextSummary summary, List<HoleGroupInfo> wizardHoles)
    {
        if (wizardHoles.Count == 0) return;
        summary.Inventory ??= new FeatureInventory();
        summary.Inventory.HoleGroups = wizardHoles;
    }

    private static void EnrichWeldmentProfile(IModelDoc2 doc, ModelContextSummary summary, List<FeatureTreeNode> nodes)
    {
        if (!CarriesWeldmentFeatures(nodes)) return;
        summary.Weldment = WeldmentReader.Read(doc);
    }

    /// <summary>
    /// Searches all depths; the first weldment or cut-list node found ends the search.
    /// </summary>
    private static bool CarriesWeldmentFeatures(List<FeatureTreeNode> nodes)
        => nodes is not null && nodes.Any(n =>
               ModelFeatureTypes.IsWeldmentOrCutList(n.TypeName) || CarriesWeldmentFeatures(n.Children));

    /// <summary>
    /// Scans top-level features only. For each value the first valid reading wins, and the scan
    /// stops once both the K-factor and the thickness are set.
    /// </summary>
    internal static void EnrichSheetMetalInventory(IModelDoc2 doc, ModelContextSummary summary)
    {
        if (!summary.IsSheetMetal) return;

        try
        {
            for (IFeature f = doc.FirstFeature() as IFeature; f is not null; f = f.GetNextFeature() as IFeature)
            {
                // A feature that throws is skipped; the outer catch ends the scan if the traversal
                // itself fails.
                try
                {
                    var t = f.GetTypeName2() ?? "";
                    if (!t.Contains("SheetMetal", StringComparison.OrdinalIgnoreCase)) continue;
                    if (f.GetDefinition() is not ISheetMetalFeatureData sm) continue;

                    var kFactor = sm.KFactor;
                    // Only K-factors strictly between 0 and 1 are kept, so 0 and 1 are ignored.
                    if (kFactor > 0 && kFactor < 1 && summary.Inventory?.KFactor is null)
                    {
                        (summary.Inventory ??= new FeatureInventory()).KFactor = Math.Round(sm.KFactor, SheetThicknessDigits);
                    }
                    // Thickness is read in metres and stored in millimetres, rounded to
                    // SheetThicknessDigits places.
                    if (sm.Thickness > 0 && summary.Inventory?.SheetThicknessMm is null)
                    {
                        (summary.Inventory ??= new FeatureInventory()).SheetThicknessMm =
                            Math.Round(FeatureEngine.Base.UnitConvert.MetersToMm(sm.Thickness), SheetThicknessDigits);
                    }
                    if (summary.Inventory is { KFactor: not null, SheetThicknessMm: not null }) return;
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs only when the summary reports a flat pattern. SizeMm is assigned even when unread, and
    /// the reason is logged.
    /// </summary>
    private static void EnrichFlatBlank(IModelDoc2 doc, ModelContextSummary summary)
    {
        if (!summary.MakesAFlatPattern) return;
        var read = FlatBlankReader.Read(doc);
        summary.FlatBlankMm = read.SizeMm;
        if (read.Unread is { } why) Logger.Info($"[DrawingContext] '{summary.File}' blank size unread: {why}");
    }

    /// <summary>
    /// Example: "  AISI 304 " becomes "AISI 304", while "Not Specified" in any letter case, or a
    /// blank name, becomes null.
    /// </summary>
    private static string NormalizeMaterial(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var trimmed = name.Trim();
        return trimmed.IndexOf("not specified", StringComparison.OrdinalIgnoreCase) >= 0
            ? null
            : trimmed;
    }

    /// <summary>
    /// Merges into the existing dictionary, overwriting entries with the same key and leaving other
    /// keys in place.
    /// </summary>
    private static void ReadCustomProperties(IModelDoc2 doc, ModelContextSummary summary)
    {
        foreach (var (key, value) in PropertiesIn(doc, summary.ActiveConfiguration))
            summary.CustomProperties[key] = value;
    }

    /// <summary>
    /// Keys containing "material" are normalised like material names. Blank or null values are
    /// dropped, and keys differing only in letter case overwrite each other.
    /// </summary>
    private static Dictionary<string, string> PropertiesIn(IModelDoc2 doc, string configuration)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, raw) in ModelCustomProperties.Read(doc, configuration))
        {
            var value = key.IndexOf("material", StringComparison.OrdinalIgnoreCase) >= 0
                ? NormalizeMaterial(raw)
                : raw;
            if (value is not null && !string.IsNullOrWhiteSpace(value)) properties[key] = value;
        }

        return properties;
    }

    /// <summary>
    /// Counts model dimensions from the geometry index and tolerance, datum and surface-finish
    /// annotations by walking the model's annotations. All assignments come after the walk, so an
    /// exception leaves the summary unchanged.
    /// </summary>
    private static void CountDimensionCandidates(IModelDoc2 doc, ModelContextSummary summary)
    {
        try
        {
            var geometryDims = summary.Geometry?.Features.SelectMany(f => f.Dimensions).ToList() ?? new();
            var modelDimensionCount = geometryDims.Count;
            var markedForDrawingCount = geometryDims.Count(d => d.MarkedForDrawing);
            var tolerancedCount = geometryDims.Count(d => d.ToleranceType is not null);

            var geometricToleranceCount = 0;
            var datumCount = 0;
            var surfaceFinishCount = 0;

            var ann = doc.GetFirstAnnotation2() as IAnnotation;
            while (ann is not null)
            {
                var t = (swAnnotationType_e)ann.GetType();
                if (t == swAnnotationType_e.swGTol) geometricToleranceCount++;
                else if (t == swAnnotationType_e.swDatumTag) datumCount++;
                else if (t == swAnnotationType_e.swSFSymbol) surfaceFinishCount++;
                ann = ann.GetNext3() as IAnnotation;
            }

            // When every count is zero the method returns early, leaving any hole count that
            // Project stored.
            if (modelDimensionCount == 0 && geometricToleranceCount == 0
                && datumCount == 0 && surfaceFinishCount == 0)
            {
                return;
            }

            summary.DimensionCandidates ??= new DimensionCandidates();
            summary.DimensionCandidates.ModelDimensionCount = modelDimensionCount;
            summary.DimensionCandidates.MarkedForDrawingCount = markedForDrawingCount;
            summary.DimensionCandidates.TolerancedDimensionCount = tolerancedCount;
            summary.DimensionCandidates.GeometricToleranceCount = geometricToleranceCount;
            summary.DimensionCandidates.DatumCount = datumCount;
            summary.DimensionCandidates.SurfaceFinishSymbolCount = surfaceFinishCount;
        }
        catch { }
    }

    /// <summary>
    /// Null-tolerant because node type names may be unset; both the compact and the spaced
    /// spellings match.
    /// </summary>
    private static bool IsHoleWizard(string typeName) =>
        typeName is not null
        && (typeName.Contains("HoleWzd", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Hole Wizard", StringComparison.OrdinalIgnoreCase));

    private static void CountHoleFeatures(List<FeatureTreeNode> nodes, ref int count)
    {
        if (nodes is null) return;
        foreach (var n in nodes)
        {
            if (IsHoleWizard(n.TypeName)) count++;
            CountHoleFeatures(n.Children, ref count);
        }
    }

    /// <summary>
    /// Both lists come from one depth-first pass; the second is a filtered copy of the first.
    /// </summary>
    private static (List<string> typeNames, List<string> candidates) CollectTypeNames(List<FeatureTreeNode> nodes)
    {
        var sink = new List<string>();
        CollectTypeNames(nodes, sink);
        return (sink, sink.Where(t => !ModelFeatureTypes.IsWeldmentOrCutList(t)).ToList());
    }

    private static void CollectTypeNames(List<FeatureTreeNode> nodes, List<string> sink)
    {
        if (nodes is null) return;
        foreach (var n in nodes)
        {
            if (!string.IsNullOrWhiteSpace(n.TypeName))
                sink.Add(n.TypeName);
            CollectTypeNames(n.Children, sink);
        }
    }

    /// <summary>
    /// Substring match, so "hole" also matches any longer type name containing it; HasTypeName
    /// below needs a whole-name match.
    /// </summary>
    private static bool HasAny(List<string> typeNames, string[] markers)
        => typeNames.Any(t => markers.Any(mk => t.Contains(mk, StringComparison.OrdinalIgnoreCase)));

    private static bool HasTypeName(List<string> typeNames, params string[] typeNamesWanted)
        => typeNames.Any(t => typeNamesWanted.Any(wanted =>
               string.Equals(t, wanted, StringComparison.OrdinalIgnoreCase)));
}
