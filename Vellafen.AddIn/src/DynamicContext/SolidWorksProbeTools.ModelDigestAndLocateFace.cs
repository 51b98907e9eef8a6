using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.Drawings;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.SaveExport;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Read-only SolidWorks probes for the interactive agent.
/// Tools return compact JSON strings only.
/// </summary>
public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
{
    /// <summary>
    /// One UI-thread capture of the turn's live situation — active doc + features + error-scan.
    /// </summary>
    private object CaptureLiveSituationOnUi()
    {
        var doc = _swApp.ActiveDoc as IModelDoc2;
        if (doc == null)
            return new Dictionary<string, object?>
            {
                [HasActiveDocumentKey] = false
            };

        var result = new Dictionary<string, object?> { [HasActiveDocumentKey] = true };
        // An unreadable document type falls back to swDocNONE, so every drawing and assembly
        // branch below is skipped.
        var swType = ComInteropHelpers.SwDocumentType(doc) ?? (int)swDocumentTypes_e.swDocNONE;
        var features = new List<Dictionary<string, object?>>();
        var featureTotal = 0;

        // Section: active document
        try
        {
            var meta = _extractor.ExtractDocMetaOnly(doc);
            result["activeDocument"] = new Dictionary<string, object?>
            {
                [NewDocumentNameKey] = meta.DocumentName ?? "",
                ["type"] = meta.DocumentType ?? "",
                ["path"] = meta.FilePath ?? "",
                ["activeConfiguration"] = meta.ActiveConfiguration ?? "",
                ["configurationCount"] = meta.Configurations?.Count ?? 0,
                [NewDocumentUnitKey] = meta.Units
            };
        }
        catch (Exception ex) { Logger.Debug($"[Situation] docMeta: {ex.Message}"); }

        // Section: writable paths for the Save/Export sandbox
        try { result["writablePaths"] = SaveExportPathSandbox.WritableRoots(GetDocumentDirectoryReadOnly(doc)); }
        catch (Exception ex) { Logger.Debug($"[Situation] writablePaths: {ex.Message}"); }

        // Section: edit context — tiny, load-bearing state that otherwise costs a probe each.
        var editContext = new Dictionary<string, object?>();
        try { editContext["inSketchEditMode"] = doc.SketchManager?.ActiveSketch is not null; }
        catch { /* non-fatal */ }
        try
        {
            // ONE forward pass gives the named feature list, the count and the rollback bar.
            features = WalkFeatureChain(doc,
                swType == (int)swDocumentTypes_e.swDocDRAWING ? 0 : MaxDigestFeatures,
                out featureTotal, out var chainCount, out var barIndex);
            editContext["featureCount"] = chainCount;
            // -1 means no rolled-back feature was seen. The position key is written only when a
            // bar exists.
            editContext["isRolledBack"] = barIndex >= 0;
            if (barIndex >= 0)
                editContext["rollbackBarPosition"] = barIndex;
        }
        catch { /* non-fatal */ }
        try
        {
            if (swType == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                var inPartContext = AssemblyEditPartScope.TryGetEditTargetDocument(doc);
                var assemblyPath = doc.GetPathName() ?? doc.GetTitle() ?? "";
                var editingPath = (inPartContext?.GetPathName() ?? inPartContext?.GetTitle() ?? assemblyPath);
                // A case-insensitive path match means the edit target is the assembly itself,
                // which is not an in-context edit and so is not reported.
                if (inPartContext != null && !string.Equals(assemblyPath, editingPath, StringComparison.OrdinalIgnoreCase))
                {
                    var componentName = AssemblyEditPartScope.TryGetEditTargetComponentName(doc);
                    if (componentName != null)
                        editContext["editingComponentInContext"] = componentName;
                }
            }
        }
        catch { /* non-fatal */ }
        result["editContext"] = editContext;

        // Section: named selection (stable highlighted-face/edge signal)
        try { result["selection"] = SelectionReader.Read(doc, _selectionSnapshotStore).ToPayload(15); }
        catch (Exception ex)
        {
            Logger.Debug($"[Situation] selection: {ex.Message}");
            // The unreadable marker is passed an unlimited payload size so its explanation is
            // never cut short.
            result["selection"] = SelectionReading.Unreadable(
                $"The selection read threw ({ex.Message}).").ToPayload(int.MaxValue);
        }

        // Section: assembly top-level occurrence summary.
        try
        {
            if (swType == (int)swDocumentTypes_e.swDocASSEMBLY &&
                doc is IAssemblyDoc assemblyDoc)
            {
                result["assembly"] = BuildAssemblyTopSummary(doc, assemblyDoc);
            }
        }
        catch (Exception ex) { Logger.Debug($"[Situation] assembly: {ex.Message}"); }

        // Section: features in error — the cheap, persistent "is this geometry even trustworthy"
        // signal. Elements are OMITTED, never empty: no diagnostic channel would otherwise read as
        // a certified-clean model.
        try
        {
            var errored = FeatureErrorScan.Collect(doc, MaxModelHealthIssues,
                2, out var truncated);
            // modelHealth is added only when there is something to report or the scan was
            // truncated, so an empty list never appears.
            if (errored.Count > 0 || truncated)
            {
                result["modelHealth"] = new Dictionary<string, object?>
                {
                    ["featuresInError"] = errored.Select(i => new Dictionary<string, object?>
                    {
                        [NewDocumentNameKey] = i.Name,
                        ["severity"] = i.IsWarning ? "warning" : "error",
                        ["meaning"] = i.Meaning
                    }).ToList(),
                    ["truncated"] = truncated,
                    ["hint"] = "Call rebuild_and_collect_diagnostics for the full picture before building on broken geometry."
                };
            }
        }
        catch (Exception ex) { Logger.Debug($"[Situation] modelHealth: {ex.Message}"); }

        // The feature list and its total are returned with the capture so the digest can reuse
        // them without walking the tree again.
        return new LiveSituationCapture(result, features, featureTotal);
    }

    /// <summary>
    /// Opt-out for the model digest (rollback toggle: <c>VELLAFEN_MODEL_DIGEST=0</c>).
    /// </summary>
    internal static bool ModelDigestEnabled =>
        !EnvFlags.IsFalsy(Environment.GetEnvironmentVariable("VELLAFEN_MODEL_DIGEST")?.Trim());


    /// <summary>Builds the digest for the active document; returns null on any failure.</summary>
    private object? TryBuildModelDigestOnUi(
        long docRevision,
        List<Dictionary<string, object?>> features,
        int featureTotal)
    {
        try
        {
            var doc = _swApp.ActiveDoc as IModelDoc2;
            if (doc == null)
                return null;
            var swType = ComInteropHelpers.SwDocumentType(doc) ?? (int)swDocumentTypes_e.swDocNONE;
            return TryBuildModelDigest(doc, swType, docRevision, features, featureTotal);
        }
        catch (Exception ex)
        {
            Logger.Debug($"[Situation] modelDigest (bounded): {ex.Message}");
            return null;
        }
    }

    private Dictionary<string, object?> TryBuildModelDigest(
        IModelDoc2 doc,
        int docType,
        long docRevision,
        List<Dictionary<string, object?>> features,
        int featureTotal)
    {
        var digest = new Dictionary<string, object?>();

        // Drawings carry no model of their own to summarise.
        if (docType == (int)swDocumentTypes_e.swDocDRAWING)
            return digest;

        // Geometry — read once, used both for the map's envelope and for the geometry block.
        MassPropertyGeometry? geometry = null;
        try { ProbeDocumentReads.ReadMassProperties(doc, out geometry); }
        catch (Exception ex) { Logger.Debug($"[Digest] geometry: {ex.Message}"); }

        // Features — the named feature chain rendered as a compact map.
        try
        {
            // When no named features were collected, the whole features block is left out.
            if (features.Count > 0)
            {
                var map = DigestModelMap.Render(
                    features,
                    featureTotal,
                    MaxDigestMapChars,
                    geometry?.Envelope(),
                    TryReadFeaturePlacement(doc),
                    null);
                digest[DigestFeaturesKey] = new Dictionary<string, object?>
                {
                    ["count"] = featureTotal,
                    ["listed"] = features.Count,
                    ["truncated"] = featureTotal > features.Count,
                    [DigestMapKey] = map
                };
            }
        }
        catch (Exception ex) { Logger.Debug($"[Digest] features: {ex.Message}"); }

        // Custom properties (header rows only — model-wide constants).
        try
        {
            var custom = ReadDigestCustomProperties(doc);
            if (custom.Count > 0)
                digest[DigestCustomPropertiesKey] = custom;
        }
        catch (Exception ex) { Logger.Debug($"[Digest] customProperties: {ex.Message}"); }

        var geometryBlock = geometry?.Block();
        if (geometryBlock != null && geometryBlock.Count > 0)
            digest[DigestGeometryKey] = geometryBlock;

        // An empty digest is returned without docRevision, so a revision number alone never
        // produces a non-empty digest.
        if (digest.Count == 0)
            return digest;

        // -1 marks an unknown revision and is left out of the output.
        if (docRevision != -1)
            digest["docRevision"] = docRevision;
        return digest;
    }

    /// <summary>
    /// Per-feature spatial summaries for the digest map, aggregated from the part's captured faces.
    /// Null when the document has no solid faces, has more than the placement budget, or the
    /// capture throws.
    /// </summary>
    private static IReadOnlyList<FeatureSpatialIndex.FeatureSpatialSummary>? TryReadFeaturePlacement(IModelDoc2 doc)
    {
        try
        {
            var faces = CountSolidFaces(doc);
            // No placement is produced when the document is not a part (null), has no solid faces
            // (0), or exceeds the face budget.
            if (faces == null || faces == 0 || faces > MaxDigestPlacementFaces)
                return null;

            return FeatureSpatialIndex.Aggregate(BodyTopologyHelper.CaptureFaces(doc).Faces);
        }
        catch (Exception ex)
        {
            Logger.Debug($"[Digest] placement: {ex.Message}");
            return null;
        }
    }

    /// <summary>Face count across solid bodies; null when the document is not a part. Stops counting once past
    /// the budget so a 10k-face body cannot make the banner pass expensive.</summary>
    private static int? CountSolidFaces(IModelDoc2 doc)
    {
        if (doc is not IPartDoc part)
            return null;
        // A missing or empty body array counts as zero faces, not as "not a part".
        if (part.GetBodies2((int)swBodyType_e.swSolidBody, false) is not object[] bodies || bodies.Length == 0)
            return 0;
        var total = 0;
        foreach (var o in bodies)
        {
            if (o is not IBody2 body)
                continue;
            total += body.GetFaceCount();
            // This returns early, so the value is only known to be above the budget and is not the
            // true face count.
            if (total > MaxDigestPlacementFaces)
                return total;
        }
        return total;
    }

    /// <summary>The whole root-level tree in ONE forward pass: named list, total, count, rollback bar.</summary>
    private static List<Dictionary<string, object?>> WalkFeatureChain(
        IModelDoc2 doc,
        int max,
        out int namedTotal,
        out int chainCount,
        out int rollbackAt)
    {
        var list = new List<Dictionary<string, object?>>();
        namedTotal = 0;
        chainCount = 0;
        rollbackAt = -1;
        if (doc == null) return list;
        try
        {
            IFeature? f = doc.FirstFeature() as IFeature;
            while (f != null)
            {
                // Position, counted over every feature, named or not — the rollback bar lands by it.
                if (rollbackAt < 0)
                {
                    // Only the first rolled-back feature sets the bar. Its index counts every
                    // feature before it, named or not, so it matches the position shown by
                    // featureCount.
                    var rb = false;
                    // A feature whose rollback state cannot be read is treated as not rolled back,
                    // and the walk goes on.
                    try { rb = f.IsRolledBack(); } catch { }
                    if (rb)
                        rollbackAt = chainCount;
                }
                chainCount++;

                var name = "";
                var typeName = "";
                // Drawings pass max = 0, so names are never read. namedTotal stays 0 and the list
                // stays empty, but chainCount and the rollback bar are still computed.
                if (max > 0)
                {
                    try { name = f.Name ?? ""; } catch { }
                    try { typeName = f.GetTypeName2() ?? ""; } catch { }
                }
                if (!string.IsNullOrWhiteSpace(name))
                {
                    namedTotal++;
                    // namedTotal keeps counting past the cap so the digest can report truncation.
                    // For example, 250 named features with max 100 give 100 listed, a count of 250
                    // and truncated = true.
                    if (list.Count < max)
                    {
                        var e = new Dictionary<string, object?> { [NewDocumentNameKey] = name, ["type"] = typeName };
                        try { if (f.IsSuppressed()) e["suppressed"] = true; } catch { }
                        list.Add(e);
                    }
                }
                // If stepping to the next feature throws, the walk ends and everything collected
                // so far is kept, not discarded.
                try { f = f.GetNextFeature() as IFeature; } catch { break; }
            }
        }
        catch { /* non-fatal */ }
        return list;
    }

    /// <summary>
    /// Model-wide header-row custom properties — document level first, then the ACTIVE configuration.
    /// </summary>
    private static List<Dictionary<string, object?>> ReadDigestCustomProperties(IModelDoc2 doc)
    {
        var entries = new List<Dictionary<string, object?>>();
        if (doc?.Extension is not { } ext) return entries;

        // Document level: properties resolved against the EMPTY configuration name.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        ProbeDocumentReads.CustomPropertySet documentLevel =
            ProbeDocumentReads.ReadCustomPropertySet(ext, "");
        CollectProps(documentLevel.Rows, merged, order);
        var activeName = "";
        try { activeName = doc.ConfigurationManager?.ActiveConfiguration?.Name ?? ""; } catch { }
        if (!string.IsNullOrEmpty(activeName))
        {
            ProbeDocumentReads.CustomPropertySet configLevel =
                ProbeDocumentReads.ReadCustomPropertySet(ext, activeName);
            // Configuration rows are collected after the document-level rows, so they come second
            // in order.
            CollectProps(configLevel.Rows, merged, order);
        }

        foreach (var key in order)
        {
            // The cap counts only emitted entries, because blank values are skipped before they
            // count.
            if (entries.Count >= MaxDigestCustomProperties)
                break;
            var value = merged[key];
            if (string.IsNullOrWhiteSpace(value))
                continue;
            if (value.Length > MaxDigestCustomPropertyValueChars)
                value = value[..MaxDigestCustomPropertyValueChars] + "…";
            entries.Add(new Dictionary<string, object?>
            {
                [NewDocumentNameKey] = key,
                ["value"] = value
            });
        }
        return entries;
    }

    /// <summary>
    /// Hard size cap enforced after all sources are gathered: drops the lowest-priority tier, then
    /// shrinks the feature map, returning an empty dictionary (→ legacy markdown) when even
    /// that does not fit.
    /// </summary>
    internal static Dictionary<string, object?> BoundModelDigest(
        Dictionary<string, object?>? digest,
        int maxChars)
    {
        if (digest == null)
            return new Dictionary<string, object?>();
        if (maxChars <= 0)
            return new Dictionary<string, object?>();
        // Compared in JSON characters, which is the same measure used by every check below.
        if (SerializedLength(digest) <= maxChars)
            return digest;

        // 1. Drop the lowest-priority tier first.
        if (digest.Remove(DigestCustomPropertiesKey))
        {
            // The flag tells the reader that properties existed but were dropped for size.
            digest["customPropertiesOmitted"] = true;
            if (SerializedLength(digest) <= maxChars)
                return digest;
        }

        // 2. Shrink the feature map by the overshoot; drop it when nothing of it remains.
        if (digest.TryGetValue(DigestFeaturesKey, out var featuresRaw)
            && featuresRaw is Dictionary<string, object?> features
            && features.TryGetValue(DigestMapKey, out var mapRaw)
            && mapRaw is string map
            && map.Length > 0)
        {
            // The overshoot is measured again after the properties are removed, so only the
            // remaining excess is taken from the map.
            var over = SerializedLength(digest) - maxChars;
            if (over > 0)
            {
                // Example: 5200 serialized characters against a limit of 5000 gives an overshoot
                // of 200, so an 800-character map is shrunk toward 600. Math.Max keeps the target
                // at 0 when the overshoot is larger than the whole map.
                var shrunk = DigestModelMap.Shrink(map, Math.Max(0, map.Length - over));
                if (shrunk.Length == 0)
                {
                    digest.Remove(DigestFeaturesKey);
                }
                else
                {
                    features[DigestMapKey] = shrunk;
                    features["truncated"] = true;
                }
            }
            // Escaping and the added truncated flag can keep the result over the limit even after
            // shrinking, so the size is checked again.
            if (SerializedLength(digest) <= maxChars)
                return digest;
        }

        // 3. Give up: the legacy markdown builder is the richer floor; the prefix will simply
        //    be absent this build.
        return new Dictionary<string, object?>();
    }

    private static int SerializedLength(object value)
    {
        try
        {
            // The default encoder escapes non-ASCII, so "…" counts as six characters. Lengths can
            // therefore exceed the raw text length.
            return System.Text.Json.JsonSerializer.Serialize(value).Length;
        }
        catch
        {
            // A value that cannot be serialized is treated as too large, which drives
            // BoundModelDigest toward the empty fallback.
            return int.MaxValue;
        }
    }


    /// <summary>
    /// Locate &amp; Expose. Resolves a face selector or facePid on a part, highlights the resolved
    /// face (every tied face when the resolution is ambiguous), remembers an unambiguous answer for
    /// an identical follow-up, and attaches screenshots when the face is shown.
    /// <para>
    /// Ambiguity: when the resolver's strongest candidate is not clear, the tied faces are listed
    /// and highlighted together, no face target is remembered, and the verdict says so.
    /// </para>
    /// </summary>
    private string HandleLocateFace(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input,
        LocateScope scope)
    {
        // The memo: a follow-up with the identical arguments in the same document revision
        // inherits the pid resolved before.
        var operationKey = ProbeArgumentKey.For("locate_face", input);
        var callerFacePid = GetString(input, "facePid");
        // A facePid given by the caller always wins over the memo. The memo is consulted only when
        // the caller gave none.
        var consentedFacePid = callerFacePid ?? _locateMemo.Recall(
                scope.Document, scope.DocumentRevision, operationKey)?.Pid;
        var faceSelector = GetString(input, "faceSelector")
                           ?? GetString(input, "selector")
                           ?? GetString(input, "direction");

        // Only caller input counts here, so a remembered pid alone does not satisfy the
        // requirement for a selector or facePid.
        if (string.IsNullOrWhiteSpace(callerFacePid) && string.IsNullOrWhiteSpace(faceSelector))
            return JsonSerializer.Serialize(
                new { ok = false, error = "Provide faceSelector (e.g. 'top'/'bottom'/'front'/'largest') or facePid.",
                    hint = "locate_face(faceSelector='bottom') previews which face that resolves to." });

        // A face belongs to a body: this is a Part-only probe. In an Assembly the face lives in a
        // component, and locating it means selecting the face in the UI, not resolving a selector here.
        if (doc is not IPartDoc)
            return JsonSerializer.Serialize(
                new { ok = false, error = ProbeErrors.RequiresDocumentType("locate_face",
                    ComInteropHelpers.SwDocumentType(doc), swDocumentTypes_e.swDocPART),
                    hint = "In an Assembly, select the component face in the UI and use get_selection / get_face_geometry." });

        var r = AutoFaceResolver.Resolve(doc, consentedFacePid, faceSelector);
        if (r.SubstitutedForUnusablePid)
            // A pid we cannot use is no acknowledgement — force a fresh resolution next time.
            _locateMemo.Forget(operationKey);
        if (!r.Success || r.Face == null)
            return JsonSerializer.Serialize(new
            {
                ok = false, selector = faceSelector, detail = r.Diag,
                hint = "Use a valid direction (top/bottom/front/back/left/right, +z/-z) or 'largest'/'smallest'."
            });

        // Catalog every resolved candidate face.
        var faces = r.Candidates
            .Select(c => new
            {
                pid = c.Face == null ? null : TopologyHandles.Issue('f',
                    AutoFaceResolver.TryGetPid(doc, c.Face)),
                bodyIndex = c.BodyIndex,
                point_mm = new
                {
                    x = MeasurementPrecision.LengthMm(c.PointOnFaceXmm),
                    y = MeasurementPrecision.LengthMm(c.PointOnFaceYmm),
                    z = MeasurementPrecision.LengthMm(c.PointOnFaceZmm)
                },
                normal = new
                {
                    x = MeasurementPrecision.Direction(c.NormalX),
                    y = MeasurementPrecision.Direction(c.NormalY),
                    z = MeasurementPrecision.Direction(c.NormalZ)
                },
                areaMm2 = MeasurementPrecision.AreaMm2(c.AreaMm2)
            })
            .ToList();

        // A selector that ties across bodies names no single face on a disconnected model —
        // the verdict says so.
        int? primaryBodyIndex = r.Candidates.Count > 0 ? r.Candidates[0].BodyIndex : null;
        int bodyCount = r.Candidates.Select(c => c.BodyIndex).Distinct().Count();
        // An ambiguous resolution yields no pid, so locatedFacePid carries no single face.
        var facePid = r.Ambiguous ? null : (r.FacePid ?? AutoFaceResolver.TryGetPid(doc, r.Face));
        var faceSelected = SelectForPreview(doc, r, facePid);
        // Only unambiguous answers are remembered, so a later identical call never inherits one of
        // several tied faces.
        if (!r.Ambiguous)
            _locateMemo.Remember(scope.Document, scope.DocumentRevision, operationKey,
                facePid, null);

        // A plain selector resolution that is not ambiguous gets no screenshot; one is taken only
        // for ties or a caller facePid.
        var screenshot = LocateFaceShowsTheFace(r.Ambiguous, callerFacePid)
            ? CaptureRequestedModelViewsOnUi(NormalizeRequestedScreenshotViews(input))
            : null;

        var shown = faces.Count;
        // Example: 7 tied faces with 5 listed gives " (2 more are not listed)".
        var tiedNote = r.TiedCount > shown ? $" ({r.TiedCount - shown} more are not listed)" : "";
        var outcome = r.Ambiguous
            ? $"AMBIGUOUS: '{faceSelector}' ties on {r.TiedCount} comparable faces{tiedNote}, every one highlighted." +
              $"{(bodyCount > 1 ? $" These faces are on {bodyCount} DIFFERENT solid bodies, so the part is in disconnected pieces — " +
                "picking the wrong one targets the wrong solid. Check get_body_topology / get_mass_properties before choosing." : "")} " +
              $"Resolver detail: {r.Diag}."
            : string.IsNullOrWhiteSpace(callerFacePid)
                ? $"Resolved '{faceSelector}' to one face."
                : "Resolved the facePid to the highlighted face.";
        // The warning goes in front of the verdict, so it is read before the resolution text.
        if (r.SubstitutedForUnusablePid && !string.IsNullOrWhiteSpace(callerFacePid))
        {
            // Re-resolved from geometry after the pid went away, so the face returned here is
            // NOT something the caller verified.
            outcome = $"NOTE: the facePid you passed could not be used, so '{faceSelector}' was re-resolved " +
                      $"from geometry — this is NOT the face you verified earlier. Re-verify it before " +
                      $"mutating. {outcome}";
        }

        var screenshotStatus = screenshot == null
            ? null
            : string.IsNullOrEmpty(screenshot.Error) && screenshot.CapturedViewPaths.Count > 0
                ? r.Ambiguous
                    ? "Screenshot attached below — EVERY tied face is highlighted, so the highlight does not identify a single answer."
                    : "Screenshot attached below — the highlighted (selected) face is the one the facePid resolved to."
                : "No screenshot could be captured — do NOT claim visual confirmation; rely on the coordinates/metadata above.";
        var screenshotPaths = screenshot?.CapturedViewPaths is { Count: > 0 } paths
            ? paths.Keys.ToList()
            : [];
        return JsonSerializer.Serialize(new
        {
            ok = !r.Ambiguous,
            ambiguous = r.Ambiguous,
            locatedFacePid = FaceTargetToken.Compose(TopologyHandles.Issue('f', facePid), r.Selector),
            bodyIndex = r.Ambiguous ? null : primaryBodyIndex,
            selector = r.Selector,
            faceSelected,
            measurementFrame = MeasurementFrame.ForDocument(doc),
            normal = new
            {
                x = MeasurementPrecision.Direction(r.NormalX),
                y = MeasurementPrecision.Direction(r.NormalY),
                z = MeasurementPrecision.Direction(r.NormalZ)
            },
            primarySurface = r.CentroidMeasured
                ? (object)new
                {
                    x = MeasurementPrecision.LengthMm(r.ReportablePointMm.Item1),
                    y = MeasurementPrecision.LengthMm(r.ReportablePointMm.Item2),
                    z = MeasurementPrecision.LengthMm(r.ReportablePointMm.Item3)
                }
                : null,
            geometry = r.CentroidMeasured
                ? (object)new
                {
                    x = MeasurementPrecision.LengthMm(r.CentroidXmm),
                    y = MeasurementPrecision.LengthMm(r.CentroidYmm),
                    z = MeasurementPrecision.LengthMm(r.CentroidZmm)
                }
                : null,
            central_area_mm2 = MeasurementPrecision.AreaMm2(r.AreaMm2),
            candidateCount = r.CandidateCount,
            tiedCount = r.TiedCount,
            candidates = faces,
            verdict = outcome,
            screenshotStatus,
            screenshotPaths,
            localPaths = screenshot?.CapturedViewPaths ?? new Dictionary<string, string>()
        });
    }

    /// <summary>
    /// Whether locate_face captures screenshots of the resolved face: when the resolution is
    /// ambiguous, or when the caller supplied a facePid.
    /// </summary>
    internal static bool LocateFaceShowsTheFace(bool ambiguous, string? callerFacePid) =>
        ambiguous || !string.IsNullOrWhiteSpace(callerFacePid);

    /// <summary>
    /// Highlights the resolved face — by its pid where it can be named, by its object otherwise.
    /// An ambiguous resolution selects EVERY tied candidate instead. Failing to select only loses
    /// the highlight — the metadata is already good.
    /// </summary>
    private static bool SelectForPreview(
        IModelDoc2 doc,
        FaceResolution r,
        string? pid)
    {
        try
        {
            // One preview only: wipe the marks a previous locate/probe/preview left, so the
            // screenshot shows THIS face alone.
            doc.ClearSelection2(true);
            if (r.Ambiguous)
            {
                var any = false;
                foreach (var c in r.Candidates)
                    if (c.Face is IEntity e && e.Select4(true, null)) any = true;
                return any;
            }

            // Selecting by pid comes first. If it fails, the face object is selected instead,
            // without appending.
            if (!string.IsNullOrWhiteSpace(pid) && FacePidSelector.TrySelectFace(doc, pid, false, 0))
                return true;

            return r.Face is IEntity f && f.Select4(false, null);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Probe] locate_face: face selection failed (metadata still returned): {ex.Message}");
            return false;
        }
    }
}
