using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// The inputs that decide what an extraction prompt is about, as one value for
/// <see cref="ReferenceExtraction.UserText"/>.
/// </summary>
public sealed record ReferenceExtractionInput(
    string ReferenceName,
    DrawingStructure? Structure,
    JsonObject? ModelSummary,
    string? Described,
    string Language)
{
    /// <summary>True when there is no native read, so the prompt must come from the attached document.</summary>
    public bool ReadsADocument => Structure is null;

    /// <summary>
    /// The same options serialize the structure and the model summary, so the prompt text, and with
    /// it the Version digest, stays stable.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions Json { get; } = new()
    {
        PropertyNameCaseInsensitive = true, WriteIndented = false,
    };
}

/// <summary>
/// The forced-reasoning extraction pass behind "learn this drawing style from reference
/// drawings": it asks a vision model to split an EXISTING reference drawing into measurable
/// drawing standards, instead of having it describe the model being drawn.
/// </summary>
public static class ReferenceExtraction
{
    /// <summary>The forced tool's name.</summary>
    public const string ToolName = "emit_drawing_pattern";

    /// <summary>The output budget for one forced tool call.</summary>
    public const int MaxTokens = 10000;

    /// <summary>The schema member that carries the usability verdict.</summary>
    public const string UsabilityMember = "usability";

    /// <summary>The schema member that carries the part-type verdict.</summary>
    public const string PartTypeVerdictMember = "partTypeVerdict";

    public const string ToolDescription = "Return the extracted drawing standard for this ONE reference as a structured ExtractedDrawingPattern. Call this exactly once; put ALL findings in 'items'.";

    /// <summary>Bumped only when WHAT THE HARNESS DOES WITH THE ANSWER changes; a changed checklist revises
    /// itself through <see cref="Version"/>'s hash without anyone remembering to.</summary>
    const int PromptRevision = 1;

    /// <summary>How many hex digits of the digest <see cref="Version"/> keeps.</summary>
    const int VersionDigits = 12;

    /// <summary>JSON escapes CRLF as <c>\r\n</c>, so a Windows checkout would hash a different
    /// prompt than the same file committed with LF -- and version a cached answer differently.</summary>
    const string LineBreak = "\n";

    /// <summary>
    /// Replaced with LineBreak before hashing; see Digest.
    /// </summary>
    const string WindowsLineBreak = "\r\n";

    /// <summary>The wildcard a family question is written with.</summary>
    const string AnyMember = "*";

    /// <summary>The separator a family prefix ends with.</summary>
    const string FamilySeparator = ".";

    /// <summary>The checklist the prompt is built around.</summary>
    public static string Checklist => ReferenceExtractionPrompt.Checklist;

    /// <summary>
    /// Whether the checklist asks for this key. Every backtick-quoted key in the checklist is asked
    /// for; a wildcard or placeholder question is a FAMILY, and every key under its prefix counts.
    /// </summary>
    public static bool AsksFor(string key) =>
        !string.IsNullOrWhiteSpace(key)
        && (Keys.Contains(key) || Families.Any(family => key.StartsWith(family, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The user turn: the checklist, then every deterministic fact a drawing READ can prove.</summary>
    public static string UserText(ReferenceExtractionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        StringBuilder text = new();
        text.AppendLine("Extract the drawing standard from this ONE reference. Follow the checklist and output ONLY the ExtractedDrawingPattern JSON.");
        text.AppendLine();

        // With no native read, the instructions tell the model to work from the attached document.
        // Otherwise the serialized structure is inlined instead.
        if (input.Structure is not { } structure)
        {
            text.AppendLine("This reference is supplied as a PDF, not a native SolidWorks drawing, so there is no deterministic API read: everything you report must come from reading the attached document. Read every sheet. Do not guess a convention you cannot see — omit it instead, or report it with low confidence and variability \"Unknown\".");
        }
        else
        {
            text.AppendLine("=== DrawingStructure (deterministic API read) ===");
            // Not indented, so each block stays on one line. Property names are read
            // case-insensitively when these options deserialize.
            text.AppendLine(JsonSerializer.Serialize(structure, ReferenceExtractionInput.Json));
        }

        if (input.ModelSummary is { } model)
        {
            text.AppendLine();
            text.AppendLine("=== ModelContextSummary (matching part) ===");
            text.AppendLine(model.ToJsonString(ReferenceExtractionInput.Json));
        }

        text.AppendLine();
        if (input.Described is { } described)
        {
            text.AppendLine(described);
        }

        // The reference name is inserted verbatim inside quotes.
        text.AppendLine($"Set \"reference\" to \"{input.ReferenceName}\".");
        // Only the usability reason is asked for in the given language; every other value stays in
        // the schema's own vocabulary.
        text.AppendLine($"Write {UsabilityMember}.reason in the language with ISO 639-1 code '{input.Language}'.");

        return text.ToString();
    }

    /// <summary>
    /// The forced tool's JSON schema: the usability verdict, the part-type verdict, the reference
    /// name and the checklist items.
    /// </summary>
    public static JsonObject ToolSchema() => JsonSerializer.SerializeToNode(new
    {
        type = "object",
        properties = new
        {
            usability = new
            {
                type = "object",
                description = "Answer first: whether this ONE reference can teach a drawing style (checklist section J).",
                properties = new
                {
                    verdict = new { type = "string", @enum = ReferenceVerdicts.All },
                    notLearned = new { type = "array", items = new { type = "string", @enum = ReferenceParts.All }, description = "The parts of the style this reference does not teach; 'a_sheet' is a sheet the read did not cover." },
                    reason = new { type = "string", maxLength = 200, description = "One sentence for the engineer naming what is missing; no file paths." },
                },
                required = new[] { "verdict", "notLearned", "reason" },
            },
            partTypeVerdict = new
            {
                type = "object",
                description = "Answer second: the model type a drafter files this drawing under (checklist section K).",
                properties = new
                {
                    type = new { type = "string", @enum = PartTypeVerdicts.Types },
                    alternative = new { type = "string", @enum = PartTypeVerdicts.Types, description = "The type you would pick next; omit it when nothing else fits." },
                    facts = new { type = "array", maxItems = 3, items = new { type = "string", maxLength = 160 }, description = "Up to three drawing facts that decided it: views, symbols, tables or notes. Never a file name, part number or title-block text." },
                },
                required = new[] { "type", "facts" },
            },
            reference = new
            {
                type = "string",
                description = "Base file name of the reference drawing.",
            },
            items = new
            {
                type = "array",
                description = "Checklist findings. Each is either a scalar 'value' or a list 'values'.",
                items = new
                {
                    type = "object",
                    properties = new
                    {
                        key = new { type = "string", description = "Checklist key, e.g. 'standard', 'note.cad_data', 'views.machined'." },
                        value = new { type = "string", description = "Scalar value (omit when using 'values')." },
                        values = new { type = "array", items = new { type = "string" }, description = "List value, e.g. a view set (omit when using 'value')." },
                        confidence = new { type = "number", description = "0..1 confidence." },
                        basis = new { type = "string", description = "Where it was read from (file/sheet/view)." },
                        variability = new
                        {
                            type = "string",
                            description = "One of: Fixed, Variable, Unknown.",
                        },
                    },
                    required = new[] { "key", "confidence", "variability" },
                },
            },
        },
        required = new[] { UsabilityMember, PartTypeVerdictMember, "reference", "items" },
    })!.AsObject();

    /// <summary>
    /// CRLF is turned into LF before hashing, so both checkouts give the same digest. Only the
    /// first 12 lowercase hex digits of the SHA-256 are kept, which is 48 bits.
    /// </summary>
    static string Digest(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(text.Replace(WindowsLineBreak, LineBreak, StringComparison.Ordinal))))
              .ToLowerInvariant()[..VersionDigits];

    /// <summary>
    /// Must stay declared above Version. Static fields initialize in textual order, so moving it
    /// below would hand UserText a null input. It has a non-null Structure so the hashed text
    /// includes the structure branch, and it uses fixed values so the fingerprint depends only on
    /// prompt and schema wording.
    /// </summary>
    static readonly ReferenceExtractionInput VersionProbe = new("reference", new(), new(), "images", "en");

    /// <summary>One key string inside a checklist backtick, e.g. <c>`views.machined`</c>.</summary>
    static readonly System.Text.RegularExpressions.Regex AskedKey =
        new("`(?<key>[a-z][a-z0-9_]*(?:\\.(?:[a-z0-9_]+|\\*|<[a-z]+>))*)`", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Every key the checklist asks for, once each, in order of first appearance.</summary>
    static readonly IReadOnlyList<string> AskedKeys =
        AskedKey.Matches(Checklist).Cast<System.Text.RegularExpressions.Match>().Select(match => match.Groups["key"].Value).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>The fully qualified keys the checklist asks for; comparison is case-insensitive.</summary>
    static readonly IReadOnlySet<string> Keys =
        AskedKeys.Where(key => !key.Contains(AnyMember, StringComparison.Ordinal) && !key.Contains('<'))
                 .ToHashSet(StringComparer.OrdinalIgnoreCase).ToReadOnlySet();

    /// <summary>
    /// Every prefix a wildcard or placeholder question opens, e.g. <c>note.</c> for <c>note.*</c>
    /// and <c>coords.</c> for <c>coords.&lt;identity&gt;</c>.
    /// </summary>
    static readonly IReadOnlyList<string> Families =
        AskedKeys.Where(key => key.Contains(AnyMember, StringComparison.Ordinal) || key.Contains('<'))
                 .Select(key => key[..(key.LastIndexOf(FamilySeparator, StringComparison.Ordinal) + 1)])
                 .Distinct(StringComparer.Ordinal)
                 .ToList();

    /// <summary>
    /// A fingerprint of exactly what this prompt and tool will say to the model, so a cached answer can be told
    /// apart from one produced by an older revision. The prompt's own line breaks are normalized first, so a
    /// CRLF checkout hashes the same as LF.
    /// </summary>
    public static string Version { get; } = $"x{PromptRevision}-{Digest(Checklist + ToolSchema().ToJsonString() + UserText(VersionProbe))}";
}
