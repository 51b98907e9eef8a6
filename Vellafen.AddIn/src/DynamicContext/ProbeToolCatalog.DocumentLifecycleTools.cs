/*
 * Declares the document lifecycle tools: creating, opening, activating and closing documents, view
 * control, the document reference graph, cross-document property writes, folder batches and
 * shop-fit checks. Most descriptions are plain strings assembled once when DocumentLifecycleTools
 * runs, splicing in values such as CadFileHandling.NativeExtensions and
 * DxfImportUnits.DefaultToken. create_new_document and open_component_part instead pass a function
 * of ProbeToolSpecContext, so their text names only the tools that context reports as routed. The
 * descriptions chain into a workflow (open_component_part, close_document, activate_document), so
 * those names must stay in step if any is renamed.
 */
using Vellafen.AddIn.Core.Registry;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static partial class ProbeToolCatalog
{
    /// <summary>
    /// Builds a new array on each call, so every read of Probes runs the token joins again and
    /// picks up the current CadFileHandling and LocalBatch values. Required inputs are few: units
    /// for create_new_document, documentPath for open_document, orientation for
    /// set_view_orientation, operation for run_local_batch and shopCapability for dfm_shop_fit.
    /// Every other parameter here is optional in the schema.
    /// </summary>
    private static ProbeToolContract[] DocumentLifecycleTools()
    {
        // Traced for create_new_document with save_or_export and create_sketch routed but not
        // insert_component: after the Returns sentence come the save_or_export clause and "With a
        // Part active you can author it with create_sketch and the other Part tools offered this
        // run. ". With nothing routed, the text ends at the Returns sentence. run_local_batch
        // lists LocalBatch.Operations in its text and uses the same array as its operation enum,
        // so the two cannot drift. The properties of close_document are a string-keyed dictionary
        // whose keys are the parameter names.
        return
        [
            Tool(
                "create_new_document",
                new Func<ProbeToolSpecContext, string>(context =>
                    "Creates a new UNSAVED Part or Assembly and makes it active. Returns { success, documentName, documentTitle, documentType, lengthUnit, isSaved, message }. "
                    + ClauseIfRouted(context, "save_or_export", "insert_component writes an unsaved part to disk itself; save with save_or_export only what something else needs on disk. ")
                    + NextToolsSentence(context)),
                new
                {
                    type = "object",
                    properties = new
                    {
                        documentType = new { type = "string", description = "'Part' (default) or 'Assembly'." },
                        documentName = new { type = "string", description = "Document title, e.g. 'Chassis' — not a path. Without it, 'PartN' until save_or_export names it." },
                        units = new { type = "string", @enum = LinearUnits.CanonicalTokens.ToArray(), description = "Length unit the request is written in; the document reports lengths in it." },
                        forceNewWindow = new { type = "boolean", description = "True ONLY for a separate new part while another Part is open (e.g. a second component for an assembly); otherwise build into the open Part." }
                    },
                    required = new[] { "units" }
                }),

            Tool(
                "open_component_part",
                new Func<ProbeToolSpecContext, string>(context =>
                    "ASSEMBLY WORKFLOW: Opens a component's referenced part (or sub-assembly) as the active SolidWorks document. Requires an active Assembly document. After opening, the Part-editing tools operate on it"
                    + OpenedPartToolsClause(context)
                    + ". Returns { success, componentName, partPath, assemblyPath, assemblyTitle, activeDocType, message }. Workflow: open_component_part → edit with the Part tools → close_document(save=true) → the activate_document call its message names."),
                new
                {
                    type = "object",
                    properties = new
                    {
                        componentName = new
                        {
                            type = "string",
                            description = "Component instance name from list_components (e.g. 'Crank Shaft final-1')."
                        },
                        componentPid = new
                        {
                            type = "string",
                            description = "Component persistent ID from list_components or get_selection — preferred over name when available."
                        }
                    }
                }),

            Tool("activate_document",
                "Activates an already-open SolidWorks document by file path or title, making it the active document. Works even when no document is currently active (e.g., immediately after close_document). A document that was never saved has no path: activate it by documentName. Returns { success, activeDocPath, activeDocTitle, activeDocType, message }.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        documentPath = new { type = "string", description = "Full file path of the document to activate (exact match — preferred)." },
                        documentName = new { type = "string", description = "Document title or file name (fallback when path is unavailable)." }
                    }
                }),

            Tool("open_document",
                    "Loads a CLOSED file from disk and makes it the active document (activate_document only reaches documents already open in SolidWorks). Extension decides what happens: "
                    + string.Join("/", CadFileHandling.NativeExtensions) + " open as themselves; "
                    + string.Join("/", CadFileHandling.SketchImportExtensions) + " are IMPORTED into a new unsaved Part as a sketch — real 2D geometry to build on, which is why a DXF beats a photo of the same part. The import is UNFILTERED: every layer, view, border and dimension line in the file lands in that ONE sketch, so a DXF saved out of a drawing is NOT a single profile — read sketchExtentMeasured before you extrude it, and if the extent looks like a sheet rather than a part, say so instead of re-importing at a different scale. No other extension is accepted, and it never creates a document from nothing. Returns { success, activeDocPath, activeDocTitle, activeDocType, message }, plus { importedFrom, requestedName, autoResolved, importUnits, sketchNames, sketchExtentXMm, sketchExtentYMm, sketchExtentMeasured, unmeasuredSegments, unmeasuredSegmentKinds } for an imported DXF/DWG, or { success:false, error, attemptedPaths, nearMissCandidates } on a miss.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        documentPath = new { type = "string", description = "Absolute path, or filename (with or without extension) to resolve and open from disk." },
                        units = new { type = "string", @enum = DxfImportUnits.Tokens.ToArray(), description = "DXF/DWG only: the unit the file's coordinates are in (default " + DxfImportUnits.DefaultToken + "). A DXF declares no reliable unit — check the returned sketchExtentXMm/YMm against the size the part should be and re-import if it is off by a factor." }
                    },
                    required = new[] { "documentPath" }
                }),

            Tool(
                "close_document",
                "Closes the currently active SolidWorks document. SolidWorks never prompts: a document with changes not on disk is refused unless save=true saves this turn's changes or discardUnsavedChanges=true throws them away. Returns { success, message }.",
                new
                {
                    type = "object",
                    properties = new Dictionary<string, object?>
                    {
                        ["save"] = new { type = "boolean", description = "Save this turn's changes in place before closing." },
                        ["discardUnsavedChanges"] = new { type = "boolean", description = "Close and lose the unsaved changes. Only when the user asked to discard them." }
                    }
                }),

            Tool(
                "zoom_to_fit",
                "Zooms the active SolidWorks viewport to fit all visible geometry. Returns { success, message }. Works for Part, Assembly, and Drawing documents.",
                NoProperties),

            Tool(
                "set_view_orientation",
                "Sets the active SolidWorks GRAPHICS VIEWPORT to a standard orientation and zooms to fit — what the user sees, not a picture of it. Use it when the orientation itself is the goal, either because the user asked or because a later step needs the viewport there before selecting or measuring. Do NOT use capture_model_screenshot as a substitute — screenshots are for LOOKING at a side without necessarily leaving the viewport there; call this tool when the orientation itself is the goal. Non-mutating: camera only, never the model — available in read-only modes. Returns { success, orientation, changed, message }; changed=false means the view was already there. Works for Part and Assembly; on Drawing, a drawing view must be selected (SolidWorks ShowNamedView2 rule).",
                new
                {
                    type = "object",
                    properties = new
                    {
                        orientation = new
                        {
                            type = "string",
                            @enum = StandardViewOrientation.CanonicalTokens.ToArray(),
                            description = "Standard view to switch to."
                        }
                    },
                    required = new[] { "orientation" }
                }),

            Tool(
                "list_document_graph",
                "The document graph around the active document: references[] are the files it uses, referencedBy[] are the files that use it. Every row carries documentType, open, readOnly and missing. coverage.complete is ALWAYS false and that is not a defect: SOLIDWORKS has no where-used index outside PDM, so referencedBy can only name documents that were searched — the open documents, plus everything under searchFolder when you pass one. An assembly that is closed and outside that folder uses this part without appearing here. Read coverage.searched before telling the user a part is unused. A document SOLIDWORKS refused to read is named in coverage.unreadable with the reason and is NOT counted in documentsSearched — it is a document whose relationship to this one is UNKNOWN, not one that fails to reference it. references[] is itself unknown when coverage.referencesReadable is false. Requires a SAVED document: an unsaved one has no path and nothing can reference it.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        searchFolder = new { type = "string", description = "Folder to search recursively for documents that reference this one, e.g. the project folder. Without it only open documents are searched." }
                    }
                }),

            Tool(
                "propagate_document_property",
                "Writes custom properties across several documents at once — the change a revision, part number or project field needs when it must match on the part, the assemblies using it and their drawings. scope picks the document set: \"references\" the files this one uses, \"referenced_by\" the files that use it, \"both\" (default), or \"listed\" to name documents[] yourself. The active document is always included. Returns per-document changes[] with previous and value read BACK from SOLIDWORKS, so stored=false means the write did not take. Documents that are read-only, missing, closed, or whose reference list SOLIDWORKS could not read are SKIPPED with a reason rather than silently dropped — read skipped[] before reporting success. An unreadable document makes success=false even when every write that was attempted succeeded, because part of the document set is unknown rather than empty. Closed documents need save=true. Refuses when the scope resolves to the active document alone, because that is a one-document write reported as propagation.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        properties = new { type = "object", description = "Property name to value, e.g. { \"Revision\": \"B\", \"Project\": \"Apollo\" }." },
                        property = new { type = "string", description = "Single property name, when writing just one. Use with value." },
                        value = new { type = "string", description = "Value for the single property named in property." },
                        scope = new { type = "string", @enum = DocumentPropagation.ScopeTokens, description = "Which documents to write. Defaults to both." },
                        documents = new { type = "array", items = new { type = "string" }, description = "Explicit document paths, used when scope is listed." },
                        configuration = new { type = "string", description = "Configuration-specific properties. Omit for the document-level Custom tab, which is what BOMs and title blocks read." },
                        searchFolder = new { type = "string", description = "Folder to search for documents that reference this one, so referenced_by reaches beyond the open documents." },
                        openClosed = new { type = "boolean", description = "Open, write and close documents that are not currently open. Default false: closed documents are skipped with a reason." },
                        save = new { type = "boolean", description = "Save each document after writing." }
                    }
                }),

            Tool(
                "run_local_batch",
                "Runs ONE existing read over every Part and Assembly in a folder, on this machine, without a round trip per file — the sweep behind \"review every part in this library\" or \"cost the whole project\". operation names the read: " + string.Join(", ", LocalBatch.Operations) + ". Each document is opened READ-ONLY, analysed, and closed again; one already open is analysed in place and left open. Returns results[] carrying each document's own tool payload verbatim, so a per-document error is visible rather than averaged away, plus elapsedMs per document. Bounded at 200 documents: beyond that truncated=true and the message says how many were NOT read — it never silently samples. Refuses an empty match rather than reporting a batch that opened no file. This is minutes of SOLIDWORKS time on a large folder, and a document that opens a modal dialog blocks the run: silent read-only opening suppresses most, but not a corrupt file.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        operation = new { type = "string", @enum = LocalBatch.Operations, description = "Which read to run over every document." },
                        folder = new { type = "string", description = "Folder holding the documents to sweep." },
                        recursive = new { type = "boolean", description = "Include subfolders. Default false." },
                        paths = new { type = "array", items = new { type = "string" }, description = "Explicit document paths, instead of or as well as folder." },
                        process = new { type = "string", description = "Passed through to estimate_cost, which requires it." },
                        requiredProperties = new { type = "string", description = "Passed through to model_qa_audit." },
                        pullDirection = new { type = "string", description = "Passed through to dfm_review." }
                    },
                    required = new[] { "operation" }
                }),

            Tool(
                "dfm_shop_fit",
                "Checks the active PART against the customer's OWN machines and cutting tools, rather than generic manufacturability. Pass shopCapability as a JSON object with machines[] ({name, axes, travelXMm, travelYMm, travelZMm}) and tools[] ({name, diameterMm, reachMm, maxLengthToDiameterRatio}). Four checks: the tightest internal corner against the smallest cutter, trapped faces against machine axis count, the part envelope against machine travel in EVERY orientation, and required reach against min(listed reach, ratio x diameter) — a cutter is only rigid to a multiple of its diameter, so a 40 mm pocket fails on a 3 mm tool long before reach runs out. Returns findings[] of {id, severity, requirement, measured}. Severity is Blocker, Major, Minor or Unverified; an Unverified finding is a check that could NOT run and is never a pass, so read the verdict rather than counting blockers. Depth is measured against the bounding box, and stockAssumption says exactly what that is worth — quote it whenever you quote a reach result. Refuses a capability naming no machines and no tools, because an empty list would clear every part.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        shopCapability = new { type = "string", description = "JSON object with machines[] and/or tools[]. Travel and diameters in millimetres." },
                        setupAxis = new { type = "string", description = "Setup axis the part is approached along, e.g. \"z\" or \"-y\". Depth and undercuts are measured along it. Defaults to +z." }
                    },
                    required = new[] { "shopCapability" }
                })
        ];
    }
}
