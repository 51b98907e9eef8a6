/*
 * Describes the save_or_export tool to the assistant as plain data built once in a static
 * initializer; nothing here performs a save. It holds the result key names and a single contract
 * object covering when to use the tool, which document types each format accepts, what a
 * successful write guarantees, the error categories with their resolutions, and the JSON input
 * schema. In that schema, path is the only required property: its extension picks the format, and
 * format is a fallback or cross-check. The option flags only apply to certain formats (for
 * example, STL/3MF for the mesh tolerances and DXF/DWG from a Part for dxfSource), and the schema
 * descriptions spell out those limits.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>
/// Key names and the save_or_export tool description given to the assistant. The text here must
/// agree with the input normalizer and the executor's behaviour.
/// </summary>
public static class SaveExportContracts
{
    /// <summary>
    /// Result field names. These must match the names in OutputShape below.
    /// </summary>
    public const string SavedPathKey = "savedPath";
    /// <summary>
    /// Each key constant supplies the literal field name that appears in the result. Renaming the
    /// C# constant is harmless, but changing its string text changes what the assistant reads back.
    /// </summary>
    public const string SavedFromKey = "savedFrom";
    /// <summary>
    /// OutputShape lists exported as a bool, so this key carries a true/false value rather than a
    /// path. The guarantees separate a neutral export from a native save, and this field reports
    /// which of the two happened.
    /// </summary>
    public const string ExportedKey  = "exported";

    /// <summary>
    /// The preconditions, guarantees and error texts are instructions the assistant relays to the
    /// user. A behaviour change without a matching text change leaves the assistant promising the
    /// old behaviour.
    /// </summary>
    public static readonly NativeToolContract SaveOrExport = new()
    {
        UseWhen = "Persist the active Part, Assembly, or Drawing to disk: either " +
                  "SAVE it natively (.sldprt/.sldasm) or EXPORT it — 3D exchange " +
                  "(STEP, IGES, Parasolid, STL, 3MF) or 2D deliverable (DXF, DWG, PDF).",

        // No fixed doc type: saving runs on whatever is open, and the format
        // decides which document types it accepts.
        DocType = null,

        RequiresSelection = false,
        PrimaryEntityField = "path",
        EntityResolutionHint = "No selection required — the whole active document is written.",

        StaticPreconditions = new List<string> {
            "A Part, Assembly, or Drawing must be open, and its type must suit " +
            "the format: 3D formats (STEP/IGES/Parasolid/STL/3MF) require a Part " +
            "or Assembly; DXF/DWG require a Drawing or a Part, never an Assembly; " +
            "PDF accepts any of the three; native .sldprt requires a Part and " +
            "native .sldasm an Assembly.",
            "DXF/DWG from a PART is the FLAT PATTERN and needs a real sheet-metal " +
            "feature; a part with none is REFUSED — VELLAFEN cannot add a base " +
            "flange, and a planar-face projection is not a developed blank.",
            "A DRAWING exports only to PDF, DXF or DWG; " +
            "STEP/IGES/Parasolid/STL/3MF are refused.",
            "An ASSEMBLY does not export to DXF/DWG. Use STEP/3MF, or open its " +
            "drawing or the sheet-metal part.",
        },

        Guarantees = new List<string> {
            "Writes the target file via IModelDocExtension.SaveAs, or " +
            "IPartDoc.ExportToDWG2 for an explicitly requested planar-face outline.",
            "Verifies BOTH the write's return flag and that the file exists on disk " +
            "before reporting success.",
            "A neutral export leaves the active document unchanged; a native 'Save As' " +
            "that repoints the open document surfaces that as a warning.",
            "A native save writes only the named document, never what it references; " +
            "at turn end VELLAFEN saves what the turn changed unless it was already unsaved.",
            "NEVER substitutes silently: a requested STEP AP flavour that cannot be " +
            "applied, an unrequested mesh tessellation, and the DXF/DWG source caveat " +
            "are all reported in warnings.",
        },

        AfterFailure =
            "Relay userFacingMessage and follow its resolution EXACTLY, then " +
            "retry once. Never reach the same folder by another spelling.",

        OutputShape = "{ success: bool, userFacingMessage: string, savedPath: string, format: string, " +
                      "exported: bool, warnings: string[], durationMs: int }",

        ErrorTypes = new List<ErrorTypeSpec>
        {
            new("PRECONDITION_FAILED",
                "The write sandbox refused the path, or no compatible document is open, or a " +
                "DXF/DWG flat pattern was asked of a Part with no sheet-metal feature.",
                "The resolution names the folder to use or the flag to pass: re-run with a path " +
                "the signed-in user owns, or add overwrite=true, or activate the correct " +
                "document. Relay a flat-pattern refusal rather than forcing dxfSource."),
            new("VALIDATION_FAILED",
                "path missing/relative, unsupported extension, or an extension that contradicts " +
                "the format hint.",
                "Correct the path or the format hint."),
            new("ERROR",
                "SaveAs returned an error bitmask or the file was not created (locked file, " +
                "unwritable folder, format problem).",
                "Not fixable by re-parameterising — report it."),
        },

        Composition =
            "Plain save, no new file: read the document's own path with get_doc_meta, then pass that path.",

        InputSchema = new
        {
            type = "object",
            properties = new
            {
                path = new
                {
                    type = "string",
                    description =
                        "Absolute target path including the file name and extension. The extension selects " +
                        "the format: .sldprt/.sldasm (native save), .step/.stp (STEP), .igs/.iges (IGES), " +
                        ".x_t/.x_b (Parasolid), .stl (STL), .3mf (3MF), .dxf (DXF), .dwg (DWG), .pdf (PDF). " +
                        "Must be fully qualified with no '..' segments, in a folder the signed-in user owns — " +
                        "never Windows, Program Files, ProgramData, another account's profile (never invent a " +
                        "user name, never C:\\\\Users\\\\Public), nor a bare drive root. Their Documents, Desktop, " +
                        "a project folder on any drive, or next to the model all work. " +
                        "[CONTEXT].situation.writablePaths names the ones this machine will accept — take the " +
                        "folder from there rather than guessing at a user name.",
                },
                format = new
                {
                    type = "string",
                    @enum = new[] { "step", "iges", "parasolid", "x_t", "x_b", "stl", "3mf", "dxf", "dwg", "pdf", "sldprt", "sldasm" },
                    description =
                        "Optional. Explicit format when the path has no extension (the canonical extension is " +
                        "then appended), or a cross-check for the path extension. sldprt saves a part, sldasm " +
                        "an assembly.",
                },
                stepProtocol = new
                {
                    type = "string",
                    description =
                        "Optional, STEP only. Records the application protocol the user asked for (AP203, " +
                        "AP214, or AP242). It CANNOT be applied — SolidWorks' SaveAs takes no schema argument " +
                        "here — so passing it only produces a warning stating the host default was used " +
                        "instead. Never tell the user the file is a specific AP.",
                },
                overwrite = new
                {
                    type = "boolean",
                    description =
                        "Optional (default false). Required to replace a file that already exists at 'path'; " +
                        "without it the call is refused and nothing on disk is touched. Only pass true when " +
                        "the user asked to replace/overwrite that file. Not needed when the path IS the active " +
                        "document's own file — saving a document over itself is a plain save.",
                },
                saveAsCopy = new
                {
                    type = "boolean",
                    description =
                        "Optional (default false). Native .sldprt/.sldasm only. True writes a COPY and LEAVES " +
                        "the active document pointed at its original file. False performs a real 'Save As': " +
                        "the open document is REPOINTED to the new file and every later edit goes there.",
                },
                meshDeviationMm = new
                {
                    type = "number",
                    description =
                        "Optional, STL/3MF only. Maximum chordal deviation in MILLIMETRES (e.g. 0.01). Sets " +
                        "the export resolution to Custom for this call and restores the user's Tools > Options " +
                        "settings afterwards. Omit it and the file uses the host defaults — in that case never " +
                        "quote a deviation to the user.",
                },
                meshAngleToleranceDeg = new
                {
                    type = "number",
                    description =
                        "Optional, STL/3MF only. Maximum facet angle tolerance in DEGREES (e.g. 5). Applied " +
                        "and restored together with meshDeviationMm.",
                },
                saveNativeFirst = new
                {
                    type = "boolean",
                    description =
                        "Optional (default false). When exporting, also save the native document in place " +
                        "first, only when the user asked for that save. Ignored for native saves, for " +
                        "never-saved documents and for a drawing.",
                },
                dxfSource = new
                {
                    type = "string",
                    description =
                        "Optional, DXF/DWG from a PART. Omit for the sheet-metal flat pattern. Pass " +
                        "\"largestPlanarFace\" ONLY for a flat PLATE, to write the outline of its largest " +
                        "planar face — that is not a flat pattern, and on a folded part it is one wall, so a " +
                        "folded part without sheet metal has no honest DXF: say it must be modelled as sheet " +
                        "metal first.",
                },
            },
            required = new[] { "path" },
        },
    };
}
