using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// The read-only SolidWorks probe tools, in the order the ai-system brief asks
    /// for them: document meta, strict feature dump, bounding box, custom properties,
    /// equations, bodies, assembly status, display material, mass properties.
    ///
    /// Every answer is a JSON string the model reads, so the key names below are its
    /// vocabulary: change one and the brief's worked examples stop lining up with what
    /// comes back.
    ///
    /// Every method re-reads the document through SolidWorks and never caches.
    /// </summary>
    internal sealed class ProbeDocumentReads
    {
        // Density handed to GetMassProperties when only a body's volume is wanted; also
        // the kilogram-to-gram factor for a body's mass.
        const double BodyVolumeProbeDensityKgPerM3 = 1000.0;

        /// <summary>
        /// Nine decimals in kilograms is a resolution of one microgram.
        /// </summary>
        const int MassKgDecimals = 9;

        // Passed to ICustomPropertyManager.Get4 as its use-cached flag.
        const bool ResolveCustomPropertyFromCache = false;

        /// <summary>The row keys the brief's worked examples use; keep them verbatim.</summary>
        internal const string CustomPropertyNameKey = "name";
        internal const string CustomPropertyValueKey = "value";

        // An assembly's equations live on its own list; a component's are not counted
        // anywhere else, so a driving global variable named here would otherwise have
        // no driver in any reply. The walk stops at this many documents and says so.
        const int MaxComponentEquationDocuments = 60;

        // list_bodies' JSON keys for its two distinct body lists.
        const string SolidBodiesKey = "bodies";
        const string SurfaceBodiesKey = "surfaceBodies";

        // Drops null keys, so an absent count-type key means "that read failed" where the
        // string contract has no other way to say so; used by get_equations and list_bodies.
        static readonly JsonSerializerOptions AbsentMeansUnread =
            new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        readonly FeatureTreeExtractor _extractor;

        // Top-level display-material body color.
        static readonly ColorExtractor s_displayMaterialColorExtractor = new ColorExtractor();

        internal ProbeDocumentReads(FeatureTreeExtractor extractor)
        {
            // The extractor is required because GetDocMeta depends on it.
            _extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
        }

        /// <summary>
        /// Whole-part stock envelope in metres, or null when unreadable. Shared so the
        /// geometry probe stamps the SAME hull the dump's structure table reads — one
        /// implementation, so the two never disagree.
        /// Delegates to <see cref="ModelBoundingBox"/>.
        /// </summary>
        internal static double[]? TryReadModelBoxMeters(IModelDoc2 doc)
            => ModelBoundingBox.TryReadMetres(doc);

        /// <summary>
        /// The whole-part stock envelope in millimetres (the authored dimensions), so the
        /// model compares extents without unit-converting a raw metre payload — the wrong
        /// envelope is how a part of half the required size gets passed off as fine.
        /// Grounded on SolidWorks's own whole-part box (<see cref="ModelBoundingBox"/>),
        /// not a per-body sum.
        /// Ground: [VELLAFEN] "ModelDoc2 — GetPartBox — whole part / assembly bounding box"
        /// Link: https://help.solidworks.com/2024/English/api/sldworksapi/SolidWorks.Interop.sldworks~SolidWorks.Interop.sldworks.IModelDoc2~GetPartBox.html
        /// </summary>
        internal string GetBoundingBox(IModelDoc2 doc)
        {
            if (ComInteropHelpers.SwDocumentType(doc) is not { } docType)
                return JsonSerializer.Serialize(new
                {
                    error = "SolidWorks did not answer what kind of document this is, so no tool can say whether it is the "
                        + "right kind. This is a read failure, not a wrong document.",
                });

            if (docType == (int)swDocumentTypes_e.swDocDRAWING)
                return JsonSerializer.Serialize(new { error = "Bounding box is not available for drawing documents." });

            try
            {
                var box = TryReadModelBoxMeters(doc);
                if (box == null)
                    return JsonSerializer.Serialize(new { error = "Bounding box unavailable (no solid body, or GetPartBox/GetBox unsupported on this host)." });

                double Mm(double m) => MeasurementPrecision.LengthMmFromMeters(m);
                return JsonSerializer.Serialize(new
                {
                    unit = "mm",
                    // frame names the space the three corners and the size sit in, and is
                    // the ONLY place that says so.
                    frame = MeasurementFrame.ForDocument(doc),
                    min = new[] { Mm(box[0]), Mm(box[1]), Mm(box[2]) },
                    max = new[] { Mm(box[3]), Mm(box[4]), Mm(box[5]) },
                    size = new
                    {
                        x = Mm(Math.Abs(box[3] - box[0])),
                        y = Mm(Math.Abs(box[4] - box[1])),
                        z = Mm(Math.Abs(box[5] - box[2])),
                    },
                    note = "Axis-aligned stock envelope of the whole part/assembly.",
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { error = "get_bounding_box failed: " + ex.Message });
            }
        }

        /// <summary>
        /// File- and configuration-level custom properties. The active config's own set is
        /// returned separately because it overrides the file-level set for that config — a
        /// caller stamping a title block must read both, or a per-config part number is
        /// silently missed.
        /// Ground: [VELLAFEN] "ModelDocExtension — custom properties"
        /// </summary>
        internal string GetCustomProperties(IModelDoc2 doc)
        {
            try
            {
                var ext = doc.Extension;
                if (ext == null)
                    return JsonSerializer.Serialize(new { error = "IModelDocExtension is null." });

                // An empty string means the file-level set, so a document without a config reads
                // only the file set, and activeConfigLevel comes back null.
                var activeConfigName = ""; // "" = file-level set
                try
                {
                    activeConfigName = doc.ConfigurationManager?.ActiveConfiguration?.Name ?? "";
                }
                catch { /* non-config-aware docs still return the file set */ }

                // The file-level set is read first and always, because the config set only
                // overrides it for names the two share.
                var file = ReadCustomPropertySet(ext, "");

                CustomPropertySet? active = null;
                if (!string.IsNullOrEmpty(activeConfigName))
                    active = ReadCustomPropertySet(ext, activeConfigName);

                static List<Dictionary<string, object?>>? Rows(CustomPropertySet? set) => set?.Rows;

                return JsonSerializer.Serialize(new
                {
                    fileLevel = file.Rows,
                    activeConfiguration = activeConfigName,
                    activeConfigLevel = Rows(active),
                    unreadCount = UnreadCustomPropertyWarning(file, active),
                    note = "File/custom properties (part number, revision, description, material note, author…). Config-level overrides file-level for a shared name.",
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { error = "get_custom_properties failed: " + ex.Message });
            }
        }

        /// <summary>
        /// One custom-property set, with the count it honestly has.
        /// Ground: [VELLAFEN] "ICustomPropertyManager::Get4" + "ICustomPropertyManager::GetNames"
        /// </summary>
        internal static CustomPropertySet ReadCustomPropertySet(
            IModelDocExtension ext,
            string? configName)
        {
            var properties = new List<Dictionary<string, object?>>();
            var declaredCount = 0;
            try
            {
                // A null config name maps to "", which selects the file-level set.
                var mgr = ext.get_CustomPropertyManager(configName ?? "");
                if (mgr == null)
                    return CustomPropertySet.Unreadable(properties, declaredCount);

                declaredCount = mgr.Count;
                // A declared count of zero is trusted as a complete empty set, and GetNames is not
                // called.
                if (declaredCount == 0)
                    return new CustomPropertySet(properties, declaredCount, EnumerationComplete: true);

                var names = mgr.GetNames() as string[];
                if (names == null)
                    return CustomPropertySet.Unreadable(properties, declaredCount);

                foreach (var name in names)
                {
                    var row = new Dictionary<string, object?> { [CustomPropertyNameKey] = name ?? "" };
                    // Get4 reports whether the value resolved, never why it did not, so
                    // a false return is the only signal the value is genuinely unknown
                    // and must not be written out as a blank property.
                    var resolved = false;
                    var val = "";
                    var resolvedValue = "";
                    // The cached flag is false, so Get4 evaluates the value fresh and does not
                    // return the last value it stored.
                    try { resolved = mgr.Get4(name, ResolveCustomPropertyFromCache, out val, out resolvedValue); }
                    catch (Exception ex) { Logger.Debug($"[Probe] custom property '{name}' unreadable: {ex.Message}"); }
                    // Resolved value before the raw expression, and empty rather than null
                    // when neither exists — an absent "value" key means "unread", never
                    // "a property with no value".
                    if (resolved)
                        row[CustomPropertyValueKey] = string.IsNullOrEmpty(resolvedValue) ? (val ?? "") : resolvedValue;

                    properties.Add(row);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"[Probe] the custom-property set '{configName}' could not be walked: {ex.Message}");
                return CustomPropertySet.Unreadable(properties, declaredCount);
            }

            // The set counts as complete only when the number of rows listed equals Count. Rows
            // whose value was unread still count as listed: their gap is reported separately
            // through the missing value key.
            return new CustomPropertySet(properties, declaredCount, properties.Count == declaredCount);
        }

        /// <summary>
        /// Non-null exactly when at least one set answered incompletely, so a caller of
        /// get_custom_properties — the title-block stamper above all — can tell "this part
        /// has no revision" from "the reply never listed it".
        /// Ground: [VELLAFEN] "ICustomPropertyManager::Count" +
        /// "ICustomPropertyManager::Get4"
        /// Link: https://help.solidworks.com/2020/English/api/swconst/SolidWorks.Interop.swconst~SolidWorks.Interop.swconst.swCustomInfo_e.html
        /// </summary>
        internal static string? UnreadCustomPropertyWarning(params CustomPropertySet?[] sets)
        {
            // Passing null for a set, such as a file with no active config, skips that set instead
            // of counting it as unread.
            var present = sets.Where(set => set.HasValue).Select(set => set!.Value).ToList();
            var unresolved = present.SelectMany(set => set.Rows).Count(row => !row.ContainsKey(CustomPropertyValueKey));
            var truncated = present.Where(set => !set.EnumerationComplete).ToList();

            var parts = new List<string>(capacity: 2);
            if (truncated.Count > 0)
            {
                // For example, two truncated sets that listed 3 of 5 and 0 of 2 names report "3 of
                // 7".
                parts.Add(
                    $"{truncated.Sum(set => set.Rows.Count)} of {truncated.Sum(set => set.DeclaredCount)} custom "
                    + "propert(ies) ICustomPropertyManager.Count declares were listed — the name enumeration "
                    + "failed part way. The set below is INCOMPLETE: a property missing from it is unread, "
                    + "never absent from the document.");
            }

            if (unresolved > 0)
            {
                parts.Add(
                    $"{unresolved} custom propert(ies) are listed by name but ICustomPropertyManager.Get4 returned no "
                    + "value for them, so they carry NO value key below. That is a READ failure, not a blank "
                    + "property — never stamp it into a title block, a BOM row or a drawing note as an empty string.");
            }

            return parts.Count > 0 ? string.Join(" ", parts) : null;
        }

        /// <summary>
        /// Equations and global variables, whole-graph: relations reach back through other
        /// equations/global variables, so a focused subset is not independently true.
        /// Ground: [VELLAFEN] EquationGraph — IEquationMgr over every index
        ///
        /// An adapter over <see cref="EquationRows"/>: the whole-graph + global-row read
        /// lives in one place and is shared with the model-context pack; this probe only
        /// serializes the projected rows.
        /// </summary>
        internal string GetEquations(IModelDoc2 doc)
        {
            try
            {
                var graph = EquationGraph.Read(doc);
                var rows = EquationRowValues.Read(doc, graph);
                var typed = EquationRowProjection.Of(graph, rows);
                var equations = typed.Equations;
                var globalVariables = typed.GlobalVariables;

                // Unreadable indexes are logged and also returned as unreadableIndexes, so the
                // absence of a row is never silent.
                foreach (var index in graph.UnreadableIndexes)
                    Logger.Warn($"get_equations: index {index} of {graph.DeclaredCount} unreadable; it is absent from the result, not empty.");

                var componentCensus = ReadComponentEquationCensus(doc);

                var model = doc.GetTitle() ?? "";
                // If the length unit could not be read, documentLengthUnit is dropped by
                // AbsentMeansUnread rather than written as null or as a guessed unit.
                var lengthUnit = rows.Units.Length is { } unit
                    ? LinearUnits.CanonicalToken(unit)
                    : null;
                return JsonSerializer.Serialize(new
                {
                    model,
                    documentLengthUnit = lengthUnit,
                    declaredCount = graph.DeclaredCount,
                    equations,
                    globalVariables,
                    // Present only when SolidWorks could not READ a row. An empty
                    // array must not stand in for one: it reads as "read cleanly, no
                    // unreadable indexes".
                    unreadableIndexes = graph.UnreadableIndexes.Count > 0 ? graph.UnreadableIndexes : null,
                    // Every component document's own equations and the variables they
                    // depend on, because the assembly's list counts neither. Empty on a
                    // single part, or an assembly none of whose components carry one.
                    componentEquations = componentCensus.Components,
                    componentEquations_truncated = componentCensus.Truncated,
                    equationCountTotal = equations.Count + componentCensus.EquationCount,
                    globalVariableCountTotal = globalVariables.Count + componentCensus.GlobalVariableCount,
                    totalsAreComplete = !componentCensus.Truncated,
                    note = "Equations & global variables carry parametric design intent — a dimension on the left of an equation is "
                        + "equation-driven, not free. drivenBy lists what the right-hand side reads; drives lists the equations that "
                        + "read this one's left-hand side; drivesFeatures names the features those dimensions belong to, following "
                        + "the chain, so a variable's name can be checked against what it actually shapes rather than what it sounds "
                        + "like. On an assembly, componentEquations counts the equations each component document holds — the "
                        + "assembly's own list does not include them. A length dimension's value is valueMm and an angle's is valueDeg; "
                        + "value is in the document's own units (documentLengthUnit), which is how SolidWorks reads a global variable.",
                }, AbsentMeansUnread);
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { error = "get_equations failed: " + ex.Message });
            }
        }

        /// <summary>
        /// Each component document's equations, counted once per document however many
        /// instances it has: two instances of one model carry the SAME equations, and
        /// counting per instance overstates both the number and the globals the model
        /// depends on. Empty for a part; a component whose document does not resolve
        /// marks the census truncated.
        /// Ground: [VELLAFEN] EquationGraph — IEquationMgr over every index
        /// Link: https://help.solidworks.com/2024/english/api/sldworksapi/SolidWorks.Interop.sldworks~SolidWorks.Interop.sldworks.IEquationMgr.html
        /// </summary>
        private static ComponentEquationCensus ReadComponentEquationCensus(IModelDoc2 doc)
        {
            if (doc is not IAssemblyDoc assembly)
                return ComponentEquationCensus.None;

            object[]? components;
            // Passing false asks for components at every level, so nested subassemblies are walked.
            // Any failure or null answer yields an empty census that is not marked truncated.
            try { components = assembly.GetComponents(false) as object[]; }
            catch { return ComponentEquationCensus.None; }
            if (components == null)
                return ComponentEquationCensus.None;

            var summaries = new List<Dictionary<string, object?>>();
            var documentsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var equationTotal = 0;
            var globalTotal = 0;
            var truncated = false;

            foreach (var entry in components)
            {
                if (entry is not IComponent2 component)
                    continue;

                string path;
                try { path = component.GetPathName() ?? ""; }
                catch { continue; }
                // Paths are compared case-insensitively, so the same file reached through
                // different letter case is counted once. A blank path is skipped without marking
                // the census truncated.
                if (string.IsNullOrWhiteSpace(path) || !documentsSeen.Add(path))
                    continue;
                // One instance is enough: every instance of the document carries its
                // equations. The cap is on DISTINCT documents, the unit of work done.
                if (documentsSeen.Count > MaxComponentEquationDocuments)
                {
                    truncated = true;
                    break;
                }

                IModelDoc2? componentDoc;
                try { componentDoc = component.GetModelDoc2() as IModelDoc2; }
                catch { componentDoc = null; }
                // A component whose document is not loaded (for example, one that is suppressed or
                // lightweight) could hide equations. It therefore marks the census incomplete
                // instead of counting as zero.
                if (componentDoc == null)
                {
                    truncated = true;
                    continue;
                }

                var componentGraph = EquationGraph.Read(componentDoc);
                var globalCount = componentGraph.Relations.Count(r => r.IsGlobal);
                // The TRANSITIVE driving set: direct only would read zero here for the
                // very model this census exists to surface.
                var driving = componentGraph.Relations.Count(r =>
                    r.IsGlobal && componentGraph.TransitivelyDrivenOwners(r.Lhs).Count > 0);
                // Relations are split so that globals count apart from equations. Relations.Count
                // is the sum of the two.
                var equationCount = componentGraph.Relations.Count - globalCount;
                equationTotal += equationCount;
                globalTotal += globalCount;
                // The totals are added before this check, but a document with no relations adds
                // nothing to them, so only documents that hold something get a summary row.
                if (componentGraph.Relations.Count == 0)
                    continue;

                summaries.Add(new Dictionary<string, object?>
                {
                    ["componentName"] = SolidWorksProbeTools.SafeComponentName(component),
                    ["path"] = path,
                    ["equationCount"] = equationCount,
                    ["globalVariableCount"] = globalCount,
                    // Of THIS document's own globals: the assembly's metric already
                    // counts the globals that drive its own dimensions, so summing the
                    // two would count the same number twice.
                    ["drivingGlobalVariableCount"] = driving,
                });
            }

            return new ComponentEquationCensus(summaries, equationTotal, globalTotal, truncated);
        }
        /// <summary>
        /// One body's box in millimetres, or null when GetBodyBox is unreadable.
        /// </summary>
        private static double[]? BodyBoxMm(IBody2 body)
        {
            // The six values are min x, y, z followed by max x, y, z, in metres. A shorter array
            // counts as unread.
            if (body.GetBodyBox() is not double[] b || b.Length < 6) return null;
            var mm = new double[6];
            for (var i = 0; i < 6; i++) mm[i] = MeasurementPrecision.LengthMmFromMeters(b[i]);
            return mm;
        }

        /// <summary>Body volume in mm3 from a density-1000 mass-property call, or null if unreadable.</summary>
        static double? BodyVolumeMm3(IBody2 body)
        {
            // Only the volume (index 3) is used here, and volume does not depend on density, so
            // the density of 1000 has no effect on the result.
            var mass = body.GetMassProperties(BodyVolumeProbeDensityKgPerM3) as double[];
            if (mass == null || mass.Length < 4) return null;
            return MeasurementPrecision.VolumeMm3FromCubicMeters(mass[3]);
        }

        /// <summary>
        /// Reads one body list into the reply's per-body rows, invoking <paramref name="readRow"/>
        /// once per body. A list that cannot be read marks <paramref name="tally"/> and is
        /// reported unread (null) — an empty list would otherwise read as a complete one.
        /// Ground: [VELLAFEN] "ModelDoc2 — GetBodies2 — Body enumeration filtered by SwBodyType_e"
        /// </summary>
        internal static List<Dictionary<string, object?>>? ReadBodyRows(
            Func<object?> readBodyList,
            string key,
            ProbeReadTally tally,
            Action<Dictionary<string, object?>, IBody2> readRow)
        {
            // A list that cannot be enumerated returns null so the count key disappears, while an
            // empty but readable list returns an empty row list.
            if (ComArrayRead.OrUnreadable(readBodyList, key, tally) is not { } entries)
                return null;

            var rows = new List<Dictionary<string, object?>>();
            foreach (var entry in entries)
            {
                // A non-body entry is recorded as a miss and is not added as a row, so the row
                // count stays at the number of readable bodies.
                if (entry is not IBody2 body)
                {
                    tally.Miss(key, "one entry in the body list is not an IBody2");
                    continue;
                }
                var row = new Dictionary<string, object?>();
                readRow(row, body);
                rows.Add(row);
            }
            return rows;
        }

        internal string ListBodies(IModelDoc2 doc)
        {
            if (ComInteropHelpers.SwDocumentType(doc) is not { } docType)
                return JsonSerializer.Serialize(new
                {
                    error = "SolidWorks did not answer what kind of document this is, so no tool can say whether it is the "
                        + "right kind. This is a read failure, not a wrong document.",
                });

            if (docType != (int)swDocumentTypes_e.swDocPART)
                return JsonSerializer.Serialize(new
                {
                    error = ProbeErrors.RequiresDocumentType("list_bodies", docType, swDocumentTypes_e.swDocPART),
                });

            try
            {
                if (doc is not IPartDoc part)
                    return JsonSerializer.Serialize(new { error = ProbeErrors.InterfaceUnavailable("IPartDoc", swDocumentTypes_e.swDocPART) });

                // One tally across every body on BOTH lists: when the list read
                // fails the tool still returns its ordinary success payload (no
                // "error" key — the bodyCount-absent contract below depends on it),
                // so the only place the failure can be recorded is unreadableCount.
                var tally = new ProbeReadTally();

                // GetBodies2 filter: solid bodies, then surface bodies. Without the second list
                // a surface-only reference part reports "0 bodies" and is indistinguishable from
                // a genuinely empty document.
                var solidBodies = ReadBodyRows(() => part.GetBodies2((int)swBodyType_e.swSolidBody, false),
                    SolidBodiesKey, tally, (row, body) =>
                    {
                        // The row's name key reuses CustomPropertyNameKey, which is "name", so the
                        // body rows and the property rows share one spelling.
                        tally.Read(row, CustomPropertyNameKey, () => body.Name);
                        tally.Read(row, "faceCount", () => body.GetFaceCount());
                        tally.Read(row, "visible", () => body.Visible);
                        tally.Read(row, "volumeMm3", () => BodyVolumeMm3(body));
                        tally.Read(row, "boxMm", () => BodyBoxMm(body));
                    });

                var surfaceBodies = ReadBodyRows(() => part.GetBodies2((int)swBodyType_e.swSheetBody, false),
                    SurfaceBodiesKey, tally, (row, body) =>
                    {
                        tally.Read(row, CustomPropertyNameKey, () => body.Name);
                        tally.Read(row, "faceCount", () => body.GetFaceCount());
                    });

                return JsonSerializer.Serialize(new
                {
                    // Absent (see AbsentMeansUnread) when the list could not be
                    // enumerated at all.
                    bodyCount = solidBodies?.Count,
                    bodies = solidBodies,
                    surfaceBodyCount = surfaceBodies?.Count,
                    surfaceBodies,
                    unreadableCount = tally.Warning("this part's bodies"),
                    note = "bodyCount/bodies are SOLID bodies (bodyCount > 1 means a multi-body part — each is a separate "
                        + "solid the user may pattern, combine, or split). surfaceBodyCount/surfaceBodies are surface/sheet "
                        + "reference bodies (e.g. imported geometry). If surfaceBodyCount > 0 and bodyCount == 0, this is a "
                        + "surface-only reference part — do NOT knit/thicken/sew it; measure it (get_body_topology / "
                        + "get_face_geometry, which also read surface-body faces) and rebuild it as native solid features in "
                        + "a new part. A count that is ABSENT means the body enumeration itself failed — it never means zero.",
                }, AbsentMeansUnread);
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { error = "list_bodies failed: " + ex.Message });
            }
        }

        /// <summary>
        /// Per-component fixed state and mate-solver constraint status — the first
        /// checks the brief names on any assembly.
        /// Ground: [VELLAFEN] SolidWorks component/assembly — GetConstrainedStatus
        /// </summary>
        internal string GetAssemblyStatus(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
        {
            if (ComInteropHelpers.SwDocumentType(doc) is not { } docType)
                return JsonSerializer.Serialize(new
                {
                    error = "SolidWorks did not answer what kind of document this is, so no tool can say whether it is the "
                        + "right kind. This is a read failure, not a wrong document.",
                });

            var refusal = AssemblyProbeRequest.RefusalText(docType, "get_assembly_status");
            if (refusal != null)
                return JsonSerializer.Serialize(new { error = refusal });

            try
            {
                if (doc is not IAssemblyDoc asm)
                    return JsonSerializer.Serialize(new { error = ProbeErrors.InterfaceUnavailable("IAssemblyDoc", swDocumentTypes_e.swDocASSEMBLY) });

                var comps = new List<object>();
                var fixedCount = 0;
                var floatingCount = 0;
                var fullyConstrained = 0;
                var overConstrained = 0;
                var unreadableFixedState = 0;
                var unreadableConstrainedStatus = 0;

                var topLevelOnly = ToolInputReader.GetBool(input, "topLevelOnly", false);
                var includeDegreesOfFreedom = ToolInputReader.GetBool(input, "includeDegreesOfFreedom", true);
                // topLevelOnly defaults to false, so subassembly children are listed too, unless
                // the caller asks otherwise.
                var compsRaw = asm.GetComponents(topLevelOnly) as object[];
                if (compsRaw != null)
                    foreach (var raw in compsRaw)
                    {
                        if (raw is not IComponent2 comp) continue;
                        bool? isFixed = null;
                        try { isFixed = comp.IsFixed(); }
                        catch (Exception ex) { Logger.Debug("[Probe] IsFixed failed: " + ex.Message); }

                        var componentName = SolidWorksProbeTools.SafeComponentName(comp);
                        var suppressionState = SolidWorksProbeTools.SafeSuppression(comp);
                        var statusText = DescribeConstrainedStatus(comp, isFixed,
                            out var fullyConstrainedHere, out var overConstrainedHere);

                        // A null isFixed is counted as unreadable, never as floating, so
                        // fixedCount plus floatingCount plus unreadableFixedStateCount always
                        // equals count.
                        if (isFixed == true) fixedCount++;
                        else if (isFixed == false) floatingCount++;
                        else unreadableFixedState++;

                        // A component that read cleanly but is not fully constrained adds to
                        // neither counter. An unread one adds only to the unreadable counter.
                        if (fullyConstrainedHere == true) fullyConstrained++;
                        else if (fullyConstrainedHere == null) unreadableConstrainedStatus++;

                        if (overConstrainedHere == true) overConstrained++;

                        var row = new Dictionary<string, object?>
                        {
                            [CustomPropertyNameKey] = componentName,
                            ["isFixed"] = isFixed,
                            ["suppressionState"] = suppressionState == -1 ? null : suppressionState,
                            ["suppressionLabel"] = SolidWorksProbeTools.SuppressionLabel(suppressionState),
                            ["constrainedStatus"] = statusText,
                            ["dof"] = (Dictionary<string, object?>)
                                ComponentDegreesOfFreedom.ReadOrExplain(comp, isFixed, includeDegreesOfFreedom),
                        };
                        comps.Add(row);
                    }

                return JsonSerializer.Serialize(new
                {
                    count = comps.Count,
                    fixedCount,
                    floatingCount,
                    unreadableFixedStateCount = unreadableFixedState,
                    unreadableConstrainedStatusCount = unreadableConstrainedStatus,
                    fullyConstrainedCount = fullyConstrained,
                    overConstrainedCount = overConstrained,
                    components = comps,
                    readWarning = AssemblyStatusReadWarning(unreadableFixedState, unreadableConstrainedStatus),
                    note = "constrainedStatus is the mate solver's verdict per component: do NOT add mates to a FullyConstrained "
                        + "component (over-defining), and treat OverConstrained/NoSolution as a mate problem to fix before adding anything. "
                        + "dof names the free motion the MATES leave: remainingCount, rotationAxes[] (pointMm + directionUnit, assembly "
                        + "space) and translationDirections[] (unit vectors) — read it to say WHICH way a component can still move "
                        + "instead of only that it can. "
                        + "First checks on any assembly: is the base component fixed, and are the rest fully mated?",
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { error = "get_assembly_status failed: " + ex.Message });
            }
        }

        /// <summary>
        /// The mate solver's verdict for one component and which of the two flags it
        /// sets. The flags come back null when the verdict is unread rather than
        /// false, because the tally counts the three shapes separately.
        /// Ground: [VELLAFEN] IComponent2 — GetConstrainedStatus
        /// Link: https://help.solidworks.com/2021/English/api/sldworksapi/SolidWorks.Interop.sldworks~SolidWorks.Interop.sldworks.IComponent2~GetConstrainedStatus.html
        /// Ground: [VELLAFEN] IComponent2 — IsFixed
        /// </summary>
        internal static string? DescribeConstrainedStatus(
            IComponent2 comp,
            bool? isFixed,
            out bool? isFullyConstrained,
            out bool? isOverConstrained)
        {
            swConstrainedStatus_e status;
            try { status = (swConstrainedStatus_e)comp.GetConstrainedStatus(); }
            catch (Exception ex)
            {
                Logger.Debug("[Probe] GetConstrainedStatus failed: " + ex.Message);
                isFullyConstrained = null;
                isOverConstrained = null;
                return null;
            }

            isFullyConstrained = status == swConstrainedStatus_e.swFullyConstrained;
            // NoSolution and InvalidSolution are folded into over-constrained, because each is a
            // mate problem the note says to fix before adding mates.
            isOverConstrained = status is swConstrainedStatus_e.swOverConstrained
                or swConstrainedStatus_e.swNoSolution
                or swConstrainedStatus_e.swInvalidSolution;
            // A fixed component whose verdict the solver leaves unknown would read as a
            // defect on the base component — say "Fixed" instead when that is what it is.
            if (status == swConstrainedStatus_e.swUnknownConstraint && isFixed == true)
                return "Fixed";
            return FeatureErrorScan.PrettifyEnumName(status.ToString());
        }

        /// <summary>
        /// Non-null exactly when at least one count in a get_assembly_status reply is
        /// unknown rather than zero — the same argument every other probe already makes
        /// about absent keys, applied to the per-component verdicts the model reads.
        /// </summary>
        internal static string? AssemblyStatusReadWarning(int unreadableFixedState, int unreadableConstrainedStatus)
        {
            var parts = new List<string>();
            if (unreadableFixedState > 0)
                parts.Add(
                    $"{unreadableFixedState} component(s) would not report whether they are fixed. isFixed is null on "
                    + "those rows — that is a READ failure, not a floating component. Do not conclude the assembly is "
                    + "under-constrained from this reply.");
            if (unreadableConstrainedStatus > 0)
                parts.Add(
                    $"{unreadableConstrainedStatus} component(s) would not report their mate-solver status. "
                    + "constrainedStatus is null on those rows and they count towards neither fullyConstrainedCount "
                    + "nor overConstrainedCount — that is a READ failure, not an unmated component. Do not add mates "
                    + "to a component on the strength of this reply.");
            return parts.Count > 0 ? string.Join(" ", parts) : null;
        }

        /// <summary>
        /// One light read of document meta.
        /// Ground: [VELLAFEN] IModelDoc2 — doc meta
        /// </summary>
        internal string GetDocMeta(IModelDoc2 doc)
        {
            var meta = _extractor.ExtractDocMetaOnly(doc);
            return JsonSerializer.Serialize(new
            {
                docType = meta.DocumentType ?? "",
                fileName = meta.DocumentName ?? "",
                filePath = meta.FilePath ?? "",
                activeConfig = meta.ActiveConfiguration ?? "",
                units = meta.Units ?? new Dictionary<string, string>(),
                configurations = meta.Configurations ?? new List<string>(),
            });
        }
        /// <summary>
        /// Display material: shading preview from the MaterialPropertyValues array,
        /// optional catalog assignment from PartDoc, plus a best-effort body RGB fallback.
        /// Ground: [VELLAFEN] SolidWorks part/document — display material vs physical material
        /// </summary>
        internal string GetDocumentDisplayMaterial(IModelDoc2 doc)
        {
            // Unlike the other probes, this reads the type directly, so a failed type read throws
            // instead of giving the read-failure reply.
            var docType = doc.GetType();
            if (docType == (int)swDocumentTypes_e.swDocDRAWING)
            {
                return JsonSerializer.Serialize(new
                {
                    error = "Drawing documents do not expose part body display material here. Open the part or assembly, "
                        + "or ask about geometry in a referenced model.",
                });
            }

            var root = new Dictionary<string, object?>();

            root["docType"] = docType == (int)swDocumentTypes_e.swDocPART ? "Part"
                : docType == (int)swDocumentTypes_e.swDocASSEMBLY ? "Assembly" : "Unknown";

            var mat = TryReadMaterialPropertyValuesArray(doc);
            // Nine coefficients give the full shading set. Three to eight keep only RGB, with a
            // note saying how many came back.
            if (mat != null && mat.Length >= 9)
            {
                root["materialPropertyValues"] = new Dictionary<string, double>
                {
                    ["red"] = mat[0], ["green"] = mat[1], ["blue"] = mat[2],
                    ["ambient"] = mat[3], ["diffuse"] = mat[4], ["specular"] = mat[5],
                    ["shininess"] = mat[6], ["transparency"] = mat[7], ["emission"] = mat[8],
                };
            }
            else if (mat != null && mat.Length >= 3)
            {
                root["materialPropertyValues"] = new Dictionary<string, double>
                {
                    ["red"] = mat[0], ["green"] = mat[1], ["blue"] = mat[2],
                };
                root["materialPropertyValuesNote"] = $"Only {mat.Length} coefficients returned; expected 9 for full shading.";
            }

            if (doc is IPartDoc part)
            {
                var config = doc.ConfigurationManager?.ActiveConfiguration?.Name ?? "";
                try
                {
                    // If the configuration-specific name read throws, the legacy read without a
                    // config is tried next. If both fail, assignedMaterial is left absent.
                    var dbName = part.GetMaterialPropertyName2(config, out var database);
                    if (!string.IsNullOrWhiteSpace(dbName))
                        root["assignedMaterial"] = new Dictionary<string, string?> { [CustomPropertyNameKey] = dbName, ["database"] = database };
                }
                catch
                {
                    try
                    {
                        var legacy = part.GetMaterialPropertyName(out var database);
                        if (!string.IsNullOrWhiteSpace(legacy))
                            root["assignedMaterial"] = new Dictionary<string, string?> { [CustomPropertyNameKey] = legacy, ["database"] = database };
                    }
                    catch { /* optional */ }
                }
            }

            // Heuristic-only top-level color (GetBodyColors unreliable).
            var topModelColor = s_displayMaterialColorExtractor.ExtractModelColor(doc);
            if (topModelColor != null)
            {
                root["inferredDisplayColor"] = new Dictionary<string, object?>
                {
                    ["r"] = topModelColor.R,
                    ["g"] = topModelColor.G,
                    ["b"] = topModelColor.B,
                    ["hex"] = topModelColor.ToHex(),
                    ["source"] = topModelColor.Source,
                };
            }

            if (docType == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                var comps = s_displayMaterialColorExtractor.ExtractAllAssemblyColors(doc);
                if (comps.Count > 0)
                {
                    // At most 24 component colors are reported, and the truncated flag is added
                    // only when more existed.
                    root["componentPartColors"] = comps.Take(24).Select(c => new Dictionary<string, object?>
                    {
                        ["hex"] = c.ToHex(),
                        ["r"] = c.R,
                        ["g"] = c.G,
                        ["b"] = c.B,
                        ["source"] = c.Source,
                    }).ToList();
                    if (comps.Count > 24)
                        root["componentPartColorsTruncated"] = true;
                }
            }

            // An error is written only when no source at all answered. Any single source that
            // answered means there is no error key.
            if (mat == null && topModelColor == null && !root.ContainsKey("assignedMaterial") &&
                !root.ContainsKey("componentPartColors"))
            {
                root["error"] = "Could not read display material or color from this document.";
            }

            return JsonSerializer.Serialize(root);
        }

        static double[]? TryReadMaterialPropertyValuesArray(IModelDoc2 doc)
        {
            object? raw = null;
            try
            {
                // The part interface is tried first. The document-level property is the fallback
                // when that yields nothing or throws.
                if (doc is IPartDoc pd)
                    raw = pd.MaterialPropertyValues;
            }
            catch { /* fall back to generic property */ }

            if (raw == null)
            {
                try { raw = doc.MaterialPropertyValues; }
                catch { return null; }
            }

            if (raw == null)
                return null;

            // Fewer than three values cannot form an RGB, so such a result is treated as unread.
            if (raw is double[] arr)
                return arr.Length >= 3 ? arr : null;

            if (raw is object[] objs && objs.Length >= 3)
            {
                // At most 9 values are kept. If any single value is unreadable, the whole array
                // counts as unread rather than containing a zero.
                var n = Math.Min(9, objs.Length);
                var acc = new double[n];
                for (var i = 0; i < n; i++)
                {
                    try { acc[i] = NumberTokens.Read(objs[i]); }
                    catch { return null; }
                }

                return acc;
            }

            return null;
        }
        /// <summary>
        /// Whole-model mass/volume/centroid as SolidWorks currently reports them.
        ///
        /// Mass properties alone conceal a defective part — a multi-body build sums every
        /// body into one number — so the per-body trace, and for several bodies whether
        /// they actually meet, is read on the first call and carried in the SAME reply.
        /// Ground: [VELLAFEN] "MassPropertyDefensive"
        /// Ground: [VELLAFEN][MS] IMassProperty2 — CenterOfMass, Mass, SurfaceArea, Volume + GetBodyBox/GetMassProperties
        /// </summary>
        internal string GetMassProperties(IModelDoc2 doc)
        {
            return JsonSerializer.Serialize(ReadMassProperties(doc, out _));
        }

        static Dictionary<string, object?> MassPropertiesError(string message)
            => new() { ["error"] = message };

        /// <summary>
        /// The whole mass-property reply, with the figures a caller derives SI density
        /// from handed back on the way out instead of read a second time.
        /// Ground: [VELLAFEN] "ModelDoc2 — GetPartBox — whole part / assembly bounding box"
        /// + "IMassProperty2 — Mass/Volume/CenterOfMass" + "IModelDocExtension — CreateMassProperty"
        /// </summary>
        internal static Dictionary<string, object?> ReadMassProperties(IModelDoc2 doc, out MassPropertyGeometry? geometry)
        {
            geometry = null;
            if (ComInteropHelpers.SwDocumentType(doc) is not { } docType)
                return MassPropertiesError(
                    "SolidWorks did not answer what kind of document this is, so no tool can say whether it is the "
                    + "right kind. This is a read failure, not a wrong document.");

            if (docType == (int)swDocumentTypes_e.swDocDRAWING)
                return MassPropertiesError("Mass properties are not available for drawing documents. Open the referenced part or assembly.");

            try
            {
                var ext = doc.Extension;
                if (ext == null)
                    return MassPropertiesError("IModelDocExtension is null.");

                var massProp = MassPropertyReader.Create(ext, out var error);
                if (massProp == null)
                    return MassPropertiesError(error);

                var root = new Dictionary<string, object?>
                {
                    ["frame"] = MeasurementFrame.ForDocument(doc),
                };

                double? massKg = null;
                double? volMm3 = null;
                try
                {
                    // The method call is tried first and the property read is used as the
                    // fallback. Either one may be what the host exposes on IMassProperty2.
                    var mass = ComInteropHelpers.SafeInvokeDouble(massProp, "Mass")
                        ?? ComInteropHelpers.SafeGetPropertyDouble(massProp, "Mass");
                    // Mass is rounded to 9 decimals (micrograms in kg). Volume, area and density
                    // are left unrounded for computation.
                    if (mass.HasValue) massKg = Math.Round(mass.Value, MassKgDecimals);
                }
                catch { /* non-macro hosts often return non-double */ }

                double? volume = null;
                try
                {
                    volume = ComInteropHelpers.SafeInvokeDouble(massProp, "Volume")
                        ?? ComInteropHelpers.SafeGetPropertyDouble(massProp, "Volume");
                }
                catch { /* non-macro hosts often return non-double */ }
                if (volume.HasValue)
                {
                    root["volumeM3"] = volume.Value; // SI, for computation only
                    volMm3 = MeasurementPrecision.VolumeMm3FromCubicMeters(volume.Value);
                }

                double? surfaceAreaM2 = null;
                try
                {
                    surfaceAreaM2 = ComInteropHelpers.SafeInvokeDouble(massProp, "SurfaceArea")
                        ?? ComInteropHelpers.SafeGetPropertyDouble(massProp, "SurfaceArea");
                }
                catch { /* non-macro hosts often return non-double */ }
                if (surfaceAreaM2.HasValue)
                {
                    root["surfaceAreaM2"] = surfaceAreaM2.Value; // SI, for computation
                    root["surfaceAreaMm2"] = MeasurementPrecision.AreaMm2FromSquareMeters(surfaceAreaM2.Value);
                }

                double? densityKgM3 = null;
                try
                {
                    densityKgM3 = ComInteropHelpers.SafeInvokeDouble(massProp, "Density")
                        ?? ComInteropHelpers.SafeGetPropertyDouble(massProp, "Density");
                }
                catch { /* non-macro hosts often return non-double */ }
                if (densityKgM3.HasValue)
                    root["densityKgPerM3"] = densityKgM3.Value; // SI, for computation

                try
                {
                    // CenterOfMass is (x, y, z) in metres.
                    if (ComInteropHelpers.SafeGetPropertyArray(massProp, "CenterOfMass") is double[] c && c.Length >= 3)
                    {
                        root["centerOfMassM"] = new[] { c[0], c[1], c[2] }; // SI (metres), for computation
                        root["centerOfMassMm"] = MeasurementPrecision.LengthMmFromMeters(c[0], c[1], c[2]);
                    }
                }
                catch { /* non-macro hosts often return non-double */ }

                string? materialFromComponent = null;
                if (doc is IPartDoc pd)
                {
                    var config = doc.ConfigurationManager?.ActiveConfiguration?.Name ?? "";
                    var comp = ComponentMaterialReader.ReadFromPart(pd, config);
                    // materialStatus is written even when no name resolved, so the caller can see
                    // why a material is missing rather than only that it is.
                    root["materialStatus"] = comp.Status.ToString();
                    if (!string.IsNullOrWhiteSpace(comp.Name))
                        materialFromComponent = comp.Name;
                    if (!string.IsNullOrWhiteSpace(comp.Detail))
                        root["materialUnavailableReason"] = comp.Detail;
                }

                var boxMm = TryReadModelBoxMeters(doc);

                // Per-body structure: describing a multi-body part as "one body" is as
                // wrong as describing it as "none".
                int? bodyCountForTopology = null;
                if (doc is IPartDoc partDocForBodies)
                {
                    try
                    {
                        // swSolidBody filter; GetBodies2 returns object[] of IBody2.
                        var rawBodies = partDocForBodies.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[] ?? [];
                        if (rawBodies.Length > 0)
                        {
                            bodyCountForTopology = rawBodies.Length;
                            var solidBodiesList = new List<object?>();
                            var extents = new List<BodyExtent>();
                            var bodyIndex = -1;
                            foreach (var bid in rawBodies)
                            {
                                if (bid is not IBody2 body) continue;
                                // bodyIndex advances only for entries that really are IBody2, so
                                // the index stays aligned with the extents list and not with the
                                // raw array. A non-body entry therefore shifts every later index
                                // by one.
                                bodyIndex++;
                                var bm = new Dictionary<string, object?>();
                                try { bm[CustomPropertyNameKey] = body.Name; } catch { /* optional */ }
                                try
                                {
                                    // Per-body mass uses the whole-model density, so it is skipped
                                    // entirely when that density was unread. Without a density
                                    // there would be no honest mass, and a fake density of 1000
                                    // must not stand in for it.
                                    if (densityKgM3.HasValue &&
                                        body.GetMassProperties(densityKgM3.Value) is double[] bmp && bmp.Length >= 6)
                                    {
                                        bm["volumeMm3"] = MeasurementPrecision.VolumeMm3FromCubicMeters(bmp[3]);
                                        // bmp holds the centroid (0 to 2), the volume (3) and the
                                        // mass in kg (5). It is needle-checked at length 6, so
                                        // index 5 always exists here.
                                        bm["massKg"] = Math.Round(bmp[5], MassKgDecimals);
                                        // 1000 serves here as the grams-per-kilogram factor, not
                                        // as a density. For example, 0.0125 kg becomes 12.5 g.
                                        bm["massG"] = Math.Round(bmp[5] * BodyVolumeProbeDensityKgPerM3, 3); // kg -> g
                                        bm["centerOfMassMm"] = new[]
                                        {
                                            MeasurementPrecision.LengthMmFromMeters(bmp[0]),
                                            MeasurementPrecision.LengthMmFromMeters(bmp[1]),
                                            MeasurementPrecision.LengthMmFromMeters(bmp[2]),
                                        };
                                    }
                                }
                                catch { /* optional */ }
                                try
                                {
                                    if (body.GetBodyBox() is double[] bbox && bbox.Length >= 6)
                                    {
                                        var bbmm = new[]
                                        {
                                            MeasurementPrecision.LengthMmFromMeters(bbox[0]),
                                            MeasurementPrecision.LengthMmFromMeters(bbox[1]),
                                            MeasurementPrecision.LengthMmFromMeters(bbox[2]),
                                            MeasurementPrecision.LengthMmFromMeters(bbox[3]),
                                            MeasurementPrecision.LengthMmFromMeters(bbox[4]),
                                            MeasurementPrecision.LengthMmFromMeters(bbox[5]),
                                        };
                                        bm["extentsMm"] = new
                                        {
                                            minX = bbmm[0],
                                            minY = bbmm[1],
                                            minZ = bbmm[2],
                                            maxX = bbmm[3],
                                            maxY = bbmm[4],
                                            maxZ = bbmm[5],
                                        };
                                        // The body name is read before the box, so a body whose
                                        // Name threw still gets a fallback label built from its
                                        // position among the IBody2 entries, counted from one: the
                                        // third readable body becomes "Body3".
                                        var bodyName = bm.TryGetValue(CustomPropertyNameKey, out var nm) ? nm as string : null;
                                        extents.Add(new BodyExtent(bodyIndex, bodyName ?? $"Body{bodyIndex + 1}", bbmm));
                                    }
                                }
                                catch { /* optional */ }
                                if (bm.Count > 0) solidBodiesList.Add(bm);
                            }
                            if (solidBodiesList.Count > 0)
                                root["bodies"] = solidBodiesList;

                            // Measured, not modelled: the probe calls SolidWorks's own
                            // GetClosestDistance. Axis-aligned boxes cannot tell a bolt
                            // passing THROUGH a plate from one bearing on its outer face.
                            if (rawBodies.Length > 1)
                            {
                                // Boxes within 0.05 mm of each other count as meeting. This
                                // absorbs rounding on faces that are meant to be coincident, and
                                // the same figure is quoted in the disconnected warning text.
                                const double proximityToleranceMm = 0.05;
                                var probe = SolidWorksBodyContactProbe.For(rawBodies, extents);
                                var report = BodyConnectivity.Analyze(extents, probe, proximityToleranceMm);
                                root["structure"] = BodyStructureReport.From(extents, rawBodies.Length, probe);
                                // Bodies whose box could not be read have no extent, so
                                // connectivity is judged on fewer bodies than the part holds. For
                                // example, five bodies with four boxes read gives one unmeasured
                                // body, and the note says so rather than hiding it.
                                var unmeasuredNote = rawBodies.Length > extents.Count
                                    ? " " + BodyStructureReport.UnmeasuredBodiesNote(rawBodies.Length - extents.Count)
                                    : "";

                                string warning;
                                if (!report.IsSingleAssembly)
                                {
                                    warning =
                                        $"This part contains {rawBodies.Length} solid bodies that form {report.IslandCount} DISCONNECTED GROUPS — measured, not inferred: no "
                                        + "bounding box in one group comes within "
                                        + $"{proximityToleranceMm} mm of any box "
                                        + "in another. Bodies that never meet are not a mechanism: nothing transmits load, a pin has only one thing "
                                        + "to pass through, and the object cannot be assembled or manufactured. The whole-part mass and centre-of-mass "
                                        + "above describe them as if they were joined, so those numbers do not describe a real object. Isolated bodies: "
                                        + string.Join(", ", report.LoneBodyNames.Take(8))
                                        + ". FIX IT: move each floating body so its mating face is COINCIDENT with the face it joins to (edit its sketch "
                                        + "coordinates or the feature's depth), and create it with merge=false so it stays a distinct body while touching. "
                                        + "Never hold parts apart with an air gap, and never bury one inside another to close the gap — bodies that share "
                                        + "volume are not manufacturable and double-count in the part mass. If the split is unintended it is usually an "
                                        + "extrude DIRECTION error: compare the per-body extentsMm above and fix the offending feature with "
                                        + "edit_extrude/flipDirection.";
                                }
                                else if (!report.AnyBoxOverlap)
                                {
                                    warning =
                                        $"This part contains {rawBodies.Length} SEPARATE solid bodies that meet without "
                                        + "interpenetrating, so they are connected. Only for a brief that asks for ONE part file holding several bodies; "
                                        + "a product of separate parts is built as part files inserted into an assembly. If you meant this to be a single "
                                        + "component instead, fuse them with combine_bodies(operation='add').";
                                }
                                else
                                {
                                    warning =
                                        $"This part contains {rawBodies.Length} solid bodies that are CONNECTED but {report.BoxOverlaps.Count} pair(s) INTERPENETRATE — their bounding "
                                        + $"boxes share up to {report.DeepestBoxOverlapMm} mm of the same space "
                                        + $"({string.Join(", ", report.BoxOverlaps.Take(4).Select(o => $"{o.BodyA}/{o.BodyB} {o.OverlapMm} mm"))}). "
                                        + "Bodies that occupy the same volume are not manufacturable and the whole-part mass above double-counts the "
                                        + "shared material, so it does not describe a real object. Distinct bodies must MEET at a shared face, not sink "
                                        + "into each other: move or resize the offending body so its mating face is coincident with the face it sits on "
                                        + "(edit its sketch position or the feature depth). Confirm with get_body_topology. If they are meant to be one "
                                        + "component, fuse them with combine_bodies(operation='add').";
                                }

                                root["disconnectedBodyWarning"] = warning + unmeasuredNote;
                            }
                        }
                    }
                    catch { /* optional */ }
                }

                // geometry is only assigned after every read has been attempted, so the out value
                // always carries whatever did resolve. A null field in it means that one read was
                // missing.
                geometry = new MassPropertyGeometry(massKg, volMm3, materialFromComponent, bodyCountForTopology, boxMm);
                geometry.WriteTo(root);

                return root;
            }
            catch (Exception ex)
            {
                // The out value is reset on failure so a caller never derives density from the
                // partial figures of a run that threw.
                geometry = null;
                return MassPropertiesError("get_mass_properties failed: " + ex.Message);
            }
        }

        /// <summary>One custom-property set: its rows, the count the manager declares, and whether every name was listed.</summary>
        internal readonly record struct CustomPropertySet(
            List<Dictionary<string, object?>> Rows,
            int DeclaredCount,
            bool EnumerationComplete)
        {
            internal static CustomPropertySet Unreadable(List<Dictionary<string, object?>> rows, int declaredCount)
                => new CustomPropertySet(rows, declaredCount, false);
        }

        /// <summary>The component documents' equations, with totals and whether the walk stopped early.</summary>
        private readonly record struct ComponentEquationCensus(
            List<Dictionary<string, object?>> Components,
            int EquationCount,
            int GlobalVariableCount,
            bool Truncated)
        {
            /// <summary>
            /// This is the empty census for parts and unreadable component lists. It is not
            /// truncated and its totals are zero.
            /// </summary>
            public static ComponentEquationCensus None { get; } =
                new ComponentEquationCensus(new List<Dictionary<string, object?>>(), 0, 0, false);
        }
    }
}
