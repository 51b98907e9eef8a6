/*
 * Finds SolidWorks documents and assembly components that are loaded in the current session, and
 * opens or activates them for dynamic context evaluation. Open documents come from the session's
 * document list and are matched by normalized disk path or by title. Components are matched by
 * persistent ID or name, or taken from the current selection, and are packaged as
 * ResolvedAssemblyComponent records. Most COM calls are wrapped in try/catch, so a failed call
 * gives null, an empty result or a fallback value instead of an exception. Activation checks its
 * result by re-reading the active document after each attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Microsoft.Extensions.Logging;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

public static class LiveDocumentResolver
{
    /// <summary>
    /// Two blank paths never count as equal. Both inputs are normalized before the case-insensitive
    /// compare, so "\"C:/Models/a.SLDPRT\"" and "c:\models\A.sldprt\" match.
    /// </summary>
    public static bool PathsAreEquivalent(string? leftPath, string? rightPath)
    {
        if (string.IsNullOrWhiteSpace(leftPath) || string.IsNullOrWhiteSpace(rightPath))
            return false;

        var left = NormalizeDocumentPath(leftPath);
        var right = NormalizeDocumentPath(rightPath);
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeDocumentPath(string path)
    {
        // Surrounding whitespace is trimmed first, then quotes, then forward slashes are turned
        // into backslashes, so quoted or Unix-style input reaches GetFullPath in Windows form.
        var normalized = path.Trim().Trim('"').Replace('/', '\\');
        try
        {
            // GetFullPath resolves relative paths against the current directory and collapses ".."
            // segments. Dropping the trailing backslash makes "C:\Models\" and "C:\Models" compare
            // equal.
            return Path.GetFullPath(normalized).TrimEnd('\\');
        }
        catch
        {
            // If GetFullPath throws on the input, the string is compared in its lightly cleaned
            // form so that equivalence can still be checked.
            return normalized.TrimEnd('\\');
        }
    }

    /// <summary>
    /// Match a document already loaded in this SolidWorks session by disk path
    /// (<see cref="PathsAreEquivalent"/>).
    /// </summary>
    public static IModelDoc2? FindOpenDocumentByPath(SldWorks swApp, string documentPath)
    {
        if (swApp == null || string.IsNullOrWhiteSpace(documentPath))
            return null;

        // The first equivalent document in session order is returned. A document with no path
        // never matches, because PathsAreEquivalent rejects blank inputs.
        foreach (IModelDoc2 doc in EnumerateOpenDocuments(swApp))
        {
            if (PathsAreEquivalent(DocumentPath(doc), documentPath))
                return doc;
        }

        return null;
    }

    /// <summary>
    /// Match a document already loaded in this SolidWorks session by its title
    /// (<c>GetTitle()</c>), so a document without a path still resolves by the name
    /// the user sees.
    /// </summary>
    public static IModelDoc2? FindOpenDocumentByTitle(SldWorks swApp, string documentTitle)
    {
        if (swApp == null || string.IsNullOrWhiteSpace(documentTitle))
            return null;

        // Only the requested title is trimmed. Open titles are compared exactly as SolidWorks
        // returns them.
        var wanted = documentTitle.Trim();
        // The exact title first, then the title with its native extension dropped: a native
        // title converts to a compare form (`"Part Wing_04.SLDPRT"` → `"Part Wing_04"`), so
        // only the stripping comparison can find that document again.
        foreach (IModelDoc2 doc in EnumerateOpenDocuments(swApp))
        {
            // A complete first pass means that an exact title match anywhere in the list beats a
            // stripped match on an earlier document.
            if (string.Equals(DocumentTitle(doc), wanted, StringComparison.OrdinalIgnoreCase))
                return doc;
        }
        foreach (IModelDoc2 doc in EnumerateOpenDocuments(swApp))
        {
            var openTitle = DocumentTitle(doc);
            // Both sides are stripped, so a request for "Part Wing_04" finds "Part
            // Wing_04.SLDPRT", and a request with the extension finds the same document too.
            if (!string.IsNullOrEmpty(openTitle)
                && string.Equals(StripCadExtension(openTitle), StripCadExtension(wanted), StringComparison.OrdinalIgnoreCase))
                return doc;
        }

        return null;
    }

    /// <summary>
    /// Titles of every document loaded in this SolidWorks session.
    /// </summary>
    public static IReadOnlyList<string> OpenDocumentTitles(SldWorks swApp)
    {
        // The result is an empty list rather than null when there is no application, so callers
        // can iterate it without a check.
        var titles = new List<string>();
        if (swApp == null)
            return titles;

        foreach (IModelDoc2 doc in EnumerateOpenDocuments(swApp))
        {
            var title = DocumentTitle(doc);
            if (!string.IsNullOrEmpty(title))
                titles.Add(title);
        }

        return titles;
    }

    /// <summary>Remove a single trailing native part/assembly extension (<c>.SLDPRT</c>/<c>.SLDASM</c>).</summary>
    private static string StripCadExtension(string name)
        => CadFileHandling.StripNativeExtension(name);

    /// <summary>
    /// Finds the component with a recursive search, takes the model document it already has in
    /// memory (nothing is loaded from disk), optionally checks its path, and then tries to bring it
    /// to the front.
    /// </summary>
    public static IModelDoc2? TryActivateLoadedComponentModelDocument(
        SldWorks swApp,
        IModelDoc2 assemblyModel,
        string? componentPid,
        string? componentName,
        string? referencedDocumentPath,
        ILogger? logger)
    {
        if (swApp == null || assemblyModel == null)
            return null;

        var resolvedComponent = ResolveComponent(assemblyModel, componentPid, componentName, recursive: true);
        if (resolvedComponent?.Component == null)
            return null;

        try
        {
            var loadedComponentDoc = resolvedComponent.Component.GetModelDoc2() as IModelDoc2;
            if (loadedComponentDoc == null)
                return null;

            // The path check runs only when an expected path is given. A loaded document that
            // reports no path also passes the check.
            if (!string.IsNullOrWhiteSpace(referencedDocumentPath))
            {
                var loadedPath = DocumentPath(loadedComponentDoc);
                if (!string.IsNullOrWhiteSpace(loadedPath) && !PathsAreEquivalent(loadedPath, referencedDocumentPath))
                {
                    logger?.LogDebug(
                        "Resolved component model path {Loaded} does not match expected {Expected}",
                        loadedPath,
                        referencedDocumentPath);
                    // A path mismatch returns null rather than the wrong document.
                    return null;
                }
            }

            // If activation yields nothing, the loaded document is still returned, so callers get
            // the model even when it could not be made active.
            return TryActivateDocument(swApp, loadedComponentDoc, logger) ?? loadedComponentDoc;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "TryActivateLoadedComponentModelDocument failed");
            return null;
        }
    }

    /// <summary>
    /// This is a lazy iterator, so GetDocuments runs again each time a caller starts a new foreach.
    /// The two passes in FindOpenDocumentByTitle therefore query the session twice.
    /// </summary>
    private static IEnumerable<IModelDoc2> EnumerateOpenDocuments(SldWorks swApp)
    {
        object? documentsObj = null;
        try
        {
            documentsObj = swApp.GetDocuments();
        }
        catch (Exception)
        {
            try
            {
                // If the typed call throws, the same method is invoked late-bound through
                // reflection before the method gives up.
                documentsObj = swApp.GetType().InvokeMember(
                    "GetDocuments",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    swApp,
                    Array.Empty<object?>());
            }
            catch
            {
                // When both calls fail, the sequence is empty and no exception is raised.
                yield break;
            }
        }

        // Any result that is not an object array, including null, yields no documents. Entries
        // that are not IModelDoc2 are skipped below.
        if (documentsObj is not object[] documents)
            yield break;

        foreach (var item in documents)
        {
            if (item is IModelDoc2 doc)
                yield return doc;
        }
    }

    public static ResolvedAssemblyComponent? ResolveComponent(
        IModelDoc2 assemblyModel,
        string? pid,
        string? name,
        bool recursive = true)
    {
        // Convenience overload that discards the match details.
        return ResolveComponent(assemblyModel, pid, name, out _, recursive);
    }

    /// <summary>
    /// Resolve a component and also return how it matched.
    /// </summary>
    public static ResolvedAssemblyComponent? ResolveComponent(
        IModelDoc2 assemblyModel,
        string? pid,
        string? name,
        out FeatureEngine.Context.ComponentMatch match,
        bool recursive = true)
    {
        // match is assigned before the early return, so the out parameter is always set, even for
        // a model that is not an assembly.
        match = default;
        if (assemblyModel is not IAssemblyDoc)
            return null;

        // Matching is delegated to AssemblyComponentResolver.Match. It receives the pid, the name
        // and a callback that reads each candidate's persistent reference ID from this assembly.
        match = FeatureEngine.Context.AssemblyComponentResolver.Match(
            assemblyModel,
            pid,
            name,
            candidate => ComInteropHelpers.TryGetPersistentReferenceId(assemblyModel, candidate),
            recursive);
        var component = match.Component;
        if (component == null)
            return null;

        // The persistent ID is read again for the chosen component. Null values become empty
        // strings below, so consumers never see null text fields.
        var persistentId = ComInteropHelpers.TryGetPersistentReferenceId(assemblyModel, component);
        var referencedDocumentPath = GetReferencedDocumentPath(component);
        return new ResolvedAssemblyComponent
        {
            Component = component,
            Name = component.Name2 ?? "",
            PersistentId = persistentId ?? "",
            ReferencedDocumentPath = referencedDocumentPath ?? "",
            ReferencedDocumentType = GetReferencedDocumentTypeName(component, referencedDocumentPath)
        };
    }

    public static ResolvedAssemblyComponent? ResolveSelectedComponent(IModelDoc2 assemblyModel)
    {
        if (assemblyModel is not IAssemblyDoc)
            return null;

        try
        {
            var selMgr = assemblyModel.SelectionManager as ISelectionMgr;
            if (selMgr == null)
                return null;

            // A mark of -1 counts selections regardless of their mark. Selection indices in
            // SolidWorks start at 1, so the loop runs from 1 to the count inclusive.
            var selectedCount = selMgr.GetSelectedObjectCount2(-1);
            for (var i = 1; i <= selectedCount; i++)
            {
                var selectedObject = selMgr.GetSelectedObject6(i, -1);
                if (selectedObject == null)
                    continue;

                // The first selection that is a component, or that belongs to one, decides the
                // result. Later selections are ignored.
                if (selectedObject is IComponent2 directComponent)
                    return BuildResolvedComponent(assemblyModel, directComponent);

                // A selected face, edge or similar object is traced back to the component that
                // owns it.
                var ownerComponent = TryGetOwningComponent(selectedObject);
                if (ownerComponent != null)
                    return BuildResolvedComponent(assemblyModel, ownerComponent);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Tries the component's loaded model first. When opening is allowed and the file exists on
    /// disk, it then tries a document already open under that path, and finally opens the file
    /// silently. wasOpened is true only when this call itself loaded the file.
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
            var loadedDoc = component.GetModelDoc2() as IModelDoc2;
            if (loadedDoc != null)
                return loadedDoc;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "GetModelDoc2 failed while resolving referenced component document");
        }

        var referencedPath = GetReferencedDocumentPath(component);
        // With openIfNeeded false, the method stops here and never touches the disk.
        if (!openIfNeeded || string.IsNullOrWhiteSpace(referencedPath) || !File.Exists(referencedPath))
            return null;

        try
        {
            var openDoc = swApp.GetOpenDocumentByName(referencedPath) as IModelDoc2;
            if (openDoc != null)
                return openDoc;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "GetOpenDocumentByName failed for {Path}", referencedPath);
        }

        // An extension that is not recognized as a native type returns null instead of calling
        // OpenDoc6 with a guessed type.
        var docType = GuessSwDocumentType(referencedPath);
        if (!docType.HasValue)
            return null;

        try
        {
            int openErrors = 0;
            int openWarnings = 0;
            var opened = swApp.OpenDoc6(
                referencedPath,
                docType.Value,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                "",
                ref openErrors,
                ref openWarnings);

            wasOpened = opened != null;
            return opened;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to open referenced component document {Path}", referencedPath);
            return null;
        }
    }

    /// <summary>
    /// Open or activate a document for dynamic context evaluation.
    /// </summary>
    public static DocumentOpenOutcome OpenOrActivateDocument(
        SldWorks swApp,
        string documentPath,
        ILogger? logger)
    {
        if (string.IsNullOrWhiteSpace(documentPath))
            return DocumentOpenOutcome.NotAttempted;

        try
        {
            // A document that is already open is reported as Opened with zero errors and warnings,
            // because nothing was loaded.
            var existingDoc = swApp.GetOpenDocumentByName(documentPath) as IModelDoc2;
            if (existingDoc is not null)
            {
                return DocumentOpenOutcome.Opened(
                    TryActivateDocument(swApp, existingDoc, logger) ?? existingDoc,
                    loadErrors: 0,
                    loadWarnings: 0);
            }
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "GetOpenDocumentByName failed for {Path}", documentPath);
        }

        var docType = GuessSwDocumentType(documentPath);
        // An unrecognized extension is reported as an invalid-file-type failure without any open
        // attempt.
        if (!docType.HasValue)
            return DocumentOpenOutcome.Failed((int)swFileLoadError_e.swInvalidFileTypeError, 0);

        // The counters are declared outside the try so that the catch can pass them to Failed
        // along with the exception.
        int errors = 0;
        int warnings = 0;
        try
        {
            var opened = swApp.OpenDoc6(
                documentPath,
                docType.Value,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                "",
                ref errors,
                ref warnings);

            // A null return from OpenDoc6 is a failure that carries the error and warning codes
            // SolidWorks reported.
            return opened is not null
                ? DocumentOpenOutcome.Opened(
                    TryActivateDocument(swApp, opened, logger) ?? opened,
                    errors,
                    warnings)
                : DocumentOpenOutcome.Failed(errors, warnings);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to open target document {Path}", documentPath);
            return DocumentOpenOutcome.Failed(errors, warnings, ex);
        }
    }

    /// <summary>
    /// Returns the input unchanged when either argument is null. Callers cannot tell from the
    /// return value alone whether activation succeeded, because a failed activation also returns
    /// the input document at the end.
    /// </summary>
    public static IModelDoc2? TryActivateDocument(SldWorks swApp, IModelDoc2 document, ILogger? logger)
    {
        if (swApp == null || document == null)
            return document;

        // The document is made visible before activation is attempted.
        TryEnsureModelDocumentVisible(document, logger);

        var targetPath = DocumentPath(document);
        // If the document is already active, no activation call is made.
        if (IsActiveDoc(swApp, document, targetPath) is not null)
            return swApp?.ActiveDoc as IModelDoc2;

        // Try activation by the title, then by the path and its file names.
        var candidates = new List<string>();
        var title = DocumentTitle(document);
        if (!string.IsNullOrWhiteSpace(title))
            candidates.Add(title);
        if (!string.IsNullOrWhiteSpace(targetPath))
        {
            candidates.Add(targetPath);
            // For "C:\M\Wing.SLDPRT", the candidates are the title, the full path, "Wing.SLDPRT"
            // and "Wing".
            var fileName = Path.GetFileName(targetPath);
            var baseName = Path.GetFileNameWithoutExtension(targetPath);
            if (!string.IsNullOrWhiteSpace(fileName))
                candidates.Add(fileName);
            if (!string.IsNullOrWhiteSpace(baseName))
                candidates.Add(baseName);
        }

        const int Silent = (int)swRebuildOnActivation_e.swDontRebuildActiveDoc;
        // Candidates are de-duplicated case-insensitively, so a title equal to the file name is
        // tried only once.
        foreach (var candidate in System.Linq.Enumerable.Distinct(candidates, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            try
            {
                int errors = 0;
                // Success is judged by re-reading the active document, not by the errors value.
                // Both the path and the reference identity count.
                swApp.ActivateDoc3(candidate, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
                var activated = IsActiveDoc(swApp, document, targetPath);
                if (activated is not null)
                    return activated;
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "ActivateDoc3 failed for {Title}", candidate);
            }

            try
            {
                int errors = Silent;
                // ActivateDoc2 is tried for the same candidate when ActivateDoc3 throws or leaves
                // another document active.
                swApp.ActivateDoc2(candidate, false, ref errors);
                var activated = IsActiveDoc(swApp, document, targetPath);
                if (activated is not null)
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
            // Visibility is changed only for the ModelDoc2 class type, and only when the document
            // is hidden. Failures are logged and ignored.
            if (document is ModelDoc2 modelDoc && !modelDoc.Visible)
                modelDoc.Visible = true;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "TryEnsureModelDocumentVisible failed");
        }
    }

    /// <summary>
    /// The path is taken from the loaded model first, then from the component's own GetPathName,
    /// then from a late-bound call. Each source that fails or is blank falls through to the next.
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
            // The binding flags allow GetPathName to resolve whether it is exposed as a method or
            // as a property.
            var raw = component.GetType().InvokeMember(
                "GetPathName",
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty,
                null,
                component,
                Array.Empty<object?>());
            // Whatever comes back is turned into text, and blank text becomes null.
            var s = raw?.ToString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gives null when CadFileHandling does not recognize the file as a native document type.
    /// </summary>
    public static int? GuessSwDocumentType(string? filePath)
        => CadFileHandling.NativeDocumentType(filePath) is { } documentType ? (int)documentType : null;

    /// <summary>
    /// Builds the same record shape that ResolveComponent returns, but for a component that was
    /// already chosen.
    /// </summary>
    private static ResolvedAssemblyComponent BuildResolvedComponent(IModelDoc2 assemblyModel, IComponent2 component)
    {
        var persistentId = ComInteropHelpers.TryGetPersistentReferenceId(assemblyModel, component);
        var referencedDocumentPath = GetReferencedDocumentPath(component);

        return new ResolvedAssemblyComponent
        {
            Component = component,
            Name = component.Name2 ?? "",
            PersistentId = persistentId ?? "",
            ReferencedDocumentPath = referencedDocumentPath ?? "",
            ReferencedDocumentType = GetReferencedDocumentTypeName(component, referencedDocumentPath)
        };
    }

    /// <summary>
    /// Tries the typed IEntity.GetComponent first, then a late-bound GetComponent for other
    /// selection types. Anything that is not an IComponent2 gives null.
    /// </summary>
    private static IComponent2? TryGetOwningComponent(object selectedObject)
    {
        if (selectedObject is IEntity entity)
        {
            try
            {
                if (entity.GetComponent() is IComponent2 component)
                    return component;
            }
            catch
            {
            }
        }

        try
        {
            return selectedObject.GetType().InvokeMember(
                "GetComponent",
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty,
                null,
                selectedObject,
                Array.Empty<object?>()) as IComponent2;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Normalize a SolidWorks document type enum value to a stable string name.</summary>
    private static string GetReferencedDocumentTypeName(IComponent2 component, string? referencedDocumentPath)
    {
        try
        {
            // The loaded model's own type is preferred over guessing from the path. A type that
            // cannot be read defaults to 0, which maps to "Unknown".
            if (component.GetModelDoc2() is IModelDoc2 doc)
                return GetDocumentTypeName(ComInteropHelpers.SwDocumentType(doc).GetValueOrDefault());
        }
        catch
        {
        }

        // With no loaded model, the type is guessed from the file extension of the referenced
        // path.
        var fromPath = GuessSwDocumentType(referencedDocumentPath);
        if (!fromPath.HasValue)
            return "Unknown";

        return GetDocumentTypeName(fromPath.Value);
    }

    /// <summary>
    /// 1, 2 and 3 are the SolidWorks swDocumentTypes_e values for part, assembly and drawing. Any
    /// other value becomes "Unknown".
    /// </summary>
    private static string GetDocumentTypeName(int documentType)
        => documentType switch
        {
            1 => "Part",
            2 => "Assembly",
            3 => "Drawing",
            _ => "Unknown"
        };

    /// <summary>
    /// Goes through Read, so a blank title or a failed call gives null.
    /// </summary>
    public static string? DocumentTitle(IModelDoc2? document) =>
        Read(document, d => d.GetTitle());

    public static string? DocumentPath(IModelDoc2? document) =>
        Read(document, d => d.GetPathName());

    /// <summary>
    /// Read a live document's identity. A document that is no longer loaded in SolidWorks
    /// throws a COM error, and that resolves to "absent" rather than propagating.
    /// </summary>
    private static string? Read(IModelDoc2? document, Func<IModelDoc2, string?> read)
    {
        if (document is null)
            return null;
        try
        {
            // Whitespace-only values are turned into null, so callers only need to check for null.
            var value = read(document);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception ex)
        {
            // The failure is logged as a warning, and the method reports the value as absent.
            Vellafen.AddIn.Utils.Logger.Warn($"[LiveDocumentResolver] a document identity read failed: {ex.Message}");
            return null;
        }
    }

    private static IModelDoc2? IsActiveDoc(SldWorks swApp, IModelDoc2 document, string? targetPath)
    {
        // Without an active document there is nothing to compare, so the result is null.
        var active = swApp?.ActiveDoc as IModelDoc2;
        if (active is null)
            return null;
        // Path equivalence is checked first, so an active document with the same file counts even
        // if it is a different object reference.
        if (!string.IsNullOrWhiteSpace(targetPath))
        {
            var activePath = DocumentPath(active);
            if (!string.IsNullOrWhiteSpace(activePath) && PathsAreEquivalent(activePath, targetPath))
                return active;
        }

        // When there is no path, or the path does not match, only the identical object counts as
        // active.
        return ReferenceEquals(active, document) ? active : null;
    }
}

/// <summary>
/// Mutable holder for a resolved component. Text fields default to empty strings and the document
/// type defaults to "Unknown".
/// </summary>
public sealed class ResolvedAssemblyComponent
{
    public IComponent2? Component { get; set; }
    public string Name { get; set; } = "";
    public string PersistentId { get; set; } = "";
    public string ReferencedDocumentPath { get; set; } = "";
    public string ReferencedDocumentType { get; set; } = "Unknown";
}
