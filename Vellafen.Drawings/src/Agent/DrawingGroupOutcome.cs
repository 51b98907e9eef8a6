using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Session;

namespace Vellafen.Drawings.Agent;

/// <summary>One statement of a group as it ran.</summary>
public sealed record GroupStep(string Id, string Op, ProgramOpRun Run)
{
    private const string Warning = "warning";

    private const string MoreWarnings = "warning(s)";

    /// <summary>Whether the engine answered rather than declining.</summary>
    public bool ToolAnswered => this.Run.Receipt is { } receipt && Answered(receipt);

    /// <summary>
    /// What the engine refused to do, in words, for a statement that ran but
    /// changed nothing, or <see langword="null"/> when it answered.
    /// </summary>
    public string? Declined =>
        this.Run.Receipt is not { } receipt || Answered(receipt) ? null : $"{this.Id} {this.Op} the tool answered {receipt.Status.ToString().ToLowerInvariant()}: {receipt.Message}";

    /// <summary>
    /// The warnings the engine answered with, in words, or
    /// <see langword="null"/> when it answered without any.
    /// </summary>
    /// <remarks>
    /// They do not change what the drawing did or whether the step is judged,
    /// but the agent is the one acting on it and needs every one of them.
    /// </remarks>
    public string? Warned =>
        this.Run.Receipt is { Warnings.Count: > 0 } receipt
            ? this.Id + " " + this.Op + " warned: " + DocumentModelDiff.Bounded((from warning in receipt.Warnings select (Warning, warning)).ToList(), MoreWarnings)
            : null;

    /// <summary>
    /// OK, Noop and Unverified count as an answer; any other status is a decline and is rendered
    /// through Declined.
    /// </summary>
    private static bool Answered(ToolReceipt receipt) =>
        receipt.Status is ToolStatus.OK or ToolStatus.Noop or ToolStatus.Unverified;

    /// <summary>
    /// The steps of the statements, in execution order, each paired with the
    /// run that carries its id.
    /// </summary>
    public static IReadOnlyList<GroupStep> Of(IReadOnlyList<OpStatement> statements, IReadOnlyList<ProgramOpRun> runs)
    {
        ArgumentNullException.ThrowIfNull(statements);
        ArgumentNullException.ThrowIfNull(runs);

        // Ids come from the statement's position when it has none of its own, so the second Select
        // indexes statements by the same position; Single throws when no run, or more than one,
        // carries an id.
        return statements
            .Select((statement, index) => OpStatementChecker.IdOf(statement, index))
            .Select((id, index) => new GroupStep(id, statements[index].Op, runs.Single(run => run.OpId == id)))
            .ToList();
    }
}

/// <summary>
/// What one group wrought, and whether it held, judged the way the engine does.
/// </summary>
/// <remarks>
/// The judgement is the session's own — the same
/// <see cref="GroupReadBackVerdict"/> the write was judged by — and is computed
/// once, where the evidence is. Nothing here reads a file again or repeats a
/// check.
///
/// The render states what the engine established and what it did not see out
/// of, and it states a group that did not run as exactly that rather than as a
/// verdict on the sheet.
/// </remarks>
public sealed record DrawingGroupOutcome
{
    /// <summary>What the agent is told when there was nothing to put back: the file never changed.</summary>
    public const string NothingToUndo = "the drawing did not change, so there is no group to undo";

    private const string LineBreak = "\n";

    private DrawingGroupOutcome(
        string? group,
        IReadOnlyList<GroupStep> steps,
        GroupReadBackVerdict? verdict,
        string? unread)
    {
        this.Group = group;
        this.Steps = steps;
        this.Verdict = verdict;
        this.Unread = unread;
    }

    /// <summary>The identity of the group the write recorded, or <see langword="null"/> when the drawing did not change.</summary>
    public string? Group { get; }

    /// <summary>The statements of the group that ran, as judged.</summary>
    public IReadOnlyList<GroupStep> Steps { get; }

    /// <summary>The engine's own judgement of the group, or <see langword="null"/> when the drawing could not be read back.</summary>
    public GroupReadBackVerdict? Verdict { get; }

    /// <summary>Why the drawing could not be read back, when it could not, in words.</summary>
    public string? Unread { get; }

    /// <summary>What the engine did about a saved change, or <see langword="null"/> when there was nothing to save.</summary>
    public DrawingSaveResult? Save { get; init; }

    /// <summary>
    /// The group judged the way the engine judges a write: the engine's verdict
    /// over the drawing before the group and after it.
    /// </summary>
    public static DrawingGroupOutcome Judged(string group, IReadOnlyList<GroupStep> steps, GroupReadBackVerdict verdict) =>
        new(group, steps, verdict ?? throw new ArgumentNullException(nameof(verdict)), null);

    /// <summary>The drawing could not be read back, so nothing the group did is proven.</summary>
    public static DrawingGroupOutcome NotReadBack(string group, IReadOnlyList<GroupStep> steps, string why) =>
        new(group, steps, null, !string.IsNullOrWhiteSpace(why) ? why : throw new ArgumentException("say why", nameof(why)));

    /// <summary>Whether the drawing is, as far as the engine can give, what the group wrought.</summary>
    public bool Holds =>
        this.Verdict is not null
        && this.Steps.All(step => step is { Run.Dispatched: true, ToolAnswered: true } && this.Judged(step) && step.Run.Checks.All(check => !check.Unmet))
        && this.Verdict.Statements.All(statement => statement.Outcome != ReadBackOutcome.NotObserved)
        && this.Save is not { Saved: false };

    /// <summary>The line result.data.outcome carries.</summary>
    public string Render()
    {
        // A null group means the drawing never changed, so the head line says there is nothing to
        // undo instead of naming a group.
        string[] head = [this.Group is { } group ? "group " + group + ":" : NothingToUndo];

        // Lines are ordered: unrun steps, declines, failed own checks, warnings, unjudged steps,
        // then the verdict or why there is none, then the save result last.
        return string.Join(
            LineBreak,
            head.Concat(this.Steps.Where(step => !step.Run.Dispatched).Select(step => $"{step.Id} {step.Op} did not run: {step.Run.Marker}"))
                .Concat(this.Steps.Select(step => step.Declined).OfType<string>())
                .Concat(this.Steps.Where(step => step.Run.Dispatched && step.Run.State == ProgramOpState.Deviated).Select(step => $"{step.Id} {step.Op} ran, but its own check says {step.Run.Marker}"))
                .Concat(this.Steps.Select(step => step.Warned).OfType<string>())
                .Concat(this.Steps.Where(step => this.Verdict is not null && step.Run.Dispatched && step.ToolAnswered && !this.Judged(step)).Select(step => $"{step.Id} {step.Op} ran but was not judged: neither read holds the sheet it ran on"))
                .Append(this.Verdict?.Render() ?? "the drawing could not be read back (" + this.Unread + "), so nothing this group did is proven")
                .Concat(this.Save is { } save ? [Saved(save)] : Array.Empty<string>()));
    }

    /// <summary>Whether the verdict judged this group's own statement on both reads.</summary>
    private bool Judged(GroupStep step) =>
        this.Verdict is { } verdict
        && verdict.Statements.Any(statement => string.Equals(statement.Statement, step.Id, StringComparison.Ordinal));

    /// <summary>
    /// A successful save lists its notices after "saved", for example "saved; notice A; notice B".
    /// </summary>
    private static string Saved(DrawingSaveResult save) =>
        save.Saved ? string.Join("; ", new[] { "saved" }.Concat(save.Notices)) : "not saved: " + save.Reason;
}

/// <summary>What the `undo` statement said, in words.</summary>
public sealed record UndoVerdict(bool Restored, string Text);

/// <summary>Putting a drawing group back, and what that did.</summary>
/// <remarks>
/// Undo is answered by the group the session recorded when it ran, refused
/// when the drawing no longer reads as the group left it, and proven by the
/// model read back after the restore.
/// </remarks>
public static class DrawingGroupUndo
{
    private const string ClockSeparator = "; ";

    /// <summary>
    /// Why a group cannot be put back, because what it did is not what the
    /// drawing now reads — or <see langword="null"/> when putting it back is clean.
    /// </summary>
    public static string? ChangedSince(DrawingGroup group, DrawingDocumentModel current)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(current);

        if (group.After is not { } after)
        {
            return group.Id + " was never read back after it ran, so there is no telling whether the drawing changed since";
        }

        // The group's after-read must match the drawing now; any difference was made since the
        // group, and restoring the snapshot would erase it.
        DocumentModelMatch match = DocumentModelMatch.Between(after, current);

        return match.Holds
            ? null
            : $"the drawing changed after {group.Id} ({match.Differences}), so putting {group.Id} back would take those "
              + "changes away too";
    }

    /// <summary>
    /// Why the drawing may have changed since <paramref name="group"/> went
    /// unread, in words — or <see langword="null"/> when what left the drawing
    /// is the file as it now stands.
    /// </summary>
    /// <remarks>
    /// Undo puts back the model, so every part of the drawing no read has shown
    /// is a part that putting it back would destroy: a save since the group, or
    /// changes that are not saved, stand in the way.
    /// </remarks>
    public static string? Unseen(DrawingGroup group, DrawingDocumentState now)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(now);

        string name = Path.GetFileName(group.DrawingPath);

        if (group.Left is not { } left)
        {
            return group.Id + " kept no record of the file it left, so there is no telling whether '" + name + "' changed since";
        }

        // A different file record means a save landed after the group, and that save may hold
        // changes no model read shows.
        if (left.File != now.File)
        {
            return $"'{name}' was saved after {group.Id}, and putting {group.Id} back would take away what was saved, "
                   + "including changes the read cannot show";
        }

        // Nothing unsaved and the same file means the file is exactly what the group left, so undo
        // has nothing else to destroy.
        if (!now.Unsaved)
        {
            return null;
        }

        // The file was clean when the group left it, so every unsaved change now came after the
        // group.
        if (!left.Unsaved)
        {
            return $"'{name}' has changes since {group.Id} that are not saved, and putting {group.Id} back would take them away";
        }

        // Both sides are unsaved, so changes from before and after the group share the same
        // unsaved state and cannot be separated.
        return $"'{name}' has changes that are not saved, and since {group.Id}'s own save did not land they cannot be told apart "
               + $"from changes made after it, which putting {group.Id} back would take away";
    }

    /// <summary>
    /// What restoring the snapshot proved about the model: the restored model
    /// is normally the one that was read before the group. When it is not,
    /// this reports what the engine saw rather than what the file proves.
    /// </summary>
    public static UndoVerdict Proof(DrawingGroup group, DrawingDocumentModel restored)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(restored);

        DocumentModelMatch match = DocumentModelMatch.Between(group.Before, restored);

        // Same holds only for an exact match; anything else falls through to the switch below.
        if (match is { Same: true })
        {
            return new UndoVerdict(Restored: true, group.Id + " is undone: the drawing reads exactly as it did before it");
        }

        return match switch
        {
            ({ ClockDrift: null } mismatch) => new UndoVerdict(
                Restored: false,
                $"{group.Id} was copied back from its snapshot, but the drawing does not read as it did "
                + $"before {group.Id}: {mismatch.Differences}"),

            // The restored model differs only in fields the sheet format reads
            // off the clock, so it is the drawing as it stood before the group.
            var clock => new UndoVerdict(
                Restored: true,
                $"{group.Id} is undone: the drawing reads as it did before it, apart from fields the "
                + $"sheet format reads off the clock ({string.Join(ClockSeparator, clock.ClockDrift!)})"),
        };
    }
}
