using System.Text.Json;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Ops;

/// <summary>
/// What came out of reading an <c>.ops.json</c> file.
/// </summary>
/// <remarks>
/// Either the file is <i>well formed</i> — <see cref="Program"/> holds the
/// program, <see cref="Faults"/> is empty — or it is <i>unreadable</i>, and
/// <see cref="Faults"/> names every defect found, not only the first. An unreadable
/// file carries no program.
/// </remarks>
public sealed record OpsProgramRead(OpsProgram? Program, IReadOnlyList<string> Faults)
{
    /// <summary>True when the file held a program.</summary>
    public bool Parsed => Program is not null;
}

/// <summary>
/// Reads an <c>.ops.json</c> program, checking every op with
/// <see cref="ToolCallValidation"/> before anything is run.
/// </summary>
/// <remarks>
/// An op's envelope is <c>{"tool", "mode", …arguments, "optional"}</c>: the tool
/// name, the call mode, the arguments the contract documents, and whether a refusal
/// on this op is acceptable.
/// </remarks>
public static class OpsProgramReader
{
    /// <summary>The drawing an op file edits.</summary>
    public const string DrawingField = "drawing";

    /// <summary>The program — an array of tool calls.</summary>
    public const string OpsField = "ops";

    /// <summary>The name of the tool an op calls.</summary>
    public const string ToolField = "tool";

    /// <summary>The declared call mode.</summary>
    public const string ModeField = "mode";

    /// <summary>What the finished sheet must show.</summary>
    public const string ExpectField = "expect";

    /// <summary>
    /// Whether this op is allowed to return a refusal. Defaults to false when absent.
    /// </summary>
    public const string OptionalField = "optional";

    /// <summary>
    /// Trailing commas are accepted so a hand-edited ops file with a stray comma after its last op
    /// or field still reads; comments are not, because only this option is set.
    /// </summary>
    private static readonly JsonDocumentOptions DocOpts = new() { AllowTrailingCommas = true };
    private static readonly string[] Nothing = [];

    /// <summary>Reads an ops file's raw text; never throws on malformed JSON.</summary>
    public static OpsProgramRead Parse(string json)
    {
        JsonDocument doc;
        try
        {
            // A null text is read as the empty string, which fails to parse and returns a refusal
            // through the catch below instead of throwing.
            doc = JsonDocument.Parse(json ?? "", DocOpts);
        }
        catch (JsonException e)
        {
            return Refused($"the ops file is not JSON ({e.Message})");
        }

        // The document is disposed on every return below, including the early refusals, so its
        // pooled buffers are given back.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Refused($"the ops file must be a JSON object carrying an '{OpsField}' array, " +
                               $"not a {root.ValueKind}");
            // These three checks refuse at once and report a single fault, because without an ops
            // array there are no entries to collect further defects from.
            if (!root.TryGetProperty(OpsField, out var ops) || ops.ValueKind != JsonValueKind.Array)
                return Refused($"'{OpsField}' must be an array of tool calls — that array is the program compose-ops runs");
            if (ops.GetArrayLength() == 0)
                return Refused($"'{OpsField}' is empty, so the run would change nothing");

            var faults = new List<string>();
            var parsed = new List<ComposedOp>();
            var index = 0;
            // Every op is read even after one has failed, so a single run reports all the defects
            // in the file and not only the first.
            foreach (var element in ops.EnumerateArray())
            {
                // The index counts from one, so the first entry is reported as ops[1] and not
                // ops[0].
                index++;
                var op = ReadOp(index, element, faults);
                if (op is not null)
                    parsed.Add(op);
            }

            // The expectation is read even when ops have failed, so its defects are collected in
            // the same run.
            var expectation = ReadExpectation(root, faults);
            // A single fault anywhere drops the whole program, including the ops that parsed, so a
            // partly valid file never runs.
            return faults.Count > 0
                ? new OpsProgramRead(null, faults)
                : new OpsProgramRead(new OpsProgram(Text(root, DrawingField), parsed, expectation), Nothing);
        }
    }

    private static ComposedOp? ReadOp(int index, JsonElement op, List<string> faults)
    {
        if (op.ValueKind != JsonValueKind.Object)
        {
            faults.Add(At(index, null, $"an op is one JSON object holding '{ToolField}', '{ModeField}' and that tool's " +
                                       $"arguments; this entry is a {op.ValueKind}"));
            return null;
        }

        var tool = Text(op, ToolField);
        if (tool is null)
        {
            faults.Add(At(index, ToolField, "every op names the tool it calls"));
            return null;
        }

        var mode = Text(op, ModeField);
        if (mode is null)
        {
            faults.Add(At(index, ModeField, "every op names the mode it runs in — a structural tool is refused outside " +
                                            "'user_requested', so leaving it out would turn the call into a refusal"));
            return null;
        }

        var optional = Flag(index, op, faults);
        if (optional is null)
            return null;

        // The whole op object, including tool, mode and optional, goes to the validator as its
        // arguments, so it must be able to ignore envelope fields.
        var args = op.GetRawText();
        var verdict = ToolCallValidation.Check(tool, mode, args);
        if (!verdict.Accepted)
        {
            // When the verdict names no fields the fault is placed on the op as a whole, for
            // example "ops[3]: …"; otherwise the fields are joined, for example "ops[3].sheet,
            // scale: …".
            faults.Add(At(index, verdict.Fault!.Fields.Count == 0 ? null : string.Join(", ", verdict.Fault.Fields),
                verdict.Fault.Message));
            return null;
        }

        var request = verdict.Request!;
        return new ComposedOp(index, request.Tool, request.Mode, optional.Value, args, request);
    }

    private static bool? Flag(int index, JsonElement op, List<string> faults)
    {
        // An absent optional, or one the request reader counts as unsupplied, means false, so
        // refusals fail the run unless an op opts in.
        if (!op.TryGetProperty(OptionalField, out var flag) || DrawingEditRequestReader.Unsupplied(flag))
            return false;
        switch (flag.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            // A string is accepted only when bool.TryParse reads it, so "true" or "False" pass and
            // "yes" or "1" become a fault.
            case JsonValueKind.String when bool.TryParse(flag.GetString(), out var parsed):
                return parsed;
            default:
                faults.Add(At(index, OptionalField, $"must be true or false, not '{flag.GetRawText()}' — it decides whether " +
                                                    "a refusal on this op is allowed to pass, so it is never guessed"));
                // Null is kept apart from false so the caller drops the op; a bad flag is never
                // treated as false.
                return null;
        }
    }

    private static OpsExpectation ReadExpectation(JsonElement root, List<string> faults)
    {
        // An absent expect block places no demands on the sheet; one that is present but not an
        // object is a fault.
        if (!root.TryGetProperty(ExpectField, out var expect))
            return OpsExpectation.None;
        if (expect.ValueKind != JsonValueKind.Object)
        {
            faults.Add($"{ExpectField}: must be an object naming what the finished sheet must show, " +
                       $"not a {expect.ValueKind}");
            return OpsExpectation.None;
        }

        return new OpsExpectation(
            Count(expect, faults, "leaderNotesAttached"),
            Texts(expect, faults, "bomRows"),
            Texts(expect, faults, "bomColumns"),
            Texts(expect, faults, "allowIncomplete"),
            Count(expect, faults, "refusals"));
    }

    private static int? Count(JsonElement expect, List<string> faults, string field)
    {
        if (!expect.TryGetProperty(field, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        // Fractions, numbers beyond int range and negatives are all refused; for example 2.5,
        // 3000000000 and -1 each add a fault.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var count) || count < 0)
        {
            faults.Add($"{ExpectField}.{field}: must be a count of zero or more, not '{value.GetRawText()}'");
            return null;
        }
        return count;
    }

    private static IReadOnlyList<string> Texts(JsonElement expect, List<string> faults, string field)
    {
        if (!expect.TryGetProperty(field, out var value) || value.ValueKind == JsonValueKind.Null)
            return Nothing;
        if (value.ValueKind != JsonValueKind.Array)
        {
            faults.Add($"{ExpectField}.{field}: must be an array of strings, not a {value.ValueKind}");
            return Nothing;
        }

        var items = new List<string>();
        foreach (var element in value.EnumerateArray())
        {
            // Any non-string or blank entry rejects the whole list, and the first such entry ends
            // the scan, so each list reports at most one fault.
            if (element.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(element.GetString()))
            {
                faults.Add($"{ExpectField}.{field}: every entry is a non-empty string; '{element.GetRawText()}' is not");
                return Nothing;
            }
            items.Add(element.GetString()!);
        }
        return items;
    }

    /// <summary>
    /// A missing, non-string or blank field all read as null, so callers cannot tell which one it
    /// was.
    /// </summary>
    private static string? Text(JsonElement obj, string field)
        => obj.TryGetProperty(field, out var element) && element.ValueKind == JsonValueKind.String &&
           !string.IsNullOrWhiteSpace(element.GetString())
            ? element.GetString()
            : null;

    private static string At(int index, string? field, string why)
        => field is null ? $"{OpsField}[{index}]: {why}" : $"{OpsField}[{index}].{field}: {why}";

    private static OpsProgramRead Refused(string fault) => new(null, [fault]);
}
