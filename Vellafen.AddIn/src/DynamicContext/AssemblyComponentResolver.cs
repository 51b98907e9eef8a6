/*
 * Finds SolidWorks assembly components by persistent id or name, or from the current selection,
 * and then finds, opens or activates the documents they reference. Two paths match if their
 * normalized forms are equal, ignoring case, so one file written in different ways still counts as
 * the same file. Most COM calls are wrapped in try/catch. Many of them fall back to a late-bound
 * reflection call or to a looser answer, so a failure yields null, "" or "Unknown" instead of an
 * exception. Activation tries several names for a document and confirms success by reading the
 * application's active document back. The class is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

public static class AssemblyComponentResolver
{
    public static bool PathsAreEquivalent(string? leftPath, string? rightPath)
    {
        // A blank path on either side returns false, so two missing paths never count as the same
        // document.
        if (string.IsNullOrWhiteSpace(leftPath) || string.IsNullOrWhiteSpace(rightPath))
            return false;

        var left = NormalizeDocumentPath(leftPath);
        var right = NormalizeDocumentPath(rightPath);
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeDocumentPath(string path)
    {
        // Example: the input ` "C:/Parts/Bracket.SLDPRT" ` first loses its surrounding spaces,
        // then its quotes, and becomes C:\Parts\Bracket.SLDPRT.
        var trimmed = path.Trim().Trim('"').Replace('/', '\\');
        try
        {
            // GetFullPath resolves relative segments against the process's current directory.
            // Trimming the trailing backslash makes "C:\dir\" and "C:\dir" compare equal.
            return Path.GetFullPath(trimmed).TrimEnd('\\');
        }
        catch
        {
            // If GetFullPath throws, for example on invalid path characters, the trimmed text is
            // used as it is, so comparison still works on the raw spelling.
            return trimmed.TrimEnd('\\');
        }
    }

    public static IModelDoc2? FindOpenDocumentByPath(SldWorks swApp, string? documentPath)
    {
        if (swApp == null || string.IsNullOrWhiteSpace(documentPath))
            return null;

        // Linear scan over every open document; the first one whose path matches is returned.
        foreach (var document in EnumerateOpenDocuments(swApp))
        {
            if (PathsAreEquivalent(SafeGetDocumentPath(document), documentPath))
                return document;
        }

        return null;
    }

    /// <summary>
    /// Finds the component anywhere in the assembly tree and takes its loaded model. If an expected
    /// path is given, the model's path must match it. The model is then activated, and it is
    /// returned even when activation fails.
    /// </summary>
    public static IModelDoc2? TryActivateLoadedComponentModelDocument(
        SldWorks swApp,
        IModelDoc2? assemblyModel,
        string componentPid,
        string componentName,
        string? referencedDocumentPath,
        ILogger? logger)
    {
        if (swApp == null || assemblyModel == null)
            return null;

        var resolved = ResolveComponent(assemblyModel, componentPid, componentName, recursive: true);
        if (resolved?.Component == null)
            return null;

        try
        {
            var modelDoc = resolved.Component.GetModelDoc2() as IModelDoc2;
            if (modelDoc == null)
                return null;

            if (!string.IsNullOrWhiteSpace(referencedDocumentPath))
            {
                var loadedPath = SafeGetDocumentPath(modelDoc);
                // If the loaded document reports no path, the mismatch check is skipped and the
                // document is accepted.
                if (!string.IsNullOrWhiteSpace(loadedPath) &&
                    !PathsAreEquivalent(loadedPath, referencedDocumentPath))
                {
                    logger?.LogDebug(
                        "Resolved component model path {Loaded} does not match expected {Expected}",
                        loadedPath,
                        referencedDocumentPath);
                    return null;
                }
            }

            // TryActivateDocument returns its input when no activation attempt succeeds, so the ??
            // only matters if it returns null.
            return TryActivateDocument(swApp, modelDoc, logger) ?? modelDoc;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "TryActivateLoadedComponentModelDocument failed");
            return null;
        }
    }

    private static IEnumerable<IModelDoc2> EnumerateOpenDocuments(SldWorks swApp)
    {
        object? raw = null;
        try
        {
            // Tries the early-bound call first. If that throws, the same method is invoked
            // late-bound on the runtime type, and if that also throws the sequence is empty.
            raw = swApp.GetDocuments();
        }
        catch (Exception)
        {
            try
            {
                raw = swApp.GetType().InvokeMember(
                    "GetDocuments",
                    BindingFlags.InvokeMethod,
                    null,
                    swApp,
                    Array.Empty<object>());
            }
            catch
            {
                yield break;
            }
        }

        // Any result other than an object array produces an empty sequence.
        if (raw is not object[] docs)
            yield break;

        foreach (var document in docs)
        {
            // Array elements that are not IModelDoc2 are skipped.
            if (document is IModelDoc2 modelDocument)
                yield return modelDocument;
        }
    }

    public static ResolvedAssemblyComponent? ResolveComponent(
        IModelDoc2 assemblyModel,
        string? pid,
        string? name,
        bool recursive = true)
    {
        // A document that is not an assembly has no components to search, so the result is null.
        if (assemblyModel is not IAssemblyDoc assembly)
            return null;

        var component = FindComponent(assemblyModel, assembly, pid, name, recursive);
        if (component == null)
            return null;

        // The id is read again from the matched component instead of copied from the input. A
        // component found by name therefore still reports its real persistent id.
        var resolvedPid = ComInteropHelpers.TryGetPersistentReferenceId(assemblyModel, component);
        var referencedDocumentPath = GetReferencedDocumentPath(component);
        var referencedType = GetReferencedDocumentTypeName(component, referencedDocumentPath);

        return new ResolvedAssemblyComponent
        {
            Component = component,
            Name = component.Name2 ?? "",
            PersistentId = resolvedPid ?? "",
            ReferencedDocumentPath = referencedDocumentPath ?? "",
            ReferencedDocumentType = referencedType
        };
    }

    /// <summary>
    /// Walks the selection in order and returns the first entry that is a component itself, or that
    /// a late-bound GetComponent call maps to a component, such as a face of a part in the
    /// assembly.
    /// </summary>
    public static ResolvedAssemblyComponent? ResolveSelectedComponent(IModelDoc2 assemblyModel)
    {
        if (assemblyModel is not IAssemblyDoc)
            return null;

        try
        {
            var selectionManager = assemblyModel.SelectionManager as ISelectionMgr;
            if (selectionManager == null)
                return null;

            // The SolidWorks API reads -1 as the mark argument as "any mark", so every selected
            // item is counted and fetched.
            var selectedCount = selectionManager.GetSelectedObjectCount2(-1);
            // Selection indices are 1-based, so the loop runs from 1 to the count inclusive.
            for (var i = 1; i <= selectedCount; i++)
            {
                var selected = selectionManager.GetSelectedObject6(i, -1);
                if (selected == null)
                    continue;

                if (selected is IComponent2 component)
                    return BuildResolvedComponent(assemblyModel, component);

                var owningComponent = TryGetOwningComponent(selected);
                if (owningComponent != null)
                    return BuildResolvedComponent(assemblyModel, owningComponent);
            }
        }
        catch
        {
        }

        // Reached when nothing is selected, when no selected item resolves to a component, or when
        // any call threw.
        return null;
    }

    /// <summary>
    /// Tries the component's loaded model first. Only when openIfNeeded is set and the referenced
    /// file exists on disk does it look for an open document with that path, and after that open
    /// the file silently. wasOpened is true only when OpenDoc6 returned a document, so callers can
    /// tell a document this call opened from one that was already loaded.
    /// </summary>
    public static IModelDoc2? GetOrOpenReferencedDocument(
        SldWorks swApp,
        IComponent2 component,
        bool openIfNeeded,
        ILogger? logger,
        out bool wasOpened)
    {
        wasOpened = false;

        try
        {
            var modelDoc = component.GetModelDoc2() as IModelDoc2;
            if (modelDoc != null)
                return modelDoc;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "GetModelDoc2 failed while resolving referenced component document");
        }

        var referencedPath = GetReferencedDocumentPath(component);
        // With openIfNeeded false the method returns null here even when the referenced path is
        // known.
        if (!openIfNeeded || string.IsNullOrWhiteSpace(referencedPath) || !File.Exists(referencedPath))
            return null;

        try
        {
            var existing = swApp.GetOpenDocumentByName(referencedPath) as IModelDoc2;
            if (existing != null)
                return existing;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "GetOpenDocumentByName failed for {Path}", referencedPath);
        }

        // An extension other than the three SolidWorks types gives null, and no open is attempted.
        var docType = GuessSwDocumentType(referencedPath);
        if (docType == null)
            return null;

        try
        {
            int errors = 0;
            int warnings = 0;
            var doc = swApp.OpenDoc6(referencedPath, docType.Value, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
            wasOpened = doc != null;
            return doc;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to open referenced component document {Path}", referencedPath);
            return null;
        }
    }

    /// <summary>
    /// An open document with this name is activated and returned. Otherwise the file is opened
    /// silently by its extension's type and then activated. Activation failure still returns the
    /// document.
    /// </summary>
    public static IModelDoc2? OpenOrActivateDocument(SldWorks swApp, string? documentPath, ILogger? logger)
    {
        if (string.IsNullOrWhiteSpace(documentPath))
            return null;

        try
        {
            var existing = swApp.GetOpenDocumentByName(documentPath) as IModelDoc2;
            if (existing != null)
                return TryActivateDocument(swApp, existing, logger) ?? existing;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "GetOpenDocumentByName failed for {Path}", documentPath);
        }

        var docType = GuessSwDocumentType(documentPath);
        if (docType == null)
            return null;

        try
        {
            int errors = 0;
            int warnings = 0;
            var doc = swApp.OpenDoc6(documentPath, docType.Value, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
            if (doc == null)
                return null;
            return TryActivateDocument(swApp, doc, logger) ?? doc;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to open target document {Path}", documentPath);
            return null;
        }
    }

    /// <summary>
    /// Makes the document visible and checks whether it is already active. If not, it builds
    /// candidate names: the title, the full path, the file name and the name without extension,
    /// with case-insensitive duplicates removed. For each candidate it tries ActivateDoc3 and then
    /// ActivateDoc2. Success is judged only by reading ActiveDoc back. If nothing works, the input
    /// document is returned unchanged, and null inputs are also returned as given.
    /// </summary>
    public static IModelDoc2? TryActivateDocument(SldWorks swApp, IModelDoc2? document, ILogger? logger)
    {
        if (swApp == null || document == null)
            return document;

        TryEnsureModelDocumentVisible(document, logger);

        var targetPath = SafeGetDocumentPath(document);

        // Static local function, so it captures nothing. It accepts the active document when its
        // path matches the target, or when it is the very same object, which covers documents
        // without a path.
        static IModelDoc2? tryReadActive(SldWorks app, string? targetPathLocal, IModelDoc2 doc)
        {
            var active = app.ActiveDoc as IModelDoc2;
            if (active == null)
                return null;

            if (!string.IsNullOrWhiteSpace(targetPathLocal))
            {
                var activePath = SafeGetDocumentPath(active);
                if (!string.IsNullOrWhiteSpace(activePath) &&
                    PathsAreEquivalent(activePath, targetPathLocal))
                    return active;
            }

            if (ReferenceEquals(active, doc))
                return active;

            return null;
        }

        if (tryReadActive(swApp, targetPath, document) != null)
            return swApp.ActiveDoc as IModelDoc2;

        // Example: title "Bracket.SLDPRT" with path C:\Parts\Bracket.SLDPRT gives
        // "Bracket.SLDPRT", the full path, "Bracket.SLDPRT" again and "Bracket". Distinct drops
        // the repeat, so three names are tried in that order.
        var candidates = new List<string>();
        var title = SafeGetDocumentTitle(document);
        if (!string.IsNullOrWhiteSpace(title))
            candidates.Add(title);

        if (!string.IsNullOrWhiteSpace(targetPath))
        {
            candidates.Add(targetPath);
            var fileName = Path.GetFileName(targetPath);
            var fileNameNoExt = Path.GetFileNameWithoutExtension(targetPath);
            if (!string.IsNullOrWhiteSpace(fileName)) candidates.Add(fileName);
            if (!string.IsNullOrWhiteSpace(fileNameNoExt)) candidates.Add(fileNameNoExt);
        }

        const int visibleByte = 1;

        foreach (var candidate in candidates
                     .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                int activateErrors = 0;
                // A throw here is logged, and the same candidate is then tried with ActivateDoc2
                // before moving on.
                swApp.ActivateDoc3(candidate, false, visibleByte, ref activateErrors);
                var active = tryReadActive(swApp, targetPath, document);
                if (active != null)
                {
                    return active;
                }
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "ActivateDoc3 failed for {Title}", candidate);
            }
            try
            {
                int activateErrors = visibleByte;
                swApp.ActivateDoc2(candidate, false, ref activateErrors);
                var activated = tryReadActive(swApp, targetPath, document);
                if (activated != null)
                    return activated;
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "ActivateDoc2 failed for {Title}", candidate);
            }
        }

        return document;
    }

    private static void TryEnsureModelDocumentVisible(IModelDoc2 document, ILogger? logger)
    {
        try
        {
            // Only acts when the runtime object is the ModelDoc2 class. Other IModelDoc2
            // implementations are left as they are.
            if (document is not ModelDoc2 mutable)
                return;

            if (!mutable.Visible)
                mutable.Visible = true;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "TryEnsureModelDocumentVisible failed");
        }
    }

    /// <summary>
    /// Tries three sources in turn: the loaded model's path, the component's own GetPathName, then
    /// a late-bound GetPathName. A blank result or an exception moves on to the next source, and
    /// null is returned if all three fail.
    /// </summary>
    public static string? GetReferencedDocumentPath(IComponent2 component)
    {
        try
        {
            if (component.GetModelDoc2() is IModelDoc2 modelDoc)
            {
                var path = modelDoc.GetPathName();
                if (!string.IsNullOrWhiteSpace(path))
                    return path;
            }
        }
        catch
        {
        }

        try
        {
            var direct = component.GetPathName();
            if (!string.IsNullOrWhiteSpace(direct))
                return direct;
        }
        catch
        {
        }

        try
        {
            // GetProperty is included so the late-bound call also succeeds if GetPathName is
            // exposed as a property.
            var fallback = component.GetType().InvokeMember(
                "GetPathName",
                BindingFlags.InvokeMethod | BindingFlags.GetProperty,
                null,
                component,
                Array.Empty<object>());
            var path = fallback?.ToString();
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch
        {
        }

        return null;
    }

    public static int? GuessSwDocumentType(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        // Lowercasing makes the match case-insensitive: "Bracket.SLDPRT" gives ".sldprt", which
        // maps to swDocPART. A path without an extension gives "", which maps to null.
        var ext = Path.GetExtension(filePath)?.ToLowerInvariant();
        return ext switch
        {
            ".sldprt" => (int)swDocumentTypes_e.swDocPART,
            ".sldasm" => (int)swDocumentTypes_e.swDocASSEMBLY,
            ".slddrw" => (int)swDocumentTypes_e.swDocDRAWING,
            _ => null
        };
    }

    private static IComponent2? FindComponent(
        IModelDoc2 assemblyModel,
        IAssemblyDoc assemblyDoc,
        string? pid,
        string? name,
        bool recursive)
    {
        // The argument means top-level only, so recursive=true passes false and gets components at
        // every depth.
        var raw = assemblyDoc.GetComponents(!recursive);
        if (raw is not object[] components)
            return null;

        foreach (var item in components)
        {
            if (item is not IComponent2 component)
                continue;

            // The pid is checked before the name for each component, and the first component in
            // array order that matches either one wins. So a name match can be returned before a
            // later component whose pid matches.
            if (!string.IsNullOrWhiteSpace(pid))
            {
                var componentPid = ComInteropHelpers.TryGetPersistentReferenceId(assemblyModel, component);
                if (string.Equals(componentPid, pid, StringComparison.OrdinalIgnoreCase))
                    return component;
            }

            if (!string.IsNullOrWhiteSpace(name) &&
                string.Equals(component.Name2, name, StringComparison.OrdinalIgnoreCase))
            {
                return component;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the same result shape as ResolveComponent, for a component that is already known.
    /// </summary>
    private static ResolvedAssemblyComponent? BuildResolvedComponent(
        IModelDoc2 assemblyModel,
        IComponent2 component)
    {
        var pid = ComInteropHelpers.TryGetPersistentReferenceId(assemblyModel, component);
        var referencedDocumentPath = GetReferencedDocumentPath(component);
        return new ResolvedAssemblyComponent
        {
            Component = component,
            Name = component.Name2 ?? "",
            PersistentId = pid ?? "",
            ReferencedDocumentPath = referencedDocumentPath ?? "",
            ReferencedDocumentType = GetReferencedDocumentTypeName(component, referencedDocumentPath)
        };
    }

    private static IComponent2? TryGetOwningComponent(object selectedObject)
    {
        try
        {
            // Late-bound, so any selected object type that has a GetComponent member works. A
            // throw, or a result that is not a component, gives null.
            var result = selectedObject.GetType().InvokeMember(
                "GetComponent",
                BindingFlags.InvokeMethod | BindingFlags.GetProperty,
                null,
                selectedObject,
                Array.Empty<object>());

            return result as IComponent2;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the type of the loaded model. If it is not loaded or the call throws, the type is
    /// guessed from the path's extension, and "Unknown" is returned when neither works.
    /// </summary>
    private static string GetReferencedDocumentTypeName(IComponent2 component, string? referencedDocumentPath)
    {
        try
        {
            if (component.GetModelDoc2() is IModelDoc2 modelDoc)
                return GetDocumentTypeName(ComInteropHelpers.GetSwDocumentType(modelDoc));
        }
        catch
        {
        }

        var guessedType = GuessSwDocumentType(referencedDocumentPath);
        return guessedType is null ? "Unknown" : GetDocumentTypeName(guessedType.Value);
    }

    private static string GetDocumentTypeName(int documentType)
    {
        return documentType switch
        {
            (int)swDocumentTypes_e.swDocPART => "Part",
            (int)swDocumentTypes_e.swDocASSEMBLY => "Assembly",
            (int)swDocumentTypes_e.swDocDRAWING => "Drawing",
            _ => "Unknown"
        };
    }

    private static string? SafeGetDocumentTitle(IModelDoc2 document)
    {
        try
        {
            return document.GetTitle();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns "" and never null, so results can go straight into PathsAreEquivalent, which treats
    /// blank as matching nothing.
    /// </summary>
    private static string SafeGetDocumentPath(IModelDoc2? document)
    {
        try
        {
            return document?.GetPathName() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
