using System.Text.Json;
using System.Text.RegularExpressions;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Serial brake on a model tool call that fails the same way repeatedly. Native FeatureEngine
/// tools are not recorded here; they budget their own repairs.
/// The first attempts pass through untouched, so the existing error path stands behind this
/// guard. From the third failure the result carries a nudge; at the fourth the identical call
/// is refused unread.
///
/// Two triggers rather than one: a signature built from the error type and message counts the
/// SAME error repeated, and a goal-level signature per tool counts ANY error repeated, so a
/// rephrased mistake still adds up.
///
/// Env VELLAFEN_AGENT_REPEATED_FAILURE_GUARD (default on); 0/false disables the brake.
/// </summary>
public static class RepeatedFailureGuard {
    /// <summary>
    /// Empty or null target gives "tool||*any-error*"; the observer always passes no target, so all
    /// failures of a tool share one goal counter.
    /// </summary>
    public static string BuildGoalSignature(string toolName, string? target = null) {
        var t = toolName.ToLowerInvariant();
        var tgt = (target ?? "").Trim().ToLowerInvariant();
        return $"{t}|{tgt}|{GoalSignatureMarker}";
    }

    public static string? TargetOf(string toolName, IReadOnlyDictionary<string, object?>? input) {
        if (input is null) return null;
        var field = AgentToolRegistry.Find(toolName)?.Contract?.PrimaryEntityField;
        if (string.IsNullOrEmpty(field)) return null;
        // Only the registry's primary entity field counts; a missing or null value yields no
        // target.
        if (!input.TryGetValue(field, out var value) || value is null) return null;
        return value.ToString() is { } s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
    }

    public static bool IsGoalSignature(string signature) =>
        signature is not null && signature.EndsWith("|*any-error*", StringComparison.Ordinal);

    /// <summary>
    /// Unset or any non-falsy value leaves the guard on.
    /// </summary>
    public static bool IsEnabled() => !EnvFlags.IsFalsy(
        Environment.GetEnvironmentVariable("VELLAFEN_AGENT_REPEATED_FAILURE_GUARD")?.Trim());

    /// <summary>
    /// Rung ladder for any-error: below 4 the next rung is 4, from 4 on it is 6. Example: batch
    /// opens at 3, so a call in it is stopped at count 4.
    /// </summary>
    public static int AnyErrorRungAbove(int count) => count >= GoalNudgeThreshold ? GoalHardStopThreshold : GoalNudgeThreshold;

    /// <summary>
    /// Same-error ladder: below 3 the next rung is 3, from 3 on it is 4.
    /// </summary>
    public static int SameErrorRungAbove(int count) => count >= NudgeThreshold ? HardStopThreshold : NudgeThreshold;

    /// <summary>
    /// How many attempts a tool has spent, once that count has reached a rung it cannot pass;
    /// null while it is still below every rung.
    ///
    /// Each call is measured against the rung above the count its BATCH opened with, not the
    /// count at arrival, so a call's verdict does not depend on where its batchmates sat in
    /// the batch. Tools that only record state stop at the lowest rung.
    /// </summary>
    public static int? AttemptsSpent(FailureStreakReading now, FailureStreakReading atBatchStart, bool onlyRecordsState) {
        // State-only tools use the fixed rung 2 no matter what count the batch opened with.
        var sameErrorRung = onlyRecordsState ? SameErrorStopThreshold : SameErrorRungAbove(atBatchStart.SameErrorCount);
        // A same-error hit wins and reports that count even if the any-error count is higher.
        if (now.SameErrorCount >= sameErrorRung) return now.SameErrorCount;
        var anyErrorRung = onlyRecordsState ? SameErrorStopThreshold : AnyErrorRungAbove(atBatchStart.AnyErrorCount);
        return now.AnyErrorCount >= anyErrorRung ? now.AnyErrorCount : null;
    }

    /// <summary>The failure streak of one tool: same-error count, any-error count and the last error text.</summary>
    public readonly record struct FailureStreakReading(int SameErrorCount, int AnyErrorCount, string? LastErrorMessage) {
        public static readonly FailureStreakReading None = new(0, 0, null);
    }

    public const int NudgeThreshold = 3;
    public const int HardStopThreshold = 4;
    public const int GoalNudgeThreshold = 4;
    public const int GoalHardStopThreshold = 6;
    public const int SameErrorStopThreshold = 2;
    private const int MaxSignatureMessageChars = 120;
    private const string GoalSignatureMarker = "*any-error*";

    /// <summary>
    /// Signature of a failed tool result (tool, error type, normalised message), or null when
    /// the result is not a failure or cannot be read.
    /// </summary>
    public static string? TryBuildFailureSignature(string toolName, string resultJson, out string? failureMessage) {
        failureMessage = null;
        // Empty or whitespace result counts as not a failure, so the caller clears the streak.
        if (string.IsNullOrWhiteSpace(resultJson)) return null;
        string? errorType = null;
        string? message = null;
        try {
            using var doc = JsonDocument.Parse(resultJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Explicit success true ends the check before any error field is read.
            if (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True) return null;
            if (root.TryGetProperty("errorType", out var type) && type.ValueKind == JsonValueKind.String) {
                errorType = type.GetString();
            }
            message = ExtractFailureMessage(root);
            // A result with no error type, no message and no explicit success false is treated as
            // not a failure.
            if (errorType is null && message is null
                && (!root.TryGetProperty("success", out var flag) || flag.ValueKind != JsonValueKind.False)) {
                return null;
            }
        } catch {
            // Unparseable JSON is also treated as not a failure, which clears the tool's streaks.
            return null;
        }
        failureMessage = message;
        // Missing error type becomes "unknown"; the message part is normalised, so case and
        // spacing differences map to one signature.
        return $"{toolName.ToLowerInvariant()}|{errorType ?? "unknown"}|{NormalizeMessage(message)}";
    }

    private static string? ExtractFailureMessage(JsonElement root) {
        // Lookup order is userFacingMessage, then errors, then error; the first present wins even
        // if a later one differs.
        if (root.TryGetProperty("userFacingMessage", out var userFacing) && userFacing.ValueKind == JsonValueKind.String) {
            return userFacing.GetString();
        }
        if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array) {
            var sb = new System.Text.StringBuilder();
            foreach (var item in errors.EnumerateArray()) {
                // Non-string entries in errors are skipped; an array with none yields null, and
                // error is then not consulted.
                if (item.ValueKind != JsonValueKind.String) continue;
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(item.GetString());
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }
        if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String) {
            return error.GetString();
        }
        return null;
    }

    internal static string NormalizeMessage(string? message) {
        if (string.IsNullOrWhiteSpace(message)) return "";
        var normalized = Regex.Replace(message.Trim().ToLowerInvariant(), @"\s+", " ");
        // Example: a 300-character message keeps only its first 120, so messages differing later
        // share one signature.
        return normalized.Length > MaxSignatureMessageChars
            ? normalized.Substring(0, MaxSignatureMessageChars)
            : normalized;
    }

    /// <summary>
    /// What the model reads when its call is refused, or on the call that crosses the
    /// stop line.
    /// </summary>
    public static string BuildStopCallingMessage(string toolName, int failureCount, string? lastErrorMessage, bool hostWillRefuseFurtherCalls) {
        var sb = new System.Text.StringBuilder();
        // failureCount is printed as given; the caller supplies which counter it came from.
        sb.Append($"STOP CALLING {toolName} — it returned the SAME error {failureCount} times in a row. ");
        sb.Append(hostWillRefuseFurtherCalls
            ? "The host will not run it again this run with those same arguments: an identical call is refused unread and costs a round. Change what you send, or leave it out."
            : "Calling it again with the same arguments returns the same error and costs a round.");
        var stopErr = lastErrorMessage?.Trim();
        if (!string.IsNullOrEmpty(stopErr)) sb.Append($"\nThe error: {stopErr}");
        sb.Append("\nLeave it out of your next response and carry on with the actual work. ");
        sb.Append("If it only records status or plan state, nothing you still have to build depends on it — ");
        sb.Append("say so in your final [ANSWER] instead.");
        return sb.ToString();
    }

    public static string BuildNudgeMessage(string toolName, int failureCount, string? lastErrorMessage, bool goalLevel = false) {
        var sb = new System.Text.StringBuilder();
        if (goalLevel) {
            sb.Append($"REPEATED FAILURE — {toolName} has now failed {failureCount} times this run with DIFFERENT errors each time.");
        } else {
            sb.Append($"REPEATED FAILURE — {toolName} has now failed {failureCount} times with the SAME error.");
        }
        if (!string.IsNullOrWhiteSpace(lastErrorMessage)) sb.Append($"\nMost recent error: {lastErrorMessage.Trim()}");
        if (goalLevel) {
            sb.Append("\n\nVarying the arguments is not working. Each attempt is failing for a DIFFERENT reason, ");
            sb.Append("which usually means an assumption UNDER all of them is wrong — the entity you are selecting ");
            sb.Append("is not the one you think, or the tool is not the right one for this geometry.");
            sb.Append("\nDo NOT try another variation of the same call. Your NEXT response must be ONE of:");
            sb.Append("\n1. PROBE first, then decide: re-read the actual geometry (get_body_topology, get_selection, locate_face) ");
            sb.Append("and confirm the entity you are targeting really exists and really is what you assume, OR");
            sb.Append("\n2. Use a genuinely DIFFERENT tool, or achieve the step a different way, OR");
            sb.Append("\n3. Output [ANSWER] that HONESTLY states which [PLAN] step cannot be built, every error you hit, and what you tried.");
            // The printed count comes from the constant, so it stays in step with the any-error
            // hard-stop rung.
            sb.Append($"\nAfter {GoalHardStopThreshold} failures the host stops running THIS tool for the rest of the run. Every other tool stays available.");
        } else {
            sb.Append("\n\nDo NOT call ").Append(toolName).Append(" again with the same arguments — the result will not change.");
            sb.Append("\nYour NEXT response must be ONE of:");
            sb.Append("\n1. A genuinely DIFFERENT approach: different arguments (other face/edge selectors, other reference geometry), a different native tool, or re-probing the model to find why this keeps failing, OR");
            sb.Append("\n2. Output [ANSWER] that HONESTLY states which [PLAN] step cannot be built, what error blocked it, and what you tried.");
            // Text names SameErrorStopThreshold, the rung used only for state-only tools.
            sb.Append($"\nAn identical call — same tool, same arguments — is refused unread after {SameErrorStopThreshold} failures. Different arguments always run.");
        }
        return sb.ToString();
    }
}

/// <summary>
/// One batch's memory of which tools are spending their attempts.
/// </summary>
/// <remarks>
/// Construct at the start of a batch, ask about every call in it, call
/// <see cref="ObserveNonNativeResult"/> once per call, then discard.
/// </remarks>
internal sealed class RepeatedFailureBrake {
    /// <summary>
    /// A truthful report of this tool's own spend, not a claim about whether a rung is
    /// permitted to refuse. A consumer that needs that as well asks <see cref="ShouldRefuse"/>.
    /// </summary>
    public bool HasSpentItsAttempts(GateState gate, string toolName, out int failureCount, out string? lastErrorMessage) {
        // Outputs are zeroed first so a false return always leaves 0 and null.
        failureCount = 0;
        lastErrorMessage = null;
        if (!RepeatedFailureGuard.IsEnabled() || string.IsNullOrEmpty(toolName)) return false;
        var now = gate.ReadFailureStreak(toolName);
        // The first query per tool in this batch fixes its baseline; later queries in the batch
        // compare against it. Keys ignore case.
        if (!_atBatchStart.TryGetValue(toolName, out var atBatchStart)) _atBatchStart[toolName] = atBatchStart = now;
        var spent = RepeatedFailureGuard.AttemptsSpent(now, atBatchStart, ToolsThatOnlyRecordState.Contains(toolName));
        if (spent is not { } count) return false;
        failureCount = count;
        lastErrorMessage = now.LastErrorMessage;
        return true;
    }

    /// <summary>
    /// Whether the call should be refused: its attempts are spent and refusing it costs no
    /// more than another attempt would.
    /// </summary>
    public bool ShouldRefuse(GateState gate, string toolName, out int failureCount, out string? lastErrorMessage) =>
        HasSpentItsAttempts(gate, toolName, out failureCount, out lastErrorMessage) && RefusingIsCheaperThanAnotherAttempt(toolName);

    /// <summary>
    /// Record what a gate-dispatched tool returned toward its streak. A success clears the
    /// tool's streaks; a failure is recorded under its error signature and under the
    /// tool's goal-level signature.
    /// </summary>
    public void ObserveNonNativeResult(GateState gate, string toolName, string resultJson) {
        // Disabled guard records nothing, so streaks neither grow nor clear while off.
        if (!RepeatedFailureGuard.IsEnabled() || string.IsNullOrEmpty(toolName)) return;
        // Native FeatureEngine tools budget their own repairs and are not recorded here.
        if (AgentToolRegistry.IsNativeFeatureEngineTool(toolName)) return;
        var signature = RepeatedFailureGuard.TryBuildFailureSignature(toolName, resultJson, out var errorMessage);
        if (signature is null) {
            // A success or unreadable result resets both streaks of this tool.
            gate.ClearRepeatedFailuresForTool(toolName);
            return;
        }

        // Each failure counts twice: once under its exact signature, once under the tool's goal
        // signature.
        gate.RecordFailureStreak(signature, toolName, errorMessage);
        // The goal-level counter keys on the BEHAVIOUR and counts every failure no
        // matter how the error text varies.
        gate.RecordFailureStreak(RepeatedFailureGuard.BuildGoalSignature(toolName), toolName, errorMessage);
    }

    /// <summary>
    /// Refusing only replaces an attempt for native FeatureEngine tools and for tools that
    /// only record state.
    /// </summary>
    private static bool RefusingIsCheaperThanAnotherAttempt(string toolName) =>
        AgentToolRegistry.IsNativeFeatureEngineTool(toolName)
        || ToolsThatOnlyRecordState.Contains(toolName);

    /// <summary>
    /// The streak reading each tool had when it was first asked about in this batch, so the
    /// verdict is a property of the batch rather than of the order the model wrote it in.
    /// </summary>
    private readonly Dictionary<string, RepeatedFailureGuard.FailureStreakReading> _atBatchStart =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tools that only record plan or status state.
    /// </summary>
    private static readonly HashSet<string> ToolsThatOnlyRecordState = new(StringComparer.OrdinalIgnoreCase) {
        "update_plan",
        "propose_design_concepts"
    };
}
