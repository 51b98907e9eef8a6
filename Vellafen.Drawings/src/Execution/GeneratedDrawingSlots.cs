using Vellafen.Drawings.Execution.Journal;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Chooses where a model's drawing sheet is written: the model's own
/// slot first, then each numbered copy after it, until none is left.
/// </summary>
public static class GeneratedDrawingSlots
{
    /// <summary>
    /// Decides which slot a drawing is written to. A free slot is written.
    /// A file the user's standard was learned from is kept. A file the
    /// ledger does not prove to be this model's drawing is kept, with the
    /// reason it was not replaced. A proven drawing is written over when
    /// the run's <paramref name="consent"/> covers it. Otherwise it is kept
    /// or asked about, depending on the <paramref name="policy"/>. When every
    /// slot is taken, the result says so.
    /// </summary>
    internal static GeneratedSlot Resolve(DrawingRecords records, string modelPath,
        WhenVellafensDrawingExists policy, ReplaceConsent consent,
        IReadOnlyCollection<string> learnedFingerprints, string? configurationInTheName = null)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(consent);
        // Despite its name, this list gathers every file passed over, whatever the reason, and
        // each write result carries it.
        var keptByLearning = new List<KeptDrawing>();
        // Slots are tried in order, so the first free slot wins and no numbered copy past it is
        // ever looked at.
        for (var slot = DrawingWriteTarget.Generated.FirstFor(modelPath, configurationInTheName); slot != null; slot = slot.Next())
        {
            if (!File.Exists(slot.Path))
            {
                return new GeneratedSlot.Write(slot, keptByLearning);
            }
            // A learned-from file is kept before the ledger is consulted, so even a proven drawing
            // of this model is never replaced once the standard was learned from it.
            if (LearnedReferenceFile.Holds(learnedFingerprints, slot.Path))
            {
                keptByLearning.Add(new KeptDrawing(slot.Path, WhyKept.StandardWasLearnedFromIt));
                continue;
            }
            var proven = DrawingWriteLedger.Proven(records, slot.Path);
            // A missing ledger entry and an entry for another model are both treated as not this
            // model's drawing; the search moves on to the next slot.
            if (proven == null || !proven.Draws(modelPath))
            {
                keptByLearning.Add(new KeptDrawing(slot.Path, WhyNotReplaced(records, slot.Path, modelPath)));
                continue;
            }
            if (consent.Covers(proven))
            {
                return new GeneratedSlot.Write(slot.Over(proven), keptByLearning);
            }
            // A proven drawing without consent stops the search here: later slots are not tried,
            // so the drawing is kept or asked about, never copied to a new slot.
            return policy != WhenVellafensDrawingExists.Ask
                ? new GeneratedSlot.Kept(proven)
                : new GeneratedSlot.Asks(proven);
        }
        // Reached only when every slot holds a file that was passed over.
        return new GeneratedSlot.Full(modelPath);
    }

    /// <summary>
    /// Gives the reason a drawing in a slot is not replaced. It is an edit
    /// copy of the engine's drawing (<see cref="DrawingWriteLedger.IsAnEditCopy"/>),
    /// or a drawing of another model, or a file the records cannot show the
    /// engine wrote.
    /// </summary>
    internal static WhyKept WhyNotReplaced(DrawingRecords records, string slotPath, string modelPath)
    {
        // The edit-copy check runs first, so an edit copy is reported as such even when the ledger
        // also ties it to another model.
        if (!DrawingWriteLedger.IsAnEditCopy(records, slotPath))
        {
            var proven = DrawingWriteLedger.Proven(records, slotPath);
            // A proven drawing of this same model also maps to CannotShowItWroteIt, since Resolve
            // calls this only for files it did not prove.
            return proven == null || proven.Draws(modelPath)
                ? WhyKept.CannotShowItWroteIt
                : WhyKept.DrawsAnotherModel;
        }

        return WhyKept.IsAnEditCopy;
    }
}
