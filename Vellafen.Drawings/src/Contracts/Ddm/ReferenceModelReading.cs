using System.Text.Json.Nodes;
using Vellafen.Drawings.Replica;

namespace Vellafen.Drawings.Contracts.Ddm;

/// <summary> The host's reading of the model behind a reference drawing's sheets: its measure, its file
/// properties, its per-configuration properties and its filtered summary, embedded inside a reference
/// record. </summary>
public sealed class ReferenceModelReading
{
    /// <summary>
    /// Defaults to empty rather than null, so a reading with no file name still serializes as a
    /// string.
    /// </summary>
    public string File { get; set; } = "";
    public ModelMeasure? Measure { get; set; }
    /// <summary>
    /// Null means no file properties were read, which differs from an empty dictionary.
    /// </summary>
    public SortedDictionary<string, DdmCustomProperty>? FileProperties { get; set; }

    /// <summary>Configuration name → that configuration's properties. Every configuration is captured,
    /// not only the active one.</summary>
    public SortedDictionary<string, SortedDictionary<string, DdmCustomProperty>> ConfigurationProperties { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>The filtered model summary, verbatim (<c>null</c> = none was given).</summary>
    public JsonObject? Summary { get; set; }
}

/// <summary>Pair identity: derived from the capture's CAD-file checksum alone. No mapping ever comes from
/// names or positions, so the same file always gets the same id.</summary>
public static class ReferencePairId
{
    /// <summary>The id prefix every pair id starts with.</summary>
    public const string Prefix = "pair_";
    /// <summary>An id holds at most this many leading checksum characters.</summary>
    private const int FingerprintChars = 16;

    /// <summary>The pair id of a drawing capture, from its file checksum. <c>null</c> when the checksum is
    /// blank.</summary>
    public static string? ForDrawing(string drawingFingerprint) => Of(drawingFingerprint);

    /// <summary>The pair id of a model capture, from the model file's own checksum — independent of every
    /// drawing that references it. <c>null</c> when the checksum is blank.</summary>
    public static string? ForModel(string modelFingerprint) => Of(modelFingerprint);

    /// <summary>
    /// Blank, whitespace-only and null checksums all give null, so a capture with no checksum never
    /// gets a pair id. For example, "  ABCDEF0123456789FFFF " becomes "pair_abcdef0123456789" (16
    /// characters kept).
    /// </summary>
    private static string? Of(string fingerprint)
    {
        // Trimmed and lowercased, so the same checksum always gives the same id.
        string hex = (fingerprint ?? "").Trim().ToLowerInvariant();
        if (hex.Length == 0) return null;
        // A checksum of 16 characters or fewer is kept whole, so two short checksums get distinct
        // ids only if they differ as lowercase strings.
        return Prefix + (hex.Length <= FingerprintChars ? hex : hex[..FingerprintChars]);
    }

    /// <summary>Whether a string has the shape of an id: the prefix followed by at least one character.</summary>
    public static bool IsPairId(string? value) =>
        value is not null && value.StartsWith(Prefix, StringComparison.Ordinal)
                          && value.Length > Prefix.Length;
}

/// <summary>One captured reference drawing on disk. <see cref="PairId"/> is the correlation authority.
///
/// Two record shapes share this reader: REFUSED records — <see cref="Refusal"/> is set — and SUCCESS records,
/// which carry the document model, its exact bytes' checksum, and the model reading.</summary>
public sealed class ReferenceRecord
{
    /// <summary>
    /// Raise this when the record shape changes; a new record is stamped with it by default.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string Fingerprint { get; set; } = "";
    public string DrawingFileName { get; set; } = "";

    /// <summary>UTC capture stamp.</summary>
    public string CapturedAtUtc { get; set; } = "";
    /// <summary>
    /// Not initialized here, so it stays null unless the reader or the capture sets it.
    /// </summary>
    public string ModelFileName { get; set; }

    /// <summary>Authored part/assembly identity. It is null when the model reference is absent or its
    /// reading refused.</summary>
    public Vellafen.Drawings.Contracts.Program.PartTypeDecision? ModelPartType { get; set; }

    /// <summary>Legacy projection, derived only from [ModelPartType]. It is deliberately not independently
    /// writable because a boolean cannot represent absence.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("modelIsAssembly")]
    public bool? ModelIsAssembly => ModelPartType is { } decision
        ? Vellafen.Drawings.Contracts.Program.PartTypes.IsAssembly(decision.Type)
        : null;

    /// <summary>Pair id: an opaque <see cref="ReferencePairId.Prefix"/>-prefixed token of the CAD file's
    /// checksum. Records are resolved only by this id, never by names.</summary>
    public string? PairId { get; set; }
    /// <summary>
    /// Not initialized here, so it stays null unless the reader or the capture sets it.
    /// </summary>
    public string HostVersion { get; set; }
    public string ReaderVersion { get; set; } = "";
    /// <summary>The complete drawing document model.</summary>
    public DrawingDocumentModel? Document { get; set; }
    /// <summary>The model reference's host reading.</summary>
    public ReferenceModelReading? Model { get; set; }
    /// <summary>SHA-256 of the exact drawing bytes whose <see cref="Document"/> this success record states.</summary>
    public string? DocumentSha256 { get; set; }
    /// <summary>
    /// Sheet formats and diagnostics default to empty lists as well, so a refused record still
    /// reads with empty collections instead of nulls.
    /// </summary>
    public List<ReferenceRecordAsset> Renders { get; set; } = new();  // one per captured sheet, in order
    public List<ReferenceRecordAsset> SheetFormats { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();
    /// <summary>Set for a REFUSED capture (the host's refusal). <c>null</c> = a success record carrying
    /// <see cref="Document"/>.</summary>
    public ReferenceRefusal? Refusal { get; set; }

    /// <summary>
    /// Computed from Refusal and not stored separately, so it can never disagree with it.
    /// </summary>
    public bool IsRefused => Refusal is not null;
}

/// <summary>One captured asset inside a reference record. The checksum is carried for disclosure only — never
/// identity authority.</summary>
public sealed class ReferenceRecordAsset
{
    public string Sheet { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Size of the asset file in bytes; Dpi and the pixel sizes are null when they were not
    /// recorded.
    /// </summary>
    public long Bytes { get; set; }
    public int? Dpi { get; set; }
    public int? WidthPx { get; set; }
    public int? HeightPx { get; set; }
}

/// <summary>
/// The host's refusal of a capture. Code and Message default to empty strings, never null.
/// </summary>
public sealed class ReferenceRefusal
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}
