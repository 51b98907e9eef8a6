using Vellafen.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Declared metadata for a native tool: when to use it, what it needs, what it
/// guarantees, how it fails, what it returns and which parameters it accepts.
///
/// <see cref="OutputShape"/> is meant to be passed through
/// <see cref="NativeToolReturnEnvelope.StripFrom"/>, which removes the fields the
/// engine already fills in and leaves what the tool adds.
///
/// <see cref="InputSchema"/> describes the flat argument bag the planner sends.
/// </summary>
public sealed record NativeToolContract
{
    /// <summary>When to reach for this tool, in a short form.</summary>
    public required string UseWhen { get; init; }

    /// <summary>The document type the tool needs; null when it needs none.</summary>
    public swDocumentTypes_e? DocType { get; init; }

    /// <summary>Whether the route must hand the handler a selected entity.</summary>
    public bool RequiresSelection { get; init; }

    /// <summary>The declared selection-parameter name used by the native route.</summary>
    public string? PrimaryEntityField { get; init; }

    /// <summary>Entity input shapes the tool accepts.</summary>
    public IReadOnlyCollection<string> EntityInputAliases { get; init; } = [];

    /// <summary>
    /// Identity fields the public entity input shape requires in addition to
    /// the entity's type and name.
    /// </summary>
    public IReadOnlyCollection<string> EntityIdentityFields { get; init; } = [];

    /// <summary>Wording of the selection requirement, or null when there is none.</summary>
    public string? SelectionRequirement { get; init; }

    /// <summary>
    /// What the caller must do when the selection is not attached, phrased as the
    /// next tool call. Null for tools with no selection need.
    /// </summary>
    public string? EntityResolutionHint { get; init; }

    /// <summary>Cheap facts that make the call valid.</summary>
    public IReadOnlyList<string> StaticPreconditions { get; init; } = [];

    /// <summary>Expected state change. Not proof of intent.</summary>
    public IReadOnlyList<string> Guarantees { get; init; } = [];

    /// <summary>Normative current action after a successful call. Never a replay of missed deltas.</summary>
    public string AfterSuccess { get; init; } = "";

    /// <summary>Normative current action after a failure before any requested model mutation.</summary>
    public string AfterFailure { get; init; } = "";

    /// <summary>Stable failure types a caller should branch on.</summary>
    public IReadOnlyList<ErrorTypeSpec> ErrorTypes { get; init; } = [];

    /// <summary>
    /// The tool's own RETURNS — what a call gives back beyond the model-facing
    /// envelope the engine already fills in. Full text until
    /// <see cref="NativeToolReturnEnvelope.StripFrom"/> ran.
    /// </summary>
    public string OutputShape { get; init; } = "";

    /// <summary>Calling conventions and declared corrections.</summary>
    public IReadOnlyList<string> UsageNotes { get; init; } = [];

    /// <summary>Direct | Conditional | Macro | Introspection | Projection</summary>
    public string? Composition { get; init; }

    /// <summary>Intent phrases that route an intent onto this tool.</summary>
    public IReadOnlyList<string> RoutingHints { get; init; } = [];

    /// <summary>Whether unit hints on the parameters take effect as authored.</summary>
    public bool HonoursUnitHint { get; init; }

    /// <summary>
    /// How many model instances one call can create or mutate. Tells the model
    /// whether it may batch items into one call.
    /// </summary>
    public int? InstancesPerCall { get; init; }

    /// <summary>Marks a tool that only reworks existing work.</summary>
    public bool ReworksExistingWorkOnly { get; init; }

    /// <summary>The flat argument bag as the planner sends it.</summary>
    public object InputSchema { get; init; }
}

/// <summary>
/// Code is the stable value callers branch on. Meaning and AgentGuidance are wording shown to the
/// planner.
/// </summary>
public sealed record ErrorTypeSpec(string Code, string Meaning, string AgentGuidance);

/// <summary>
/// Removes from a native tool's declared return shape the fields the engine
/// already models, leaving only what the tool adds on top.
///
/// At the top level a field named in the shared envelope set or the host-only
/// block is removed when it has no value or a generic type name as its value.
/// Inside nested payload objects a field named in the host-only block is removed.
/// </summary>
public static class NativeToolReturnEnvelope
{
    /// <summary>
    /// Order here fixes the order of fields in PromptStatement. Names here also feed
    /// EnvelopeFields, so adding an entry strips that name from every tool's declared shape.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Type)> ModelFacingEnvelope =
    [
        ("success", "bool"),
        ("userFacingMessage", "string"),
        ("warnings", "string[]"),
        ("errors", "string[]"),
        ("featureCountDelta", "int"),
    ];

    /// <summary>
    /// The envelope as a planner-facing sentence, built from
    /// <see cref="ModelFacingEnvelope"/>.
    /// </summary>
    public static readonly string PromptStatement =
        "EVERY native tool returns the same envelope, so no tool restates it: { " +
        string.Join(", ", ModelFacingEnvelope.Select(field => $"{field.Name}: {field.Type}")) +
        " }. A tool's RETURNS line names only what it adds on top of that. success confirms the CALL ran; whether the model was read back is stated separately on the result." +
        "\nEvery face, edge and vertex identifier a result hands you is a short HANDLE — f7, e12, v3 — not a long encoded string. Pass a handle back verbatim to facePid / edgePids / vertexPids. Handles are issued by this session and, like the geometry they name, go stale when a feature rebuilds: read a fresh one with locate_face / locate_edge rather than carrying an old one forward.";

    /// <summary>
    /// Names the model never has to recite: the model-facing envelope plus the
    /// host-only result keys.
    /// </summary>
    private static readonly HashSet<string> EnvelopeFields = new(
        ModelFacingEnvelope.Select(field => field.Name).Concat(HostOnlyResultKeys.All),
        StringComparer.Ordinal);

    /// <summary>
    /// Generic type names. An envelope-named field whose value is anything other
    /// than one of these is kept.
    /// </summary>
    private static readonly HashSet<string> GenericTypeNames = new(StringComparer.Ordinal)
    {
        "bool", "boolean", "string", "int", "integer", "number", "double",
        "string[]", "int[]", "object",
    };

    /// <summary>
    /// The name must be an identifier, so quoted or punctuated parts never match and are always
    /// kept. Singleline lets a value span newlines. The lazy value and the trailing \s* leave
    /// trailing whitespace out of the value.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Field = new(
        @"^\s*(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*(?::\s*(?<value>.*?))?\s*$",
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.Singleline);

    /// <summary>
    /// Drops envelope fields from <paramref name="outputShape"/> and returns
    /// what remains. Returns the input unchanged when it has no object
    /// to act on, and an empty string when nothing is left.
    /// </summary>
    public static string StripFrom(string outputShape)
    {
        // Whitespace-only input returns empty rather than the input, so a contract with no shape
        // stays empty.
        if (string.IsNullOrWhiteSpace(outputShape))
            return string.Empty;

        var text = outputShape.Trim();
        var open = text.IndexOf('{');
        // LastIndexOf pairs the first '{' with the final '}', so closing braces of nested objects
        // stay inside the body. In "Result { a: int, b: { c } } per call", the prefix is "Result
        // ", the body is " a: int, b: { c } " and the suffix is " per call".
        var close = text.LastIndexOf('}');
        // With no brace pair there is no field list to filter, so the trimmed text is returned as
        // it is.
        if (open < 0 || close <= open)
            return text;

        var prefix = text[..open];
        var body = text[(open + 1)..close];
        var suffix = text[(close + 1)..];

        // Top-level parts are filtered against the whole envelope set before recursion. Inside
        // nested objects only host-only keys are dropped, and they are dropped whatever their
        // value, so "success" nested in a payload survives.
        var kept = SplitTopLevel(body)
            .Where(part => !IsEnvelopeField(part))
            .Select(WithoutEnvelopeFieldsNestedInside)
            .Where(part => part.Length > 0)
            .ToList();

        // When every top-level part is stripped, the prefix and suffix go too, so nothing remains
        // to describe what the tool adds.
        return kept.Count == 0
            ? string.Empty
            : $"{prefix}{{ {string.Join(", ", kept)} }}{suffix}";
    }

    // Removes host-only fields from an object-valued part, recursing into
    // nested objects. A part without an object is returned trimmed.
    private static string WithoutEnvelopeFieldsNestedInside(string part)
    {
        var text = part.Trim();
        var open = text.IndexOf('{');
        var close = text.LastIndexOf('}');
        if (open < 0 || close <= open)
            return text;

        var kept = SplitTopLevel(text[(open + 1)..close])
            .Where(field => !NamesAFieldTheHostKeeps(field))
            .Select(WithoutEnvelopeFieldsNestedInside)
            .Where(field => field.Length > 0)
            .ToList();

        // A nested object whose fields were all host-only is still kept, as "name: {  }", so the
        // field itself stays visible.
        return $"{text[..open]}{{ {string.Join(", ", kept)} }}{text[(close + 1)..]}";
    }

    private static bool NamesAFieldTheHostKeeps(string part)
    {
        // Host-only keys are matched exactly and case-sensitively against the array, the same way
        // as the ordinal set used at the top level.
        var match = Field.Match(part);
        return match.Success && Array.IndexOf(HostOnlyResultKeys.All, match.Groups["name"].Value) >= 0;
    }

    private static bool IsEnvelopeField(string part)
    {
        var match = Field.Match(part);
        if (!match.Success)
            return false;
        if (!EnvelopeFields.Contains(match.Groups["name"].Value))
            return false;

        var value = match.Groups["value"];
        // A field named in the envelope set is removed only when it has no value, an empty value
        // or a generic type name. For example, "warnings: string[]" is dropped, but "warnings:
        // string[] of codes" or "success: true" is kept, because the tool is saying something
        // specific about it.
        return !value.Success || value.Value.Length == 0 || GenericTypeNames.Contains(value.Value.Trim());
    }

    // Splits on commas that are not nested inside braces, brackets or parentheses.
    private static System.Collections.Generic.IEnumerable<string> SplitTopLevel(string body)
    {
        var depth = 0;
        var start = 0;
        for (var i = 0; i < body.Length; i++)
        {
            var ch = body[i];
            // All three bracket kinds share one depth counter, so commas inside "(a, b)", "[x, y]"
            // or "{ p, q }" never split a field.
            if (ch == '{' || ch == '[' || ch == '(') { depth++; continue; }
            if (ch == '}' || ch == ']' || ch == ')') { depth--; continue; }
            if (ch == ',' && depth == 0)
            {
                // Consecutive commas yield empty parts. These fail the Field match and are dropped
                // later by the length filter.
                yield return body[start..i];
                start = i + 1;
            }
        }
        // A trailing comma yields no final empty part.
        if (start < body.Length)
            yield return body[start..];
    }
}
