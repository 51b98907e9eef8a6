using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

// The one-level undo for the edits that this agent itself makes to a drawing.
//
// Edits are kept PER DRAWING, keyed on the drawing's path, so the only edits this can ever undo on a drawing are the ones
// that were made to that drawing.
//
// What is being undone is only ever reversed by SOLIDWORKS' own undo stack. So the undo asks SolidWorks, and then it checks.
//
// One level per tool: the user's typed "undo" means the last edit and no other.
public sealed class AgentDrawingUndo
{
    // Reads the state of a drawing that an edit, and its undo, are checked against.
    private readonly Func<IDrawingDoc?, DrawingUndoState> _read;

    public AgentDrawingUndo() : this(DrawingUndoState.Read) { }

    // Only a deletion is ever undone. These two are the complete account that is given for what was NOT undone.
    private const string NothingToUndo =
        "Nothing VELLAFEN changed on this drawing is left to undo, so nothing was undone.";
    private const string NotUndoable =
        "Only a deletion VELLAFEN made can be undone, and the last change VELLAFEN made here is not " +
        "one it can undo, so nothing was undone. Change it back by editing it.";

    internal AgentDrawingUndo(Func<IDrawingDoc?, DrawingUndoState> read)
    {
        _read = read;
    }

    // The recorded edits of each drawing, latest on top; another drawing's edits are never undone here.
    private readonly Dictionary<string, Stack<AgentDrawingEdit>> _edits =
        new(StringComparer.OrdinalIgnoreCase);

    // The table a deleted balloon BOM is remembered in, so it can be restored rather than being as good as gone.
    internal RemovedBoms RemovedBoms { get; } = new();

    // The questions an attention add was gated with, so the user's answer applies to what they
    // were actually asked about rather than to whatever happens next.
    internal ReplaceQuestions ReplaceQuestions { get; } = new();

    // The server's notion of a new conversation: the user's words have moved on.
    public void UserTurnBegins() => ReplaceQuestions.UserTurnBegins();

    // Every recorded edit goes, together with the remembered tables and the pending questions.
    public void ForgetEveryEdit()
    {
        _edits.Clear();
        RemovedBoms.Forget();
        ReplaceQuestions.Forget();
    }

    // What the drawing reads as now; only the deletes that are reversed by one undo are asked
    // (elsewhere the answer would only ever be thrown away).
    internal DrawingUndoState? StateBefore(string tool, IDrawingDoc drawing) =>
        DrawingEditToolNames.ReversedByOneUndo.ContainsKey(tool) ? _read(drawing) : null;

    // Record the edit after it has happened, and only when something actually changed - a tool
    // that found nothing to do changed nothing, and recording it would make the next undo try
    // to undo something that is not there.
    internal void Record(string drawingPath, string tool, DrawingUndoState? before,
        IDrawingDoc drawing)
    {
        if (DrawingEditToolNames.LeavesTheDrawingAlone.Contains(tool))
        {
            return;
        }

        // If the before-state could not even be read, the edit still requires an undo level to exist.
        // Otherwise a destructive edit (like a delete) would call EditUndo2 with nothing on SolidWorks'
        // stack, silently undoing an unrelated prior user edit while reporting a delete was undone
        // (LAT1092). Recording limited but explicit checkpoints, plus the post-op state guard in Undo,
        // ensures such an edit cannot be undone by a later call.
        if (before is not { } previous)
        {
            Push(drawingPath, new AgentDrawingEdit(tool, null, null));
            // With no before-state there is nothing to compare against, so the entry exists only
            // to occupy this level; Undo refuses it instead of reaching into SolidWorks' stack.
            return;
        }
        DrawingUndoState after;
        try
        {
            after = _read(drawing);
        }
        catch (Exception)
        {
            // A read that throws after the edit is treated like an unread before-state: the level
            // is still taken, with no states, so it can only be refused later.
            Push(drawingPath, new AgentDrawingEdit(tool, null, null));
            return;
        }

        // An unchanged read means the tool did nothing, so no level is pushed and the next undo
        // still reaches the edit beneath.
        if (!after.Equals(previous))
        {
            Push(drawingPath, new AgentDrawingEdit(tool, previous, after));
        }
    }

    // SolidWorks' own Edit Undo, asked once and then checked: the result is read back from the
    // drawing, never taken from SolidWorks.
    //
    // What is undone is a deletion and nothing else (ReversedByOneUndo); anything else is refused.
    internal DrawingEditResult Undo(string drawingPath, IModelDoc2 doc, IDrawingDoc drawing)
    {
        // Lookup is case-insensitive on the path, so the same file spelled with different case
        // shares one stack.
        if (!_edits.TryGetValue(drawingPath, out var edits) || edits.Count == 0)
        {
            return DrawingEditResult.Refuse(NothingToUndo);
        }

        // Peek, not Pop: the edit stays recorded until the undo is confirmed, so a refusal leaves
        // the stack as it was.
        AgentDrawingEdit last = edits.Peek();
        // An edit recorded without both states, or by a tool outside ReversedByOneUndo, can never
        // be undone here, and it blocks every edit beneath it.
        if (last.Before is not { } previous || last.After is not { } recorded ||
            !DrawingEditToolNames.ReversedByOneUndo.TryGetValue(last.Tool, out var deletes))
        {
            return DrawingEditResult.Refuse(NotUndoable);
        }

        // The state checked is the state THIS undo would replace, nothing earlier: undoing checks
        // against the level above it, so anything left underneath is a different level's question.
        // One undo, one level, per tool.
        DrawingUndoState current = _read(drawing);
        // Any difference from the state right after the edit means someone else changed the
        // drawing, and EditUndo2 would then reverse their change instead.
        if (!current.Equals(recorded))
        {
            return DrawingEditResult.Refuse(
                $"The drawing changed after VELLAFEN deleted the {deletes} " +
                $"({DrawingUndoState.DescribeChange(recorded, current)}), so undoing now could reverse " +
                $"a change that is not VELLAFEN's. Nothing was undone.");
        }
        // The return value is not used; success is decided only by reading the drawing back.
        doc.EditUndo2(1);

        DrawingUndoState reverted = _read(drawing);
        // Only an exact return to the before-state counts, so an undo that reversed something else
        // falls through to the redo below.
        if (reverted.Equals(previous))
        {
            edits.Pop();
            return new DrawingEditResult
            {
                Success = true,
                Message =
                    $"Brought back the deleted {deletes} ({DrawingUndoState.DescribeChange(recorded, reverted)}).",
            };
        }

        // It said yes and did not reverse the right thing: put the drawing back as it was, and
        // say plainly that nothing was undone. The redo is what makes that true, and the state is
        // read back rather than trusted - it could itself have done nothing. A redo that cannot be
        // verified is reported as unconfirmed, with how the drawing now reads, and never as success.
        // Clearing the stack, and not only the level checked against, is part of that too:
        // leaving the edit to be asked again would let Undo answer "nothing was undone" about
        // a deletion that is in fact back, and a second attempt could so reverse something
        // unrelated.
        doc.EditRedo2(1);
        // Cleared before reading the result, so even when the redo cannot be confirmed no older
        // level stays askable against a drawing in an unknown state.
        edits.Clear();
        DrawingUndoState restored = _read(drawing);
        // The redo is checked against the after-state just as the undo was; any mismatch is
        // reported as incomplete, never as a plain failure.
        if (!restored.Equals(recorded))
        {
            return DrawingEditResult.Incomplete(
                $"SolidWorks could not bring back the deleted {deletes}, and putting the drawing back left " +
                $"{DrawingUndoState.Describe(restored)} instead of " +
                $"{DrawingUndoState.Describe(recorded)}. Check the drawing before changing it further.");
        }

        return DrawingEditResult.Fail(
            $"SolidWorks could not bring back the deleted {deletes}, so the drawing was put back as it was and nothing " +
            $"was undone. The {deletes} is still deleted; adding it again makes a new {deletes}, not the original.");
    }

    private void Push(string drawingPath, AgentDrawingEdit edit)
    {
        if (!_edits.TryGetValue(drawingPath, out var edits))
        {
            // A drawing gets its stack on its first recorded edit; Undo treats a missing stack the
            // same as an empty one.
            _edits[drawingPath] = edits = new Stack<AgentDrawingEdit>();
        }

        edits.Push(edit);
    }

    // One recorded edit: the tool that made it and the drawing's state on either side of it.
    private readonly record struct AgentDrawingEdit(string Tool, DrawingUndoState? Before, DrawingUndoState? After);
}
