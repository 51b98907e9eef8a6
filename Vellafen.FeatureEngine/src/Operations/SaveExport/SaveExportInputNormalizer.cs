using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>
/// Parses a loosely keyed save_or_export request into a SaveExportSpec. Exactly one of the pair is
/// non-null: a spec on success, or a validation failure naming the offending field.
/// </summary>
public static class SaveExportInputNormalizer
{
    private const string DeviationUnitExample = "millimetres, e.g. meshDeviationMm=0.01";
    private const string AngleUnitExample = "degrees, e.g. meshAngleToleranceDeg=5";

    public static (SaveExportSpec? Spec, OperationResult? Error) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "save_or_export received empty input. Provide an absolute 'path' with a file extension " +
                "(e.g. path='C:\\\\Exports\\\\bracket.step')."));

        // The parsed document owns pooled buffers, so it is disposed by the using block once every
        // element has been read.
        if (!ToolInputDocument.TryParse(inputJson, "save_or_export", out var doc, out var parseError))
            return (null, parseError);

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (null, OperationResult.ValidationFailed("save_or_export input must be a JSON object."));

            string? rawPath = null;
            string? rawFormat = null;
            string? explicitStepAp = null;
            string? dxfSourceKeyword = null;
            var saveActiveFirst = false;
            var overwrite = false;
            var saveAsCopy = false;

            // Tessellation tolerances are optional and "not set" by default (null). Staying null means
            // the host keeps the document's resolution-dependent mesh settings untouched; supplying a
            // tolerance makes the export deterministic across documents. The values are stored in
            // millimetres / degrees exactly as the tool contract names them.
            double? meshDeviationMm = null;
            double? meshAngleToleranceDeg = null;

            // Only the first recognized alias wins for path, format, stepAp, dxfSource and the two
            // tolerances, because each branch is guarded by "still null". The boolean flags are
            // not guarded, so a later alias overwrites an earlier one.
            foreach (var property in OptionalJsonValue.SuppliedProperties(root))
            {
                var key = property.Name;
                if (rawPath is null && PathAliases.Contains(key))
                {
                    // A path or format value that is not a readable identifier is skipped, not
                    // rejected. The field then stays null, so a later alias for the same field can
                    // still supply it.
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out var pathText))
                        rawPath = pathText;
                }
                else if (rawFormat is null && FormatAliases.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out var formatText))
                        rawFormat = formatText;
                }
                else if (explicitStepAp is null && StepApAliases.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out var stepApText))
                        explicitStepAp = stepApText;
                }
                else if (dxfSourceKeyword is null && DxfSourceAliases.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out var dxfSourceText))
                        dxfSourceKeyword = dxfSourceText;
                }
                else if (SaveFirstAliases.Contains(key))
                {
                    if (TryReadBool(property.Value, out var b))
                        saveActiveFirst = b;
                }
                else if (OverwriteAliases.Contains(key))
                {
                    if (TryReadBool(property.Value, out var b))
                        overwrite = b;
                }
                else if (SaveAsCopyAliases.Contains(key))
                {
                    if (TryReadBool(property.Value, out var b))
                        saveAsCopy = b;
                }
                else if (meshDeviationMm is null && MeshDeviationAliases.Contains(key))
                {
                    // Only a *supplied* tolerance is validated. A non-numeric value is refused here
                    // rather than silently becoming "use the mesh default", which would hide the mistake.
                    if (TryReadTolerance(property.Value, key, DeviationUnitExample, out meshDeviationMm, out var perr))
                        continue;
                    // A supplied but non-numeric tolerance aborts the whole parse. A schema
                    // placeholder does not; it leaves the tolerance null and lets the loop move
                    // on.
                    return (null, perr);
                }
                else if (meshAngleToleranceDeg is null && MeshAngleToleranceAliases.Contains(key))
                {
                    // Unlike the deviation branch, a successful read falls through to the end of
                    // the loop body. The effect is the same continue.
                    if (!TryReadTolerance(property.Value, key, AngleUnitExample, out meshAngleToleranceDeg,
                                          out var aerr))
                        return (null, aerr);
                }
            }

            // Path and format are resolved together, so a missing extension can be completed from
            // the format keyword. A keyword that contradicts the extension is reported here.
            var (path, format, formatError) = ResolveTarget(rawPath, rawFormat);
            if (formatError is not null)
                return (null, OperationResult.ValidationFailed(formatError));

            // A STEP application protocol is only meaningful for Step. Prefer the explicit `stepAp` field;
            // fall back to an AP hint written inside `format` itself, so a model that folds the flavor
            // into the format string is still honored rather than silently exporting AP214.
            string? stepAp = format == SaveExportFormat.Step
                ? MapStepApFlavor(explicitStepAp) ?? MapStepApFlavor(rawFormat!)
                : null;

            // Mesh tolerances mean nothing to a native / Parasolid / plane write. The schema still carries
            // the fields, so a model may legitimately leave them set alongside STEP, DXF or a part save
            // (or vice versa); rather than rejecting that, they are simply not forwarded — they cannot
            // affect a non-mesh write.
            if (!IsMeshFormat(format.Value))
            {
                // Nulled before validation so that a bad tolerance left on a non-mesh request,
                // such as -1 with a .step path, cannot fail a save it would never affect.
                meshDeviationMm = null;
                meshAngleToleranceDeg = null;
            }

            // A deviation <= 0 or a non-finite value can never produce a usable mesh, so it is refused
            // rather than silently ignored (an ignored zero would look like success while doing nothing).
            // There is deliberately no upper cap.
            var toleranceError = ValidateTessellation(meshDeviationMm, meshAngleToleranceDeg);
            if (toleranceError is not null)
                return (null, OperationResult.ValidationFailed(toleranceError));

            // dxfSource only affects a flat-pattern DXF / DWG write (an existing sheet-metal part's developed
            // blank vs. the largest planar face of a solid). It is meaningless for every other format, so it
            // is simply not forwarded there — the requested save proceeds with the default rather than
            // being rejected over an irrelevant hint.
            var dxfSource = DxfSource.FlatPattern;
            if (IsFlatPatternFormat(format.Value) && dxfSourceKeyword is not null)
            {
                if (MapDxfSource(dxfSourceKeyword) is { } mapped)
                    dxfSource = mapped;
                else
                    return (null, OperationResult.ValidationFailed(
                        $"save_or_export: unrecognized dxfSource '{dxfSourceKeyword}'. Use " +
                        "\"largestPlanarFace\" to project the largest planar face of a " +
                        "part that is NOT sheet metal, or omit it to write a sheet-metal part's flat pattern."));
            }

            // format is non-null here because ResolveTarget returns a format whenever it returns
            // no error.
            return (new SaveExportSpec
            {
                Path = path,
                Format = format.Value,
                SaveActiveFirst = saveActiveFirst,
                Overwrite = overwrite,
                SaveAsCopy = saveAsCopy,
                MeshDeviationMm = meshDeviationMm,
                MeshAngleToleranceDeg = meshAngleToleranceDeg,
                RequestedStepAp = stepAp,
                DxfSource = dxfSource,
            }, null);
        }
    }

    /// <summary>
    /// Reads a numeric tolerance value, treating a schema-filling placeholder as "not supplied" so a model
    /// that copies the whole optional block still gets the default mesh. Non-numeric text is reported as a
    /// validation failure rather than being defaulted, so the mistake is visible.
    /// </summary>
    private static bool TryReadTolerance(JsonElement value, string key, string unitExample,
                                         out double? tolerance, out OperationResult? error)
    {
        tolerance = null;
        error = null;

        if (OptionalJsonValue.IsSchemaFillingPlaceholder(value))
            return true;   // absent — keep the host's resolution-dependent mesh defaults

        if (!JsonScalarReader.TryReadDouble(value, out var number))
        {
            error = OperationResult.ValidationFailed(
                $"save_or_export: '{key}' must be a number of {unitExample}.");
            return false;
        }

        // The range of the value is judged in ValidateTessellation.
        tolerance = number;
        return true;
    }

    /// <summary>
    /// Validation for a *supplied* tessellation tolerance. A deviation or an angle that is not a positive,
    /// finite number is refused explicitly. There is no upper bound.
    /// </summary>
    private static string? ValidateTessellation(double? deviationMm, double? angleToleranceDeg)
    {
        if (deviationMm is { } deviation && !IsPositiveFinite(deviation))
            return "save_or_export: 'meshDeviationMm' must be a positive number of millimetres " +
                   $"(got {deviation.ToString(CultureInfo.InvariantCulture)}).";

        if (angleToleranceDeg is { } angle && !IsPositiveFinite(angle))
            return "save_or_export: 'meshAngleToleranceDeg' must be a positive number of degrees " +
                   $"(got {angle.ToString(CultureInfo.InvariantCulture)}).";

        return null;
    }

    /// <summary>
    /// NaN fails the &gt; 0 comparison on its own, but the explicit checks also exclude +Infinity.
    /// </summary>
    private static bool IsPositiveFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0d;

    /// <summary>
    /// Resolves the requested path + optional format keyword into a single absolute path and an
    /// unambiguous format. The file extension is preferred as the source of truth; an explicit
    /// format keyword is cross-checked against it (and used to complete a missing extension).
    /// </summary>
    public static (string? Path, SaveExportFormat? Format, string? Error) ResolveTarget(
        string? rawPath, string? rawFormat)
    {
        // Surrounding quotes are stripped so that a path pasted as "C:\x.step" still resolves.
        var path = (rawPath ?? string.Empty).Trim().Trim('"');
        if (path.Length == 0)
            return (null, null, "save_or_export requires a target 'path' (absolute file path including a file name).");

        SaveExportFormat? formatFromKeyword = null;
        // A leading dot is removed so that ".stp" and "stp" map the same way.
        var keyword = string.IsNullOrWhiteSpace(rawFormat) ? null : rawFormat.Trim().Trim('.', '"').Trim();
        if (keyword is not null)
        {
            formatFromKeyword = MapFormatKeyword(keyword);
            if (formatFromKeyword is null)
                return (null, null,
                    $"save_or_export: unrecognized format '{rawFormat}'. Supported formats: step, iges, " +
                    "parasolid (x_t/x_b), stl, 3mf, dxf, dwg, pdf, sldprt (part), sldasm (assembly). " +
                    "You can also just give the extension in the path.");
        }

        SaveExportFormat finalFormat;
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension.Length > 0)
        {
            var fromExtension = MapExtensionToFormat(extension);
            if (fromExtension is null)
                return (null, null,
                    $"save_or_export: unsupported file extension '{extension}'. Supported extensions: " +
                    ".sldprt, .sldasm, .step, .stp, .igs, .iges, .x_t, .x_b, .stl, .3mf, .dxf, .dwg, .pdf.");

            // Matching is by family, not by exact format. For example, format="parasolid" (text)
            // with a .x_b path is accepted, and the extension decides binary.
            if (formatFromKeyword is SaveExportFormat keywordFormat && !SameFamily(fromExtension.Value, keywordFormat))
                return (null, null,
                    $"save_or_export: the path extension '{extension}' ({DescribeFormat(fromExtension.Value)}) does not match " +
                    $"format='{rawFormat}' ({DescribeFormat(keywordFormat)}). Use one or the other consistently.");

            finalFormat = fromExtension.Value;
        }
        else
        {
            // No extension on the path: derive it from the format keyword and append the canonical one.
            if (formatFromKeyword is not SaveExportFormat keywordFormat)
                return (null, null,
                    "save_or_export: cannot determine the target format. Add a file extension to the path " +
                    "(e.g. .step, .igs, .x_t, .stl, .sldprt) or pass a 'format'.");

            finalFormat = keywordFormat;
            // Appended without checking whether the name contains a dot. Path.GetExtension
            // returned empty, so any trailing dot yields e.g. "name..step".
            path = path + CanonicalExtension(finalFormat);
        }

        if (!Path.IsPathFullyQualified(path))
            return (null, null,
                $"save_or_export: '{path}' is not an absolute path. Provide a full path such as " +
                "'C:\\\\Exports\\\\bracket.step'.");

        var fileName = Path.GetFileName(path);
        // Rejects names such as "C:\out\.step", where the extension is the entire file name.
        if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(path)))
            return (null, null, $"save_or_export: '{path}' has no file name before the extension.");

        // Only the file-name part is checked. Invalid path characters in directories are left to
        // the save call.
        if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return (null, null,
                $"save_or_export: the file name '{fileName}' contains characters that are not allowed " +
                "(\\ / : * ? \" < > |). Choose a valid file name.");

        return (path, finalFormat, null);
    }

    // ----- hint mapping ---------------------------------------------------------------------------

    /// <summary>Maps a file extension (e.g. <c>".step"</c>) to a save format, or null if unknown.</summary>
    public static SaveExportFormat? MapExtensionToFormat(string extWithDot) => (extWithDot ?? string.Empty).ToLowerInvariant() switch
    {
        ".sldprt" => SaveExportFormat.NativePart,
        ".sldasm" => SaveExportFormat.NativeAssembly,
        ".step" or ".stp" => SaveExportFormat.Step,
        ".iges" or ".igs" => SaveExportFormat.Iges,
        ".x_t" => SaveExportFormat.ParasolidText,
        ".x_b" => SaveExportFormat.ParasolidBinary,
        ".stl" => SaveExportFormat.Stl,
        ".3mf" => SaveExportFormat.ThreeMf,
        ".dxf" => SaveExportFormat.Dxf,
        ".dwg" => SaveExportFormat.Dwg,
        ".pdf" => SaveExportFormat.Pdf,
        _ => null,
    };

    /// <summary>Normalizes a free-text source keyword into a <see cref="DxfSource"/>, or null if not recognized.</summary>
    public static DxfSource? MapDxfSource(string? keyword)
    {
        var normalized = (keyword ?? string.Empty)
            .Trim().Trim('"', '\'')
            .Replace(" ", "").Replace("_", "").Replace("-", "")
            .ToLowerInvariant();

        return normalized switch
        {
            "largestplanarface" or "planarface" or "projection" or "largestface" or "face" or "faceprojection"
                => DxfSource.LargestPlanarFace,
            "sheetmetal" or "flatpattern" or "developedblank" or "unfold" or "blank"
                => DxfSource.FlatPattern,
            _ => null,
        };
    }

    /// <summary>
    /// Normalizes a STEP application-protocol flavor into its AP keyword, or returns null if the value
    /// is not a recognized flavor. Accepts "AP203" / "203", "AP214" / "214", "AP242" / "242"
    /// (case- and dot-insensitive).
    /// </summary>
    public static string? MapStepApFlavor(string? keyword)
    {
        var normalized = (keyword ?? string.Empty)
            .Trim().Trim('.', '"', '\'')
            .Replace(" ", "").Replace("_", "")
            .ToLowerInvariant();

        return normalized switch
        {
            "ap203" or "203" => "AP203",
            "ap214" or "214" => "AP214",
            "ap242" or "242" => "AP242",
            _ => null,
        };
    }

    /// <summary>Maps a loose keyword ("step", "parasolid", "iges", "stl", ...) to a format.</summary>
    public static SaveExportFormat? MapFormatKeyword(string keyword) => (keyword ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "sldprt" or "swpart" or "part" or "solidworks part" or "native part" => SaveExportFormat.NativePart,
        "sldasm" or "native assembly" or "assembly" or "asm" or "solidworks assembly" => SaveExportFormat.NativeAssembly,
        "step" or "stp" or "ap203" or "ap214" or "ap242" => SaveExportFormat.Step,
        "iges" or "igs" => SaveExportFormat.Iges,
        "x_t" or "xt" or "parasolid" or "parasolid text" or "parasolid_text" or "parasolidtext" => SaveExportFormat.ParasolidText,
        "parasolidbinary" or "x_b" or "xb" or "parasolid binary" or "parasolid_binary" => SaveExportFormat.ParasolidBinary,
        "mesh" or "stl" or "stereolithography" => SaveExportFormat.Stl,
        "3mf" or "threemf" or "3d manufacturing format" => SaveExportFormat.ThreeMf,
        "flatpattern" or "dxf" or "laser" or "flat pattern" => SaveExportFormat.Dxf,
        "dwg" or "autocad" => SaveExportFormat.Dwg,
        "pdf" => SaveExportFormat.Pdf,
        _ => null,
    };

    /// <summary>Canonical file extension for each format (used when the path has none).</summary>
    public static string CanonicalExtension(SaveExportFormat format) => format switch
    {
        SaveExportFormat.NativePart => ".sldprt",
        SaveExportFormat.NativeAssembly => ".sldasm",
        SaveExportFormat.Step => ".step",
        SaveExportFormat.Iges => ".igs",
        SaveExportFormat.ParasolidText => ".x_t",
        SaveExportFormat.ParasolidBinary => ".x_b",
        SaveExportFormat.Stl => ".stl",
        SaveExportFormat.ThreeMf => ".3mf",
        SaveExportFormat.Dxf => ".dxf",
        SaveExportFormat.Dwg => ".dwg",
        SaveExportFormat.Pdf => ".pdf",
        _ => string.Empty,
    };

    /// <summary>True for the 3D-model export formats that need a solid body (STEP, IGES, Parasolid, STL, 3MF).</summary>
    public static bool RequiresSolidBody(SaveExportFormat format)
        => format is SaveExportFormat.Step or SaveExportFormat.Iges
            or SaveExportFormat.ParasolidText or SaveExportFormat.ParasolidBinary
            or SaveExportFormat.Stl or SaveExportFormat.ThreeMf;

    /// <summary>
    /// DXF and DWG write part or flat geometry, so an assembly document is refused for these
    /// formats.
    /// </summary>
    public static bool RejectsAssembly(SaveExportFormat format)
        => format is SaveExportFormat.Dxf or SaveExportFormat.Dwg;

    /// <summary>True when the format represents a flat-pattern / plane geometry (DXF / DWG).</summary>
    public static bool IsFlatPatternFormat(SaveExportFormat format)
        => format is SaveExportFormat.Dxf or SaveExportFormat.Dwg;

    /// <summary>True for the tessellated model formats (STL / 3MF), which accept the optional mesh quality.</summary>
    public static bool IsMeshFormat(SaveExportFormat format)
        => format is SaveExportFormat.Stl or SaveExportFormat.ThreeMf;

    /// <summary>True for the native SolidWorks container formats (.sldprt / .sldasm).</summary>
    public static bool IsNativeFormat(SaveExportFormat format)
        => format is SaveExportFormat.NativePart or SaveExportFormat.NativeAssembly;

    /// <summary>
    /// Human-readable labels used in mismatch messages. Unknown enum values fall back to the enum
    /// name.
    /// </summary>
    public static string DescribeFormat(SaveExportFormat format) => format switch
    {
        SaveExportFormat.NativePart => "SolidWorks part (.sldprt)",
        SaveExportFormat.NativeAssembly => "SolidWorks assembly (.sldasm)",
        SaveExportFormat.Step => "STEP",
        SaveExportFormat.Iges => "IGES",
        SaveExportFormat.ParasolidText => "Parasolid text (.x_t)",
        SaveExportFormat.ParasolidBinary => "Parasolid binary (.x_b)",
        SaveExportFormat.Stl => "STL mesh",
        SaveExportFormat.ThreeMf => "3MF mesh",
        SaveExportFormat.Dxf => "DXF",
        SaveExportFormat.Dwg => "DWG",
        SaveExportFormat.Pdf => "PDF",
        _ => format.ToString(),
    };

    /// <summary>
    /// Renders a <c>swFileSaveError_e</c> bitmask as a readable explanation. A nonzero mask means the
    /// save did not happen, so this is the detail a caller needs to fix the request.
    /// </summary>
    public static string DescribeSaveErrors(int code)
    {
        // A zero code means the host reported failure without setting any flag, so no bit text
        // applies.
        if (code == 0)
            return "no SolidWorks error code, but the file was not written";

        var parts = new List<string>();
        void Add(int flag, string text)
        {
            if ((code & flag) != 0) parts.Add(text);
        }

        // Each set bit adds one phrase. For example, code 130 (2+128) gives "file is read-only, a
        // file already exists there and overwrite was not allowed".
        Add(1, "generic save error");
        Add(2, "file is read-only");
        Add(4, "file name is empty");
        Add(8, "file name contains an @ sign");
        Add(16, "file is locked by another process");
        Add(32, "this format is not available for this document type");
        Add(64, "saved with rebuild errors");
        Add(128, "a file already exists there and overwrite was not allowed");
        Add(256, "SolidWorks rejected this file extension for this document");
        Add(512, "the format needs a selection and nothing was selected");
        Add(1024, "unsupported eDrawings version");
        Add(2048, "the path exceeds the maximum length Windows allows");
        Add(4096, "this save is not supported for this document");
        Add(8192, "the document's references must be saved first");

        // Covers codes whose bits are all outside the listed flags, such as negative or higher
        // values. These are reported numerically only.
        return parts.Count == 0
            ? $"error code {code}"
            : $"error code {code}: {string.Join(", ", parts)}";
    }

    private static bool SameFamily(SaveExportFormat a, SaveExportFormat b)
        => Family(a) == Family(b);

    /// <summary>
    /// Text and binary Parasolid share a family, so only extension and keyword pairs within the
    /// same family agree.
    /// </summary>
    private static string Family(SaveExportFormat f) => f switch
    {
        SaveExportFormat.NativePart => "part",
        SaveExportFormat.NativeAssembly => "assembly",
        SaveExportFormat.Step => "step",
        SaveExportFormat.Iges => "iges",
        SaveExportFormat.ParasolidText or SaveExportFormat.ParasolidBinary => "parasolid",
        SaveExportFormat.Stl => "stl",
        SaveExportFormat.ThreeMf => "3mf",
        SaveExportFormat.Dxf => "dxf",
        SaveExportFormat.Dwg => "dwg",
        SaveExportFormat.Pdf => "pdf",
        _ => "?",
    };

    // ----- tiny readers ---------------------------------------------------------------------------

    private static bool TryReadBool(JsonElement el, out bool value)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.True: value = true; return true;
            case JsonValueKind.False: value = false; return true;
            // Numbers must fit in Int32 and be integral, so 1.0 or 2.5 are not read as a bool, and
            // the default is kept.
            case JsonValueKind.Number when el.TryGetInt32(out var i):
                value = i != 0; return true;
            case JsonValueKind.String:
                {
                    var s = el.GetString();
                    if (bool.TryParse(s, out var b)) { value = b; return true; }
                    // A string like "1" or "0" counts as a bool. Any other text leaves the flag
                    // unchanged.
                    if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) { value = i != 0; return true; }
                    break;
                }
        }
        value = false;
        return false;
    }

    // Aliases: the key AND common synonyms across casing / separator variations.
    private static readonly HashSet<string> PathAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "path", "filepath", "file_path", "file", "filename", "file_name",
        "targetpath", "target_path", "target", "outputpath", "output_path", "output",
        "destination", "dest", "saveas", "save_as", "savepath", "save_path", "exportpath", "export_path",
    };

    private static readonly HashSet<string> FormatAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "format", "fileformat", "file_format", "type", "filetype", "file_type",
        "exportformat", "export_format", "as", "kind",
    };

    private static readonly HashSet<string> SaveFirstAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "saveactivefirst", "save_active_first", "savefirst", "save_first", "saveactive", "save_active",
        "savebeforeexport", "save_before_export", "persistnative", "persist_native", "savenativefirst", "save_native_first",
    };

    private static readonly HashSet<string> OverwriteAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "overwrite", "allowoverwrite", "allow_overwrite", "overwriteexisting", "overwrite_existing",
        "replace", "replaceexisting", "replace_existing", "force",
    };

    private static readonly HashSet<string> SaveAsCopyAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "saveascopy", "save_as_copy", "savecopy", "save_copy", "ascopy", "as_copy", "copy",
        "keepactive", "keep_active", "keepcurrent", "keep_current", "leaveactive", "leave_active",
    };

    private static readonly HashSet<string> MeshDeviationAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "meshdeviationmm", "mesh_deviation_mm", "meshdeviation", "mesh_deviation",
        "deviation", "deviationmm", "deviation_mm", "stldeviation", "stl_deviation",
        "chordtolerance", "chord_tolerance", "chordaldeviation", "chordal_deviation",
        "lineardeviation", "linear_deviation", "deviationtolerance", "deviation_tolerance",
    };

    private static readonly HashSet<string> MeshAngleToleranceAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "meshangletolerancedeg", "mesh_angle_tolerance_deg", "meshangletolerance", "mesh_angle_tolerance",
        "angletolerance", "angle_tolerance", "angulartolerance", "angular_tolerance",
        "stlangletolerance", "stl_angle_tolerance", "angledeviation", "angle_deviation",
    };

    private static readonly HashSet<string> StepApAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "stepap", "step_ap", "ap", "apflavor", "ap_flavor", "apflavour", "ap_flavour",
        "schema", "stepschema", "step_schema", "protocol",
    };

    private static readonly HashSet<string> DxfSourceAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "dxfsource", "dxf_source", "dwgsource", "dwg_source", "flatsource", "flat_source",
        "profilesource", "profile_source", "geometrysource", "geometry_source",
    };
}
