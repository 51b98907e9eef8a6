using System.Globalization;
using System.IO;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Session;

/// <summary>
/// <b>A mutation to a drawing in the open model, named and reversible as one piece.</b>
///
/// <para>
/// The drawing in the open model is not a file: SolidWorks holds it, and a drafter's deletion, move, or
/// note confirmation lives there until a write puts it on disk. The ledger
/// remembered only that SOMETHING was put there, so the drafter asked "undo your signing" had nothing to
/// name: her own deletion and that signing (both still open, unsaved) were one composite snapshot,
/// indistinguishable, and a whole sheet is far too coarse a tool to take back one note with without
/// destroying the rest. A group is the remedy: one thread's changes to the open
/// drawing, named "g1", "g2", and so on, grouping EVERY edit of that thread, the tools' and the drafter's
/// own (which coalesce into one behind the timeline). One ledger holds one snapshot between
/// two writes, and every new write replaces it, so the ledger keeps only its LATEST group:
/// an older one's snapshot is gone. "Undo g2" names that; "undo g1" would be refused, with
/// a reason, exactly as a superseded revision was.
/// </para>
///
/// <para>
/// Undone is not severed: the group stays in History, so what was done can be named and
/// asked about and done again. "Do it again" is a new write, and the ground truth lays it
/// over whatever the drafter has moved since, which is how two drafters agree before one signs.
/// </para>
/// </summary>
/// <param name="Id">Issued at the write, "g1", "g2", ... for this chat, and for this chat only.</param>
/// <param name="DrawingPath">The drawing the model held when the group was recorded; the group is for that one.</param>
/// <param name="SnapshotPath">The file holding the drawing as it was before this group (its own model copy).</param>
/// <param name="Before">The DDM of this same file as it was read before this group.</param>
public sealed record DrawingGroup(string Id, string DrawingPath, string SnapshotPath, DrawingDocumentModel Before)
{
    /// <summary>The DDM of this same file as it read after this group (null: it could not be read back).</summary>
    public DrawingDocumentModel? After { get; init; }

    /// <summary>What this same file was left as in the model after this group.</summary>
    public DrawingDocumentState Left { get; init; }

    /// <summary>The checkpoint this group puts back: its id and its snapshot.</summary>
    public DrawingCheckpoint Checkpoint => new(Id, SnapshotPath);
}

/// <summary>
/// How <see cref="DrawingGroupLedger.Pick"/> answered: the group to undo to (null when the request cannot
/// be honoured), and why not when it cannot. THE GROUP HELD BY THE MODEL IS THE ONLY ONE THIS CHAT CAN
/// UNDO: asking for "g2" while "g3" is what the model holds is an error, said in the
/// words of the file when "g2" changed a different one.
/// </summary>
public sealed record DrawingGroupPick(DrawingGroup? Group, string? Refusal)
{
    /// <summary>
    /// A pick that names a group always carries no refusal, so callers can branch on Group alone.
    /// </summary>
    public static DrawingGroupPick Of(DrawingGroup group) => new(group, null);

    /// <summary>
    /// A refusal never carries a group: the request is either honoured whole or not at all.
    /// </summary>
    public static DrawingGroupPick Refused(string refusal) => new(null, refusal);
}

/// <summary>
/// What <see cref="DrawingGroupLedger.Record"/> answered: the group now held, and the snapshot of the
/// group it replaced when that snapshot is no longer held and may be swept.
/// </summary>
/// <param name="Group">The group just recorded.</param>
/// <param name="Released">The replaced group's snapshot file, or null when nothing was released.</param>
public sealed record DrawingGroupHeld(DrawingGroup? Group, string? Released);

/// <summary>
/// <b>THE GROUPS EACH CHAT STILL HOLDS</b>: the currently held group per conversation, to
/// undo, do again, or name to History. Groups are refused between chats ("Do it again" in another
/// conversation takes none of this one's, sharing would interleave as surely as file names did), and a
/// group is refused once a newer one has been recorded, because one ledger holds one snapshot between two
/// writes and the newer group's snapshot is the newer standing: restoring the older would retreat both,
/// silently. Process-lifetime, as
/// every conversation's is.
/// </summary>
public sealed class DrawingGroupLedger
{
    /// <summary>What a group's label is made of: "g" then its number, "g1" through.</summary>
    public const string IdPrefix = "g";

    /// <summary>
    /// One gate guards both the latest group and the issue counter, so an id is never issued twice
    /// and a reader never sees a group half replaced.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// At most one group is held at a time; null means there is nothing this ledger can undo.
    /// </summary>
    private DrawingGroup? _latest;
    /// <summary>
    /// Counts every group ever recorded, undone or forgotten ones included, so ids keep rising and
    /// are never reused within this ledger.
    /// </summary>
    private int _issued;

    /// <summary>The file holding what <b>Undo</b> would put back, and so the file a sweep must not delete: a model copy has no home until now.</summary>
    public string? HeldSnapshot
    {
        // Read under the gate so a sweep racing a Record sees either the old snapshot or the new
        // one, never a torn state.
        get
        {
            lock (_gate)
            {
                return _latest?.SnapshotPath;
            }
        }
    }

    /// <summary>
    /// One thread's drawing-tool changes on this drawing, recorded as a group,
    /// REPLACING whatever the ledger held: there is one snapshot, so after this write the older group has
    /// no way back and is gone, and one whose snapshot file is not the new one is released
    /// in the same breath, its file to be swept.
    /// </summary>
    /// <param name="drawingPath">The drawing file this write wrote.</param>
    /// <param name="snapshotPath">The file holding the drawing as it was before this group's change (its own model copy).</param>
    /// <param name="before">The DDM of this same file as it was read before this group.</param>
    /// <param name="after">The DDM of this same file as it reads after (null: it could not be read back).</param>
    /// <param name="left">What this same file was left as in the model.</param>
    public DrawingGroupHeld Record(
        string drawingPath,
        string snapshotPath,
        DrawingDocumentModel before,
        DrawingDocumentModel? after,
        DrawingDocumentState left)
    {
        // Both paths are required: a group that cannot name its drawing or its snapshot could
        // never be picked or restored.
        ArgumentException.ThrowIfNullOrWhiteSpace(drawingPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotPath);
        // After may be null (the file could not be read back), but Before may not: it is what an
        // undo compares against.
        ArgumentNullException.ThrowIfNull(before);

        lock (_gate)
        {
            // Captured before overwriting so its snapshot can be offered for release in the same
            // locked step.
            var replaced = _latest;
            // The counter is bumped before formatting, so the first group is "g1", then "g2", and
            // invariant culture keeps the digits plain in every locale.
            _latest = new DrawingGroup(
                IdPrefix + (++_issued).ToString(CultureInfo.InvariantCulture),
                drawingPath,
                snapshotPath,
                before)
            {
                After = after,
                Left = left,
            };
            // Released is null when the new group reuses the replaced group's snapshot file, so a
            // sweep never deletes the file the new group still needs.
            return new DrawingGroupHeld(_latest, Released(replaced, snapshotPath));
        }
    }

    /// <summary>
    /// Which group <b>Undo</b> would put back on this drawing, optionally checked
    /// against the id the drafter named.
    /// </summary>
    public DrawingGroupPick Pick(string drawingPath, string? named)
    {
        // Only the drawing is required; a null name means "whatever is held for this drawing".
        ArgumentException.ThrowIfNullOrWhiteSpace(drawingPath);

        lock (_gate)
        {
            // Only the file name goes into refusals, so messages stay short whatever folder the
            // drawing lives in.
            var name = Path.GetFileName(drawingPath);
            var latest = _latest;
            // Drawings are matched with DocumentPath.Same, the same rule Forget uses, so a path
            // spelled differently still finds its group.
            var forThisFile = latest is not null && DocumentPath.Same(latest.DrawingPath, drawingPath)
                ? latest
                : null;

            // With no name given, the only question is whether the held group belongs to this
            // drawing.
            if (named is null)
            {
                return forThisFile is not null
                    ? DrawingGroupPick.Of(forThisFile)
                    : DrawingGroupPick.Refused(
                        $"no group this chat can still undo changed {name}, so there is nothing to put back");
            }

            // The name is trimmed and compared ignoring case, so " G2 " matches "g2"; any other
            // id, older ones included, is refused because only the latest snapshot survives.
            if (latest is null || !string.Equals(latest.Id, named.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The refusal tells the drafter which id would work here, or that none would.
                var answer = forThisFile is not null
                    ? $"and that is {forThisFile.Id}"
                    : "and it has none on this drawing";
                return DrawingGroupPick.Refused(
                    $"'{named}' is not a group this chat can undo; only its latest group can be undone, {answer}");
            }

            // The name matched but the group changed another drawing; restoring it here would put
            // back the wrong file, so the refusal names both files.
            return forThisFile is not null
                ? DrawingGroupPick.Of(forThisFile)
                : DrawingGroupPick.Refused(
                    $"{latest.Id} changed {Path.GetFileName(latest.DrawingPath)}, not the drawing in front ({name})");
        }
    }

    /// <summary>
    /// The group an undo put back is GONE: it leaves this ledger and names its now-free
    /// snapshot, whose work the file copy still carries.
    /// </summary>
    /// <returns>The released group's own model copy, for the file sweep to delete; null when it is not what this ledger holds.</returns>
    public string? Undone(DrawingGroup group)
    {
        // Null is rejected early; anything else that is not the held instance simply yields null.
        ArgumentNullException.ThrowIfNull(group);

        lock (_gate)
        {
            // Compared by reference, not record equality: a copy with the same fields from an
            // earlier pick must not release a group recorded since.
            return Drop(ReferenceEquals(_latest, group));
        }
    }

    /// <summary>
    /// The group on this drawing is GONE because the drawing is: its sheet left the thread
    /// (excused by the stand-down notice), so its "undo" has no sheet to put back. Same
    /// release as an undo, under the name the drawing ended instead of the name the drafter gave.
    /// </summary>
    public string? Forget(string drawingPath)
    {
        // Unlike Undone, this drops by drawing path, for callers that no longer hold the group
        // instance.
        ArgumentException.ThrowIfNullOrWhiteSpace(drawingPath);

        lock (_gate)
        {
            // Read once under the gate so the path test and the drop judge the same group.
            var latest = _latest;
            return Drop(latest is not null && DocumentPath.Same(latest.DrawingPath, drawingPath));
        }
    }

    /// <summary>Ends the ledger's record of this group and names the file it was holding.</summary>
    private string? Drop(bool drops)
    {
        // Returns null both when the condition fails and when nothing is held, so a second undo or
        // forget is harmless.
        if (!drops || _latest is not { } group)
        {
            return null;
        }

        // Cleared before returning the path, so HeldSnapshot no longer protects the file the
        // caller is about to sweep.
        _latest = null;
        return group.SnapshotPath;
    }

    /// <summary>
    /// The group a record REPLACED, named when the replacement left it nothing: its snapshot is no longer
    /// the one this ledger holds.
    /// </summary>
    private static string? Released(DrawingGroup? replaced, string kept) =>
        replaced is not null && !string.Equals(replaced.SnapshotPath, kept, StringComparison.OrdinalIgnoreCase)
            ? replaced.SnapshotPath
            : null;
}

/// <summary>
/// <b>THE THREAD'S DRAFT SHEET</b>: what this conversation's session manager last saved as a
/// sheet and the model its views came from. The session manager is one over the whole SolidWorks
/// process, and so is the open drawing's SuppressionState, so without this a drawing adopted by
/// another thread would inherit this thread's drafting, amount and fixture and read as no trouble at all:
/// the thread could be told the wrong sheet had "finished". Matched by DocumentPath.Same on both
/// dimensions, the ledgers' own rule. The session into which the sheet is adopted is
/// disposed before the next begin, so the note describes the session the model still holds.
/// </summary>
/// <param name="drawingPath">The sheet this thread saved, as SolidWorks reported the save.</param>
/// <param name="modelPath">The model those views came from (the probe's copy, never the source).</param>
public sealed class SessionDraft(
    string drawingPath,
    string modelPath,
    Contracts.DrawingPlan plan,
    IReadOnlyList<string> createdViews)
{
    /// <summary>The sheet this thread saved, as SolidWorks reported the save.</summary>
    public string DrawingPath { get; } = Required(drawingPath, nameof(drawingPath));

    /// <summary>The model those views came from (the probe's copy, never the source).</summary>
    public string ModelPath { get; } = Required(modelPath, nameof(modelPath));

    /// <summary>What was saved: a reply over these refusals saved nothing and stays unclaimed.</summary>
    public Contracts.DrawingPlan Plan { get; } = plan;

    /// <summary>The manager's returned names, in plan order, for split_views on a later attach.</summary>
    public IReadOnlyList<string> CreatedViews { get; } = createdViews;

    /// <summary>The same sheet and views AFTER SaveAs moved the sheet: the stored path follows the move, so a later attach dedups correctly.</summary>
    public SessionDraft SavedAs(string drawingPath) => new(drawingPath, ModelPath, Plan, CreatedViews);

    /// <summary>True for the sheet the thread most recently saved, in either SLASH WORLD.</summary>
    public bool Draws(string drawingPath) => DocumentPath.Same(drawingPath, DrawingPath);

    /// <summary>True when this is the thread's own sheet, by the part behind its views.</summary>
    public bool Drew(string modelPath) => DocumentPath.Same(modelPath, ModelPath);

    /// <summary>
    /// A blank path would make Draws and Drew match nothing, so construction refuses it instead.
    /// </summary>
    private static string Required(string path, string parameter) =>
        !string.IsNullOrWhiteSpace(path)
            ? path
            : throw new ArgumentException("A session draft names the drawing it saved and the model it drew.", parameter);
}
