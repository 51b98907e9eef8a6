using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Dispatch;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Probe/utility tools the local agent may call for data, verification, and view control.
    /// </summary>
    public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
    {
        // ---- create_new_document ---------------------------------------------------------------

        /// <summary>
        /// Creates a blank SolidWorks document from the configured default Part or Assembly template and
        /// leaves it the ACTIVE document — which is what every modeling tool depends on, and what
        /// open_document cannot give you once a document is open (it only activates documents you name).
        /// </summary>
        private string HandleCreateNewDocument(IReadOnlyDictionary<string, object> input)
        {
            if (!TryResolveNewDocumentType(input, out var documentType, out var typeError))
            {
                return System.Text.Json.JsonSerializer.Serialize(new { success = false, error = typeError });
            }

            if (!TryResolveNewDocumentUnit(input, out var unit, out var unitError))
            {
                return System.Text.Json.JsonSerializer.Serialize(new { success = false, error = unitError });
            }

            if (!TryResolveNewDocumentName(input, out var requestedName, out var nameError))
            {
                return System.Text.Json.JsonSerializer.Serialize(new { success = false, error = nameError });
            }

            if (requestedName != null)
            {
                // A requested name that clashes with an open document's title is refused before
                // anything is created, since titles address unsaved documents later.
                var taken = DocumentNaming.CollisionWith(requestedName, LiveDocumentResolver.OpenDocumentTitles(_swApp));
                if (taken != null)
                {
                    return System.Text.Json.JsonSerializer.Serialize(new { success = false, error = taken });
                }
            }

            var creatingPart = string.Equals(documentType, PartDocumentType, StringComparison.Ordinal);

            // Asked before any template is consulted and before NewDocument runs, so a refusal leaves
            // nothing half-created.
            var active = _swApp.ActiveDoc as IModelDoc2;
            string displacedTitle = null;
            // -1 marks a type that could not be read; failures reading the displaced document's
            // title or type are swallowed so they cannot block creating the new one.
            int displacedType = -1;
            if (active != null)
            {
                try { displacedTitle = active.GetTitle(); } catch { }
                try { displacedType = active.GetType(); } catch { }
            }

            // The guard is given the displaced document and whether a separate part was asked for;
            // a refusal returns its own reply unchanged.
            if (NewPartDocumentGuard.RefusalFor(
                    active, displacedTitle, displacedType, creatingPart, GetBool(input, "createSeparatePart", false))
                is { } refusal)
            {
                return refusal;              // before any template is consulted, and before NewDocument
            }

            string templatePath;
            try
            {
                var prefKey = (int)(creatingPart
                    ? swUserPreferenceStringValue_e.swDefaultTemplatePart
                    : swUserPreferenceStringValue_e.swDefaultTemplateAssembly);
                // A null preference becomes empty so the blank check below reports a missing
                // template rather than passing null to NewDocument.
                templatePath = _swApp.GetUserPreferenceStringValue(prefKey) ?? string.Empty;
            }
            catch (Exception ex)
            {
                return System.Text.Json.JsonSerializer.Serialize(new { success = false, error = "Could not resolve " + documentType + " template path: " + ex.Message });
            }

            if (string.IsNullOrWhiteSpace(templatePath))
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = "No default " + documentType + " template is configured in SolidWorks. " +
                            "Set it under Tools → Options → Default Templates."
                });
            }

            IModelDoc2 newDoc;
            try
            {
                // NewDocument may throw or return null; both are reported, the null case naming
                // the template path tried.
                newDoc = _swApp.NewDocument(templatePath, 0, 0, 0) as IModelDoc2;
            }
            catch (Exception ex)
            {
                return System.Text.Json.JsonSerializer.Serialize(new { success = false, error = "swApp.NewDocument failed: " + ex.Message });
            }

            if (newDoc == null)
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = "NewDocument returned null. Verify that the " + documentType + " template exists at: " + templatePath
                });
            }

            // Records the new document before any naming or unit change touches it.
            ReferenceGeometryVisibility.NoteCreated(newDoc);

            // Name before length. The name is what identifies the document to every later activation call,
            // so it is applied first and the outcome is measured back rather than assumed: the reply must
            // name the title the model actually got.
            var nameApplied = requestedName == null || DocumentNaming.Apply(newDoc, requestedName);

            // Length unit before anything is read or placed in the model. Measures back rather than
            // assuming: the template may already hold it, or this build may refuse the change.
            var unitApplied = DocumentUnitSystem.Apply(newDoc, unit);
            var unitRead = DocumentUnitSystem.ReadLengthUnit(newDoc);
            var unitTokenRead = unitRead.HasValue ? LinearUnits.CanonicalToken(unitRead.Value) : null;

            // Make the new document ACTIVE. This is what the verb has to do — everything downstream
            // targets the active document — and it is what NewDocument itself does not guarantee.
            var current = _swApp.ActiveDoc as IModelDoc2;
            // Activation is attempted only when SolidWorks does not already report this same
            // object as active; a failed attempt is ignored because the document exists either
            // way.
            if (current == null || !ReferenceEquals(current, newDoc))
            {
                try { LiveDocumentResolver.TryActivateDocument(_swApp, newDoc, _logger); } catch { /* non-fatal */ }
            }

            // The fallback title is used only when GetTitle returns null.
            var title = newDoc.GetTitle() ?? (creatingPart ? "Part1" : "Assem1");

            return System.Text.Json.JsonSerializer.Serialize(new
            {
                success = true,
                documentPath = title,
                documentTitle = title,
                documentType,
                // Read back, not echoed: a template that already holds inches keeps them, a build that
                // refused the change keeps its template's unit, and the reply must say which it is.
                unit = unitTokenRead,
                isSaved = false,
                openDocumentCrowding = OpenDocumentCrowding.NoticeFor(OpenDocumentCount()),
                documentDisplaced = displacedTitle,
                documentDisplacedState = displacedTitle == null ? null : "unchanged and no longer active",
                output = "New " + documentType + " document '" + title + "' is now the active document. It is UNSAVED — it has " +
                         "no file path yet, so to return to it later call " + ActivateDocumentCall.For(null, title) + " " +
                         "by TITLE, not by path. Save it to disk before anything needs it as a file (a component must exist as a file before it can be inserted into an assembly)." +
                         (nameApplied ? ""
                             : " SolidWorks kept the title '" + title + "' rather than the requested " +
                               "'" + requestedName + "', so that is the name to address it by.") +
                         (unitApplied ? ""
                             : " Its template's length unit (" + (unitTokenRead ?? "unreadable") + ") could not be changed to " +
                               LinearUnits.CanonicalToken(unit) + ", so readbacks and equations in it use that unit.") +
                         (displacedTitle == null
                             ? ""
                             : ActivateDocumentCall.DisplacedNote(displacedTitle, IsAnEmptyAssembly(active)))
            });
        }

        // ---- Part component authoring ----------------------------------------------------------

        /// <summary>
        /// Opens the document of a component of the active ASSEMBLY, so part-only tools can work on it.
        /// The reply names the call that returns to the assembly afterwards.
        /// </summary>
        private string HandleOpenComponentPart(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
        {
            // This verb reads ACTIVE-ASSEMBLY state, so ask what the open document IS before the inputs.
            if (AssemblyProbeRequest.RefusalText(
                    ComInteropHelpers.SwDocumentType(doc), "open_component_part") is { } notAssembly)
            {
                return System.Text.Json.JsonSerializer.Serialize(new { success = false, error = notAssembly });
            }

            var componentName = GetString(input, "componentName");
            var componentPid  = GetString(input, "componentPid");

            // Either identifier is enough; the resolver gets both, and the not-found message shows
            // the name when given, else the identifier.
            if (string.IsNullOrWhiteSpace(componentName) && string.IsNullOrWhiteSpace(componentPid))
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = "Provide componentName or componentPid to identify the target component."
                });
            }

            // Read before the component is opened, because opening it makes the component active
            // and the reply must still name the parent assembly for the return call.
            var parentAssemblyPath = doc.GetPathName() ?? string.Empty;
            var parentAssemblyTitle = doc.GetTitle() ?? string.Empty;

            var component = LiveDocumentResolver.ResolveComponent(doc, componentPid, componentName, true);

            if (component == null)
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Component '{componentName ?? componentPid}' not found in the assembly."
                });
            }

            var referencedPath = component.ReferencedDocumentPath;
            // A component whose referenced path is blank has no file to open, so it is refused
            // rather than passed on.
            if (string.IsNullOrWhiteSpace(referencedPath))
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Component '{component.Name}' has no referenced document path (it may be a virtual or in-context component)."
                });
            }

            var outcome = LiveDocumentResolver.OpenOrActivateDocument(_swApp, referencedPath, _logger);
            var childDoc = outcome.Document;
            if (childDoc == null)
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Component '{component.Name}': {outcome.FailureMessage(referencedPath)}"
                });
            }

            var docTypeName = DocumentTypeNames.Name(childDoc.GetType());
            // The title reported is the referenced file's name, not the title SolidWorks gives the
            // opened document.
            var fileName = Path.GetFileName(referencedPath);

            return System.Text.Json.JsonSerializer.Serialize(new
            {
                success = true,
                componentName = component.Name,
                componentDocumentPath = referencedPath,
                componentDocumentTitle = fileName,
                parentAssemblyPath,
                parentAssemblyTitle,
                documentType = docTypeName,
                // Non-null when SolidWorks would not take write access, announced here rather than
                // discovered at the save.
                componentReadOnly = outcome.ReadOnlyNotice(),
                output = $"Opened '{component.Name}' ({fileName}) as the active {docTypeName} document. " +
                         "All part-only tools (locate_face, select_entity_by_geometry, faceSelector, create_sketch, etc.) are now available. " +
                         "When done editing, call close_document(save=true) then " + ActivateDocumentCall.For(parentAssemblyPath, parentAssemblyTitle) + " to return to the assembly."
            });
        }

        /// <summary>
        /// True for an assembly holding no components; false when the document is not an assembly or its
        /// component count cannot be read.
        /// </summary>
        private static bool IsAnEmptyAssembly(IModelDoc2 document)
        {
            // Any document that is not an assembly, including null, is never called empty.
            if (document is not IAssemblyDoc assembly)
            {
                return false;
            }

            try
            {
                // false = include nested components.
                return assembly.GetComponentCount(false) == 0;
            }
            catch (Exception ex)
            {
                // A count that will not read is not evidence the document is empty, so it is not called
                // empty — and that is said rather than swallowed.
                Vellafen.AddIn.Utils.Logger.Warn(
                    "[create_new_document] the displaced assembly's component count could not be read (" +
                    ex.Message + "); it is not called empty.");
                return false;
            }
        }

        private string HandleActivateDocument(IReadOnlyDictionary<string, object> input)
        {
            var documentPath = GetString(input, "documentPath");
            var documentName = GetString(input, "documentName");

            if (string.IsNullOrWhiteSpace(documentPath) && string.IsNullOrWhiteSpace(documentName))
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = "Provide documentPath (preferred) or documentName to identify which open document to activate."
                });
            }

            // Match order: path → title → documentPath as a title → GetOpenDocumentByName.
            var found = !string.IsNullOrWhiteSpace(documentPath)
                ? LiveDocumentResolver.FindOpenDocumentByPath(_swApp, documentPath)
                : null;

            // The name is tried as a title only after the path search has failed or no path was
            // given.
            if (found == null && !string.IsNullOrWhiteSpace(documentName))
            {
                found = LiveDocumentResolver.FindOpenDocumentByTitle(_swApp, documentName);
            }

            // documentPath may hold a title rather than a path, so it is tried as one too.
            if (found == null && !string.IsNullOrWhiteSpace(documentPath))
            {
                found = LiveDocumentResolver.FindOpenDocumentByTitle(_swApp, documentPath);
            }

            // Last resort: SolidWorks' own by-name lookup.
            if (found == null && !string.IsNullOrWhiteSpace(documentName))
            {
                try
                {
                    found = _swApp.GetOpenDocumentByName(documentName) as IModelDoc2;
                }
                catch { /* non-fatal */ }
            }

            if (found == null)
            {
                // The error echoes the path when one was given, else the name.
                var needle = string.IsNullOrWhiteSpace(documentPath) ? documentName : documentPath;
                var titles = LiveDocumentResolver.OpenDocumentTitles(_swApp);
                var known = titles.Count > 0 ? string.Join(", ", titles) : "(none)";
                // The single-document hint is offered only when exactly one document is open.
                var hint = titles.Count == 1
                    ? $" Only '{titles[0]}' is open: if you saved this document under a new name, '{needle}' no longer " +
                      $"exists and '{titles[0]}' IS that document — activate it by that title, or just carry on, " +
                      "because it is already the active one."
                    : "";
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"No open document matches '{needle}'. Currently open: {known}.{hint} " +
                            "Pass documentPath for a saved document (its full path), or documentName for a " +
                            "never-saved one (its title, exactly as listed above — e.g. 'Assem1' straight from create_new_document).",
                    openDocuments = titles
                });
            }

            var activated = LiveDocumentResolver.TryActivateDocument(_swApp, found, _logger);

            // Prefer the document activation returned, else whatever SolidWorks reports as active.
            var activeDoc = (activated ?? (_swApp.ActiveDoc as IModelDoc2));
            var resolvedPath = activeDoc?.GetPathName() ?? string.Empty;
            var resolvedTitle = activeDoc?.GetTitle() ?? string.Empty;
            // Zero when no active document is left; that and any type other than part or assembly
            // are labelled "Unknown".
            var docType = activeDoc?.GetType() ?? 0;
            var resolvedTypeLabel = docType switch
            {
                (int)swDocumentTypes_e.swDocPART => PartDocumentType,
                (int)swDocumentTypes_e.swDocASSEMBLY => AssemblyDocumentType,
                _ => "Unknown"
            };

            return System.Text.Json.JsonSerializer.Serialize(new
            {
                success = true,
                documentPath = resolvedPath,
                documentTitle = resolvedTitle,
                documentType = resolvedTypeLabel,
                output = $"Activated '{resolvedTitle}' ({Path.GetFileName(resolvedPath)}) — now the active {resolvedTypeLabel} document."
            });
        }

        // ---- open_document ---------------------------------------------------------------------

        /// <summary>Row count of every open document as SolidWorks reports it; zero when it cannot say.</summary>
        private int OpenDocumentCount()
        {
            try
            {
                return _swApp.GetDocumentCount();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Closes an earlier import of the same source file when its document still holds only that
        /// import, so a re-import replaces it rather than adding a copy beside it. A document saved or
        /// built on since is left open. Best-effort and non-fatal.
        /// </summary>
        private void CloseSupersededDxfImport(string resolvedPath)
        {
            var previous = _lastDxfImport;
            if (previous == null ||
                !string.Equals(previous.SourcePath, resolvedPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Cleared before the close attempt, so a failed close is not retried on the next
            // re-import of the same file.
            _lastDxfImport = null;

            // Null when the earlier document was saved or built on since; that document is then
            // kept and only logged.
            var holder = previous.DocumentIfItHoldsOnlyTheImport();
            if (holder == null)
            {
                Vellafen.AddIn.Utils.Logger.Info(
                    $"[Probe] open_document: kept the earlier import of '{Path.GetFileName(resolvedPath)}' open — it was saved or built on since.");
                return;
            }

            try
            {
                Vellafen.FeatureEngine.Context.OpenDocument.Close(_swApp, holder);
            }
            catch (Exception ex)
            {
                Vellafen.AddIn.Utils.Logger.Info(
                    $"[Probe] open_document: could not close the superseded import of '{Path.GetFileName(previous.SourcePath)}' ({ex.Message}).");
            }
        }

        /// <summary>
        /// Closes the Part a failed import left behind and hands the caller back the document it had
        /// active before the import.
        /// </summary>
        private void DiscardImportedDocument(IModelDoc2 imported, IModelDoc2 restore)
        {
            if (imported != null)
            {
                try
                {
                    Vellafen.FeatureEngine.Context.OpenDocument.Close(_swApp, imported);
                }
                catch (Exception ex)
                {
                    Vellafen.AddIn.Utils.Logger.Info($"[Probe] open_document: could not close the failed import ({ex.Message}).");
                }
            }

            if (restore != null)
            {
                // Runs even when closing the failed import threw, so the caller still gets the
                // earlier document back.
                LiveDocumentResolver.TryActivateDocument(_swApp, restore, _logger);
            }
        }

        /// <summary>
        /// Opens a document by absolute path or by file name resolved against the known folders. DXF/DWG
        /// files are imported as the sketch of a new Part instead.
        /// </summary>
        private string HandleOpenDocument(IReadOnlyDictionary<string, object> input)
        {
            // documentPath wins when both are given; fileName is used only when documentPath is
            // absent.
            var requested = GetString(input, "documentPath") ?? GetString(input, "fileName");
            var searchRoots = BuildOpenDocumentSearchRoots();
            var resolution = ResolveOpenDocumentPath(requested, searchRoots);

            if (resolution.Error != null)
            {
                return System.Text.Json.JsonSerializer.Serialize(new { success = false, error = resolution.Error });
            }

            // No error and no path means the search ran and found nothing; the attempted paths and
            // near misses go back with a retry hint.
            if (resolution.ResolvedPath == null)
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Could not find a document matching '{requested?.Trim().Trim('"')}'. Tried {resolution.AttemptedPaths.Count} path(s) " +
                            "(active document's folder + SolidWorks recent-documents list).",
                    attemptedPaths = resolution.AttemptedPaths,
                    nearMissCandidates = resolution.NearMissCandidates,
                    hint = resolution.NearMissCandidates.Count > 0
                        ? "A similarly named file exists nearby — retry open_document with one of nearMissCandidates."
                        : "Retry with an absolute path, or verify the file exists and SolidWorks has it in its recent-documents list."
                });
            }

            var resolvedPath = resolution.ResolvedPath;
            // DXF and DWG never go through the ordinary open path; they branch to the sketch
            // import here.
            if (CadFileHandling.For(resolvedPath) == CadFileLoad.ImportToPartSketch)
            {
                return ImportDxfDwgAsPartSketch(
                    resolvedPath, GetString(input, "importUnits"), requested?.Trim().Trim('"'), resolution.AutoResolvedFromNearMiss);
            }

            var outcome = LiveDocumentResolver.OpenOrActivateDocument(_swApp, resolvedPath, _logger);
            var openedDoc = outcome.Document;
            if (openedDoc == null)
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = outcome.FailureMessage(resolvedPath),
                    attemptedPaths = resolution.AttemptedPaths
                });
            }

            var docTypeName = DocumentTypeNames.Name(openedDoc.GetType());
            // The path SolidWorks reports is preferred over the resolved one; a null GetPathName
            // falls back to the resolved path.
            var activePath = openedDoc.GetPathName() ?? resolvedPath;
            var title = openedDoc.GetTitle() ?? Path.GetFileName(activePath);
            var fuzzyNote = resolution.AutoResolvedFromNearMiss
                ? " (no exact file named '" + requested?.Trim().Trim('"') + "' — opened the single nearby match)"
                : "";

            Vellafen.AddIn.Utils.Logger.Info(
                $"[Probe] open_document: resolved='{resolvedPath}', activeDocPath='{activePath}', type={docTypeName}, fuzzy={resolution.AutoResolvedFromNearMiss}");

            return System.Text.Json.JsonSerializer.Serialize(new
            {
                success = true,
                documentPath = activePath,
                documentTitle = title,
                documentType = docTypeName,
                resolutionWasFuzzy = resolution.AutoResolvedFromNearMiss,
                documentReadOnly = outcome.ReadOnlyNotice(),
                output = $"Opened '{title}' ({Path.GetFileName(activePath)}){fuzzyNote} — now the active {docTypeName} document."
            });
        }

        /// <summary>
        /// Imports a DXF/DWG as the sketch of a NEW Part document, rather than opening it as the SolidWorks
        /// drawing it is NOT. The import is verified before it is reported.
        /// </summary>
        private string ImportDxfDwgAsPartSketch(
            string resolvedPath, string unitsToken, string requestedName, bool autoResolved)
        {
            var units = default(DxfImportUnit);
            // An unknown units token is refused before any document is closed or created.
            if (!DxfImportUnits.TryResolve(unitsToken, out units))
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"importUnits '{unitsToken}' is not a unit this tool knows. " +
                            $"Use one of: {string.Join(", ", DxfImportUnits.Tokens)}."
                });
            }

            // Runs before the new import so a replaced earlier import is closed first; it only
            // acts when the last import came from this same source path.
            CloseSupersededDxfImport(resolvedPath);

            // Captured before the import so a failed import can hand this document back as active.
            var priorActive = _swApp.ActiveDoc as IModelDoc2;

            var outcome = DxfDwgSketchImport.Import(_swApp, resolvedPath, units.Unit);
            // A document with no primary sketch counts as a failure: the half-made Part is closed
            // rather than reported.
            if (outcome.Document == null || outcome.PrimarySketchName == null)
            {
                DiscardImportedDocument(outcome.Document, priorActive);
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = outcome.Failure,
                    errors = outcome.Errors,
                    // false when SolidWorks had nothing active before the failed import.
                    priorDocumentKept = priorActive != null
                });
            }

            var importDoc = outcome.Document;
            LiveDocumentResolver.TryActivateDocument(_swApp, importDoc, _logger);

            var title = importDoc.GetTitle() ?? Path.GetFileNameWithoutExtension(resolvedPath);
            var fileName = Path.GetFileName(resolvedPath);

            // Only the latest import is remembered, so a later re-import of this source can
            // replace it.
            _lastDxfImport = new DxfImportRecord(resolvedPath, importDoc);

            var extent = outcome.Extent;
            var extentClause = Vellafen.FeatureEngine.Context.DxfImportExtentNarrative.Clause(
                extent, units.Token, "open_document");
            Vellafen.AddIn.Utils.Logger.Info(
                $"[Probe] open_document: imported '{resolvedPath}' as {outcome.SketchNames.Count} sketch(es), units={units.Token}");

            return System.Text.Json.JsonSerializer.Serialize(new
            {
                success = true,
                documentPath = importDoc.GetPathName() ?? string.Empty,
                documentTitle = title,
                documentType = PartDocumentType,
                sourceFileName = fileName,
                // What the caller asked for; the title above is the one that addresses the document.
                requestedName = string.IsNullOrWhiteSpace(requestedName) ? fileName : requestedName,
                resolutionWasFuzzy = autoResolved,
                importUnits = units.Token,
                // Every sketch the file produced, in the order SolidWorks reported them.
                sketchNames = outcome.SketchNames,
                // null when no closed profile was measurable — never a guess.
                extentWidthMm = extent.WidthMm,
                extentHeightMm = extent.HeightMm,
                // True when the size is only the lowest an incomplete read justifies; the unmeasured
                // pieces are counted and named below.
                extentIsLowerBound = extent.State == SketchExtentState.Partial,
                unmeasuredSegments = extent.UnmeasuredSegments,
                unmeasuredKinds = extent.UnmeasuredKinds,
                output = $"Imported '{fileName}' into a new UNSAVED Part '{title}' as sketch " +
                         $"'{outcome.PrimarySketchName}' — real geometry, not a picture. " +
                         extentClause +
                         $"Build from it with {"create_boss_extrude"}(sketchName='{outcome.PrimarySketchName}'); " +
                         "the part has no file path until you call save_or_export."
            });
        }

        /// <summary>Builds the ordered directory list used to find a bare filename on the user's machine.</summary>
        private System.Collections.Generic.List<string> BuildOpenDocumentSearchRoots()
        {
            var roots = new System.Collections.Generic.List<string>();

            try
            {
                // 1. Active document's own folder — most reliable when the user is opening a companion.
                var activeModel = _swApp.ActiveDoc as IModelDoc2;
                var activePath  = activeModel?.GetPathName();
                if (!string.IsNullOrWhiteSpace(activePath))
                {
                    var dir = Path.GetDirectoryName(activePath);
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        roots.Add(dir);
                    }
                }
            }
            catch { /* best-effort */ }

            try
            {
                // 2. Folders of every other open document (covers multi-document sessions).
                var openDocs = _swApp.GetDocuments() as object[];
                if (openDocs != null)
                {
                    foreach (var obj in openDocs)
                    {
                        if (!(obj is IModelDoc2 doc)) continue;
                        string? p = null;
                        try { p = doc.GetPathName(); } catch { }
                        var dir = string.IsNullOrWhiteSpace(p) ? null : Path.GetDirectoryName(p);
                        // Unsaved documents have no path and add no root.
                        if (!string.IsNullOrWhiteSpace(dir)) roots.Add(dir!);
                    }
                }
            }
            catch { /* best-effort */ }

            try
            {
                // 3. SolidWorks most-recently-used file list — resolves files in user's working dirs.
                var recents = _swApp.GetRecentFiles() as object[];
                if (recents != null)
                {
                    foreach (var obj in recents)
                    {
                        // Non-string or blank entries in the recent list are skipped rather than
                        // failing the whole list.
                        if (!(obj is string path) || string.IsNullOrWhiteSpace(path)) continue;
                        var dir = Path.GetDirectoryName(path);
                        if (!string.IsNullOrWhiteSpace(dir)) roots.Add(dir!);
                    }
                }
            }
            catch (Exception ex)
            {
                // Recents enumeration failure is non-fatal — the other two roots still cover the common cases.
                Vellafen.AddIn.Utils.Logger.Info($"[Probe] open_document: GetRecentFiles unavailable ({ex.Message}) — searching active-doc folder only.");
            }

            // De-dupe case-insensitively, preserving first-seen order (active folder ranks first).
            return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Resolves a path or bare filename into a fully-qualified path using filesystem probes only —
        /// no SolidWorks interop.
        ///
        /// Resolution order:
        ///   1. If <paramref name="rawInput"/> is rooted and exists → return it.
        ///   2. Otherwise, under each search root, the stem with each candidate extension: the native then
        ///      the sketch-import formats when the input had no extension, else only the one typed.
        ///   3. Otherwise, a single similarly named file nearby is opened; failing that,
        ///      <see cref="OpenDocumentResolution.AttemptedPaths"/> and the near misses are returned so the
        ///      caller can emit a helpful error.
        /// </summary>
        internal static OpenDocumentResolution ResolveOpenDocumentPath(
            string? rawInput,
            System.Collections.Generic.IReadOnlyList<string> searchRoots)
        {
            var name = rawInput?.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(name))
            {
                return new OpenDocumentResolution(null, Array.Empty<string>(), Array.Empty<string>(),
                    "Provide documentPath: an absolute file path, or a filename (with or without extension) " +
                    "to resolve against the active document's folder and SolidWorks' recent-documents list.");
            }

            // Reject unsupported file extensions before probing the filesystem.
            var typedExt = Path.GetExtension(name).ToLowerInvariant();
            // Only a typed extension is checked here; a bare name without one passes and gets
            // candidate extensions appended below.
            if (!string.IsNullOrEmpty(typedExt) && !CadFileHandling.IsLoadable(name))
            {
                return new OpenDocumentResolution(null, Array.Empty<string>(), Array.Empty<string>(),
                    $"Unsupported file extension '{typedExt}'. open_document only loads " +
                    $"{string.Join(", ", CadFileHandling.LoadableExtensions)} files.");
            }

            var attempted = new System.Collections.Generic.List<string>();
            string? match = null;

            // Fast path: input is already an absolute path that exists.
            if (Path.IsPathRooted(name))
            {
                attempted.Add(name);
                if (File.Exists(name)) match = name;
            }

            if (match == null)
            {
                // Extensions to append to the stem: the native then the sketch-import formats when the
                // input omitted one, else only the one typed (lower-cased).
                var typed = Path.GetExtension(name); // includes dot, e.g. ".SLDPRT"
                var typedLower = typed.ToLowerInvariant();
                // Slicing off typed.Length keeps the stem as typed, e.g. "Bracket.SLDPRT" gives
                // stem "Bracket", which is then joined to each root with the lower-cased
                // extension.
                var stem = string.IsNullOrEmpty(typed) ? Path.GetFileName(name) : Path.GetFileName(name)[..^typed.Length];

                // Candidate extensions: SolidWorks native formats first, then import formats we convert on load.
                var nativeExts   = CadFileHandling.NativeExtensions;
                var candidateExts = string.IsNullOrEmpty(typedLower)
                    ? new System.Collections.Generic.IReadOnlyList<string>[] { nativeExts, CadFileHandling.SketchImportExtensions }
                    : new System.Collections.Generic.IReadOnlyList<string>[] { new[] { typedLower } };

                foreach (var extGroup in candidateExts)
                {
                    foreach (var root in searchRoots)
                    {
                        // For each extension in the group, append it to the stem and probe.
                        foreach (var ext in extGroup)
                        {
                            var candidate = Path.Combine(root, stem + ext);
                            // The same candidate can arise from two roots only if the roots
                            // repeat; the case-insensitive check keeps attempted paths free of
                            // duplicates so the count in the error reply is honest.
                            if (!attempted.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                            {
                                attempted.Add(candidate);
                                if (match == null && File.Exists(candidate)) match = candidate;
                            }
                        }
                    }
                    if (match != null) break;
                }
            }

            if (match != null)
            {
                return new OpenDocumentResolution(match, attempted, Array.Empty<string>());
            }

            // Nothing exact — look for similarly named loadable files in the same roots.
            var searchStem = Path.GetFileNameWithoutExtension(name);
            var nearMisses = FindOpenDocumentNearMisses(searchStem, searchRoots.ToList());

            // Fuzzy-open — if there is exactly one near-miss that contains the requested stem
            // (case-insensitive) AND the extension (when caller typed one) matches, open it directly
            // instead of bouncing the candidates back to the LLM.
            if (nearMisses.Count == 1 && searchStem.Length >= 3)
            {
                var candidate    = nearMisses[0];
                var candidateStem = Path.GetFileNameWithoutExtension(candidate);
                var candidateExt  = Path.GetExtension(candidate).ToLowerInvariant();
                var stemContains  = candidateStem.Contains(searchStem, StringComparison.OrdinalIgnoreCase);
                // An untyped extension accepts any loadable one; a typed extension must match the
                // candidate's exactly, ignoring case.
                var extMatches    = string.IsNullOrEmpty(typedExt) ||
                                    string.Equals(candidateExt, typedExt, StringComparison.OrdinalIgnoreCase);

                if (stemContains && extMatches)
                {
                    return new OpenDocumentResolution(candidate, attempted, nearMisses)
                        { AutoResolvedFromNearMiss = true };
                }
            }

            return new OpenDocumentResolution(null, attempted, nearMisses);
        }

        /// <summary>
        /// Case-insensitive search across the search roots for loadable files whose name contains
        /// <paramref name="searchStem"/> or is contained in it. Caps at 8 results to keep the error message
        /// readable, and at 20000 files scanned in total so a huge folder can't stall the resolution.
        /// Unreadable roots and enumeration failures are skipped; the search continues with the next root.
        /// </summary>
        internal static System.Collections.Generic.List<string> FindOpenDocumentNearMisses(
            string searchStem,
            System.Collections.Generic.List<string> searchRoots)
        {
            var results = new System.Collections.Generic.List<string>();
            if (string.IsNullOrWhiteSpace(searchStem)) return results;

            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int filesScanned = 0;
            foreach (var root in searchRoots)
            {
                // Both caps are rechecked before each root so a later root is not enumerated once
                // either limit has been reached.
                if (results.Count >= OpenDocumentMaxNearMisses) break;
                if (filesScanned >= 20000) break;

                System.Collections.Generic.IEnumerable<string> files;
                try
                {
                    files = System.IO.Directory.EnumerateFiles(root);
                }
                catch
                {
                    // Network drive timeout, permissions, deleted root — skip.
                    continue;
                }

                try
                {
                    foreach (var file in files)
                    {
                        if (results.Count >= OpenDocumentMaxNearMisses) break;
                        // The pre-increment counts this file before the check, so the total
                        // scanned across all roots never exceeds 20000 even when one folder holds
                        // more.
                        if (++filesScanned > 20000) break;

                        if (!CadFileHandling.IsLoadable(file)) continue;
                        var stem = Path.GetFileNameWithoutExtension(file);
                        // The match runs both ways: "Brack" finds "Bracket", and "Bracket_v2"
                        // finds "Bracket". The HashSet stops a file reached through two roots
                        // being listed twice.
                        if ((stem.Contains(searchStem, StringComparison.OrdinalIgnoreCase) ||
                             searchStem.Contains(stem, StringComparison.OrdinalIgnoreCase)) &&
                            seen.Add(file))
                        {
                            results.Add(file);
                        }
                    }
                }
                catch
                {
                    // Per-file enumeration failure on a network share — keep what we have so far.
                }
            }
            return results;
        }

        private string HandleZoomToFit(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
        {
            try
            {
                // Compare the view transform around the native call so the reply can say whether anything moved.
                var before = TryReadViewTransform(doc);

                doc.ViewZoomtofit2();

                var after = TryReadViewTransform(doc);
                // A transform that cannot be read before or after counts as changed, so "nothing
                // moved" is only claimed when both reads succeeded and are equal element for
                // element.
                var changed = before is null || after is null || !before.SequenceEqual(after);

                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = true,
                    changed,
                    output = changed ? "View zoomed to fit." : "View already framed the whole model; nothing moved."
                });
            }
            catch (Exception ex)
            {
                return System.Text.Json.JsonSerializer.Serialize(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// The refusal for a caller-named orientation outside the standard views — raised, not fallen
        /// through, because a fall-through returns a default-oriented document with success.
        /// </summary>
        internal static string RejectUnknownOrientation(string requested)
        {
            // Lists every canonical token both in the message and as a detail so the caller can
            // retry with a valid one.
            return Vellafen.FeatureEngine.Contracts.OperationResult.ValidationFailed(
                    $"Unknown orientation '{requested}'. " +
                    $"Valid: {string.Join(", ", StandardViewOrientation.CanonicalTokens)}.")
                .WithDetail("validValues", StandardViewOrientation.CanonicalTokens)
                .ToJson();
        }
    }
}
