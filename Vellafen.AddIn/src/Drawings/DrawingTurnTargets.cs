using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Session;
using Vellafen.FeatureEngine.Context;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Which part or assembly a drawing is of: the target already stamped on the request, then what the model
/// path resolver finds, then the stored target, then what this chat remembers behind the active document.
/// Worked out once and stamped on the request, so later stages do not pay another SolidWorks round-trip.
/// </summary>
internal sealed class DrawingTurnTargets
{
    private readonly DrawingChatSessions _sessions;
    private readonly IReadOnlyDictionary<string, string> _referenceFilePaths;
    /// <summary>
    /// Read on every resolve rather than captured once, because the active document changes during
    /// a turn.
    /// </summary>
    private readonly Func<DocHandle> _activeHandle;

    public DrawingTurnTargets(
        DrawingChatSessions sessions,
        IReadOnlyDictionary<string, string> referenceFilePaths,
        Func<DocHandle> activeHandle)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _referenceFilePaths = referenceFilePaths ?? throw new ArgumentNullException(nameof(referenceFilePaths));
        _activeHandle = activeHandle ?? throw new ArgumentNullException(nameof(activeHandle));
    }

    /// <param name="swApp">The running SolidWorks instance.</param>
    /// <param name="uiTarget">Where SolidWorks calls are marshalled to.</param>
    public string? Of(JObject? payload, string? chatId, ISldWorks? swApp, ISynchronizeInvoke? uiTarget) =>
        Stamped(payload) ?? Resolve(payload, chatId, swApp, uiTarget);

    /// <summary>
    /// Writes down what this chat is about, so later stages of the turn do not have to look for it again.
    /// Worked out at the start of the turn: placing a view changes what counts as the active document.
    /// </summary>
    public void Remember(JObject? payload, string? chatId, ISldWorks? swApp, ISynchronizeInvoke? uiTarget)
    {
        // A request that already has a target keeps it. Remembering is done once per turn, before
        // any view is placed.
        if (payload is null || !string.IsNullOrWhiteSpace(payload["targetModelPath"]?.ToString()))
        {
            return;
        }

        var target = Resolve(payload, chatId, swApp, uiTarget);
        // An unresolved target leaves both the request and the chat session untouched, so a later
        // stage may still try.
        if (target is null || target.Length == 0)
        {
            return;
        }

        // Stamped on the request so Of returns it without another SolidWorks call.
        payload["targetModelPath"] = target;
        _sessions.RememberTargetOf(chatId, target);
    }

    /// <summary>
    /// Where a request to name or dimension parts should be drawn: this turn's target, or this chat's
    /// assembly when the named parts belong to it (<see cref="NamedPartsTarget.For"/>). Resolved each turn
    /// rather than remembered.
    /// </summary>
    public NamedPartsTarget ForNamedParts(
        JObject? payload,
        string? chatId,
        ISldWorks? swApp,
        ISynchronizeInvoke? uiTarget,
        AssemblyBatchSelection scope)
    {
        var target = Of(payload, chatId, swApp, uiTarget);
        // Looked up each turn, since parts named now may belong to an assembly the chat opened
        // earlier.
        var assembly = _sessions.AssemblyOf(chatId);
        var resolved = NamedPartsTarget.For(
            target,
            scope,
            assembly,
            isOpen: path => SolidWorksThreadDispatcher.For(uiTarget).Invoke(() => OpenDocument.At(swApp, path) is not null));

        // The comparison ignores case to match Windows paths, so only a truly different model is
        // logged.
        if (!string.Equals(resolved.ModelToDraw, target, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Info(
                $"[Drawings] the named parts belong to this chat's assembly '{Path.GetFileName(assembly)}', " +
                $"not to '{Path.GetFileName(target)}' ({resolved.GetType().Name})");
        }

        return resolved;
    }

    /// <summary>
    /// What generating against this target means, decided while the request still knows whether the user
    /// attached the model rather than reconstructed from the resolved path afterwards.
    /// </summary>
    public GenerationModel Generating(
        string? modelPath,
        JObject? payload,
        ISldWorks? swApp,
        ISynchronizeInvoke? uiTarget)
    {
        // Attached means the user's referenced model is exactly this path. A null path never
        // counts as attached.
        var attached = modelPath is not null
            && string.Equals(
                DrawingModelPathResolver.AttachedModel(payload?["referenceIds"] as JArray, _referenceFilePaths),
                modelPath,
                StringComparison.OrdinalIgnoreCase);

        return SolidWorksThreadDispatcher.For(uiTarget).Invoke(
            () => ModelBehindTheDrawing.For(swApp, modelPath, attached));
    }

    /// <summary>
    /// What there is to say when the active model carries no drawable geometry. Null leaves the usual
    /// resolution alone.
    /// </summary>
    public static LocalizedText? WithoutGeometryInFront(ISldWorks? swApp, ISynchronizeInvoke? uiTarget)
    {
        var path = SolidWorksThreadDispatcher.For(uiTarget).Invoke(
            () => DrawingModelPathResolver.ActiveModelWithoutGeometry(swApp));

        return path is null ? null : DrawingTargetReplies.ShowsNoGeometry(path);
    }

    internal string? Resolve(JObject? payload, string? chatId, ISldWorks? swApp, ISynchronizeInvoke? uiTarget)
    {
        // The resolver's answer wins over the stored request target. An empty or blank answer
        // falls through to the stored one.
        var resolved = DrawingModelPathResolver.Resolve(
            swApp,
            payload?["referenceIds"] as JArray,
            _referenceFilePaths,
            uiTarget,
            _activeHandle());

        if (!string.IsNullOrWhiteSpace(resolved))
        {
            return resolved;
        }

        // The stored target must still exist.
        var requested = payload?["targetModelPath"]?.ToString();
        if (!string.IsNullOrWhiteSpace(requested) && File.Exists(requested))
        {
            return requested;
        }

        // The chat's memory is consulted only for a non-empty chat id. It is keyed by the active
        // document, and a remembered path is used only if the file still exists.
        var remembered = chatId is { Length: > 0 }
            ? _sessions.TargetBehind(chatId, DrawingModelPathResolver.ActiveDocumentPath(swApp))
            : null;
        return remembered is not null && File.Exists(remembered)
            ? remembered
            : null;
    }

    private static string? Stamped(JObject? payload)
    {
        // Unlike Resolve, an all-whitespace value is not filtered out here. File.Exists then turns
        // it away.
        var requested = payload?["targetModelPath"]?.ToString();
        return requested is { Length: > 0 } && File.Exists(requested)
            ? requested
            : null;
    }
}
