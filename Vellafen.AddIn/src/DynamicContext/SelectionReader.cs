using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.Shared;
using SwConst = SolidWorks.Interop.swconst;
using SW = SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext
{
    internal static class SelectionReader
    {
        /// <summary>
        /// SolidWorks treats a mark of -1 as "every selection, whatever its mark", so each
        /// selection call here sees the whole selection and not a single marked subset.
        /// </summary>
        private const int AllMarks = -1;
        public const int MaxSituationItems = 15;

        /// <summary>
        /// Everything currently selected, read through the LIVE selection manager. An unreadable manager or
        /// count says so.
        ///
        /// <para>Each successful live read is remembered under its document key, and an empty LIVE reading
        /// answers with what was last remembered there — re-resolved by handle and labelled with its age.</para>
        /// </summary>
        public static SelectionReading Read(SW.IModelDoc2 doc, SelectionSnapshotStore store)
        {
            if (doc.SelectionManager is not SW.ISelectionMgr selMgr)
                return SelectionReading.Unreadable("The selection manager could not be read on this document.");

            if (!TryGetSelectedCount(selMgr, out int count, out string? failure))
                return SelectionReading.Unreadable(failure);

            // The count comes from the same manager read, so each item is read at its live
            // selection index.
            var items = CaptureItems(doc, selMgr, count, ReadWhatTheRequestShows);
            var documentKey = DocumentKey(doc);

            // Only a non-empty live reading overwrites the store; an empty one falls through to
            // the remembered window.
            if (items.Count > 0)
            {
                store?.Update(documentKey, ToIdentities(items));
                return SelectionReading.Live(items);
            }

            if (store != null)
            {
                // TryGetRecent decides which window still counts as recent and reports its age for
                // the label.
                var window = store.TryGetRecent(documentKey, out var age);
                if (window != null && window.Count > 0)
                {
                    // The reading is gone; the entities may not be. Re-resolve each remembered identity by its
                    // persistent reference against the document as it is now.
                    var kept = ReplayIdentities(window,
                        identity =>
                        {
                            int hr;
                            return ComInteropHelpers.TryResolvePersistentReference(doc, identity.Pid, out hr);
                        },
                        (entity, item) =>
                        {
                            // Replay has no selection index, so only the context that the entity
                            // alone can give is rebuilt. Component context and geometry are left
                            // out here, and the component name and pid come from the stored
                            // identity.
                            PopulateDimensionContext(entity, item);
                            PopulateFeatureContext(doc, entity, item);
                        });

                    // When every remembered pick fails to resolve, the reading is None, not an
                    // empty Recent.
                    if (kept.Count > 0)
                        return SelectionReading.Recent(kept, age);
                }
            }

            return SelectionReading.None();
        }

        /// <summary>
        /// A selection that holds at least one item means the user picked something new. The new pick is
        /// authoritative immediately, so the remembered identities are cleared HERE.
        ///
        /// <para>A zero count alone is not proof of a new pick, and neither is an unreadable manager or count:
        /// in those cases nothing is cleared.</para>
        /// </summary>
        public static bool SupersedesTheLastPick(SW.IModelDoc2 doc, SelectionSnapshotStore store)
        {
            if (doc.SelectionManager is not SW.ISelectionMgr selMgr)
                return false;

            // A zero count, an unreadable count and a missing manager all return false, so the
            // store is not touched.
            if (!TryGetSelectedCount(selMgr, out int count, out _) || count <= 0)
                return false;

            store.Invalidate();
            return true;
        }

        /// <summary>
        /// One minimal capture of the live selection to hold in the store. Reads no optional enrichment:
        /// only the PID, type, readable name and, inside an assembly, the owning component's identity.
        /// </summary>
        public static string Capture(SW.IModelDoc2 doc, SelectionSnapshotStore store)
        {
            if (doc.SelectionManager is not SW.ISelectionMgr selMgr)
                return "the selection manager could not be read";

            if (!TryGetSelectedCount(selMgr, out int count, out string? failure))
                return failure;

            // Return before capturing, so an empty selection never reaches the store.
            if (count <= 0)
                return "nothing is selected any more";

            var items = CaptureItems(doc, selMgr, count, ReadOnlyWhatTheSnapshotKeeps);

            // Only a non-empty capture replaces the stored window.
            if (items.Count > 0)
                store.Update(DocumentKey(doc), ToIdentities(items));

            // Never invalidate here: an empty capture leaves the last non-empty window standing.
            return $"kept {items.Count} of {count} selected item(s)";
        }

        private delegate void SelectedItemReads(
            SW.IModelDoc2 doc, SW.ISelectionMgr selMgr, int selectionIndex, object selected,
            Dictionary<string, object> item);

        /// <summary>
        /// Copy of an item whose "pid" is the topology handle of its classified face or edge; the item itself
        /// when it has no classified geometry or the handle is empty.
        /// </summary>
        internal static Dictionary<string, object> NamedByHandle(Dictionary<string, object> item)
        {
            // Items without a "geometry" entry are returned unchanged, as the same instance.
            if (!item.TryGetValue("geometry", out var geometry)) return item;

            // The handle kind marks a face with 'f' and an edge with 'e'. Any other geometry
            // object gives no handle.
            var pid = geometry is FaceTopologyInfo face ? TopologyHandles.Issue('f', face.Pid)
                    : geometry is EdgeTopologyInfo edge ? TopologyHandles.Issue('e', edge.Pid)
                    : null;

            // A null or empty handle leaves the item as it was.
            if (pid is not { Length: > 0 }) return item;

            // The copy keeps the caller's dictionary intact; only the copy's "pid" is replaced.
            return new Dictionary<string, object>(item) { ["pid"] = pid };
        }

        private static string ReadString(Dictionary<string, object> item, string key)
            => item.TryGetValue(key, out var value) && value is string s ? s : string.Empty;

        private static string? ReadOptionalString(Dictionary<string, object> item, string key)
            => item.TryGetValue(key, out var value) && value is string s && s.Length > 0 ? s : null;

        private static List<SelectionIdentity> ToIdentities(IReadOnlyList<Dictionary<string, object>> items)
        {
            var identities = new List<SelectionIdentity>(items.Count);
            foreach (var item in items)
            {
                var pid = ReadString(item, "pid");
                // A pick without a PID cannot be re-acquired later, so it is not kept.
                if (pid.Length == 0) continue;

                identities.Add(new SelectionIdentity(
                    pid,
                    ReadString(item, "type"),
                    ReadString(item, "name"),
                    ReadOptionalString(item, "componentName"),
                    ReadOptionalString(item, "componentPid")));
            }
            return identities;
        }

        /// <summary>
        /// Re-acquire each remembered pick by its stable identity. A pick that can no longer be resolved is
        /// dropped — a deleted feature must not survive as a stale reference.
        /// </summary>
        internal static List<Dictionary<string, object>> ReplayIdentities(
            IReadOnlyList<SelectionIdentity> identities,
            Func<SelectionIdentity, object?> resolve,
            Action<object, Dictionary<string, object>> hydrate)
        {
            var items = new List<Dictionary<string, object>>(identities.Count);
            foreach (var identity in identities)
            {
                // Identities with an empty pid cannot be resolved, so they are skipped before
                // resolve is called.
                if (identity.Pid.Length == 0) continue;

                object? entity;
                // A resolve that throws drops only that identity; the rest of the window is still
                // replayed.
                try { entity = resolve(identity); }
                catch (Exception ex) { Logger.Debug($"[Selection] replay resolve failed for {identity.Name}: {ex.Message}"); continue; }

                // An identity that resolves to nothing is treated as deleted and is left out.
                if (entity == null) continue;

                var item = new Dictionary<string, object>
                {
                    ["pid"] = identity.Pid,
                    ["type"] = identity.Type,
                    ["name"] = identity.Name
                };

                var componentName = identity.ComponentName;
                // Component fields are written only when they are non-empty, which matches how
                // ToIdentities reads them back as optional.
                if (componentName != null && componentName.Length > 0) item["componentName"] = componentName;

                var componentPid = identity.ComponentPid;
                if (componentPid != null && componentPid.Length > 0) item["componentPid"] = componentPid;

                // hydrate runs after the identity fields are set, so it may overwrite them; for
                // example, a dimension can fill in a blank name.
                hydrate(entity, item);
                items.Add(item);
            }
            return items;
        }

        /// <summary>Stable key for one open document: its file path, or its title for an unsaved one.</summary>
        public static string DocumentKey(SW.IModelDoc2 doc)
        {
            try
            {
                var path = doc.GetPathName();
                // A saved document is keyed by its trimmed path, so the same file maps to the same
                // key across reads.
                if (!string.IsNullOrWhiteSpace(path)) return path.Trim();
            }
            catch (Exception ex) { Logger.Debug($"[Selection] GetPathName failed: {ex.Message}"); }
            // An unsaved document falls back to its title. If both reads fail, the key is empty.
            try { return doc.GetTitle() ?? string.Empty; }
            catch (Exception ex) { Logger.Debug($"[Selection] GetTitle failed: {ex.Message}"); return string.Empty; }
        }

        private static bool TryGetSelectedCount(SW.ISelectionMgr selMgr, out int count, [NotNullWhen(false)] out string? failure)
        {
            // On success, failure is null, which matches the NotNullWhen(false) contract callers
            // rely on.
            try { count = selMgr.GetSelectedObjectCount2(AllMarks); failure = null; return true; }
            catch (Exception ex)
            {
                count = 0;
                // The exception message is kept in the failure text that is returned to the
                // caller.
                failure = "The selection count could not be read (" + ex.Message + ").";
                return false;
            }
        }

        /// <summary>
        /// Walks the whole selection. One item that cannot be read is skipped, never fatal, and an object
        /// selected more than once is read once.
        /// </summary>
        private static List<Dictionary<string, object>> CaptureItems(
            SW.IModelDoc2 doc, SW.ISelectionMgr selMgr, int count, SelectedItemReads readBeyondIdentity)
        {
            // Math.Max keeps the initial capacity at zero or more, because List throws on a
            // negative capacity.
            var items = new List<Dictionary<string, object>>(Math.Max(count, 0));
            var seen = new HashSet<long>();

            // Selection manager indices start at 1 and run through count inclusive.
            for (int index = 1; index <= count; index++)
            {
                try
                {
                    object? selected = selMgr.GetSelectedObject6(index, AllMarks);
                    // Each object counts once: a second selection index returning the same COM
                    // identity is skipped, so the item count can be lower than the selected count.
                    if (selected == null || !seen.Add(IdentityOf(selected))) continue;

                    // A pick without a persistent reference gets an empty pid, and ToIdentities
                    // later drops it from the store.
                    var item = new Dictionary<string, object>
                    {
                        ["pid"] = ComInteropHelpers.TryGetPersistentReferenceId(doc, selected) ?? "",
                        ["type"] = TypeNameOf(selMgr, index, selected),
                        ["name"] = NameOf(selected)
                    };

                    // The strategy decides how much is read per item: the full enrichment for a
                    // request, or only the component identity for a snapshot.
                    readBeyondIdentity(doc, selMgr, index, selected, item);
                    items.Add(item);
                }
                catch (Exception ex) { Logger.Debug($"[Selection] item {index} skipped: {ex.Message}"); }
            }

            return items;
        }

        private static void ReadWhatTheRequestShows(
            SW.IModelDoc2 doc, SW.ISelectionMgr selMgr, int selectionIndex, object selected,
            Dictionary<string, object> item)
        {
            // Adds dimensionName / dimensionType / systemValue when the pick is a dimension.
            PopulateDimensionContext(selected, item);
            PopulateFeatureContext(doc, selected, item);
            PopulateComponentContext(doc, selMgr, selectionIndex, selected, item);

            // Adds the topology of a classified face or edge, in the assembly frame when the pick belongs to
            // a component.
            PopulateGeometry(doc, selected, item, TryGetOwningComponent(selMgr, selectionIndex, selected));
        }

        /// <summary>
        /// The topology of a classified face or edge. Without an owning component the entry stays in the part's
        /// own frame; with one it is described through that component's placement transform and marked as the
        /// assembly frame. Any failure leaves the item untouched.
        /// </summary>
        private static void PopulateGeometry(
            SW.IModelDoc2 doc, object selectedObject, Dictionary<string, object> item, SW.IComponent2? owningComponent)
        {
            // The item's own pid (empty when it has none) is what is passed to the topology
            // describers as the pid argument.
            var componentPid = item.TryGetValue("pid", out var p) ? (p as string ?? "") : "";
            // A null transform means the description stays in the part's own frame.
            var transform = owningComponent == null ? null : ComponentTransform.TryGetTransformArray(owningComponent);

            try
            {
                if (selectedObject is SW.IFace2 face &&
                    BodyTopologyHelper.DescribeFace(doc, face, componentPid, transform, null) is { } faceInfo)
                {
                    item["geometry"] = faceInfo;
                    // "frame" is written only together with "geometry", so the two are always
                    // present or absent as a pair.
                    item["frame"] = transform == null ? "part" : "assembly";
                }
                else if (selectedObject is SW.IEdge edge &&
                         BodyTopologyHelper.DescribeEdge(edge, componentPid, transform) is { } edgeInfo)
                {
                    item["geometry"] = edgeInfo;
                    item["frame"] = transform == null ? "part" : "assembly";
                }
            }
            catch (Exception ex) { Logger.Debug("[Selection] geometry projection failed: " + ex.Message); }
        }

        private static long IdentityOf(object obj)
        {
            // GetIUnknownForObject adds a reference to the object, so it must be released even
            // though only the pointer value is kept.
            var unknown = Marshal.GetIUnknownForObject(obj);
            // Two runtime wrappers over the same COM object return the same IUnknown pointer, so
            // this value spots a repeated selection even when the wrapper instances differ.
            try { return unknown.ToInt64(); }
            finally { Marshal.Release(unknown); }
        }

        private static string TypeNameOf(SW.ISelectionMgr selMgr, int index, object obj)
        {
            // Falls back to the CLR type name of the wrapper when the selection type cannot be
            // read, so "type" is never left empty.
            try { return MapSelectType(selMgr.GetSelectedObjectType3(index, AllMarks)); }
            catch (Exception ex)
            {
                Logger.Debug($"[Selection] GetSelectedObjectType3({index}) failed: {ex.Message}");
                return obj.GetType().Name;
            }
        }

        /// <summary>
        /// What the snapshot keeps beyond identity: inside an assembly, the owning component's name and pid,
        /// resolved while the selection reference is still valid.
        /// </summary>
        private static void ReadOnlyWhatTheSnapshotKeeps(
            SW.IModelDoc2 doc, SW.ISelectionMgr selMgr, int selectionIndex, object selected,
            Dictionary<string, object> item)
        {
            try
            {
                if (OwningComponentInAnAssembly(doc, selMgr, selectionIndex, selected) is { } component)
                    AddComponentIdentity(doc, component, item);
            }
            catch (Exception ex) { Logger.Debug("[Selection] component identity failed: " + ex.Message); }
        }

        /// <summary>
        /// Best-effort readable name: each kind's own name, or an empty string when it has none or it cannot
        /// be read.
        /// </summary>
        internal static string NameOf(object selected)
        {
            try
            {
                // The first matching interface wins. A COM object can expose several of these
                // interfaces, so the specific kinds come first and the generic IEntity comes last;
                // reordering the arms changes which name is reported.
                string? name = selected switch
                {
                    SW.IFeature feature => feature.Name,
                    SW.IDisplayDimension dim => dim.GetNameForSelection(),
                    SW.IComponent2 comp => comp.Name2,
                    SW.IDrawingComponent drawingComp => drawingComp.Name,
                    SW.IView view => view.Name,
                    SW.ISheet sheet => sheet.GetName(),
                    SW.IDetailCircle circle => circle.GetName(),
                    SW.INote note => note.GetName(),
                    SW.ISketchBlockInstance block => block.Name,
                    SW.IMateReference mate => mate.Name,
                    SW.IBody2 body => body.Name,
                    SW.ISketchSegment segment => segment.GetName(),
                    SW.IAnnotation annotation => annotation.GetName(),
                    SW.IEntity entity => entity.ModelName,
                    _ => string.Empty
                };
                return name ?? string.Empty;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.InvalidComObjectException)
            {
                Logger.Debug("[Selection] name read failed: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// The feature that owns the pick, where the pick has one. A face carries its owning feature through
        /// its own <c>GetFeature</c>; a pick that IS the feature is itself.
        /// </summary>
        internal static SW.IFeature? OwningFeatureOf(object selected) => selected switch
        {
            SW.IFeature feature => feature,
            SW.IFace2 face => face.GetFeature() as SW.IFeature,
            _ => null
        };

        /// <summary>
        /// Resolves swSelectType_e to a human-named string. Uses the named enum so the map
        /// stays correct as new selection types are exposed and never silently drifts on an
        /// interop update. 1 = Edge, 2 = Face, 3 = Vertex, 4 = DatumPlane, 5 = DatumAxis,
        /// 6 = DatumPoint, 9 = Sketch, 10 = SketchSegment... Unknown values stay explicit
        /// rather than collapsing to a generic bucket.
        /// </summary>
        internal static string MapSelectType(int swType)
        {
            // A value not listed keeps its number in the text; for example, 99 becomes
            // "swSelType_99".
            return swType switch
            {
                (int)SwConst.swSelectType_e.swSelEDGES => "Edge",
                (int)SwConst.swSelectType_e.swSelFACES => "Face",
                (int)SwConst.swSelectType_e.swSelVERTICES => "Vertex",
                (int)SwConst.swSelectType_e.swSelDATUMPLANES => "DatumPlane",
                (int)SwConst.swSelectType_e.swSelDATUMAXES => "DatumAxis",
                (int)SwConst.swSelectType_e.swSelDATUMPOINTS => "DatumPoint",
                (int)SwConst.swSelectType_e.swSelSKETCHES => "Sketch",
                (int)SwConst.swSelectType_e.swSelSKETCHSEGS => "SketchSegment",
                (int)SwConst.swSelectType_e.swSelSKETCHPOINTS => "SketchPoint",
                (int)SwConst.swSelectType_e.swSelDRAWINGVIEWS => "DrawingView",
                (int)SwConst.swSelectType_e.swSelGTOLS => "Gtol",
                (int)SwConst.swSelectType_e.swSelDIMENSIONS => "Dimension",
                (int)SwConst.swSelectType_e.swSelDETAILCIRCLES => "DetailCircle",
                (int)SwConst.swSelectType_e.swSelCOMPONENTS => "Component",
                (int)SwConst.swSelectType_e.swSelMATES => "Mate",
                (int)SwConst.swSelectType_e.swSelBODYFEATURES => "BodyFeature",
                (int)SwConst.swSelectType_e.swSelEXTSKETCHSEGS => "ExternalSketchSegment",
                (int)SwConst.swSelectType_e.swSelEXTSKETCHPOINTS => "ExternalSketchPoint",
                (int)SwConst.swSelectType_e.swSelREFSURFACES => "RefSurface",
                (int)SwConst.swSelectType_e.swSelSURFACEBODIES => "SurfaceBody",
                (int)SwConst.swSelectType_e.swSelSOLIDBODIES => "Body",
                _ => $"swSelType_{swType}"
            };
        }

        /// <summary>
        /// When the picked thing is a dimension with a settable name, attaches that name, its dimension type and
        /// its current <c>SystemValue</c>, and lets <see cref="DimensionValueProjection"/> add what the value
        /// measures for the dimension's kind. An empty readable name is replaced by the dimension name. On any
        /// failure or when the pick is not a dimension, the item is left untouched.
        /// </summary>
        private static void PopulateDimensionContext(object? obj, Dictionary<string, object> item)
        {
            try
            {
                if (obj is not SW.IDisplayDimension dispDim) return;

                // A dimension whose name is not settable gets no dimension fields at all, not even
                // the type or value.
                var name = DimensionSelectionName.Settable(dispDim.GetNameForSelection());
                if (name == null) return;

                item["dimensionName"] = name;
                // The readable name is replaced only when the key exists and holds a blank or
                // non-string value.
                if (item.TryGetValue("name", out var existing)
                    && string.IsNullOrWhiteSpace(existing as string))
                    item["name"] = name;

                int? type = null;
                // A failed Type2 read is tolerated, and the classification then receives a null
                // type.
                try { type = dispDim.Type2; }
                catch (Exception ex) { Logger.Debug("[Selection] Type2 failed: " + ex.Message); }
                if (type.HasValue) item["dimensionType"] = type.Value;

                try
                {
                    // Only the first underlying dimension is read.
                    var underlying = dispDim.GetDimension2(0);
                    // Returning here keeps the name and type that were already attached, without a
                    // value.
                    if (underlying == null) return;

                    var value = underlying.SystemValue;
                    item["systemValue"] = value;

                    // The projection runs only after systemValue is stored, so a projection
                    // failure still leaves the raw value in the item.
                    DimensionValueProjection.Project(item, DimensionKindReader.Classify(underlying, type), value);
                }
                catch (Exception ex) { Logger.Debug("[Selection] dimension value failed: " + ex.Message); }
            }
            catch (Exception ex) { Logger.Debug("[Selection] dimension context failed: " + ex.Message); }
        }

        /// <summary>
        /// When the pick reaches a feature or the geometry that feature owns, attaches the owner's name,
        /// type, and stable pid, and — when the owner is or owns a sketch — that sketch's own references,
        /// with a hint on how to introspect the primary sketch.
        /// On any failure the item is left as it was at that point.
        /// </summary>
        private static void PopulateFeatureContext(SW.IModelDoc2 doc, object? selectedObject, Dictionary<string, object> item)
        {
            try
            {
                var feature = OwningFeatureOf(selectedObject);
                if (feature == null) return;

                // Each owner field is attached only when it is non-blank, so empty strings never
                // reach the item.
                var featureName = feature.Name ?? "";
                var featureType = feature.GetTypeName2() ?? "";
                var featurePid = ComInteropHelpers.TryGetPersistentReferenceId(doc, feature) ?? "";

                if (!string.IsNullOrWhiteSpace(featureName)) item["featureName"] = featureName;
                if (!string.IsNullOrWhiteSpace(featureType)) item["featureType"] = featureType;
                if (!string.IsNullOrWhiteSpace(featurePid)) item["featurePid"] = featurePid;

                var sketches = SketchFeatureDiscovery.CollectSketchReferences(feature, doc);
                // Without sketches, the sketch keys and the hint are left out entirely.
                if (sketches.Count == 0) return;

                item["sketchFeatures"] = sketches
                    .Select(sr =>
                    {
                        // Keys compare case-insensitively, so a lookup of "PID" finds "pid".
                        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["name"] = sr.Name ?? ""
                        };
                        if (!string.IsNullOrWhiteSpace(sr.PersistentReferenceId))
                            dict["pid"] = sr.PersistentReferenceId;
                        return dict;
                    })
                    .ToList();

                item["sketchFeatureNames"] = sketches.Select(s => s.Name ?? "").ToList();
                // The first collected sketch is treated as the primary one, and the hint refers to
                // it by name.
                item["primarySketchFeatureName"] = sketches[0].Name ?? "";
                if (!string.IsNullOrWhiteSpace(sketches[0].PersistentReferenceId))
                    item["primarySketchFeaturePid"] = sketches[0].PersistentReferenceId!;

                // The hint tells the assistant to use the primarySketchFeatureName key written
                // just above, so renaming that key breaks the instruction.
                item["sketchIntrospectionHint"] =
                    "Call get_sketch_introspection with sketchName=primarySketchFeatureName (and "
                    + "componentName/componentPid when this selection item includes them) for per-circle "
                    + "radii, concentric groups, driving dimensions, and "
                    + "passesHolePatternRadiusCap vs suggestedMaxHoleRadiusMeters.";
            }
            catch (Exception ex) { Logger.Debug("[Selection] feature context failed: " + ex.Message); }
        }

        /// <summary>
        /// When the pick belongs to a component of an assembly, attaches the component's name and stable pid
        /// plus the path and type of the document it references. Absent for a part document. On any failure
        /// or absence the item is left as it was at that point.
        /// </summary>
        private static void PopulateComponentContext(
            SW.IModelDoc2 doc, SW.ISelectionMgr selMgr, int selectionIndex, object? selectedObject,
            Dictionary<string, object> item)
        {
            try
            {
                if (OwningComponentInAnAssembly(doc, selMgr, selectionIndex, selectedObject) is not { } component)
                    return;

                AddComponentIdentity(doc, component, item);
                // An empty path is not written, but the document type is still derived.
                var refPath = LiveDocumentResolver.GetReferencedDocumentPath(component) ?? "";
                if (!string.IsNullOrWhiteSpace(refPath)) item["referencedDocument"] = refPath;
                // The type is always set, and it falls to "Unknown" when neither the loaded
                // document nor the path gives one.
                item["referencedDocumentType"] = ReferencedDocumentType(component, refPath);
            }
            catch (Exception ex) { Logger.Debug("[Selection] component context failed: " + ex.Message); }
        }

        /// <summary>
        /// The picked entity's owning component — but only inside an ASSEMBLY. A part is its own document,
        /// so no component is reported for a part selection.
        /// </summary>
        private static SW.IComponent2? OwningComponentInAnAssembly(
            SW.IModelDoc2 doc, SW.ISelectionMgr selMgr, int selectionIndex, object? selectedObject)
        {
            // Part documents stop here, so no component fields are ever added for them.
            if (doc is not SW.IAssemblyDoc) return null;
            return TryGetOwningComponent(selMgr, selectionIndex, selectedObject);
        }

        private static void AddComponentIdentity(SW.IModelDoc2 doc, SW.IComponent2 component, Dictionary<string, object> item)
        {
            var componentName = component.Name2 ?? "";
            var componentPid = ComInteropHelpers.TryGetPersistentReferenceId(doc, component) ?? "";

            // Name and pid are written independently; either can be present without the other.
            if (!string.IsNullOrWhiteSpace(componentName)) item["componentName"] = componentName;
            if (!string.IsNullOrWhiteSpace(componentPid)) item["componentPid"] = componentPid;
        }

        private static string ReferencedDocumentType(SW.IComponent2 component, string referencedDocumentPath)
        {
            // A loaded referenced document gives its type directly; the type is guessed from the
            // path only when that document is not loaded.
            if (component.GetModelDoc2() is SW.IModelDoc2 referencedDoc)
            {
                return DocumentTypeName(ComInteropHelpers.SwDocumentType(referencedDoc));
            }

            if (!string.IsNullOrWhiteSpace(referencedDocumentPath))
                return DocumentTypeName(LiveDocumentResolver.GuessSwDocumentType(referencedDocumentPath));

            return DocumentTypeName(null);
        }

        private static string DocumentTypeName(int? swDocumentType) => swDocumentType switch
        {
            (int)SwConst.swDocumentTypes_e.swDocPART => "Part",
            (int)SwConst.swDocumentTypes_e.swDocASSEMBLY => "Assembly",
            (int)SwConst.swDocumentTypes_e.swDocDRAWING => "Drawing",
            _ => "Unknown"
        };

        private static SW.IComponent2? TryGetOwningComponent(SW.ISelectionMgr selMgr, int selectionIndex, object? selectedObject)
        {
            try
            {
                // The selection manager's own component comes first. If that call throws or
                // returns nothing, the entity's GetComponent is the fallback.
                if (selMgr.GetSelectedObjectsComponent4(selectionIndex, AllMarks) is SW.IComponent2 c) return c;
            }
            catch (Exception ex)
            {
                Logger.Debug($"[Selection] GetSelectedObjectsComponent4({selectionIndex}) failed: {ex.Message}");
            }
            // Objects that are not entities, such as features or dimensions, give null here.
            return (selectedObject as SW.IEntity)?.GetComponent() as SW.IComponent2;
        }
    }
}
