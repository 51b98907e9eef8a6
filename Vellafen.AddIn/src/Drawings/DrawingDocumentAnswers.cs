/*
 * Builds the replies that end a drawing save or close request. Each reply is a LocalizedText that
 * pairs a message code with its English transcript and a payload the localized wording draws from.
 * Most clauses go through Named, whose payload is the file name alone. NotSaved and
 * NotSavedNorClosed go through Detailed, which adds the reason as a detail field. The clauses that
 * report a completed save append a write-not-recorded sentence through FollowedBy when an
 * unrecorded write is passed, and append nothing when it is null. The two fixed answers at the end
 * carry no file at all.
 */
namespace Vellafen.AddIn.Core.Drawings;

using Vellafen.Drawings.Execution;
using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.Bridge;

/// <summary>The clauses one save/close answer is put together from, each a name for the wording it uses: every file-level report names the document by its
/// file name.</summary>
internal static class DrawingDocumentAnswers
{
    /// <summary>
    /// The file argument goes into both the transcript and the payload, so the English text and the
    /// localized text name the same file.
    /// </summary>
    internal static LocalizedText NotInFront(string file) => Named("drawings.documentNotInFront", $"{file} is open but not in front, so nothing was saved or closed — bring it to the front, then ask again.", file);

    internal static LocalizedText NotOpen(string file) => Named("drawings.documentNotOpen", $"{file} is not open in SolidWorks, so there was nothing to save or close.", file);

    /// <summary>
    /// When unrecorded is set, the reply gains a second sentence whose payload names only the file
    /// part of its DrawingPath, with its Why as detail; for example, C:\jobs\A-100.SLDDRW becomes
    /// A-100.SLDDRW. When unrecorded is null, the reply is the single saved sentence.
    /// </summary>
    internal static LocalizedText Saved(string file, UnrecordedWrite? unrecorded) => Named("drawings.documentSaved", $"Saved {file}.", file).FollowedBy(NotRecorded(unrecorded));

    internal static LocalizedText NotVellafens(string file) => Named("drawings.documentNotVellafens", $"VELLAFEN can't confirm it made {file}, so it did not save it. Nothing was saved; save it in SolidWorks.", file);

    /// <summary>
    /// Uses Detailed rather than Named, so the reason reaches the payload as detail and not only
    /// the English transcript.
    /// </summary>
    internal static LocalizedText NotSaved(string file, string reason) => Detailed("drawings.documentNotSaved", $"{file} was not saved ({reason}).", file, reason);

    internal static LocalizedText Closed(string file) => Named("drawings.documentClosed", $"Closed {file}.", file);

    internal static LocalizedText NotClosedUnsaved(string file) => Named("drawings.documentNotClosedUnsaved", $"{file} has unsaved changes, so it was not closed — save it, or close it in SolidWorks and discard them there.", file);

    internal static LocalizedText StillOpen(string file) => Named("drawings.documentStillOpen", $"SolidWorks still shows {file} open, so it was not closed — close it there.", file);

    internal static LocalizedText CloseUnverified(string file, string reason) => Named("drawings.documentCloseUnverified", $"VELLAFEN asked SolidWorks to close {file} but could not read back whether it closed ({reason}) — check whether it is still open.", file);

    internal static LocalizedText SavedAndClosed(string file, UnrecordedWrite? unrecorded) => Named("drawings.documentSavedAndClosed", $"Saved and closed {file}.", file).FollowedBy(NotRecorded(unrecorded));

    internal static LocalizedText SavedStillOpen(string file, UnrecordedWrite? unrecorded) => Named("drawings.documentSavedStillOpen", $"Saved {file}, but SolidWorks still shows it open — close it there.", file).FollowedBy(NotRecorded(unrecorded));

    internal static LocalizedText SavedCloseUnverified(string file, string reason, UnrecordedWrite? unrecorded) => Named("drawings.documentSavedCloseUnverified", $"Saved {file}; VELLAFEN asked SolidWorks to close it but could not read back whether it closed ({reason}) — check whether it is still open.", file).FollowedBy(NotRecorded(unrecorded));

    internal static LocalizedText NotVellafensNorClosed(string file) => Named("drawings.documentNotVellafensNotClosed", $"VELLAFEN can't confirm it made {file}, so it did not save it. Nothing was saved or closed; save it in SolidWorks, then close it there.", file);

    internal static LocalizedText NotSavedNorClosed(string file, string reason) => Detailed("drawings.documentNotSavedNotClosed", $"{file} was not saved, so nothing was closed ({reason}).", file, reason);

    /// <summary>
    /// Built once and reused on every read, and given no payload argument, unlike the file-level
    /// clauses above.
    /// </summary>
    internal static LocalizedText ActionUnclear { get; } = new("drawings.documentActionUnclear", "Should I save the drawing, close it, or save it and close it?");

    internal static LocalizedText NoneInFront { get; } = new("drawings.documentNoneInFront", "No drawing is in front in SolidWorks, so nothing was saved or closed — bring the drawing to the front, then ask again.");

    /// <summary>A write that landed outside the record, as a sentence following the answer; none when every write was recorded.</summary>
    private static IReadOnlyList<LocalizedText> NotRecorded(UnrecordedWrite? unrecorded) => unrecorded is { } notRecorded
        ? [Detailed("drawings.writeNotRecorded", $"{notRecorded.Notice}.", Path.GetFileName(notRecorded.DrawingPath), notRecorded.Why)]
        : [];

    /// <summary>
    /// Takes its payload from LocalizedPayload.FileName with just the file, while Detailed builds
    /// its JObject by hand so it can add a detail field.
    /// </summary>
    private static LocalizedText Named(string code, string transcript, string file) => new(code, transcript, LocalizedPayload.FileName(file));

    /// <summary>A file the reply names, with the reason as detail.</summary>
    private static LocalizedText Detailed(string code, string transcript, string file, string reason) => new(
        code,
        transcript,
        new JObject { ["fileName"] = file, ["detail"] = reason });
}
