using System.Linq;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One shape for every outcome; which fields are filled depends on the factory that built it. Only
/// Ok sets Plan, ValidationReport and Markdown, and only NeedsInput sets Ask.
/// </summary>
public sealed class DrawingPlanResult
{
    /// <summary>
    /// Set only by NeedsInput; null on every other outcome.
    /// </summary>
    [JsonPropertyName("ask")] public DrawingStandardAsk? Ask { get; init; }
    /// <summary>
    /// Whether a drawing exists. False on NeedsInput, and False on WithoutGeometry: the
    /// latter says no and saves nothing, so reading Success alone will lead you to
    /// retry. Outcome is the field that says which one happened.
    /// </summary>
    [JsonPropertyName("success")] public bool Success { get; init; }
    /// <summary>
    /// Set by Fail, NeedsInput and WithoutGeometry; Ok leaves it null and speaks through Markdown.
    /// </summary>
    [JsonPropertyName("message")] public string? Message { get; init; }
    /// <summary>
    /// Null on every outcome but "ok".
    /// </summary>
    [JsonPropertyName("plan")] public DrawingPlan? Plan { get; init; }
    /// <summary>
    /// Null on every outcome but "ok".
    /// </summary>
    [JsonPropertyName("validationReport")] public DrawingPlanValidationReport? ValidationReport { get; init; }
    /// <summary>
    /// Null on every outcome but "ok", so LeadingNotice is null there too.
    /// </summary>
    [JsonPropertyName("markdown")] public string? Markdown { get; init; }

    /// <summary>
    /// The drafting standard in force for this drawing, when the register decided one.
    /// Null when it did not, and null on a NeedsInput.
    /// </summary>
    [JsonPropertyName("defaults")] public DrawingStandardChoice.BuiltIn? Defaults { get; init; }

    /// <summary>
    /// What the standards register meant for this drawing: which reference stood for
    /// the part, and why it won among several. Null when there was no choice to make.
    /// The chat reads this block to tell the person what reference is behind the
    /// drawing, and what choice they would need to make to draw a mirror instead.
    /// </summary>
    [JsonPropertyName("standardUse")] public StandardUse? StandardUse { get; init; }

    /// <summary>
    /// The register putting itself forward, one line per line of the block the writer
    /// leads every drawing note with, in the order they were prepended. Each block is a
    /// blockquote ">" at the front of the note, which is the part of the note that
    /// renders. Null when nothing forwarded itself.
    /// </summary>
    [JsonIgnore]
    public string? LeadingNotice
    {
        // Worked out afresh on each read and kept out of the JSON. For "> a\r\n> b\r\nbody" it
        // gives "> a\n> b".
        get
        {
            // Line endings are made uniform before the split, so a stray "\r" does not trail each
            // quoted line. Collecting stops at the first line not starting with '>', so a blank
            // first line yields nothing.
            var quoted = (Markdown ?? "")
                .Replace("\r\n", "\n")
                .Split('\n')
                .TakeWhile(line => line.StartsWith('>'))
                .ToList();
            // Null rather than empty, so callers can test for a notice with a null check.
            return quoted.Count > 0 ? string.Join("\n", quoted) : null;
        }
    }

    /// <summary>
    /// How the attempt ended, carried beside Success because Success alone does not say
    /// whether a drawing exists: "ok", "failed", "needs_input" or "shows_no_geometry".
    /// </summary>
    [JsonPropertyName("outcome")] public string Outcome { get; init; } = "failed";

    /// <summary>
    /// The only factory that sets Success to true; a result built directly keeps Success false and
    /// Outcome "failed" unless both are set.
    /// </summary>
    public static DrawingPlanResult Ok(
        DrawingPlan plan,
        DrawingPlanValidationReport report,
        string markdown,
        DrawingStandardChoice.BuiltIn? defaults = null,
        StandardUse? standardUse = null)
        => new()
        {
            Outcome = "ok",
            Success = true,
            Plan = plan,
            ValidationReport = report,
            Markdown = markdown,
            Defaults = defaults,
            StandardUse = standardUse
        };

    /// <summary>
    /// Matches the initialiser defaults for Outcome and Success, and stated again so the factory
    /// does not lean on them.
    /// </summary>
    public static DrawingPlanResult Fail(string message)
        => new()
        {
            // A planning failure writes nothing: no drawing, no files, no record.
            Outcome = "failed",
            Success = false,
            Message = message
        };

    /// <summary>
    /// No drawing, on the chat's own say-so: it names a standard that should win and
    /// forwards none, so it draws nothing rather than decide without saying why. Distinct
    /// from <see cref="Fail"/>, which is the chat naming something that was not found; and
    /// from <see cref="WithoutGeometry"/>, which is the model having nothing that will
    /// stand for it.
    /// </summary>
    public static DrawingPlanResult NeedsInput(DrawingStandardAsk ask, string message)
        => new()
        {
            Outcome = "needs_input",
            Success = false,
            Ask = ask,
            Message = message
        };

    /// <summary>
    /// The model has nothing that will stand for a drawing of this part, so no views
    /// were derived from it and none could be drawn. Distinct from <see cref="Fail"/>:
    /// there the plan could not be carried out at all; here the plan was sound and the
    /// file simply has nothing in it. No drawing was saved.
    /// </summary>
    public static DrawingPlanResult WithoutGeometry(string message)
        => new()
        {
            Outcome = "shows_no_geometry",
            Success = false,
            Message = message
        };
}
