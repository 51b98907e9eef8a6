/*
 * Holds the shared state of a partial probe-tool class that runs SolidWorks reads and feature
 * edits for an agent, and implements its bill-of-materials read. The constructor checks the
 * SolidWorks application, the UI invoke target and the extractor, then builds the revocable
 * invoker, the thread dispatcher, the helper readers and a feature dispatcher that writes to a
 * combined audit sink. BeginRun resets the dispatcher's checkpoint and then binds the run to the
 * document SolidWorks has active, on the SolidWorks thread. RebindAfter repeats that binding after
 * a handler finishes, even when the handler throws. HandleGetBom walks the assembly's components
 * and groups them by normalized path plus configuration. It reads material and geometry once per
 * group through a cache, then sorts the rows, truncates them and totals the mass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.Shared;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xarial.XCad.SolidWorks;

namespace Vellafen.AddIn.Core.DynamicContext
{
    public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
    {
        // @@machine:observability.attribution.component_rollup
        private const string BomKeySeparator = "\0";
        private readonly SldWorks _swApp;
        /// <summary>
        /// The invoke target is shared by the revocable invoker and the SolidWorks thread
        /// dispatcher, so all marshalled work goes through the same UI thread.
        /// </summary>
        private readonly ISynchronizeInvoke _uiInvokeTarget;
        private readonly FeatureTreeExtractor _extractor;
        private readonly ILogger? _logger;
        private readonly RegistryKnowledgeBase? _registryKnowledgeBase;
        private readonly WebSearchClient? _webSearchClient;

        // @@machine:transport.drawing_capture.prefer_current_sheet
        // @@machine:transport.drawing_capture.focus_via_modeldoc_only
        private readonly ScreenshotService _screenshotService;
        /// <summary>
        /// Holds 2020 or 2025 only, because the constructor maps every other year to 2020.
        /// </summary>
        private readonly int _apiTargetYear;
        private readonly FeatureDispatcher _featureDispatcher;

        /// <summary>
        /// Created inline, so each probe-tools instance owns its own fetch client.
        /// </summary>
        private readonly WebFetchClient _webFetchClient = new();

        // @@machine:pipeline.drawing.tool_rag_retrieval
        // @@machine:tool.registry.client_type_rag
        private readonly RagClient _ragClient = new();

        private readonly InPlaceSave _inPlaceSave =
            new(Vellafen.AddIn.Core.Drawings.DrawingWriterLocation.ForThisAddIn());

        private readonly SelectionSnapshotStore? _selectionSnapshotStore;
        private readonly RevocableUiInvoker _revocableInvoker;
        private readonly ISolidWorksThreadDispatcher _solidWorksThread;

        private readonly ProbeComponentScope _componentScope;
        private readonly ProbeDocumentReads _documentReads;
        private readonly ProbeDiagnosticsReads _diagnostics;

        internal const int UnreadableSuppression = -1;
        private const string ComponentRollupKeySeparator = "\0";
        private const int MaxFeatureDimensionsEmitted = 64;
        private const int MaxDocumentDimensionsEmitted = 400;
        internal const double DefaultDimensionSearchToleranceMm = 0.05;
        internal const double DefaultDimensionSearchToleranceDeg = 0.5;
        internal const string SizingAxisLinear = "linear";
        internal const string SizingAxisRadial = "radial";
        internal const string SizingAxisNone = "none";
        private const string SetDimensionDirectlyHint = "Pass a listed 'name' (e.g. 'D1@Sketch1') to set_dimension as dimensionName.";
        private const string RadialResizeHint = "These dimensions size a circle, not a principal axis: set_dimension with a listed name and diameterMm or radiusMm — never a bare valueMm on a circular dimension.";
        private const string BoreResizeSuffix = " set_hole_diameter also resizes this bore.";
        private const string HoleWizardResizeSuffix = " A Hole Wizard hole is resized with edit_hole_wizard.";
        private const string NoAxisDimensionResizeHint = "No driving dimension controls a principal axis of this feature: add one with sketch_set_dimension, read the extrude's own depth dimension with get_feature_dimensions on the Boss-Extrude rather than its sketch, or drive an undimensioned circle with set_hole_diameter.";
        private const string NoDimensionsListedSuffix = " This feature lists NO driving dimensions, so do not invent 'D1@Sketch1' — it does not exist.";
        /// <summary>
        /// Besides capping feature searches, this also caps HandleGetBom's materialWarnings list at
        /// 20 entries.
        /// </summary>
        private const int FeatureSearchLimit = 20;
        private const double FuzzyNameMatchScore = 0.35;
        private const int FeatureListExtractionDepth = 2;
        internal const double ContactVolumeM3 = 1e-12;
        /// <summary>
        /// HandleGetBom compares this exact string, together with AssemblyDocumentType, against
        /// what DescribeReferencedType returns when it counts part and sub-assembly rows and picks
        /// the rows whose mass is totalled.
        /// </summary>
        internal const string PartDocumentType = "Part";
        internal const string AssemblyDocumentType = "Assembly";
        internal const string NewDocumentUnitKey = "units";
        internal const string NewDocumentNameKey = "name";
        private const int OpenDocumentMaxNearMisses = 8;

        /// <summary>
        /// NoteActiveDocument writes this on the SolidWorks thread and ActiveDocumentType reads it
        /// from any thread; volatile makes the latest write visible without a lock. It stays
        /// "Unknown" until a probe notes a document or a type read fails.
        /// </summary>
        private volatile string _activeDocumentType = "Unknown";

        private readonly LocateResolutionMemo _locateMemo = new();

        private DxfImportRecord? _lastDxfImport;

        private const int LiveSituationMarshalTimeoutMs = 1500;
        private const int ModelDigestMarshalTimeoutMs = 2250;

        internal const long UnknownDocRevision = -1L;
        internal const string HasActiveDocumentKey = "hasActiveDocument";
        private const string SituationModelKey = "model";
        private const string DigestMapKey = "map";
        private string? _modelDigestKey;
        private Dictionary<string, object>? _modelDigest;
        private const int MaxModelHealthIssues = 12;
        private const string DigestGeometryKey = "geometry";
        private const int MaxDigestFeatures = 60;
        private const int MaxDigestCustomProperties = 16;
        private const int MaxDigestCustomPropertyValueChars = 120;
        private const int MaxDigestChars = 3000;
        private const int MaxDigestMapChars = 2200;
        private const string DigestFeaturesKey = "features";
        private const string DigestCustomPropertiesKey = "customProperties";
        private const int MaxDigestPlacementFaces = 500;
        private const string BodyCountUnknownNote = " (WARNING: the body enumeration itself failed, so this count is a LOWER BOUND — there may be more bodies than listed. Do not conclude a body is absent from its absence here.)";
        private const int MinimumDistanceEntityCount = 2;
        internal const double MeasureNotApplicable = -1d;
        private const string LinearDimensionUnit = "mm";
        private const string AngularDimensionUnit = "deg";
        private const int MaxSnapshotDimensions = 2000;
        private const int SnapshotValueDecimals = 4;
        internal const string SetSelectionNeedsATargetError = "Provide pid, name (+ optional entityType), sketchName+sketchXMm/sketchYMm, or xMm/yMm/zMm (+ optional entityType). A key you are not using must be omitted — an empty string, an empty object or a null is read as unused, never as a selector.";
        internal const string FeatureSelectByIdType = "BODYFEATURE";
        internal const string LegacyFeatureSelectByIdType = "FEATURE";

        /// <summary>
        /// swApp, uiInvokeTarget and extractor are required and throw ArgumentNullException when
        /// null; every other dependency is optional.
        /// </summary>
        public SolidWorksProbeTools(
            SldWorks swApp,
            ISynchronizeInvoke uiInvokeTarget,
            FeatureTreeExtractor extractor,
            ILogger? logger = null,
            RegistryKnowledgeBase? registryKnowledgeBase = null,
            WebSearchClient? webSearchClient = null,
            int apiTargetYear = 2020,
            SelectionSnapshotStore? selectionSnapshotStore = null)
        {
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _uiInvokeTarget = uiInvokeTarget ?? throw new ArgumentNullException(nameof(uiInvokeTarget));
            // Both the invoker and the dispatcher are built from _uiInvokeTarget, so they must
            // come after it has been null-checked and assigned.
            _revocableInvoker = new RevocableUiInvoker(_uiInvokeTarget);
            _solidWorksThread = SolidWorksThreadDispatcher.For(_uiInvokeTarget);
            _extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
            _logger = logger;
            _registryKnowledgeBase = registryKnowledgeBase;
            _webSearchClient = webSearchClient;
            _screenshotService = new ScreenshotService(logger);

            // Only a supported API year is kept; any other year falls back to 2020.
            _apiTargetYear = (apiTargetYear == 2020 || apiTargetYear == 2025) ? apiTargetYear : 2020;
            // May stay null when the caller passes no snapshot store.
            _selectionSnapshotStore = selectionSnapshotStore;

            // _diagnostics takes _componentScope as an argument, so the component scope has to be
            // built first.
            _componentScope = new ProbeComponentScope(_swApp, _logger);
            _documentReads = new ProbeDocumentReads(_extractor);
            _diagnostics = new ProbeDiagnosticsReads(_logger, _componentScope);

            // Joins a CloudAuditSink and an AuditFileWriter into the single sink the feature
            // dispatcher below receives.
            IOperationAuditSink operationAuditSink = new CompositeAuditSink(
                new CloudAuditSink(),
                new AuditFileWriter(null, null));
            Logger.Info("[Observability] Native tool audit wired. The build transcript is ALWAYS-ON at %TEMP%\\Vellafen\\reports\\vellafen-build-*.jsonl and carries RAW absolute paths — it is a local record, not a shareable one.");

            // The dispatcher is handed only the native feature tools the registry reports as
            // enabled.
            _featureDispatcher = new FeatureDispatcher(
                swApp,
                operationAuditSink,
                AgentToolRegistry.EnabledNativeFeatureTools());
        }

        // @@machine:tool.dispatch.sta_work
        // @@machine:tool.seam.sta_adapter

        // @@machine:transport.threads.sta_revocation
        public void RevokeInFlight() =>
            _revocableInvoker.RevokeInFlight();

        /// <summary>
        /// What a revoked invocation returns.
        /// </summary>
        internal static string RevokedResultJson(string toolName) =>
            JsonSerializer.Serialize(new
            {
                ok = false,
                status = "revoked",
                error = "revoked_after_timeout",
                message = $"{toolName} was abandoned after SolidWorks stopped responding, so VELLAFEN refused to run it when SolidWorks recovered. Nothing was changed. Re-run the step if you still want it.",
            });

        /// <summary>
        /// Runs the work through the revocable invoker. If RevokeInFlight abandoned the call before
        /// it reached the UI thread, the onRevoked branch runs in its place: it logs a warning and
        /// returns the revoked JSON (ok false), so the caller gets a structured result and no
        /// change is made.
        /// </summary>
        private string InvokeRevocable(string toolName, Func<string> work) =>
            _revocableInvoker.Invoke(
                work,
                onRevoked: () =>
                {
                    Logger.Warn($"[Probe] {toolName} reached the SolidWorks UI thread after it was abandoned — refusing to run it.");
                    return RevokedResultJson(toolName);
                });

        /// <summary>
        /// Joins the session's document id and chat epoch with a colon; for example, DocId "A12"
        /// and epoch 3 give "A12:3", and a null session gives "no-session".
        /// </summary>
        private static string BuildAuditId(AgentSession? session)
        {
            return session is not null ? $"{session.DocId}:{session.ChatEpoch}" : "no-session";
        }

        /// <summary>
        /// Resets the run's checkpoint, which the feature dispatcher owns.
        /// </summary>
        public void ResetRunCheckpoint() =>
            _featureDispatcher.ResetRunCheckpoint();

        /// <summary>
        /// The type of the last live document any probe read, or "Unknown".
        /// </summary>
        public string ActiveDocumentType() => _activeDocumentType;

        /// <summary>
        /// Scopes TopologyHandles to the document's identity before the type is recorded. A null
        /// document records "None", and a type code read from IModelDoc2.GetType that throws leaves
        /// "Unknown".
        /// </summary>
        private void NoteActiveDocument(IModelDoc2? doc)
        {
            TopologyHandles.ScopeTo(RunDocumentBinding.IdentityOf(doc));
            try
            {
                _activeDocumentType = doc is null ? "None" : DocumentTypeNames.Name(doc.GetType());
            }
            catch (Exception)
            {
                _activeDocumentType = "Unknown";
            }
        }

        private void RebindRunDocumentToActive()
        {
            try
            {
                // ActiveDoc is null when nothing is open, and the `as` cast also yields null for a
                // non-IModelDoc2 object; in both cases Bind and NoteActiveDocument receive null.
                var active = _swApp.ActiveDoc as IModelDoc2;
                RunDocumentBinding.Bind(active);
                NoteActiveDocument(active);
            }
            catch
            {
                /* Focus is unreadable precisely when no document is open — nothing to re-bind to. */
            }
        }

        /// <summary>
        /// Re-binds the document the run stages against to whatever SolidWorks' focus points at NOW,
        /// on the SolidWorks thread.
        /// </summary>
        public void BindRunDocument()
        {
            // Marshals the re-bind onto the SolidWorks thread, so the ActiveDoc read and the
            // binding happen there and not on the caller's thread.
            _solidWorksThread.Invoke(RebindRunDocumentToActive);
        }

        /// <summary>Resets the run checkpoint, then binds the run's document.</summary>
        public void BeginRun()
        {
            // The checkpoint is reset before the document is bound, so the new run starts from a
            // cleared checkpoint against the currently focused document.
            ResetRunCheckpoint();
            BindRunDocument();
        }

        /// <summary>
        /// Runs a tool handler, then re-binds the run to whatever document is active afterwards, however the handler left it.
        /// </summary>

        // @@machine:pascal.route.post_mutation_rebind

        private string RebindAfter(Func<string> handler)
        {
            try
            {
                return handler();
            }
            finally
            {
                // Runs in finally, so the re-bind happens whether the handler returns or throws; a
                // thrown exception still propagates after the re-bind.
                RebindRunDocumentToActive();
            }
        }

        private string HandleGetBom(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
        {
            // Parses include-suppressed and max-rows options against the live document type; a
            // non-null requestError is returned unchanged before any component is read.
            var (requestError, request) = AssemblyProbeRequest.ForBom(ComInteropHelpers.SwDocumentType(doc), input);
            if (requestError != null)
            {
                return requestError;
            }

            // Guards against a document object that does not expose IAssemblyDoc even though the
            // request was accepted.
            if (doc is not IAssemblyDoc assembly)
            {
                return JsonSerializer.Serialize(new { error = ProbeErrors.InterfaceUnavailable("IAssemblyDoc", swDocumentTypes_e.swDocASSEMBLY) });
            }

            bool includeSuppressed = request.IncludeSuppressed;
            int maxRows = request.MaxRows;

            object[]? components;
            try
            {
                // In the SolidWorks API the false argument means not top-level only, so components
                // from every nesting level are returned, sub-assembly instances as well as the
                // parts inside them.
                components = assembly.GetComponents(false) as object[];
            }
            catch (Exception ex)
            {
                // A thrown read is reported as an error and never as zero rows, so a failed read
                // cannot be mistaken for an empty assembly.
                return JsonSerializer.Serialize(new { error = $"The component list could not be read ({ex.Message}). This is a READ failure, not an empty assembly — do not report an empty or partial BOM." });
            }

            if (components == null)
            {
                return JsonSerializer.Serialize(new { error = "IAssemblyDoc.GetComponents returned nothing. This is a READ failure, not an empty assembly — do not report an empty BOM." });
            }

            // Keys compare case-insensitively, so two paths that differ only in letter case merge
            // into one row.
            var rowsByKey = new Dictionary<string, BomRow>(StringComparer.OrdinalIgnoreCase);
            // Memoizes geometry per row key, so mass properties are computed once for each path
            // and configuration pair.
            var geometryCache = new Dictionary<string, (double? MassG, double? VolumeMm3, double[]? BoundingBoxMm, string? Reason)>(StringComparer.OrdinalIgnoreCase);
            // Keys whose material and geometry were read from a suppressed instance.
            var suppressedSeeded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Counts components whose referenced path is empty or unresolvable; they are skipped
            // and appear in no row.
            int unresolvedComponents = 0;
            // Counts every IComponent2 seen, including suppressed ones that are skipped and ones
            // whose path cannot be resolved, so it can exceed the sum of the row quantities.
            int componentInstances = 0;

            foreach (object item in components)
            {
                if (item is not IComponent2 component)
                {
                    continue;
                }

                componentInstances++;
                // The label can be "Suppressed", "Unreadable" or "IdMismatch" (the values this
                // method tests), among others, and it decides which counter the instance adds to
                // below.
                string suppression = SuppressionLabel(SafeSuppression(component));
                bool suppressed = suppression == "Suppressed";
                // An excluded suppressed instance has already been counted in componentInstances,
                // but it produces no row and no name.
                if (suppressed && !includeSuppressed)
                {
                    continue;
                }

                // A null path is turned into "" so the whitespace check below covers both the null
                // and the blank case.
                string path = LiveDocumentResolver.GetReferencedDocumentPath(component) ?? "";
                if (string.IsNullOrWhiteSpace(path))
                {
                    unresolvedComponents++;
                    continue;
                }

                string configuration = ComponentMaterialReader.ReferencedConfiguration(component) ?? "";
                // NUL cannot occur in a Windows path, so the separator keeps keys apart: path "a"
                // with configuration "bc" and path "ab" with configuration "c" give different
                // keys.
                string key = LiveDocumentResolver.NormalizeDocumentPath(path) + BomKeySeparator + configuration;
                // Material, geometry, exclusion and envelope flags come from the first instance
                // seen for a key, except that material and geometry read from a suppressed
                // instance are read again from the first unsuppressed one; later instances
                // otherwise only add to the counts and names.
                if (!rowsByKey.TryGetValue(key, out BomRow? row))
                {
                    row = new BomRow
                    {
                        Document = Path.GetFileName(path),
                        DocumentPath = path,
                        Configuration = configuration,
                        ComponentType = DescribeReferencedType(path),
                        ExcludedFromBom = SafeExcludeFromBom(component),
                        IsEnvelope = SafeIsEnvelope(component),
                    };

                    // Material is read only when the row is first created, so later instances of
                    // the same key do not read it again.
                    var material = ComponentMaterialReader.Read(component);
                    row.MaterialStatus = material.Status.ToString();
                    row.Material = material.Name;
                    row.MaterialUnavailableReason = material.Detail;

                    var geometry = ReadBomGeometry(component, key, geometryCache);
                    row.MassG = geometry.MassG;
                    row.VolumeMm3 = geometry.VolumeMm3;
                    row.BoundingBoxMm = geometry.BoundingBoxMm;
                    row.GeometryUnavailableReason = geometry.Reason;

                    rowsByKey[key] = row;
                    // Marks rows whose material and geometry came from a suppressed instance,
                    // whose referenced document may not be loaded.
                    if (suppressed)
                    {
                        suppressedSeeded.Add(key);
                    }
                }
                else if (!suppressed && suppressedSeeded.Remove(key))
                {
                    // Remove returns true only the first time, so this re-read happens at most
                    // once per key: at the first unsuppressed instance after a suppressed seed.
                    var material = ComponentMaterialReader.Read(component);
                    row.MaterialStatus = material.Status.ToString();
                    row.Material = material.Name;
                    row.MaterialUnavailableReason = material.Detail;

                    // The cached entry from the suppressed instance is dropped first; otherwise
                    // ReadBomGeometry would return that stale result and not read this instance.
                    geometryCache.Remove(key);
                    var geometry = ReadBomGeometry(component, key, geometryCache);
                    row.MassG = geometry.MassG;
                    row.VolumeMm3 = geometry.VolumeMm3;
                    row.BoundingBoxMm = geometry.BoundingBoxMm;
                    row.GeometryUnavailableReason = geometry.Reason;
                }

                // Only the first 24 instance names are kept per row, while the quantity counters
                // below keep counting every instance.
                if (row.Instances.Count < 24)
                {
                    row.Instances.Add(SafeComponentName(component));
                }

                // Each instance adds to exactly one counter; suppressed and unreadable instances
                // never add to Quantity, so they never add to the mass total.
                if (suppressed)
                {
                    row.SuppressedQuantity++;
                }
                else if (suppression == "Unreadable" || suppression == "IdMismatch")
                {
                    row.UnreadableQuantity++;
                }
                else
                {
                    row.Quantity++;
                }
            }

            // Sorts the highest quantity first and breaks ties by file name, ignoring case.
            List<BomRow> ordered = rowsByKey.Values
                .OrderByDescending(r => r.Quantity)
                .ThenBy(r => r.Document, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Truncation limits only the rows returned; counts, mass totals and warnings below
            // still use the full ordered list.
            bool truncated = ordered.Count > maxRows;
            List<BomRow> returned = ordered.Take(maxRows).ToList();
            List<BomRow> counted = ordered.Where(IsCountedTowardMass).ToList();
            List<BomRow> missingMass = counted.Where(r => !r.MassG.HasValue).ToList();

            // Sums quantity times massG over the counted part rows; for example, 12.5 g × 4 plus 3
            // g × 2 gives 56 g. Any counted row without a mass makes the total null with a reason,
            // while no counted rows at all give a null total with a null reason.
            double? totalMassG = counted.Count > 0 && missingMass.Count == 0
                ? Math.Round(counted.Sum(r => r.MassG!.Value * r.Quantity), 6)
                : null;

            // Flags part rows whose material is not Assigned, envelope and BOM-excluded rows
            // included, with at most FeatureSearchLimit entries.
            List<string> materialWarnings = ordered
                .Where(r => r.ComponentType == PartDocumentType && r.MaterialStatus != ComponentMaterialStatus.Assigned.ToString())
                .Select(r => $"{r.Document} ({r.MaterialStatus})")
                .Take(FeatureSearchLimit)
                .ToList();

            return JsonSerializer.Serialize(new
            {
                units = "mm/g",
                partRows = ordered.Count(r => r.ComponentType == PartDocumentType),
                subAssemblyRows = ordered.Count(r => r.ComponentType == AssemblyDocumentType),
                componentInstances,
                unresolvedComponents,
                truncated,
                rowsReturned = returned.Count,
                uniqueRows = ordered.Count,
                totalMassG,
                totalMassUnavailableReason = totalMassG.HasValue || missingMass.Count == 0
                    ? null
                    : "Not every part reported a mass, so no assembly total can be stated. Missing: " + string.Join(", ", missingMass.Take(8).Select(r => r.Document)),
                materialWarnings,
                rows = returned.Select(r => new
                {
                    document = r.Document,
                    documentPath = r.DocumentPath,
                    configuration = r.Configuration,
                    componentType = r.ComponentType,
                    quantity = r.Quantity,
                    suppressedQuantity = r.SuppressedQuantity,
                    unreadableQuantity = r.UnreadableQuantity,
                    excludedFromBom = r.ExcludedFromBom,
                    isEnvelope = r.IsEnvelope,
                    material = r.Material,
                    materialStatus = r.MaterialStatus,
                    materialUnavailableReason = r.MaterialUnavailableReason,
                    massG = r.MassG,
                    totalMassG = r.MassG.HasValue ? Math.Round(r.MassG.Value * r.Quantity, 6) : default(double?),
                    volumeMm3 = r.VolumeMm3,
                    boundingBoxMm = r.BoundingBoxMm,
                    geometryUnavailableReason = r.GeometryUnavailableReason,
                    instances = r.Instances,
                }).ToList(),
                note = "One row per unique referenced document + configuration, keyed on the FULL path so two parts sharing a file name stay separate. totalMassG counts leaf PART rows only (quantity x massG), excluding envelopes and BOM-excluded rows, so sub-assembly mass is never double counted. A null massG or material is stated with its reason — it never means the part has none.",
            });
        }

        /// <summary>
        /// Quantity &gt; 0 leaves out rows whose instances were all suppressed or unreadable, and
        /// the part-only test keeps sub-assembly rows from adding their children's mass a second
        /// time.
        /// </summary>
        private static bool IsCountedTowardMass(BomRow row)
        {
            return row.ComponentType == PartDocumentType && !row.IsEnvelope && !row.ExcludedFromBom && row.Quantity > 0;
        }

        /// <summary>
        /// Failed reads are cached along with good ones, so later instances of the same key do not
        /// retry; the only fresh read is the suppressed-seed case, which removes the entry first.
        /// </summary>
        private (double? MassG, double? VolumeMm3, double[]? BoundingBoxMm, string? Reason) ReadBomGeometry(
            IComponent2 component,
            string cacheKey,
            Dictionary<string, (double? MassG, double? VolumeMm3, double[]? BoundingBoxMm, string? Reason)> cache)
        {
            if (cache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var geometry = ComputeBomGeometry(component);
            cache[cacheKey] = geometry;
            return geometry;
        }

        /// <summary>
        /// Why the referenced document's mass properties would belong to another configuration than the row's, or null when they do not.
        /// </summary>
        internal static string? ConfigurationMismatch(IComponent2 component, IModelDoc2 referenced)
        {
            // A component with no referenced configuration cannot mismatch, so it returns null.
            string rowConfiguration = ComponentMaterialReader.ReferencedConfiguration(component) ?? "";
            if (rowConfiguration.Length == 0)
            {
                return null;
            }

            string showing;
            try
            {
                // If the active configuration cannot be read, the method reports no mismatch, and
                // the mass read goes ahead.
                showing = referenced.ConfigurationManager?.ActiveConfiguration?.Name ?? "";
            }
            catch
            {
                return null;
            }

            // An empty active name, or one equal to the row's configuration ignoring case, counts
            // as a match.
            if (showing.Length == 0 || string.Equals(showing, rowConfiguration, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string fileName = Path.GetFileName(referenced.GetPathName() ?? "");
            return $"This row is the '{rowConfiguration}' configuration, but '{fileName}' is currently showing '{showing}'. " +
                "Mass, volume and bounding box are only readable for the configuration a document has open, so reporting them here would report the wrong configuration's numbers. " +
                $"Activate '{rowConfiguration}' in that part and ask again.";
        }

        /// <summary>
        /// Gets the loaded model, rejects a configuration mismatch, then parses the JSON from
        /// GetMassProperties and keeps only the usable numbers. Every failure returns nulls with a
        /// reason that marks it as a read failure and not a massless part.
        /// </summary>
        private (double? MassG, double? VolumeMm3, double[]? BoundingBoxMm, string? Reason) ComputeBomGeometry(IComponent2 component)
        {
            IModelDoc2? referenced;
            try
            {
                referenced = component.GetModelDoc2() as IModelDoc2;
            }
            catch (Exception ex)
            {
                return (null, null, null, $"IComponent2.GetModelDoc2 failed ({ex.Message}). This is a READ failure, not a massless part.");
            }

            // Suppressed or lightweight components have no loaded model document, so nothing can
            // be measured.
            if (referenced == null)
            {
                return (null, null, null, "The referenced document is not loaded (suppressed or lightweight), so its mass cannot be read. This is a READ failure, not a massless part.");
            }

            string? mismatch = ConfigurationMismatch(component, referenced);
            if (mismatch != null)
            {
                return (null, null, null, mismatch);
            }

            try
            {
                using JsonDocument massProperties = JsonDocument.Parse(_documentReads.GetMassProperties(referenced));
                JsonElement root = massProperties.RootElement;
                // An error property in the mass-properties JSON is passed on as the reason, with
                // all values null.
                if (root.TryGetProperty("error", out JsonElement error))
                {
                    return (null, null, null, error.GetString());
                }

                double? massG = null;
                // Only a positive numeric mass counts; kilograms are converted to grams and
                // rounded to six decimals, so 0.0125 kg becomes 12.5 g, and a zero mass is treated
                // as unreported.
                if (root.TryGetProperty("massKg", out JsonElement massKg)
                    && massKg.ValueKind == JsonValueKind.Number
                    && massKg.TryGetDouble(out double kg)
                    && kg > 0d)
                {
                    massG = Math.Round(kg * 1000d, 6);
                }

                double? volumeMm3 = null;
                // Volume is kept only when it is a positive number and is passed through
                // unrounded.
                if (root.TryGetProperty("volumeMm3", out JsonElement volume)
                    && volume.ValueKind == JsonValueKind.Number
                    && volume.TryGetDouble(out double mm3)
                    && mm3 > 0d)
                {
                    volumeMm3 = mm3;
                }

                double[]? boundingBoxMm = null;
                // Non-numeric entries are skipped, and each coordinate is rounded to three
                // decimals; fewer than three numeric values leave the box null.
                if (root.TryGetProperty("boundingBoxMm", out JsonElement box) && box.ValueKind == JsonValueKind.Array)
                {
                    var values = new List<double>();
                    foreach (JsonElement value in box.EnumerateArray())
                    {
                        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double coordinate))
                        {
                            values.Add(Math.Round(coordinate, 3));
                        }
                    }
                    if (values.Count >= 3)
                    {
                        boundingBoxMm = values.ToArray();
                    }
                }

                // Volume and box are still returned when mass is missing, so a row without
                // material can still report its size.
                if (!massG.HasValue)
                {
                    return (null, volumeMm3, boundingBoxMm, "No mass was reported for this part — it has no material assigned, or no solid body.");
                }
                return (massG, volumeMm3, boundingBoxMm, null);
            }
            catch (Exception ex)
            {
                // Also catches JSON that fails to parse, and returns it as a read failure instead
                // of throwing out of get_bom.
                Logger.Debug($"[Probe] get_bom geometry read failed: {ex.Message}");
                return (null, null, null, $"Mass properties could not be read ({ex.Message}). This is a READ failure, not a massless part.");
            }
        }

        /// <summary>
        /// A failed read gives false, so the row is treated as included in the BOM and can count
        /// toward the mass total.
        /// </summary>
        private static bool SafeExcludeFromBom(IComponent2 component)
        {
            try
            {
                return component.ExcludeFromBOM;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A failed read gives false, so the component is treated as a normal body and not an
        /// envelope when mass is totalled.
        /// </summary>
        private static bool SafeIsEnvelope(IComponent2 component)
        {
            try
            {
                return component.IsEnvelope();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides by file extension alone, ignoring case, so "Bracket.SLDPRT" is a Part. Any other
        /// extension gives "Unknown", which leaves the row out of the part and sub-assembly counts
        /// and out of the mass total.
        /// </summary>
        private static string DescribeReferencedType(string path)
        {
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".sldasm", StringComparison.OrdinalIgnoreCase))
            {
                return AssemblyDocumentType;
            }
            if (string.Equals(extension, ".sldprt", StringComparison.OrdinalIgnoreCase))
            {
                return PartDocumentType;
            }
            return "Unknown";
        }
    }
}
