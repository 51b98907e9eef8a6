/*
 * Turns the outcome of carrying notes from a reference drawing into a sequence of localized
 * messages. Each message pairs a code with an English transcript and JSON arguments. Of yields the
 * carried notes first, then the notes that could not be written, then what the solver left out.
 * Notes are passed through DdmNotes.Collapse both in the arguments and in the transcript. Because
 * Of is an iterator, nothing is built, and no exception surfaces, until the caller enumerates it.
 */
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What a reference drawing's notes came to, spoken to the user — what the solver carried, and what it could not.
/// </summary>
internal static class ReferenceNotesSaid
{
    private const string ListSeparator = "; ";

    /// <summary>
    /// The notes: what was carried from the reference, what could not be written, and what the solver left out.
    /// Empty when there is no outcome.
    /// </summary>
    public static IEnumerable<LocalizedText> Of(ReferenceNotesOutcome? outcome)
    {
        if (outcome == null)
            yield break;

        // Empty lists produce no message at all, so a caller may receive nothing even for a
        // non-null outcome.
        if (outcome.Carried.Count > 0)
            yield return Listed("drawings.referenceNotesCarried", outcome.Reference, outcome.Carried,
                $"Carried these notes from `{outcome.Reference}`: {Quoted(outcome.Carried)}.");

        if (outcome.NotWritten.Count > 0)
            yield return Listed("drawings.referenceNotesNotWritten", outcome.Reference, outcome.NotWritten,
                $"These notes from `{outcome.Reference}` could not be written: {Quoted(outcome.NotWritten)}. "
                + "Add them in SolidWorks before release.");

        foreach (var note in LeftOut(outcome.LeftOut))
            yield return note;
    }

    /// <summary>
    /// What the solver left out, the pointers that point at geometry said once with their notes rather than twice.
    /// </summary>
    private static IEnumerable<LocalizedText> LeftOut(IReadOnlyList<ReferenceNoteLeftOut> leftOut)
    {
        // Groups the leader notes by their target up front, so the loop below can say every leader
        // for a target at the place where that target first appears.
        var pointingAt = leftOut.Where(PointsAtGeometry).ToLookup(leader => leader.PointsAt);
        var said = new HashSet<string>();

        // Keeps the input order. For example, [leader A at "front", hand B, leader C at "front"]
        // yields one message for A and C, then B, and C adds nothing further.
        foreach (var note in leftOut)
        {
            if (!PointsAtGeometry(note))
            {
                yield return LeftOut(note);
                continue;
            }

            // The set admits each target once. Later leaders for the same target were already said
            // in the grouped message.
            if (!said.Add(note.PointsAt))
                continue;

            yield return Leaders(pointingAt[note.PointsAt].Select(leader => leader.Text).ToList(), note.PointsAt);
        }
    }

    /// <summary>
    /// Only the "leader" reason is grouped by target. Every other reason is said once per note.
    /// </summary>
    private static bool PointsAtGeometry(ReferenceNoteLeftOut note) => note.Reason == "leader";

    private static LocalizedText Listed(string code, string reference, IReadOnlyList<string> notes, string transcript)
        => new(code, transcript, new JObject
        {
            ["reference"] = reference,
            ["notes"] = new JArray(notes.Select(DdmNotes.Collapse)),
        });

    private static LocalizedText LeftOut(ReferenceNoteLeftOut note)
    {
        // An unrecognised reason throws, so a new reason needs its own case here before it can
        // reach the user.
        switch (note.Reason)
        {
            case "material":
                return new("drawings.referenceNoteLeftOutForMaterial",
                    $"Left out `{note.Text}`: written for {note.ReferenceMaterial}; this part is {note.Material}.",
                    new JObject
                    {
                        ["note"] = note.Text,
                        ["referenceMaterial"] = note.ReferenceMaterial ?? "",
                        ["material"] = note.Material ?? "",
                    });

            case "materialUnmatched":
                return new("drawings.referenceNoteLeftOutMaterialUnmatched",
                    $"Left out `{note.Text}`: it names a finish or material, and this part’s material could "
                    + "not be matched to the reference’s.",
                    new JObject { ["note"] = note.Text });

            case "hand":
                return new("drawings.referenceNoteLeftOutHand",
                    $"Left out `{note.Text}`: no open part mirrors this one, so its other hand is unproven.",
                    new JObject { ["note"] = note.Text });

            case "weld":
                // A weld note without a count throws rather than producing a message with no
                // number in it.
                return Welds(note.Count ?? throw new ArgumentOutOfRangeException(nameof(note),
                    note.Reason, "weld symbols left out without their count"));

            default:
                throw new ArgumentOutOfRangeException(nameof(note), note.Reason,
                    "a reason a reference note is said to be left out");
        }
    }

    private static LocalizedText Leaders(IReadOnlyList<string> notes, string? view)
    {
        var arguments = new JObject
        {
            ["notes"] = new JArray(notes.Select(DdmNotes.Collapse)),
        };
        // The key is "view", from nameof. It is set only when there is a target, so translators
        // must handle its absence.
        if (view != null)
            arguments[nameof(view)] = view;

        // A null target is said as "geometry". Otherwise the view kind is turned into words and
        // followed by " view".
        var host = view is null
            ? "geometry"
            : DrawingViewKinds.Words(view) + " view";

        return new("drawings.referenceNoteLeftOutLeader",
            notes.Count == 1
                ? $"Left out {Quoted(notes)}: it points at your reference’s {host}. "
                  + "Add it in SolidWorks if this part needs it."
                : $"Left out {Quoted(notes)}: they point at your reference’s {host}. "
                  + "Add them in SolidWorks if this part needs them.",
            arguments);
    }

    private static LocalizedText Welds(int count)
        => new("drawings.referenceWeldsLeftOut",
            count == 1
                ? "Left out 1 weld symbol of your reference: weld sizes are not read from a part. "
                  + "Add it in SolidWorks if this part is welded."
                : $"Left out {count} weld symbols of your reference: weld sizes are not read from a part. "
                  + "Add them in SolidWorks if this part is welded.",
            new JObject { ["count"] = count });

    /// <summary>The notes as said to the user: collapsed, quoted, and joined.</summary>
    private static string Quoted(IEnumerable<string> notes)
        => string.Join(ListSeparator, notes.Select(note => $"`{DdmNotes.Collapse(note)}`"));
}
