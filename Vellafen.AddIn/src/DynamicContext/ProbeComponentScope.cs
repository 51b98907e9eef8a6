using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Context;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The outcome of resolving a <c>componentName</c> against an open assembly's live component tree.</summary>
internal sealed class ComponentDocumentResolution
{
    /// <summary>The assembly document the component was resolved in.</summary>
    public IModelDoc2 AssemblyDocument { get; set; }

    /// <summary>
    /// The document that was active before the component document was fetched; it is re-activated
    /// once the read is done.
    /// </summary>
    public IModelDoc2 OriginalActiveDocument { get; set; }

    /// <summary>The resolved component carrying its bare name, <c>pid</c>, and referenced-document path.</summary>
    public ResolvedAssemblyComponent Component { get; set; }

    /// <summary>The document to read — the component's referenced part.</summary>
    public IModelDoc2 Document { get; set; }

    /// <summary>
    /// True when the component document was opened by <see cref="ProbeComponentScope.Resolve"/> and must be
    /// closed afterwards. False when it was already open.
    /// </summary>
    public bool OpenedForTheRead { get; set; }

    /// <summary>
    /// Non-null when resolution or opening failed.
    /// </summary>
    public string ErrorJson { get; set; }

    /// <summary>
    /// Only ErrorJson is set; all other members stay null and OpenedForTheRead is false, so Release
    /// does nothing on this result.
    /// </summary>
    public static ComponentDocumentResolution FromError(string errorJson) => new() { ErrorJson = errorJson };
}

/// <summary>
/// Resolves a probe's <c>componentName</c> input to an assembly component and exposes that component's
/// document for the probe's reader, so a probe can read "inside" a component
/// (<see cref="LiveDocumentResolver.ResolveComponent"/>, <see cref="ComponentMatchFailureText"/>,
/// <see cref="LiveDocumentResolver.GetOrOpenReferencedDocument"/>).
/// </summary>
internal sealed class ProbeComponentScope
{
    private const string ReadingInsideAComponent = "Reading inside a component";
    private readonly SldWorks _swApp;
    private readonly ILogger _logger;

    internal ProbeComponentScope(SldWorks swApp, ILogger logger)
    {
        _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
        _logger = logger;
    }

    /// <summary>
    /// Builds the input dictionary holding the non-blank component name and pid.
    /// </summary>
    internal static IReadOnlyDictionary<string, object> ScopeInput(string componentName, string componentPid)
    {
        // Blank or whitespace values are left out rather than stored as empty, so a later lookup
        // finds the key absent.
        var input = new Dictionary<string, object>();
        if (!string.IsNullOrWhiteSpace(componentName))
            input["componentName"] = componentName;
        if (!string.IsNullOrWhiteSpace(componentPid))
            input["componentPid"] = componentPid;
        return input;
    }

    /// <summary>
    /// Resolves <c>componentName</c> (or <c>componentPid</c>) in <paramref name="assemblyDoc"/> and opens the
    /// referenced document for reading.
    /// </summary>
    internal ComponentDocumentResolution Resolve(
        IModelDoc2 assemblyDoc, IReadOnlyDictionary<string, object> input)
    {
        int? docType = ComInteropHelpers.SwDocumentType(assemblyDoc);
        // The type is read before this check so the error can report what kind of document was
        // given instead of an assembly.
        if (assemblyDoc is not IAssemblyDoc)
            return ComponentDocumentResolution.FromError(JsonSerializer.Serialize(
                new
                {
                    error = ProbeErrors.RequiresDocumentType(
                        ReadingInsideAComponent, docType, swDocumentTypes_e.swDocASSEMBLY)
                }));

        // "pid" is accepted as an alternative key for componentPid.
        string componentPid = ToolInputReader.GetString(input, "componentPid")
                              ?? ToolInputReader.GetString(input, "pid");
        string componentName = ToolInputReader.GetString(input, "componentName");

        var resolved = LiveDocumentResolver.ResolveComponent(
            assemblyDoc, componentPid, componentName, out var componentMatch, recursive: true);
        if (resolved == null)
            return ComponentDocumentResolution.FromError(ComponentMatchFailureText.ToJson(
                componentMatch, requestedName: componentName, requestedPid: componentPid,
                docType: docType));

        // Captured before GetOrOpenReferencedDocument, because fetching or opening the component's
        // document can make that document active; the assembly is then switched back right after
        // the fetch, and Release switches back to it again.
        var assemblyActive = _swApp.ActiveDoc as IModelDoc2;
        var doc = LiveDocumentResolver.GetOrOpenReferencedDocument(
            _swApp, resolved.Component, openIfNeeded: true, _logger, out var openedForRead);
        // Only re-activates when something was active; a null ActiveDoc leaves the fetched
        // document active.
        if (assemblyActive != null)
            LiveDocumentResolver.TryActivateDocument(_swApp, assemblyActive, _logger);

        if (doc == null)
            return ComponentDocumentResolution.FromError(JsonSerializer.Serialize(new
            {
                error = string.IsNullOrWhiteSpace(resolved.ReferencedDocumentPath)
                    ? "Referenced component document is unavailable. Virtual or unresolved components are " +
                      "not supported for child-document exploration."
                    : "Failed to load referenced component document: " + resolved.ReferencedDocumentPath,
                componentName = resolved.Name,
                componentPid = resolved.PersistentId,
                path = resolved.ReferencedDocumentPath
            }));

        return new ComponentDocumentResolution
        {
            AssemblyDocument = assemblyDoc,
            OriginalActiveDocument = assemblyActive,
            Component = resolved,
            Document = doc,
            OpenedForTheRead = openedForRead
        };
    }

    /// <summary>
    /// Runs <paramref name="read"/> against the component document, or against <paramref name="doc"/> when no
    /// component is named.
    /// </summary>
    internal string Read(
        IModelDoc2 doc, IReadOnlyDictionary<string, object> input, Func<IModelDoc2, string> read)
    {
        string componentName = ToolInputReader.GetString(input, "componentName");
        string componentPid = ToolInputReader.GetString(input, "componentPid");
        // With neither a name nor a pid, the read runs on the given document unchanged, with no
        // component resolution and no wrapping.
        if (string.IsNullOrWhiteSpace(componentName) && string.IsNullOrWhiteSpace(componentPid))
            return read(doc);

        // The input is rebuilt with ScopeInput, which drops blank values. Because of this, an
        // explicit "pid" key in the caller's input is ignored here even though Resolve would
        // accept it.
        var resolution = Resolve(doc, ScopeInput(componentName, componentPid));
        // On an error nothing was opened or re-activated, so Release is skipped and the error JSON
        // is returned as the answer.
        if (resolution.ErrorJson != null)
            return resolution.ErrorJson;

        try
        {
            // Falls back to the caller's document only if a resolution carries no Document;
            // Resolve never returns one without it unless it also sets ErrorJson.
            string answer = read(resolution.Document ?? doc);
            return resolution.Component == null
                ? answer
                : WrapWithComponentContext(answer, resolution.Component);
        }
        finally
        {
            Release(resolution);
        }
    }

    /// <summary>
    /// Restores the previously active document and closes any component document this read opened.
    /// </summary>
    internal void Release(ComponentDocumentResolution resolution)
    {
        if (resolution.OriginalActiveDocument != null)
            LiveDocumentResolver.TryActivateDocument(_swApp, resolution.OriginalActiveDocument, _logger);

        // Only a document this resolution opened itself is closed; a document the user already had
        // open is never closed here, even if it is the one just read.
        if (resolution is { OpenedForTheRead: true, Document: { } opened })
            CloseWhatTheReadOpened(opened);
    }

    /// <summary>
    /// Closes the component document this read opened: an untitled or memory-only document is left open,
    /// and a close failure is logged rather than thrown.
    /// </summary>
    private void CloseWhatTheReadOpened(IModelDoc2 opened)
    {
        try
        {
            // A document with no path or with unsaved in-memory work is left open, so the close
            // cannot discard it.
            if (string.IsNullOrWhiteSpace(opened.GetPathName()) || WorkNotOnDisk.In(opened))
                return;
            OpenDocument.Close(_swApp, opened);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex,
                "closing the component document a read opened failed");
        }
    }

    /// <summary>
    /// Stamps the component's bare name, <c>pid</c>, and referenced document onto an answer, so it says
    /// which component it read. An unparseable answer is returned unchanged.
    /// </summary>
    internal static string WrapWithComponentContext(string json, ResolvedAssemblyComponent component)
    {
        try
        {
            // JObject.Parse throws on non-object JSON such as an array or plain text, so those
            // answers come back unchanged through the catch.
            var root = JObject.Parse(json);
            // Missing identity values are written as empty strings, so the keys are always
            // present. Existing keys with these names in the answer are overwritten.
            root["componentName"] = component.Name ?? "";
            root["componentPid"] = component.PersistentId ?? "";
            root["referencedDocument"] = component.ReferencedDocumentPath ?? "";
            // Defaults to "Unknown" rather than empty, so a missing type cannot be mistaken for a
            // blank path.
            root["referencedDocumentType"] = component.ReferencedDocumentType ?? "Unknown";
            return root.ToString(Formatting.None);
        }
        catch
        {
            return json;
        }
    }
}
