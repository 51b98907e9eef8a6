namespace Vellafen.AddIn.Core.DynamicContext;

using System.Text.Json;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations;
using Vellafen.FeatureEngine.Operations.ComponentSuppress;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using SolidWorks.Interop.sldworks;

/// <summary>
/// Real <see cref="IAgentToolExecutor"/> backed by the SolidWorks COM API.
/// All COM calls run on the SolidWorks STA thread via the extractor's dispatcher.
/// Holds a <see cref="FeatureTreeExtractor"/> for reading the live document, and an
/// <see cref="ISolidWorksThreadDispatcher"/> for COM marshalling.
/// </summary>
public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
{
    /// <summary>Renders an indexed model to the sketch-on-a-face DIGEST JSON for the agent's create_sketch call.</summary>
    private string HandleGetModelDigest(IModelDoc2 doc)
    {
        try
        {
            // The null argument and empty hole-group list mean the index is built from the
            // document alone.
            var index = new ModelGeometryIndexReader().Read(doc, null, Array.Empty<HoleGroupInfo>());
            var r = ModelGeometryDigest.Render(index);
            // An empty or blank digest is reported as a document with no solid geometry, not as an
            // error, so the agent is told to build a feature first.
            if (string.IsNullOrWhiteSpace(r))
            {
                return JsonSerializer.Serialize(new { empty = true, error = "This document has no solid geometry yet, so there is nothing to describe. Build the first feature and call again." });
            }
            var frame = MeasurementFrame.ForDocument(doc);
            return JsonSerializer.Serialize(new
            {
                frame,
                text = r,
                envelope = index.Envelope,
                bodies = index.Bodies,
                features = index.Features,
                holes = index.Holes,
                cylinders = index.Cylinders,
                components = index.Components,
                symmetry = index.Symmetry,
                truncated = index.Truncated ? (bool?)true : null,
                diagnostics = index.Diagnostics.Count > 0 ? index.Diagnostics : null,
            }, DigestJson);
        }
        catch (Exception ex)
        {
            // Failures are logged and returned as JSON, so the tool call never throws back into
            // the agent loop.
            Logger.Warn("[Probe] get_model_digest failed: " + ex.Message);
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    /// <summary>Stores a parameter-level baseline of the document for a later diff_model_snapshot call.</summary>
    private string HandleCaptureModelSnapshot(IModelDoc2 doc, string chatId)
    {
        var snapshot = BuildModelSnapshot(doc);
        // Storing under the chat-and-document key means a snapshot from another chat or part is
        // never returned by Latest or ById for this one.
        ModelSnapshotStore.Store(SnapshotKey(chatId, doc), snapshot);
        return JsonSerializer.Serialize(new
        {
            snapshotId = snapshot.Id,
            document = snapshot.DocumentTitle,
            featureCount = snapshot.Features.Count,
            dimensionCount = snapshot.Dimensions.Count,
            takenAtUtc = snapshot.TakenAtUtc,
            detailCaveat = snapshot.DetailCaveat,
            note = "Parameter-level baseline stored. Call diff_model_snapshot after your edits to see exactly which feature parameters and driving dimensions moved. Only the last 3 snapshots per document are kept.",
        });
    }

    private string HandleDiffModelSnapshot(IModelDoc2 doc, string chatId, IReadOnlyDictionary<string, object> input)
    {
        // Held per chat, not per presenter: the value is continuity across this conversation,
        // and the session is where this conversation's tool loop already lives.
        var key = SnapshotKey(chatId, doc);
        // With no snapshotId the newest baseline for this chat and document is used; a given id is
        // trimmed and must be held under the same key.
        var requested = GetString(input, "snapshotId");
        var before = string.IsNullOrWhiteSpace(requested)
            ? ModelSnapshotStore.Latest(key)
            : ModelSnapshotStore.ById(key, requested.Trim());
        if (before == null)
        {
            // The held ids come back with the error so the caller can choose a baseline that still
            // exists.
            return JsonSerializer.Serialize(new
            {
                error = string.IsNullOrWhiteSpace(requested)
                    ? "No snapshot of this document exists yet. Call capture_model_snapshot BEFORE the edit you want to measure — a diff needs a baseline taken beforehand."
                    : $"Snapshot '{requested}' is not held for this document.",
                heldSnapshotIds = ModelSnapshotStore.Ids(key),
            });
        }

        // The after side is read fresh from the live document; it is never stored, so the baseline
        // stays available for later diffs.
        var after = BuildModelSnapshot(doc);
        var delta = ModelSnapshotDiff.Between(before, after);
        return JsonSerializer.Serialize(new
        {
            baselineSnapshotId = before.Id,
            baselineTakenAtUtc = before.TakenAtUtc,
            document = after.DocumentTitle,
            anyChange = delta.AnyChange,
            addedFeatures = delta.AddedFeatures.Select(f => new { f.Name, f.TypeName, parameters = f.Facts }).ToList(),
            removedFeatures = delta.RemovedFeatures.Select(f => new { f.Name, f.TypeName }).ToList(),
            changedFeatures = delta.ChangedFeatures.Select(f => new
            {
                f.Name,
                f.TypeName,
                parameters = f.Changes.Select(c => new { c.Key, before = c.Before, after = c.After }).ToList(),
            }).ToList(),
            changedDimensions = delta.ChangedDimensions.Select(d => new
            {
                d.Name,
                d.Unit,
                before = d.Before,
                after = d.After,
                driven = d.Driven,
            }).ToList(),
            unchangedFeatureCount = delta.UnchangedFeatureCount,
            detailCaveat = before.DetailCaveat ?? after.DetailCaveat,
            note = delta.AnyChange
                ? "before/after are the stored parameter values; a null before means the feature or dimension did not exist in the baseline, a null after means it is gone now."
                : "Nothing in the feature parameters or driving dimensions moved since the baseline. Geometry the parameters do not describe (a dragged sketch point with no dimension) is outside this diff.",
        });
    }

    /// <summary>Keyed per chat AND per document: baselines from one part do not answer for another, and a diff reports only what moved either side of the same conversation.</summary>
    private static string SnapshotKey(string chatId, IModelDoc2 doc) => chatId + "|" + DocumentOf(doc);

    /// <summary>The document's stable identity: its path when it has one, else its title.</summary>
    private static string DocumentOf(IModelDoc2 doc)
    {
        // The path comes first because the title can be shared by unsaved documents and can change
        // when the document is saved. An empty or failed path falls back to the title, and if both
        // fail to "", so all such documents share one key.
        try { var path = doc.GetPathName(); if (!string.IsNullOrWhiteSpace(path)) { return path; } }
        catch { }
        try { return doc.GetTitle() ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Reads the document into a <see cref="ModelSnapshot"/>: each feature with its extracted
    /// parameters at level 2, plus every settable driving dimension.
    /// </summary>
    private ModelSnapshot BuildModelSnapshot(IModelDoc2 doc)
    {
        // Level 2: feature-level parameters are what a diff needs, and the caveat rides along
        // when the detail budget still clipped something.
        using var _ = SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged);
        // Nodes come from a depth-2 extraction flattened into one list, so a feature and its
        // children are each compared by name in the diff.
        var tree = FeatureTreeFlattener.Flatten(_extractor.ExtractToDepth(doc, 2));
        var features = new List<ModelSnapshotFeature>(tree.Count);
        foreach (var node in tree)
        {
            var name = node.Name ?? "";
            // A nameless node cannot be matched between two snapshots, so it is dropped rather
            // than stored under an empty key.
            if (name.Length == 0)
            {
                continue;
            }
            features.Add(new ModelSnapshotFeature(
                name,
                node.TypeName ?? node.NodeType ?? "",
                node.Properties.TryGetValue("isSuppressed", out var s) && s is bool b ? b : null,
                FeatureDetailsProjection.DescribeParameters(node)));
        }

        var title = "";
        try { title = doc.GetTitle() ?? ""; } catch { }

        return new ModelSnapshot(
            ModelSnapshotStore.NextId(),
            title,
            DateTimeOffset.UtcNow,
            features,
            CollectDocumentDimensions(doc),
            _extractor.LastDetailBudget.Caveat);
    }

    /// <summary>
    /// Every settable driving dimension the document will hand us, in document order, as the
    /// snapshot sees it, up to <see cref="MaxSnapshotDimensions"/>. The walk is
    /// <see cref="DisplayDimensionWalk"/>; what a dimension IS to this tool is
    /// <see cref="SnapshotDimension"/>.
    /// </summary>
    internal static List<ModelSnapshotDimension> CollectDocumentDimensions(IModelDoc2 doc)
    {
        var snapshot = new List<ModelSnapshotDimension>();
        foreach (var entry in DisplayDimensionWalk.FromDocument(doc, null))
        {
            // The cap is checked before each add, so the list holds at most MaxSnapshotDimensions
            // entries and the walk stops early on large documents.
            if (snapshot.Count >= MaxSnapshotDimensions)
            {
                break;
            }
            var dimension = SnapshotDimension(entry);
            if (dimension != null)
            {
                snapshot.Add(dimension);
            }
        }
        return snapshot;
    }

    /// <summary>One display dimension as the snapshot means it — value in the same unit
    /// <c>modify_dimension</c> takes (mm for lengths, deg for angles), reported as display.</summary>
    private static ModelSnapshotDimension? SnapshotDimension(DisplayDimensionEntry entry)
    {
        try
        {
            var display = entry.Display;
            // Only dimensions with a name that modify_dimension can set are kept; a diff of one
            // that cannot be set would offer nothing to act on.
            var name = DimensionSelectionName.Settable(entry.SelectionName);
            if (name == null)
            {
                return null;
            }
            // The system-unit value (metres / radians), converted below to mm or degrees.
            if (SketchExtractor.TryReadDimensionSystemValue(display) is not double systemValue)
            {
                return null;
            }
            var dimension = ComInteropHelpers.SafeInvokeObject(display, "GetDimension2", new object[] { 0 });
            var angular = DimensionKindReader.Classify(
                dimension as IDimension, ComInteropHelpers.SafeInvokeInt(display, "Type2")) == DimensionKind.Angular;
            return new ModelSnapshotDimension(
                name,
                angular ? Math.Round(UnitConvert.RadiansToDegrees(systemValue), 4) : Math.Round(UnitConvert.MetersToMm(systemValue), 4),
                angular ? AngularDimensionUnit : LinearDimensionUnit,
                ComInteropHelpers.SafeInvokeDimensionIsDriven(dimension ?? display));
        }
        catch
        {
            // One unreadable dimension is skipped so the rest of the snapshot can still be built.
            return null;
        }
    }

    /// <summary>
    /// The save state of every open document, read on the SolidWorks thread within the read budget.
    /// </summary>
    /// <remarks>
    /// A thin pass-through, <b>deliberately not memoised</b>.
    /// </remarks>
    public OpenDocumentSaveState SaveStateOfOpenDocuments()
        => OpenDocumentSaveState.ReadWithin(
            _solidWorksThread, () => OpenDocumentSaveState.Read(_swApp), OpenDocumentSaveState.ReadBudget);

    /// <summary>The one write the agent's save tool makes — delegating to <see cref="ChangedDocumentWriter"/>'s deep module.</summary>
    public DocumentWrite WriteChangedDocument(string path)
        => _solidWorksThread.Invoke(() => ChangedDocumentWriter.Write(_inPlaceSave, _swApp, path));

    private string HandleListConfigurations(IModelDoc2 doc)
    {
        try
        {
            var cm = doc.ConfigurationManager;
            if (cm == null)
            {
                // A document with no configuration manager lists nothing, with an empty active
                // name, rather than failing.
                return JsonSerializer.Serialize(new { configurations = new List<object>(), activeConfiguration = "" });
            }

            var activeName = "";
            var active = ComInteropHelpers.SafeInvokeObject(cm, "ActiveConfiguration");
            if (active != null)
            {
                activeName = ComInteropHelpers.SafeInvokeObject(active, "Name")?.ToString() ?? "";
            }

            // The document's name list is tried first and the manager's second; if both fail the
            // result is an empty list, not an error.
            var names = (ComInteropHelpers.SafeInvokeObject(doc, "GetConfigurationNames") as string[])
                ?? (ComInteropHelpers.SafeInvokeObject(cm, "GetConfigurationNames") as string[])
                ?? Array.Empty<string>();

            var configs = names
                .Select(n => new Dictionary<string, object>
                {
                    [NewDocumentNameKey] = n ?? "",
                    ["isActive"] = string.Equals(n, activeName, StringComparison.OrdinalIgnoreCase),
                })
                .ToList();
            return JsonSerializer.Serialize(new { configurations = configs, activeConfiguration = activeName });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Per-configuration DETAILS — the agent-named half of the two-step read. <c>list_configurations</c>
    /// names the configurations without visiting them; this one reports the named configuration's
    /// suppressed features, dimension overrides and suppressed components.
    /// </summary>
    private string HandleGetConfigDetails(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
    {
        // The name may come under configurationName or under the shared name key.
        var configName = FirstNonBlank(input, "configurationName", NewDocumentNameKey);
        if (string.IsNullOrWhiteSpace(configName))
        {
            return JsonSerializer.Serialize(new { error = "configurationName is required — pass a name from list_configurations." });
        }
        try
        {
            var md = _extractor.ExtractDocMetaWithConfigurationDetails(doc);
            var detail = md.ConfigurationDetails?.FirstOrDefault(c =>
                string.Equals(c.Name, configName, StringComparison.OrdinalIgnoreCase));
            if (detail == null)
            {
                // A missing or empty list means the configurations could not be read, which is
                // reported as a read failure rather than an absent configuration.
                var listed = md.Configurations ?? new List<string>();
                return JsonSerializer.Serialize(new
                {
                    error = listed.Count == 0
                        ? $"The configuration list could not be read from this document, so whether '{configName}' exists is UNKNOWN — this is a read failure, not an absent configuration. Retry, or call list_configurations."
                        : $"No configuration named '{configName}'. This document has: {string.Join(", ", listed)}.",
                    available = listed,
                });
            }
            // The stored name keeps the document's own casing; the request text is used only when
            // the stored name is blank.
            var name = string.IsNullOrWhiteSpace(detail.Name) ? configName : detail.Name;
            return JsonSerializer.Serialize(new Dictionary<string, object>
            {
                [NewDocumentNameKey] = name,
                ["isActive"] = detail.IsActive,
                ["suppressedFeatures"] = detail.FeatureSuppressions?.Select(f => f.FeatureName ?? "").ToList() ?? new List<string>(),
                // Per-instance driving dimensions of this configuration.
                ["dimensionOverrides"] = detail.DimensionOverrides?.Select(d => (object)new Dictionary<string, object>
                {
                    ["dimensionName"] = d.DimensionName,
                    ["value"] = d.Value,
                }).ToList() ?? new List<object>(),
                // Every component that is suppressed in THIS configuration, by resolved selection name.
                ["suppressedComponents"] = ComponentSuppressionReader.ReadSuppressedComponentNames(doc, name).ToList(),
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    private string HandleSwitchConfiguration(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
    {
        var name = FirstNonBlank(input, "configurationName", NewDocumentNameKey);
        if (string.IsNullOrWhiteSpace(name))
        {
            return JsonSerializer.Serialize(new { error = "configurationName is required — pass a name from list_configurations." });
        }

        try
        {
            var target = name.Trim();
            var names = ComInteropHelpers.SafeInvokeObject(doc, "GetConfigurationNames") as string[] ?? Array.Empty<string>();
            // An empty name list means the names could not be read, so the switch is still
            // attempted and the read-back decides the result.
            if (names.Length > 0 && !names.Contains(target, StringComparer.OrdinalIgnoreCase))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    message = $"No configuration named '{target}'. This document has: {string.Join(", ", names)}.",
                    available = names,
                });
            }

            // Switches the document's ONE active configuration via ShowConfiguration2; the
            // read-back below reports when SolidWorks did not follow.
            doc.ShowConfiguration2(target);

            // ShowConfiguration2's own result is not used; the active name read back afterwards is
            // what decides ok.
            var active = ActiveConfigurationName(doc);
            return string.Equals(active, target, StringComparison.OrdinalIgnoreCase)
                ? JsonSerializer.Serialize(new { ok = true, activeConfiguration = active })
                : JsonSerializer.Serialize(new
                {
                    ok = false,
                    message = $"SolidWorks would not activate '{target}'; '{active}' is still active.",
                    activeConfiguration = active,
                });
        }
        catch (Exception ex)
        {
            // The error carries stillActive = false for any failure during the check or the
            // switch.
            return JsonSerializer.Serialize(new { error = ex.Message, stillActive = false });
        }
    }

    /// <summary>The name <c>ConfigurationManager.ActiveConfiguration.Name</c> reports now; "" when unreadable.</summary>
    private static string ActiveConfigurationName(IModelDoc2 doc)
    {
        // Each step goes through SafeInvokeObject, so a missing manager or active configuration
        // gives "" rather than an exception.
        var cm = ComInteropHelpers.SafeInvokeObject(doc, "ConfigurationManager");
        var active = cm == null ? null : ComInteropHelpers.SafeInvokeObject(cm, "ActiveConfiguration");
        return (active == null ? null : ComInteropHelpers.SafeInvokeObject(active, "Name") as string) ?? string.Empty;
    }

    /// <summary>
    /// Walks the feature tree for a Feature whose <c>Name</c> matches.
    /// </summary>
    private static IFeature? FindFeatureByName(IModelDoc2 doc, string name, bool preferSketch = false)
    {
        // Without preferSketch any feature with the name matches; with it the lookup is limited to
        // sketch features.
        if (!preferSketch)
        {
            return SketchEditHelper.FindFeatureByName(doc, name);
        }
        return SketchEditHelper.FindSketchFeatureByName(doc, name);
    }

    private string HandleGetSelection(IModelDoc2 doc)
    {
        // The document is brought to the front first, so the selection read comes from the
        // document the tool was given.
        TryActivateDocument(doc);
        // int.MaxValue removes the item limit, so every selected entity is put in the payload.
        return JsonSerializer.Serialize(SelectionReader.Read(doc, _selectionSnapshotStore).ToPayload(int.MaxValue));
    }

    private void TryActivateDocument(IModelDoc2 doc)
    {
        try
        {
            var title = doc.GetTitle();
            if (!string.IsNullOrWhiteSpace(title))
            {
                var errors = 0;
                // The false argument keeps the document from being rebuilt on activation, and the
                // error out-value and return value are ignored.
                _ = _swApp.IActivateDoc3(title, false, ref errors);
            }
        }
        catch
        {
            // Best-effort only; SelectionReader can still inspect the bound doc.
        }
    }
}
