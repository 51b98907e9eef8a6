/*
 * Saves or exports the active SolidWorks document to the path in a SaveExportSpec, as a native
 * part or assembly, another host format, or DXF/DWG. CheckPreconditions runs the path sandbox,
 * matches the format to the kind of document and refuses a DXF route that has no sheet-metal
 * feature. ExecuteCore then picks one write route from SaveExportDxfRoute.Resolve and the native
 * and in-place tests. Each write is checked twice: by the host's return value and by a non-empty
 * file on disk. Lossy or partial outcomes become warnings gathered in one list, and a native save
 * that moves the document to a new file rebinds the run to it.
 */
using System.Collections.Generic;
using System.IO;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SaveExport
{
    /// <summary>
    /// Every call keeps its state in locals and the class has only constants, so nothing carries
    /// over from one call to the next; RebuildAndCheckErrors passes the result through unchanged.
    /// </summary>
    public sealed class SaveExportExecutor : FeatureOperatorBase<SaveExportSpec>
    {
        /// <summary>
        /// Used as both the expected and the observed value in the receipt, because the receipt is
        /// built only after the file was measured at more than zero bytes.
        /// </summary>
        private const string NonEmptyFile = "a non-empty file";

        /// <summary>
        /// Selector handed to AutoFaceResolver.Resolve on the face-projection route.
        /// </summary>
        private const string LargestFaceSelector = "largest";

        private const int NoSheetMetalOptions = 0;
        /// <summary>
        /// Sheet-metal options bitmask passed to ExportToDWG2 on the flat-pattern route; the face
        /// route passes 0 there instead.
        /// </summary>
        private const int FlatPatternGeometryAndBendLines = 5;

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned: path sandbox, native
        /// format against document kind, solid-body formats against drawings, formats that refuse
        /// assemblies, then the DXF route.
        /// </summary>
        protected override PreconditionResult CheckPreconditions(SolidWorks.Interop.sldworks.IModelDoc2? doc, SaveExportSpec spec)
        {
            // A null document, as CheckPreconditionsPublic passes, skips every check, since each
            // one reads the document's path or kind.
            if (doc is null)
            {
                return PreconditionResult.Ok();
            }

            // The sandbox gets the document's folder and full path (both empty for an unsaved
            // document) with the overwrite flag; protected paths are handled with the FailClosed
            // stance.
            SaveExportPathDecision decision = SaveExportPathSandbox.Evaluate(
                spec.Path,
                ActiveDocumentDirectory(doc),
                spec.Overwrite,
                null,
                ActiveDocumentPath(doc),
                Vellafen.Shared.ProtectedPathStance.FailClosed);
            if (!decision.IsAllowed)
            {
                // Message is asserted non-null here, so a disallowed decision must carry one.
                return PreconditionResult.Fail(decision.Message!, decision.Resolution);
            }

            // A document that is neither a part nor an assembly is treated as a drawing by the
            // messages below.
            bool isPart = Context.DocumentContext.IsPart(doc);
            bool isAssembly = Context.DocumentContext.IsAssembly(doc);

            // Native formats must match the open document: SaveAs3 does not convert a
            // part into an assembly or a drawing, so a mismatched pair is always an error.
            if (spec.Format == SaveExportFormat.NativePart && !isPart)
            {
                return PreconditionResult.Fail(
                    "Saving to .sldprt requires the active document to be a Part. The active document is not a Part.",
                    "Activate the Part you want to save, or choose a format that matches the active document.");
            }

            if (spec.Format == SaveExportFormat.NativeAssembly && !isAssembly)
            {
                return PreconditionResult.Fail(
                    "Saving to .sldasm requires the active document to be an Assembly. The active document is not an Assembly.",
                    "Activate the Assembly you want to save, or choose a format that matches the active document.");
            }

            // Example: any format for which RequiresSolidBody is true, requested while a drawing
            // is active, finds both flags false and stops here.
            if (SaveExportInputNormalizer.RequiresSolidBody(spec.Format) && !isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    $"{SaveExportInputNormalizer.DescribeFormat(spec.Format)} export requires a Part or Assembly document — a drawing has no solid body to export.",
                    "Activate the Part or Assembly and retry. To share a drawing, export it to PDF or DXF instead.");
            }

            // Only assemblies are refused here; a part goes on to the DXF route check below.
            if (SaveExportInputNormalizer.RejectsAssembly(spec.Format) && isAssembly)
            {
                return PreconditionResult.Fail(
                    $"{SaveExportInputNormalizer.DescribeFormat(spec.Format)} cannot be written from an Assembly — SolidWorks exports DXF/DWG from a drawing or from a sheet-metal part's flat pattern only.",
                    "Activate the sheet-metal Part (for its flat pattern) or the Drawing and retry, or export the assembly to STEP/3MF instead.");
            }

            // Resolve runs again in ExecuteCore with the same inputs; here only the no-sheet-metal
            // outcome matters, and every other route is left to ExecuteCore.
            if (SaveExportDxfRoute.Resolve(doc, spec) == DxfWriteRoute.NoSheetMetalFeature)
            {
                return PreconditionResult.Fail(
                    SaveExportDxfRoute.RefusalMessage(spec.Format),
                    SaveExportDxfRoute.RefusalResolution(spec.Format));
            }

            return PreconditionResult.Ok();
        }

        /// <summary>
        /// Returns "" for an unsaved document or for a path the framework cannot split, so the
        /// sandbox always receives a string.
        /// </summary>
        private static string ActiveDocumentDirectory(SolidWorks.Interop.sldworks.IModelDoc2 doc)
        {
            string path = ActiveDocumentPath(doc);
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            try
            {
                // GetDirectoryName yields null for a root path, which is mapped to "" like the
                // other cases.
                return System.IO.Path.GetDirectoryName(path) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds the result's Details map. savedFrom is added only when non-blank, and ExecuteCore
        /// passes it only when a native save moved the document, giving its previous title.
        /// </summary>
        private static Dictionary<string, object?> SavedDetails(string savedPath, string format, bool exported, string? savedFrom)
        {
            Dictionary<string, object?> details = new()
            {
                ["savedPath"] = savedPath,
                ["format"] = format,
                ["exported"] = exported,
            };
            if (!string.IsNullOrWhiteSpace(savedFrom))
            {
                details["savedFrom"] = savedFrom;
            }

            return details;
        }

        /// <summary>
        /// Host calls can throw through COM, so both readers turn a throw or a null into "" rather
        /// than abort the operation.
        /// </summary>
        private static string TitleOf(SolidWorks.Interop.sldworks.IModelDoc2 doc)
        {
            try { return doc.GetTitle() ?? ""; } catch { return ""; }
        }

        private static string ActiveDocumentPath(SolidWorks.Interop.sldworks.IModelDoc2 doc)
        {
            try { return doc.GetPathName() ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Lets code outside the operator pipeline run the checks; it passes no document, so the
        /// null branch at the top returns Ok.
        /// </summary>
        public PreconditionResult CheckPreconditionsPublic(SaveExportSpec spec) => CheckPreconditions(doc: null, spec);

        /// <summary>
        /// Returning null means the spec is valid; a missing, empty or whitespace-only path is the
        /// only rejection.
        /// </summary>
        protected override IOperationResult? ValidateSpec(SaveExportSpec spec)
        {
            return string.IsNullOrWhiteSpace(spec.Path)
                ? OperationResult.ValidationFailed("save_or_export requires a non-empty target 'path'.")
                : null;
        }

        /// <summary>
        /// Exposes the same validation to callers outside the operator pipeline.
        /// </summary>
        public IOperationResult? ValidateSpecPublic(SaveExportSpec spec) => ValidateSpec(spec);

        protected override IOperationResult RebuildAndCheckErrors(
            SolidWorks.Interop.sldworks.IModelDoc2 doc,
            IOperationResult current,
            IReadOnlyList<RebuildDiagnostic> errorBaseline,
            DangledDependentBaseline dependencyBaseline)
        {
            // Exporting never edits the model, so there is nothing to rebuild against.
            return current;
        }

        /// <summary>
        /// Steps run in order: collect warnings, create the output folder, optionally commit the
        /// native document, then do the single write under a tessellation override that the finally
        /// block restores. Only a non-empty file on disk counts as success; after that the document
        /// binding and any superseded backing file are handled.
        /// </summary>
        protected override IOperationResult ExecuteCore(SolidWorks.Interop.sldworks.IModelDoc2 doc, SaveExportSpec spec)
        {
            // Collects every caveat for the result. TryExportLargestFaceToDwg also appends to it,
            // and the finally block may append a restore message.
            List<string> warnings = new();

            // May be null; requested mesh settings then cannot be applied, and the mesh branch
            // below reports that.
            SolidWorks.Interop.sldworks.ISldWorks? sw = SwApplicationContext.Current;
            if (!string.IsNullOrEmpty(spec.RequestedStepAp))
            {
                // Record honestly that the requested protocol was NOT applied — see
                // RequestedStepAp. Never imply a specific AP happened: we do not know
                // which AP an already-saved machine-default export used.
                warnings.Add(
                    $"{spec.RequestedStepAp} was requested but NOT applied: this tool cannot select " +
                    "the STEP application protocol, so the file uses whichever AP the machine has set " +
                    "under Tools > Options > Import/Export > STEP. Change it there and re-export if the flavour matters.");
            }

            // The same route decides both the warnings below and which write runs later.
            DxfWriteRoute dxfRoute = SaveExportDxfRoute.Resolve(doc, spec);

            // dxfSource=largestPlanarFace projects ONE face and discards the rest of the solid.
            // That is lossy and must never be silent: the caller has to learn the file they got
            // is not the thing they described.
            bool projectsFace = dxfRoute == DxfWriteRoute.LargestPlanarFaceProjection;

            // A sheet-metal part is written from its FLAT PATTERN, and that is announced — the
            // 3D solid is discarded.
            if (dxfRoute == DxfWriteRoute.SheetMetalFlatPattern)
            {
                warnings.Add(
                    $"{SaveExportInputNormalizer.DescribeFormat(spec.Format)} from a sheet-metal part exports the " +
                    "FLAT PATTERN, not the 3D solid: flat-pattern geometry and bend lines only. Hidden edges, " +
                    "sketches, library features and forming tools are deliberately excluded.");
            }

            if (projectsFace)
            {
                warnings.Add(
                    $"dxfSource=\"largestPlanarFace\" was requested, so {SaveExportInputNormalizer.DescribeFormat(spec.Format)} is the flat " +
                    "projection of ONE planar face — not the 3D solid and NOT a flat pattern. " +
                    "Report it to the user as that face's outline; if the part is folded or bent, this " +
                    "file is not the developed blank and must not be sent to a laser house.");
            }

            // Example: a mesh export with neither tolerance set gets the defaults warning. With
            // one set but no application handle it gets the not-applied warning. With one set and
            // a handle it gets no warning here.
            if (SaveExportInputNormalizer.IsMeshFormat(spec.Format))
            {
                bool tessellationRequested = spec.MeshDeviationMm.HasValue || spec.MeshAngleToleranceDeg.HasValue;
                if (!tessellationRequested)
                {
                    warnings.Add(
                        $"{SaveExportInputNormalizer.DescribeFormat(spec.Format)} tessellation used the host's Tools > Options > Import/Export defaults. " +
                        "Pass meshDeviationMm / meshAngleToleranceDeg to control it, and do NOT report a specific deviation to the user for this file.");
                }
                else if (sw is null)
                {
                    warnings.Add(
                        "The requested mesh tessellation was NOT applied — no SolidWorks application handle was available for this call, " +
                        "so the file uses the host's Tools > Options > Import/Export defaults. Do not report a specific deviation to the user.");
                }
            }

            // A path with no folder part gives an empty parent, so nothing is created. A failure
            // to create the folder ends the operation before any host write.
            try
            {
                string? parent = System.IO.Path.GetDirectoryName(spec.Path);
                if (!string.IsNullOrEmpty(parent))
                {
                    // Create the containing folder so the user can hand us a fresh path.
                    System.IO.Directory.CreateDirectory(parent);
                }
            }
            catch (System.Exception ex)
            {
                return OperationResult.Error("save_or_export: could not create the output folder for '" + spec.Path + "' — " + ex.Message + ".");
            }

            // The document's own file, read before any write; empty means it has never been saved.
            // The later in-place, repoint and first-save tests compare against this pre-write
            // value.
            string canonicalTargetPath = "";
            try { canonicalTargetPath = doc.GetPathName() ?? ""; } catch { /* path stays empty */ }
            string activeTitle = TitleOf(doc);
            // Every non-native format counts as an export, and an export never changes the
            // document's file binding.
            bool exported = !SaveExportInputNormalizer.IsNativeFormat(spec.Format);
            // Example: a document open as a.sldprt and saved natively to a.sldprt is an in-place
            // save; the same document saved to b.sldprt is not.
            bool inPlaceSave = !exported && DocumentPath.Same(spec.Path, canonicalTargetPath);

            // saveActiveFirst commits the native document before an EXPORT reads it. A native
            // save is exempt: it IS the committing save.
            if (spec.SaveActiveFirst && exported)
            {
                // There are three outcomes, and none is fatal: the document was never saved, the
                // document is a drawing, or the save is tried and any failure becomes a warning
                // while the export goes on.
                if (string.IsNullOrWhiteSpace(canonicalTargetPath))
                {
                    warnings.Add(
                        "saveActiveFirst was requested but the active document has never been saved " +
                        "(no file path). Skipped the native save; the export below still reflects the current in-memory model.");
                }
                else if (!Context.DocumentContext.IsAssembly(doc) && !Context.DocumentContext.IsPart(doc))
                {
                    warnings.Add(
                        $"saveActiveFirst saves a part or assembly, and '{System.IO.Path.GetFileName(canonicalTargetPath)}' is a drawing: " +
                        "it was not saved, and the export below is the drawing as it is open.");
                }
                else
                {
                    // Goes through the in-place save, so a protected-path refusal appears as the
                    // diagnostic in the warning.
                    SaveExportExecutor.WriteOutcome savedFirst = SavedInPlace(doc, canonicalTargetPath);
                    if (!savedFirst.Ok)
                    {
                        warnings.Add(
                            $"Could not save the native document '{System.IO.Path.GetFileName(canonicalTargetPath)}' before export " +
                            $"({savedFirst.Diagnostic ?? SaveExportInputNormalizer.DescribeSaveErrors(savedFirst.Errors)}). " +
                            "Continuing with the export.");
                    }
                }
            }

            // Definitely assigned before use: the catch returns, so the code after the try runs
            // only when a route produced an outcome.
            SaveExportExecutor.WriteOutcome write;
            // A per-call tessellation control (Tools > Options > Import/Export > Geometry
            // Accuracy) is process-global COM state, so it is set for this write and put back
            // in finally{}.
            MeshTessellationOverride? tessellationOverride = null;
            try
            {
                // Applied inside the try, so the finally restores whatever was set even when the
                // write throws.
                tessellationOverride = MeshTessellationOverride.Apply(
                    sw, spec.MeshDeviationMm, spec.MeshAngleToleranceDeg);

                // The marked selection is snapshotted around the face-route write, which
                // replaces the selection to pick the projected face.
                write = projectsFace
                    ? Context.MarkedSelectionSnapshot.Around(doc, () => TryExportLargestFaceToDwg(doc, spec.Path, warnings), fault => warnings.Add(fault.ToString()))
                    : dxfRoute == DxfWriteRoute.SheetMetalFlatPattern
                        ? TryExportFlatPatternToDwg(doc, spec.Path)
                        // The document is already saved under this file: write it in place.
                        : inPlaceSave
                            ? SavedInPlace(doc, spec.Path)
                            : TrySaveAs(doc, spec.Path, exportData: null, asCopy: spec.SaveAsCopy && !exported);
            }
            catch (System.Exception ex)
            {
                return OperationResult.Error("save_or_export: the SolidWorks write threw for '" + spec.Path + "' — " + ex.Message + ".");
            }
            finally
            {
                // No warning is added when Apply never returned (null override) or when Restore
                // returns null.
                string? restored = tessellationOverride?.Restore();
                if (restored is not null)
                {
                    // A host that cannot take our values back still ran with them, and every
                    // later export inherits them silently. Say so rather than swallow it.
                    warnings.Add(restored);
                }
            }

            // -1 marks "not measured": a missing file or a failed read leaves it at -1.
            long bytesWritten = -1L;
            try
            {
                if (System.IO.File.Exists(spec.Path))
                {
                    bytesWritten = new System.IO.FileInfo(spec.Path).Length;
                }
            }
            catch
            {
                // bytesWritten stays at its sentinel value.
            }

            // Zero bytes counts as no file. Example: the host reports success but leaves a 0-byte
            // file, so bytesWritten is 0 and the operation fails.
            bool fileExists = bytesWritten > 0L;

            // The host's diagnostic text is used before the description of the error code. The
            // advice differs between the face-projection route and every other route.
            if (!write.Ok || !fileExists)
            {
                return OperationResult.Error(
                    "save_or_export failed to write '" + spec.Path + "' (" +
                    (write.Diagnostic ?? SaveExportInputNormalizer.DescribeSaveErrors(write.Errors)) + "). " +
                    (projectsFace
                        ? "dxfSource=\"largestPlanarFace\" projects a single planar face and no face could be written. Export a Drawing of the part instead, or make the part sheet metal in SolidWorks (Insert > Sheet Metal > Base Flange/Tab) so a real flat pattern exists."
                        : "Check that the folder is writable, the file is not open/locked in another program, and the model rebuilds cleanly."));
            }

            // A non-zero host warning code does not fail the operation, because the file was
            // already measured as non-empty.
            if (write.Warnings != 0)
            {
                warnings.Add("SolidWorks reported save warnings (code " + write.Warnings + "); the file was written — " +
                             "verify it opens as expected.");
            }

            string outcomeVerb = exported ? "Exported" : "Saved";
            string formatLabel = SaveExportInputNormalizer.DescribeFormat(spec.Format);

            // A native save of a document that was never saved: the target becomes its first file.
            bool boundFirstSave = SaveExportInputNormalizer.IsNativeFormat(spec.Format)
                && string.IsNullOrWhiteSpace(canonicalTargetPath);
            // A native save of a saved document to a different file. Example: a.sldprt saved to
            // b.sldprt without saveAsCopy repoints the document to b; with saveAsCopy the document
            // stays on a and only a copy is written.
            bool repointed = SaveExportInputNormalizer.IsNativeFormat(spec.Format)
                && !string.IsNullOrWhiteSpace(canonicalTargetPath)
                && !inPlaceSave;
            if (repointed)
            {
                warnings.Add(
                    spec.SaveAsCopy
                        ? $"Saved a COPY to '{System.IO.Path.GetFileName(spec.Path)}'; the active document still points at " +
                          $"'{System.IO.Path.GetFileName(canonicalTargetPath)}'."
                        : $"'Save As' repointed the active document to the new file. It is now '{System.IO.Path.GetFileName(spec.Path)}'. " +
                          "Pass saveAsCopy=true instead when the original must stay active.");
            }
            else if (boundFirstSave && !spec.SaveAsCopy)
            {
                warnings.Add(
                    $"This document had never been saved and is now '{System.IO.Path.GetFileName(spec.Path)}'. " +
                    "That is the name it answers to from here — use it for any tool that names a document.");
            }

            // Only a native, non-copy save that repointed the document or gave it its first file
            // changes the run's binding. When this is true, the previous title is also recorded as
            // savedFrom.
            bool documentChanged = SaveExportInputNormalizer.IsNativeFormat(spec.Format)
                && !spec.SaveAsCopy
                && (repointed || boundFirstSave);

            // A native save that moved the document to a new file rebinds the run to it. A copy
            // or an export writes a second file and leaves the scene where it was.
            if (documentChanged)
            {
                Context.RunDocumentBinding.BindToSavedFile(spec.Path);
            }

            // Only a native save that is not a copy moves the document off its old file, so only
            // that case can supersede a host-written backing file.
            if (!exported && !spec.SaveAsCopy)
            {
                // A non-null result names the file this save supersedes. Discard's result picks
                // between the removed warning and the left-behind warning.
                string? severed = HostWrittenBacking.SupersededBy(canonicalTargetPath, spec.Path);
                if (severed is not null)
                {
                    warnings.Add(
                        HostWrittenBacking.Discard(severed)
                            ? $"Removed '{System.IO.Path.GetFileName(severed)}' — the host had written the unsaved " +
                              $"assembly there so a component could be inserted, and this save supersedes it."
                            : $"'{System.IO.Path.GetFileName(severed)}' is left behind in '{System.IO.Path.GetDirectoryName(severed)}': the host " +
                              $"wrote the unsaved assembly there so a component could be inserted, and it could not be removed after this save. " +
                              $"Delete it — nothing references it.");
                }
            }

            // Success carries no feature change. The receipt records the file going from absent or
            // empty to non-empty, which the size check above confirmed.
            return new OperationResult
            {
                Success = true,
                FeatureName = System.String.Empty,
                FeatureCountDelta = 0,
                UserFacingMessage = $"{outcomeVerb} the active document as {formatLabel}: '{System.IO.Path.GetFileName(spec.Path)}'.",
                MutationReceipt = ValueReadbackEvidence.Receipt(
                    "save_or_export",
                    "file on disk",
                    new[]
                    {
                        new ValueReadback(
                            System.IO.Path.GetFileName(spec.Path),
                            "absent or empty",
                            NonEmptyFile,
                            NonEmptyFile,
                            true),
                    }),
                Warnings = warnings,
                Details = SavedDetails(spec.Path, formatLabel, exported: exported, savedFrom: documentChanged ? activeTitle : null),
            };
        }

        /// <summary>
        /// Silent is always set, and Copy is added only for a copy. Example: asCopy false gives the
        /// Silent flag alone; asCopy true gives Silent | Copy.
        /// </summary>
        internal static int SaveOptionsFor(bool asCopy) =>
            (int)swSaveAsOptions_e.swSaveAsOptions_Silent | (asCopy ? (int)swSaveAsOptions_e.swSaveAsOptions_Copy : 0);

        /// <summary>
        /// Saves the document to its current file. path is used only to word a protected-path
        /// refusal, and a refusal reports zero host errors, so the diagnostic carries the reason.
        /// </summary>
        private static SaveExportExecutor.WriteOutcome SavedInPlace(SolidWorks.Interop.sldworks.IModelDoc2 doc, string path)
        {
            var save = Context.InPlaceDocumentSave.Save(doc);

            if (save.Refused)
            {
                return new SaveExportExecutor.WriteOutcome(Ok: false, Errors: 0, Warnings: 0,
                    Diagnostic: Vellafen.Shared.ProtectedPathRefusal.Message(save.Governed!, path));
            }

            return new SaveExportExecutor.WriteOutcome(save.Written, save.Errors, save.Warnings);
        }

        /// <summary>
        /// Calls the host's SaveAs at the current file version. The host fills errors and warnings
        /// through ref, and they are returned with its result.
        /// </summary>
        private static SaveExportExecutor.WriteOutcome TrySaveAs(
            SolidWorks.Interop.sldworks.IModelDoc2 doc,
            string path,
            System.Object? exportData,
            bool asCopy)
        {
            int errors = 0;
            int warnings = 0;
            int options = SaveOptionsFor(asCopy);
            bool ok = doc.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, options, exportData, ref errors, ref warnings);
            return new SaveExportExecutor.WriteOutcome(ok, errors, warnings);
        }

        /// <summary>
        /// Writes the flat pattern to a single file. The cast to IPartDoc depends on the route
        /// having been resolved as sheet-metal flat pattern for this document.
        /// </summary>
        private static SaveExportExecutor.WriteOutcome TryExportFlatPatternToDwg(SolidWorks.Interop.sldworks.IModelDoc2 doc, string path)
        {
            var part = (SolidWorks.Interop.sldworks.IPartDoc)doc;
            bool ok = part.ExportToDWG2(
                path,
                doc.GetPathName() ?? string.Empty,
                (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal,
                true,                        // export to a single file
                null,                        // alignment frame (unused for whole-part)
                false,
                false,
                FlatPatternGeometryAndBendLines,
                null);

            return ok
                ? new SaveExportExecutor.WriteOutcome(Ok: true, Errors: 0, Warnings: 0)
                : new SaveExportExecutor.WriteOutcome(Ok: false, Errors: 0, Warnings: 0, Diagnostic: "ExportToDWG2 refused the flat pattern — SolidWorks could not unfold this sheet-metal part");
        }

        /// <summary>
        /// Resolves the largest face, reports the pick, selects the face, then exports only the
        /// selection projected in the face's own plane. Each failure returns a diagnostic instead
        /// of throwing, so the caller's size check and error text still apply.
        /// </summary>
        private static SaveExportExecutor.WriteOutcome TryExportLargestFaceToDwg(SolidWorks.Interop.sldworks.IModelDoc2 doc, string path, List<string> warnings)
        {
            // A resolution that did not succeed is treated like a null face.
            Context.FaceResolution resolved = AutoFaceResolver.Resolve(doc, null, LargestFaceSelector);
            SolidWorks.Interop.sldworks.IFace2? face = resolved.Success ? resolved.Face : null;
            if (face is null)
            {
                return new SaveExportExecutor.WriteOutcome(Ok: false, Errors: 0, Warnings: 0, Diagnostic: "no planar face could be resolved to project into 2D (" + resolved.Diag + ")");
            }

            // Added before the export, so the pick is reported even when a later step fails.
            warnings.Add(resolved.Ambiguous
                ? resolved.Summary() + " The pick was NOT decisive: " + resolved.Diag + "."
                : resolved.Summary());

            // Select4 with append false replaces the current selection, leaving only this face for
            // the selected-faces export.
            bool selected = face is SolidWorks.Interop.sldworks.IEntity entity
                ? entity.Select4(false, null)
                // Bound to a shape without the interface: the contract is still there.
                : Context.LateBoundSelection.TrySelect4LateBound(face, false, null);
            if (!selected)
            {
                return new SaveExportExecutor.WriteOutcome(Ok: false, Errors: 0, Warnings: 0, Diagnostic: "the resolved face could not be selected for the 2D export");
            }

            // This is the same cast as on the flat-pattern route; this route runs only for the
            // largestPlanarFace projection.
            var part = (SolidWorks.Interop.sldworks.IPartDoc)doc;

            // The frame is the face's own plane. Identity would project the face's own (x, y)
            // instead, collapsing any non-axis-aligned face to a degenerate outline.
            bool ok = part.ExportToDWG2(
                path,
                doc.GetPathName() ?? string.Empty,
                (int)swExportToDWG_e.swExportToDWG_ExportSelectedFacesOrLoops,
                true,
                FaceAlignedFrame(face),
                false,
                false,
                0,
                null);

            return ok
                ? new SaveExportExecutor.WriteOutcome(Ok: true, Errors: 0, Warnings: 0)
                : new SaveExportExecutor.WriteOutcome(Ok: false, Errors: 0, Warnings: 0, Diagnostic: "ExportToDWG2 refused the selected face");
        }

        /// <summary>
        /// Builds a 12-element alignment frame whose Z axis is the face's own plane normal, with
        /// the origin on the plane. Falls back to the identity frame when the plane cannot be read
        /// or the resulting axes are degenerate. The x and y axes are an orthonormal in-plane basis.
        /// </summary>
        private static double[] FaceAlignedFrame(SolidWorks.Interop.sldworks.IFace2 face)
        {
            // A frame lists the origin, then the x, y and z axes, three numbers each and in that
            // order.
            if (!FacePlaneHelper.TryGetFacePlane(face, out double ox, out double oy, out double oz, out double nx, out double ny, out double nz))
            {
                return ModelAlignedFrame();
            }

            var normal = new Vec3(nx, ny, nz).Normalized();

            // Build an in-plane x axis: project a reference vector off the normal so the two
            // axes are orthogonal.
            var reference = System.Math.Abs(normal.X) < 0.9 ? new Vec3(1.0, 0.0, 0.0) : new Vec3(0.0, 1.0, 0.0);
            // The reference switches to the y axis when the normal is close to x, because a nearly
            // parallel reference would give a cross product near zero. Example: normal (0, 0, 1)
            // has X = 0 < 0.9, so it keeps reference (1, 0, 0).
            var xAxis = reference.Cross(normal).Normalized();
            var yAxis = normal.Cross(xAxis).Normalized();
            // Unit axes have length 1, so a length under 0.5 means normalization had no direction
            // to scale; the identity frame is used instead.
            if (xAxis.Length < 0.5 || yAxis.Length < 0.5 || normal.Length < 0.5)
            {
                return ModelAlignedFrame();
            }

            // Example: plane origin (0, 0, 0.01) with normal (0, 0, 1) gives 0, 0, 0.01 as the
            // first three entries and 0, 0, 1 as the last three.
            return new double[]
            {
                ox, oy, oz,
                xAxis.X, xAxis.Y, xAxis.Z,
                yAxis.X, yAxis.Y, yAxis.Z,
                normal.X, normal.Y, normal.Z,
            };
        }

        /// <summary>
        /// Identity alignment frame (x/y/z axes from the model), used when the face plane is
        /// unavailable.
        /// </summary>
        private static double[] ModelAlignedFrame()
        {
            // Same layout as FaceAlignedFrame: zero origin, then the x, y and z unit axes.
            return new double[]
            {
                0.0, 0.0, 0.0,
                1.0, 0.0, 0.0,
                0.0, 1.0, 0.0,
                0.0, 0.0, 1.0,
            };
        }

        // Success plus host error/warning counts plus a diagnostic.
        private readonly record struct WriteOutcome(bool Ok, int Errors, int Warnings, string? Diagnostic = null);
    }
}
