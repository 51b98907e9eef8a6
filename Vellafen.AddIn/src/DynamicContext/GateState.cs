using Vellafen.AddIn.Core.Concepts;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Everything the per-turn policy guard reads and writes: the core edit receipts, the post-mutation
/// verification state, the repeated-failure ledgers, and the blocked-tool counter the guard trips on.
/// It is handed through the turn as one object, constructed once per user turn, because the guard
/// instance is recreated for every inner loop.
/// </summary>
public sealed class GateState
{
    /// <summary>
    /// Keys compare ordinally, so mutation ids that differ only in case are kept as separate
    /// receipts.
    /// </summary>
    private readonly Dictionary<string, MutationReceipt> _runMutationReceipts = new(StringComparer.Ordinal);

    public OutstandingInterference?        OutstandingInterference { get; set; }
    /// <summary>The core's last successful edit receipt.</summary>
    public MutationReceipt?                CurrentMutationReceipt {
        get => _currentMutationReceipt;
        set
        {
            _currentMutationReceipt = value;
            // Setting the current receipt also files it by id, so RunMutationReceipts always holds
            // every receipt ever made current through this setter.
            RecordRunMutationReceipt(value);
        }
    }

    /// <summary>Every edit receipt this run recorded, keyed by mutation id.</summary>
    public IReadOnlyDictionary<string, MutationReceipt> RunMutationReceipts => _runMutationReceipts;

    /// <summary>Records a receipt under its mutation id.</summary>
    public void RecordRunMutationReceipt(MutationReceipt receipt)
    {
        // Null receipts and receipts with no mutation id are not filed; a later receipt with the
        // same id replaces the earlier one.
        if (receipt is not null && !string.IsNullOrEmpty(receipt.MutationId))
            _runMutationReceipts[receipt.MutationId] = receipt;
    }

    /// <summary>Makes a carried receipt current and takes over its verification evidence.</summary>
    public void AdoptCarriedMutationReceipt(MutationReceipt carried)
    {
        // Unlike the setter, adopting does not file the receipt in RunMutationReceipts, and its
        // evidence is appended to whatever evidence is already current.
        _currentMutationReceipt = carried;
        if (carried is not null) CurrentVerificationEvidence.AddRange(carried.Verification.Evidence);
    }

    /// <summary>Forgets a recorded receipt, and the current one when it carries the same id.</summary>
    public void ForgetMutationReceipt(string? mutationId)
    {
        // A null or empty id forgets nothing, not even a current receipt whose own id is empty.
        if (string.IsNullOrEmpty(mutationId)) return;
        _runMutationReceipts.Remove(mutationId);
        // The current receipt is cleared only when its id matches ordinally, the same way the
        // dictionary compares keys.
        if (_currentMutationReceipt is { } current
            && string.Equals(current.MutationId, mutationId, StringComparison.Ordinal))
            _currentMutationReceipt = null;
    }

    public string?                         PendingMutationToolName {
        get; set; }
    public string?                         PendingMutationResultJson {
        get; set; }

    public IReadOnlyDictionary<string, object?>? PendingMutationInput { get; set; }
    public bool                            LastNativeMutationFailed { get; set; }

    internal UndoTargetDependents? UndoTargetDependents {
        get; set; }
    /// <summary>How many tools the guard has stopped so far.</summary>
    public int                             RunnerBlockedToolCount { get; set; }
    public string?                         LastRunnerBlockedReason { get; set; }
    public string?                         RunnerBlockHardStopSummary { get; set; }

    public bool                            RollbackFailureIsFatal { get; set; }

    public string?                         ComConnectionLostSummary { get; set; }
    public bool                            FinalAcceptanceProbeAutoRun { get; set; }
    public bool                            PendingCreateFromLastStep { get; set; }

    public int                             ConsecutiveCreateRevertCycles { get; set; }

    public bool                            PlanningBlockedOnUserPrecondition { get; set; }

    public string?                         LastNativeFailureSignature { get; set; }
    public string?                         LastNativeFailureGoalSignature { get; set; }
    public string?                         LastNativeFailureToolName { get; set; }
    public string?                         LastNativeFailureMessage { get; set; }

    /// <summary>How often each failure signature has failed.</summary>
    public Dictionary<string, int>         RepeatedNativeFailureCounts { get; } = new(StringComparer.Ordinal);

    /// <summary>The round in which each failure signature was last counted.</summary>
    private readonly Dictionary<string, int>    _repeatedNativeFailureLastRound = new(StringComparer.Ordinal);

    public HashSet<string>                 RepeatedFailureNudgedSignatures { get; } = new(StringComparer.Ordinal);
    /// <summary>The tools already paroled once after progress.</summary>
    private readonly HashSet<string>            _toolsParoledAfterProgress = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The most recent failure message per tool.</summary>
    private readonly Dictionary<string, string> _lastFailureMessageByTool = new(StringComparer.OrdinalIgnoreCase);
    public List<VerificationEvidence> CurrentVerificationEvidence { get; } = new();
    public Dictionary<string, FailedCall>  FailedCallsByArguments { get; } = new(StringComparer.Ordinal);

    public HashSet<string>                 FeaturesKeptForRepair { get; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string>                 MacrosRedirectedToNative { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, int>         RunnerBlockedStreakByToolReason { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string>                 CircleBossSteeredSketches { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The verification reads the agent has gathered, so the gate credits what the agent really verified.</summary>
    public Dictionary<string, string>      AutoVerificationProbeResults { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool                            PostMutationVerificationRequired { get; set; }
    public bool                            PostMutationVerificationSatisfied { get; set; }
    public bool                            PostMutationSawHierarchyProbe { get; set; }
    public bool                            PostMutationSawStructuralOrVisualProbe { get; set; }
    public string?                         AutoVerifyExhaustedForReceipt { get; set; }
    public bool                            PostMutationReceiptSelfVerified { get; set; }

    /// <summary>Mutations accepted since the model last looked at the part.</summary>
    public int                             MutationsSinceLastLook { get; set; }
    /// <summary>Whether a shaping feature is still waiting for a look.</summary>
    public bool                            ShapingFeatureAwaitingALook { get; set; }
    public string?                         ArmedMutationId { get; set; }

    private Vellafen.FeatureEngine.Contracts.MutationReceipt? _currentMutationReceipt;
    /// <summary>The newest diagnosable native failure.</summary>
    private (string Signature, string ToolName, string Message)? _lastNativeFailure;

    /// <summary>
    /// Counts every call with no per-round check; for example, three calls with one signature
    /// return 1, 2 and 3. An empty tool name still counts but records no message.
    /// </summary>
    public int RecordFailureStreak(string signature, string toolName, string errorMessage)
    {
        RepeatedNativeFailureCounts.TryGetValue(signature, out var streak);
        streak++;
        RepeatedNativeFailureCounts[signature] = streak;
        // Only the newest message per tool is kept, and ReadFailureStreak reports it.
        if (!string.IsNullOrEmpty(toolName)) _lastFailureMessageByTool[toolName] = errorMessage;
        return streak;
    }

    /// <summary>Counts a failure and remembers it as the newest one.</summary>
    public int RecordNativeFailure(string signature, string toolName, string errorMessage)
        => RememberLastNativeFailure(signature, toolName, errorMessage, RecordFailureStreak(signature, toolName, errorMessage));

    /// <summary>Counts a failure once per round; a repeat within the same round only refreshes the newest failure.</summary>
    public int RecordNativeFailure(string signature, string toolName, string errorMessage, int round)
    {
        // A signature never seen reads round 0, so a first failure in round 0 is treated as a
        // repeat in that round and is not counted.
        _repeatedNativeFailureLastRound.TryGetValue(signature, out var lastRound);
        if (lastRound != round) {
            _repeatedNativeFailureLastRound[signature] = round;
            return RecordNativeFailure(signature, toolName, errorMessage);
        }

        // A same-round repeat returns the current count unchanged; that count is 0 when the
        // signature was first seen in round 0.
        RepeatedNativeFailureCounts.TryGetValue(signature, out var count);
        return RememberLastNativeFailure(signature, toolName, errorMessage, count);
    }

    /// <summary>
    /// The last-failure fields always take the newest failure, but _lastNativeFailure skips goal
    /// signatures, so a later clear can fall back to the newest non-goal failure.
    /// </summary>
    private int RememberLastNativeFailure(string signature, string toolName, string errorMessage, int count)
    {
        LastNativeFailureSignature = signature;
        LastNativeFailureToolName = toolName;
        LastNativeFailureMessage = errorMessage;
        // A goal's signature is not a diagnosable runner failure.
        if (!RepeatedFailureGuard.IsGoalSignature(signature))
            _lastNativeFailure = (signature, toolName, errorMessage);
        return count;
    }

    /// <summary>After progress on one tool, steps every other tool's exhausted goal streak back below the limit, once per tool, and returns the tools it paroled.</summary>
    public IReadOnlyList<string> ParoleExhaustedToolsAfterProgress(string succeededToolName)
    {
        List<string>? paroledTools = null;
        // The keys are copied first because the loop writes back into the same dictionary while it
        // iterates.
        foreach (var key in RepeatedNativeFailureCounts.Keys.ToList()) {
            // Only goal signatures with a streak of at least 6 count as exhausted; anything below
            // is left as it is.
            if (!RepeatedFailureGuard.IsGoalSignature(key) || RepeatedNativeFailureCounts[key] < 6) continue;
            // Keys are expected to look like "tool|...". A key with no separator, or one that
            // starts with it, names no tool and is skipped.
            var separator = key.IndexOf('|');
            if (separator <= 0) continue;
            var toolName = key[..separator];
            if (string.Equals(toolName, succeededToolName, StringComparison.OrdinalIgnoreCase)) continue;
            // A tool is paroled at most once in the life of this object. After that, Add returns
            // false and the tool's streak stays exhausted.
            if (!_toolsParoledAfterProgress.Add(toolName)) continue;
            // Setting the streak to 5 puts it one failure below the threshold of 6, so one more
            // goal failure exhausts the tool again.
            RepeatedNativeFailureCounts[key] = 5;
            (paroledTools ??= new List<string>()).Add(toolName);
        }
        // Returns a shared empty array when nothing was paroled, so a caller gets no list to fill.
        return paroledTools ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    /// <summary>Reads a tool's failure streak from the ledger: the highest per-call streak, the highest goal-level streak and the tool's last failure message.</summary>
    public RepeatedFailureGuard.FailureStreakReading ReadFailureStreak(string toolName)
    {
        // With no tool name, or no streaks at all, the reading is None, even when a message is
        // stored for that tool.
        if (string.IsNullOrEmpty(toolName) || RepeatedNativeFailureCounts.Count == 0)
            return RepeatedFailureGuard.FailureStreakReading.None;
        // Matching on the "tool|" prefix ignores case, so "Extrude" also counts keys that start
        // with "extrude|".
        var prefix = toolName + "|";
        var argStreak = 0;
        var goalStreak = 0;
        foreach (var entry in RepeatedNativeFailureCounts) {
            if (!entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // The largest goal streak and the largest argument streak are kept apart; they are
            // never added together.
            if (RepeatedFailureGuard.IsGoalSignature(entry.Key)) goalStreak = Math.Max(goalStreak, entry.Value);
            else argStreak = Math.Max(argStreak, entry.Value);
        }
        _lastFailureMessageByTool.TryGetValue(toolName, out var message);
        return new RepeatedFailureGuard.FailureStreakReading(argStreak, goalStreak, message);
    }

    public void ClearRepeatedFailuresForTool(string? toolName)
    {
        if (string.IsNullOrEmpty(toolName)) return;
        // Lower-casing the prefix has no effect on the match below, which ignores case anyway.
        var prefix = toolName.ToLowerInvariant() + "|";
        // Removes every streak keyed by this tool, goal-level ones included.
        List<string>? removedKeys = null;
        // Keys are collected before removal because removing from a dictionary while enumerating
        // it throws.
        foreach (var key in RepeatedNativeFailureCounts.Keys) {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) (removedKeys ??= new List<string>()).Add(key);
        }
        _lastFailureMessageByTool.Remove(toolName);
        if (removedKeys is not null) {
            foreach (var key in removedKeys) {
                RepeatedNativeFailureCounts.Remove(key);
                _repeatedNativeFailureLastRound.Remove(key);
                // The round marker and the nudge flag go with the count, so if the signature comes
                // back it starts fresh, as if never seen.
                RepeatedFailureNudgedSignatures.Remove(key);
            }
        }
        // This runs even when no key was removed, so the last-failure fields are reset to the
        // remembered non-goal failure every time.
        PointLastNativeFailureAtTheStreakThatSurvives();
    }

    /// <summary>Drops the remembered failure when its streak was cleared, and points the last-failure fields at what remains.</summary>
    private void PointLastNativeFailureAtTheStreakThatSurvives()
    {
        // The remembered failure is dropped only when its signature's count is gone, so the public
        // fields never point at a cleared streak.
        if (_lastNativeFailure is { } pinned && !RepeatedNativeFailureCounts.ContainsKey(pinned.Signature))
            _lastNativeFailure = null;
        // A goal failure recorded after the remembered one is overwritten here, because goal
        // failures are never remembered.
        LastNativeFailureSignature = _lastNativeFailure?.Signature;
        LastNativeFailureToolName = _lastNativeFailure?.ToolName;
        LastNativeFailureMessage = _lastNativeFailure?.Message;
    }
}
