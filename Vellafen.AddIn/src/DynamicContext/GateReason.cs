using System;
using System.Text.RegularExpressions;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Reads the tool's own reason code off the turn-approval detail, and phrases it for the person.
/// </summary>
/// <remarks>
/// The code is read out rather than matched, so a new code still surfaces — with a generic phrasing
/// instead of disappearing.
/// </remarks>
internal static class GateReason
{
    /// <summary>What a turn-approval detail that does not carry a code reads as.</summary>
    internal const string Unknown = "UNKNOWN";

    /// <summary>The code a failed plan-commit reports. Shared so the two sides cannot drift.</summary>
    internal const string PlanCommitFailedCode = "PLAN_COMMIT_FAILED";

    /// <summary>The leading <c>SOMETHING_LIKE_THIS</c> token, upper-cased, or <see cref="Unknown"/>.</summary>
    internal static string Kind(string? reason)
        => string.IsNullOrWhiteSpace(reason)
            ? Unknown
            : LeadingToken.Match(reason) is { Success: true } m
                ? m.Groups[1].Value.ToUpperInvariant()
                : Unknown;

    /// <summary>Whether this code is a failure of the tool's own bookkeeping rather than a model move.</summary>
    internal static bool IsPlanBookkeeping(string? reason)
        => string.Equals(Kind(reason), PlanCommitFailedCode, StringComparison.Ordinal);

    /// <summary>
    /// What a gate code means in the words a NEED uses.
    /// </summary>
    /// <remarks>
    /// Codes without their own phrasing fall through to a generic one.
    /// </remarks>
    internal static string ToPlainCause(string? reason)
        => Kind(reason) switch
        {
            "POST_MUTATION_VERIFY_REQUIRED"
                => "the previous change still had to be checked against the model before another one could start",
            "SEMANTIC_LOCK" => "a finished sketch was not yet used by any feature, so removing anything would have thrown that work away",
            "UNDO_BLOCKED" => "the undo would have removed geometry that was not the most recent change",
            "MUTATION_NOT_AUTHORIZED" => "this turn was not allowed to change the model",
            PlanCommitFailedCode => "the build plan could not be recorded",
            "CIRCUIT_OPEN" => "the same operation kept failing with the same error on the same inputs",
            "TARGET_RESOLVE_FAILED" => "the feature or face the step named could not be found in the model",
            _ => "a step kept being retried in a way that could not make progress",
        };

    /// <summary>
    /// Only upper-case letters, digits and underscores match, with leading whitespace skipped. So "
    /// SEMANTIC_LOCK: x" gives "SEMANTIC_LOCK". A reason starting in lower case or with punctuation
    /// reads as Unknown, which then gets the generic phrasing.
    /// </summary>
    private static readonly Regex LeadingToken = new(@"^\s*([A-Z0-9_]+)", RegexOptions.Compiled);
}
