using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// Per-item outcome inside a batch. One entry per element the operation
/// addressed (one feature / one body / one open window / one visible part).
/// </summary>
public sealed record BatchItemResult
{
    /// <summary>The feature name, the body name, the document path — whatever
    /// the operation's subject is, as addressed by the caller.</summary>
    public string TargetName { get; init; } = "";

    /// <summary>
    /// Checked before ErrorType when tallying: a successful item is counted as succeeded whatever
    /// ErrorType holds.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>Set on EVERY non-success item. UNSUPPORTED marks a declared
    /// per-item exception (the feature refused this specific setting) under a
    /// partial-success run; it is what distinguishes an honest skip from a
    /// failure.</summary>
    public string? ErrorType { get; init; }

    /// <summary>Short, factual, present tense — matching the per-FEATURE chip
    /// in the Operations list (“2 issues found”, “1 issue fixed”,
    /// “no parameter to fix”).</summary>
    public string UserFacingMessage { get; init; } = "";

    /// <summary>fix_feature_warnings only: true when the feature was already
    /// inside its bound (nothing to change), false when it was solved.
    /// Drives the “No issue found / No parameter to fix” chip text.</summary>
    public bool? BoundsCompliant { get; init; }

    /// <summary>pattern_feature only: the intended instance count.</summary>
    public int Instances { get; init; } = 1;

    /// <summary>Per-item wall time in milliseconds — the number a
    /// batch-efficiency claim should be measured from, and the value
    /// <c>BatchDiagnosticsActions</c> records per item. 0 when unmeasured.</summary>
    public long DurationMs { get; init; }

    /// <summary>insert_profile only: the part was already exactly one
    /// single-sketch feature whose reference is the one edge — the 1-element
    /// terminal state a reference regression must not surface as a failure
    /// (a failed reference means ELEMENTS lost, which can never be an
    /// idempotent re-run's outcome). Wire-compatible: additive, defaults
    /// false.</summary>
    public bool AlreadyAsRequested { get; init; }
}

/// <summary>The succeeded/unsupported/failed arithmetic — one definition the
/// server (<see cref="BatchOperationResult"/>) and the UI
/// (<c>BatchRunTally</c>) both derive from, the
/// <c>FeatureInventoryDiagnosticsCounts</c> shape: an earlier review
/// showed the UI's private copy could say "no unexplained failures" for a
/// result whose explained-success flag it compared differently — the two
/// decisions MUST come from one place.</summary>
public readonly record struct BatchItemTally(
    int Succeeded,
    int Unsupported,
    int Failed,
    int Total)
{
    /// <summary>Every item succeeded — the green tick and the success sentence
    /// (matching the per-feature chips' “N issues fixed”) are allowed.</summary>
    public bool EveryItemSucceeded => Total > 0 && Succeeded == Total;

    /// <summary>“Everything the operation could address worked” — nothing
    /// failed, at least one item succeeded, and every element is accounted
    /// for (succeeded or declared-unsupported). 0/N — everything declared
    /// unsupported — is NOT a landing: dropdown chips and partial values carry
    /// the sentence, but no FeatureBatchCompleted seal may say
    /// “Run completed” for it (a review once found a
    /// <c>N=0 unsupported=1</c> seal on the outer radius apply). The rule ONE
    /// definition — the server
    /// (<see cref="BatchOperationResult.Success"/>) and the operations list
    /// decide here; before this each kept a private copy and
    /// dialog-dismissed runs could leave the seal body/status contradiction.</summary>
    public bool Landed => Failed == 0 && Succeeded > 0 && Succeeded + Unsupported == Total;

    /// <summary>A declared per-item exception counts as explained, never as
    /// an unexplained failure (the server <c>BatchOperationResult.PartialSuccess</c>
    /// doctrine, one per-item line deeper).</summary>
    public static bool IsDeclaredException(BatchItemResult item) =>
        !item.Success &&
        string.Equals(item.ErrorType, "UNSUPPORTED", StringComparison.Ordinal);

    /// <summary>
    /// Every item lands in exactly one bucket. Success wins, then a declared UNSUPPORTED exception,
    /// and anything else is Failed, including a non-success item with a null or other ErrorType. So
    /// Succeeded + Unsupported + Failed always equals Total.
    /// </summary>
    public static BatchItemTally Of(IReadOnlyList<BatchItemResult> items)
    {
        var succeeded = 0;
        var unsupported = 0;
        foreach (var item in items)
        {
            if (item.Success)
            {
                succeeded++;
            }
            else if (IsDeclaredException(item))
            {
                unsupported++;
            }
        }

        // Failed is derived by subtraction rather than counted, so it can never go negative or
        // drift from Total. For 12 items with 7 successes and 2 UNSUPPORTED, this gives Failed = 3
        // and Total = 12. An empty list gives all zeros, which is neither Landed nor
        // EveryItemSucceeded.
        return new BatchItemTally(succeeded, unsupported, items.Count - succeeded - unsupported, items.Count);
    }
}

/// <summary>
/// The one envelope every batch operation (<c>fix_feature_warnings</c>,
/// <c>delete_features</c>, <c>pattern_feature</c>, and — from the same
/// refactor — <c>close_all_documents</c>, <c>make_parts_visible</c>) returns:
/// per-item results plus one honest summary, so an MCP caller sees the same
/// shape the UI's Operations panel renders.
///
/// <para><c>TotalAttempted</c> counts the items the operation ATTEMPTED, not
/// the items that exist.</para>
/// </summary>
public sealed record BatchOperationResult : IOperationResult
{
    /// <summary>The number of items the operation attempted.</summary>
    public int TotalAttempted { get; init; }

    /// <summary>The number of items that succeeded.</summary>
    public int Succeeded { get; init; }

    /// <summary>The number of items that failed (excluding declared per-item
    /// exceptions, which are <see cref="SkippedUnsupported"/>).</summary>
    public int Failed { get; init; }

    /// <summary>Declared per-item exceptions under a partial-success run: the
    /// operation reached the item and the feature refused the requested
    /// setting (e.g. a sketch-dependency lock on <c>LPattern3D_Dual</c>).
    /// Counted separately from <see cref="Failed"/> — the same way the
    /// Operations panel's “Unsupported” huddle cards are — so an honest skip
    /// is never reported as an unexplained failure.</summary>
    public int SkippedUnsupported { get; init; }

    /// <summary>True when at least one item succeeded AND at least one item
    /// was skipped or failed — the run landed for what it could, and the
    /// per-item rows say which targets need a different species
    /// (a 7/12 pattern run should not
    /// read as a bare failure).</summary>
    public bool PartialSuccess => Succeeded > 0 && (Failed > 0 || SkippedUnsupported > 0);

    /// <summary>Per-item outcomes, in the order the operation addressed them
    /// (cycle order for sequential features; input order for parallel bodies).</summary>
    public IReadOnlyList<BatchItemResult> Items { get; init; } = Array.Empty<BatchItemResult>();

    /// <summary>The one live-run summary sentence (ONE definition —
    /// <see cref="BatchSummary"/>; nothing downstream composes its own — the
    /// feedback doc's principled fix). Present on every non-PRECONDITION_FAILED
    /// result: the deadline, no-subject and fallback shapes carry it too,
    /// through <see cref="Tallied"/> — before the shared clamp
    /// the rehearsal-only shapes re-composed "Stopped at the N-second
    /// deadline …" inline and the clamp exempted it by string-matching.</summary>
    public BatchSummary Summary { get; init; }

    /// <summary>True when the batch landed (<see cref="BatchItemTally.Landed"/>).</summary>
    public bool Success => new BatchItemTally(Succeeded, SkippedUnsupported, Failed, TotalAttempted).Landed;

    /// <summary>Optional disposition envelope. Wire-additive: clients ignore
    /// it, ScriptUndoGate may win it in place of the partial-change backstop.</summary>
    [JsonPropertyName("disposition")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public RunDisposition Disposition { get; init; }

    /// <summary>
    /// A batch has no single feature, so the IOperationResult member is always null.
    /// </summary>
    public string? FeatureName => null;

    /// <summary>
    /// This is always 0 for a batch, even when items changed the feature count.
    /// </summary>
    public int FeatureCountDelta => 0;

    /// <summary>
    /// Left null on tally-built results. Only PreconditionFailed and NoTargetsFound set it.
    /// </summary>
    public string? ErrorType { get; init; }

    /// <summary>
    /// On tally-built results this equals Summary.Sentence(). On the precondition and no-target
    /// shapes it is the caller's message.
    /// </summary>
    public string UserFacingMessage { get; init; } = "";

    /// <summary>The mutation receipt (MCP preview/apply safety contract, phase
    /// 4). Through <see cref="Tallied"/> the receipt factory is told whether the
    /// batch LANDED (<see cref="Success"/>) — a blocked batch (deadline-
    /// stopped with nothing succeeded, or every item failed) changed nothing
    /// the caller could act on.</summary>
    public MutationReceipt? MutationReceipt { get; init; }

    /// <summary>
    /// PreconditionFailed stores null rather than an empty string, so WhenWritingNull drops the
    /// field from the JSON.
    /// </summary>
    public string? Resolution { get; init; }

    public bool? RequiresHumanAction { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>Silent-substitution channel: one entry per item whose write
    /// was resolved by a non-dispatcher
    /// route, naming exactly what was substituted so "completed" never hides
    /// that the file got something else. Empty for all-dispatcher runs.</summary>
    public IReadOnlyList<string> Substitutions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Declared UNSUPPORTED items are excluded: only unexplained failures appear here, each as
    /// "TargetName: UserFacingMessage". On the precondition and no-target shapes this holds exactly
    /// the one message.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The constructors shown here never set this, so it stays 0 unless a caller fills it in.
    /// </summary>
    public long DurationMs { get; init; }

    /// <summary>Absolute paths of the documents the batch changed (a covered
    /// batch is reachable from the NORMAL
    /// shared tally — see <see cref="ToJson"/>). Empty for a fully-blocked
    /// batch.</summary>
    [JsonPropertyName("changedDocuments")]
    public IReadOnlyList<string> ChangedDocuments { get; init; }

    /// <summary>A batch diagnostics run keeps no document open (the orchestrator
    /// closes each part when it finishes, including on the deadline path), so
    /// a covered batch never retains a repair surface.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> RetainedForRepair => Array.Empty<string>();

    /// <summary>Canonical serialization for all tally-built batch results:
    /// camel-case names, null values omitted.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, _jsonOptions);

    /// <summary>The one construction path for once-per-item batch operations:
    /// counts, charter token and deadline summary come from the item list,
    /// while the orchestrator supplies the tally-chosen receipt factory. This
    /// keeps the store/release commitment point orchestrator-controlled while
    /// making result shape a shared data contract rather than eleven copies.</summary>
    public static BatchOperationResult Tallied(
        IReadOnlyList<BatchItemResult> items,
        BatchSubject subject,
        int parts,
        Func<bool, MutationReceipt?> receiptClaiming)
    {
        // The counts and the summary both come from the same item list, so the envelope's numbers
        // cannot disagree with Items. Success is later recomputed from these fields through
        // BatchItemTally.Landed.
        var tally = BatchItemTally.Of(items);
        var summary = BatchSummary.Of(subject, items, parts);
        return new BatchOperationResult
        {
            TotalAttempted = tally.Total,
            Succeeded = tally.Succeeded,
            Failed = tally.Failed,
            SkippedUnsupported = tally.Unsupported,
            Items = items,
            Summary = summary,
            UserFacingMessage = summary.Sentence(),
            Errors = items
                .Where(item => !item.Success && !BatchItemTally.IsDeclaredException(item))
                .Select(item => $"{item.TargetName}: {item.UserFacingMessage}")
                .ToArray(),
            MutationReceipt = receiptClaiming(tally.Landed)
        };
    }

    /// <summary>The one PRECONDITION_FAILED envelope (MCP wire contract, QA-D):
    /// nothing was attempted because the operation could not start, so the
    /// counts are zero POSITIVELY — building one anywhere else means
    /// rebuilding the envelope and risking counts or wire casing silently
    /// drifting from the others.</summary>
    public static BatchOperationResult PreconditionFailed(string message, string? resolution = null) =>
        new()
        {
            TotalAttempted = 0,
            Succeeded = 0,
            Failed = 0,
            ErrorType = "PRECONDITION_FAILED",
            UserFacingMessage = message,
            Resolution = string.IsNullOrEmpty(resolution) ? null : resolution,
            Errors = new[] { message }
        };

    /// <summary>A zero-subject batch result: no live body/document existed to
    /// report per item.</summary>
    /// <remarks>No <see cref="MutationReceipt"/>: no mutation landed.</remarks>
    public static BatchOperationResult NoTargetsFound(string message) =>
        new()
        {
            TotalAttempted = 0,
            Succeeded = 0,
            Failed = 0,
            ErrorType = "ERROR",
            UserFacingMessage = message,
            Errors = new[] { message }
        };

    /// <summary>
    /// This is shared by every ToJson call, so all batch results serialize with identical
    /// camel-case wire names. Properties carrying an explicit JsonPropertyName keep that name
    /// instead. Null values are omitted; other default values are written unless a property
    /// overrides the ignore condition, as Disposition does.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };
}
