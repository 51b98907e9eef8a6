using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vellafen.Shared;

/// <summary>
/// THE inspection of every file type a project folder takes: for each extension, the artifact type it is stored as
/// and what it contributes to the library.
/// </summary>
public static class DrawingReferenceKinds
{
    /// <summary>The file SolidWorks writes a drawing to.</summary>
    public const string NativeDrawingExtension = ".slddrw";

    /// <summary>A PDF reference — the printable view of a drawing.</summary>
    public const string PdfExtension = ".pdf";

    /// <summary>The stored record a reference's metadata is written to.</summary>
    public const string ReferenceRecordExtension = ".json";

    /// <summary>
    /// The type a saved reference carried before every format was stored as <c>reference_drawing</c>; still read as a reference.
    /// </summary>
    public const string LegacyReferenceDocumentType = "reference_document";

    /// <summary>
    /// THE format list — every format the project-file gateway takes, in filtered-dialog order. <c>.dwg</c>/<c>.dxf</c>
    /// are stored but not read.
    /// </summary>
    private static readonly DrawingReferenceKind[] Known =
    {
        new(NativeDrawingExtension, "reference_drawing",  DrawingReferenceLearning.NativeDrawing),
        new(PdfExtension,           "reference_drawing",  DrawingReferenceLearning.PdfDocument),
        new(".dwg",                 "reference_drawing",  DrawingReferenceLearning.Unreadable),
        new(".dxf",                 "reference_drawing",  DrawingReferenceLearning.Unreadable),
        new(".sldprt",              "source_model",       DrawingReferenceLearning.NotAReference),
        new(".sldasm",              "source_model",       DrawingReferenceLearning.NotAReference),
        new(".step",                "source_model",       DrawingReferenceLearning.NotAReference),
        new(".stp",                 "source_model",       DrawingReferenceLearning.NotAReference),
        new(".drwdot",              "drawing_template",   DrawingReferenceLearning.NotAReference),
        new(".slddrt",              "sheet_format",       DrawingReferenceLearning.NotAReference),
        // A captured sheet keeps its own type.
        new(".png",                 "sheet_capture",      DrawingReferenceLearning.NotAReference),
        new(".jpg",                 "sheet_capture",      DrawingReferenceLearning.NotAReference),
        new(".jpeg",                "sheet_capture",      DrawingReferenceLearning.NotAReference),
        new(ReferenceRecordExtension, "reference_record", DrawingReferenceLearning.NotAReference),
    };

    /// <summary>What every unrecognised extension is: stored as <c>other</c>, not a reference.</summary>
    private static readonly DrawingReferenceKind Unknown = new("", "other", DrawingReferenceLearning.NotAReference);

    /// <summary>The single inspection, case-insensitive.</summary>
    private static readonly Dictionary<string, DrawingReferenceKind> ByExtension =
        Known.ToDictionary(kind => kind.Extension, kind => kind, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every format the project-file gateway takes, in filtered-dialog order.
    /// </summary>
    public static IReadOnlyList<string> AllowedExtensions { get; } = Known.Select(kind => kind.Extension).ToArray();

    /// <summary>The kind an extension is known as, or the unknown kind (<c>other</c>) when it is none.</summary>
    public static DrawingReferenceKind For(string? fileNameOrPath)
    {
        // Path.GetExtension keeps the leading dot, as the keys in Known do. A name without an
        // extension gives "", which no entry holds.
        string extension = ExtensionOf(fileNameOrPath);
        // Any miss falls to Unknown, which is stored as "other" and is not a reference.
        return ByExtension.TryGetValue(extension, out DrawingReferenceKind? kind) ? kind : Unknown;
    }

    /// <summary>True when the project-file gateway will take a file of this format at all.</summary>
    public static bool IsAllowed(string? fileNameOrPath) => ByExtension.ContainsKey(ExtensionOf(fileNameOrPath));

    /// <summary>The <c>artifact_type</c> this format is stored as, or <c>other</c> for an unknown one.</summary>
    public static string ArtifactTypeOf(string? fileNameOrPath) => For(fileNameOrPath).ArtifactType;

    /// <summary>True when the format teaches the library.</summary>
    public static bool IsLearnable(string? fileNameOrPath) => For(fileNameOrPath).IsLearnable;

    /// <summary>
    /// True when this file is a SolidWorks part or assembly — a model that pairs with a drawing.
    /// </summary>
    public static bool PairsWithADrawing(string? fileNameOrPath) => For(fileNameOrPath).PairsWithADrawing;

    /// <summary>True when the file is a native .slddrw drawing.</summary>
    public static bool IsNativeDrawing(string? fileNameOrPath) =>
        For(fileNameOrPath).Learning == DrawingReferenceLearning.NativeDrawing;

    /// <summary>True when the extension is any format a project stores as a reference drawing.</summary>
    public static bool IsReference(string? fileNameOrPath) => For(fileNameOrPath).IsReference;

    /// <summary>True when a stored artifact type is a reference drawing — the current type or the legacy one.</summary>
    public static bool IsStoredReferenceType(string? artifactType) =>
        artifactType is "reference_drawing"
            or LegacyReferenceDocumentType;

    /// <summary>The extensions stored under one artifact type, in format-list order.</summary>
    public static IReadOnlyList<string> ExtensionsOfType(string artifactType) =>
        Known.Where(kind => kind.ArtifactType == artifactType).Select(kind => kind.Extension).ToArray();

    /// <summary>
    /// A filter string for a standard file open dialog: the given extensions under one label, then an
    /// <c>All files (*.*)</c> entry.
    /// </summary>
    public static string OpenFileDialogFilter(string label, IReadOnlyList<string> extensions)
    {
        // Extensions are upper-cased. For example, label "Files" with ".sldprt" and ".pdf" gives
        // "Files (*.SLDPRT;*.PDF)|*.SLDPRT;*.PDF|All files (*.*)|*.*".
        string patterns = string.Join(";", extensions.Select(@extension => "*" + @extension.ToUpperInvariant()));
        return $"{label} ({patterns})|{patterns}|All files (*.*)|*.*";
    }

    /// <summary>Every allowed project-reference format as one filtered-dialog string.</summary>
    public static string OpenFileDialogFilter(string label) => OpenFileDialogFilter(label, AllowedExtensions);

    /// <summary>
    /// This never throws: blank or unparseable input gives "", which maps to the unknown kind.
    /// </summary>
    private static string ExtensionOf(string? fileNameOrPath)
    {
        if (string.IsNullOrWhiteSpace(fileNameOrPath)) return "";
        try
        {
            // A name ending in a dot, or having none, yields "".
            return Path.GetExtension(fileNameOrPath) ?? "";
        }
        catch (ArgumentException)
        {
            // Invalid path characters.
            return "";
        }
    }
}

/// <summary>What a format contributes to a library.</summary>
public enum DrawingReferenceLearning
{
    /// <summary>A .slddrw native drawing.</summary>
    NativeDrawing,

    /// <summary>A captured drawing.</summary>
    CapturedDrawing,

    /// <summary>A PDF reference.</summary>
    PdfDocument,

    /// <summary>A .dwg or .dxf that is stored but not read.</summary>
    Unreadable,

    /// <summary>Not a drawing at all: a model, a template, a sheet format, a capture or a stored record.</summary>
    NotAReference,

    /// <summary>A reference pair that no drawing file has been seen for yet.</summary>
    Uninterpreted,

    // What a reference pair is learned as, named after the file kind that gives it.
    /// <summary>Learned from a native drawing.</summary>
    LearnedDrawing = NativeDrawing,
    /// <summary>Only a PDF of the drawing is held, so it is learned as a document.</summary>
    PdfDocumentOnly = PdfDocument,
    /// <summary>The native drawing whose document preferences are the ones in force.</summary>
    ActivePreference = NativeDrawing,
    /// <summary>Nothing to learn from.</summary>
    None = Uninterpreted,
}

/// <summary>
/// What one project-file format is under THE inspection (<see cref="DrawingReferenceKinds"/>): its extension, the
/// artifact type it is stored as, and what it contributes to the library.
/// </summary>
/// <param name="Extension">The format's extension, leading dot included — <c>.slddrw</c>.</param>
/// <param name="ArtifactType">The <c>artifact_type</c> the file is stored as — <c>other</c> for an unknown extension.</param>
/// <param name="Learning">What the file contributes to the library.</param>
public sealed record DrawingReferenceKind(string Extension, string ArtifactType, DrawingReferenceLearning Learning)
{
    /// <summary>True when the file is stored as a reference drawing.</summary>
    public bool IsReference => ArtifactType == "reference_drawing";

    /// <summary>True when the format teaches the library — a native or captured drawing.</summary>
    public bool IsLearnable => Learning is DrawingReferenceLearning.NativeDrawing or DrawingReferenceLearning.CapturedDrawing;

    /// <summary>True when the file is a SolidWorks part or assembly.</summary>
    public bool PairsWithADrawing => Extension is ".sldprt" or ".sldasm";
}
