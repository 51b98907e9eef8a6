/*
 * Closes a document the engineer names in the attached SolidWorks session and answers with a JSON
 * reply. Run reads whether the input asks to save or discard, then asks WorkNotOnDisk which
 * documents closing would lose changes for. It then refuses, saves those first through SaveFirst,
 * or closes straight away. After saving, it checks the work again before closing. Every refusal
 * goes out through Refusal as a CloseDocumentReply with success false, carrying any paths already
 * saved. SaveThenClose is a separate entry that saves one document in place and closes it only
 * when that save is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The act behind the <c>close_document</c> tool: close the open document the engineer names.
///
/// <para>Where the document had changes that are not on disk, closing it loses them, so the tool will
/// not do that silently: it refuses and names what would be lost, unless the caller passes
/// <c>save</c>, in which case each affected document is saved first. A document a saved version would
/// misplace - a part sitting under a drawing or compose-in-context assembly as one component - is
/// refused rather than saved, as is any document the turn's save rule blocks.
/// <c>discardUnsavedChanges</c> closes them without saving.</para>
/// </summary>
internal static class DocumentClose
{
    /// <summary>
    /// The whole of it: close the named document, saving or discarding its unsaved changes as the
    /// input asks, and reply as JSON.
    /// </summary>
    /// <param name="app">The attached SolidWorks session.</param>
    /// <param name="doc">The engineer's document, as the target resolution put it.</param>
    /// <param name="input">The tool's input, which may ask to save or to discard unsaved changes.</param>
    internal static string Run(ISldWorks app, IModelDoc2 doc, IReadOnlyDictionary<string, object?> input, InPlaceSave inPlace, TurnSaveRule rule)
    {
        // Any exception from the session or the helpers becomes a failed reply rather than
        // escaping, so the caller always gets JSON back.
        try
        {
            // A null title is treated as empty, so the fallback below takes over.
            string name = doc.GetTitle() ?? string.Empty;
            // The reference appears only in reply text; a blank title falls back to
            // OpenDocument.NameOf.
            string reference = !string.IsNullOrWhiteSpace(name)
                ? name
                : OpenDocument.NameOf(doc);

            // Asking both to save and to discard is rejected before anything is touched.
            UnsavedChangesOnClose intent = CloseDocumentInput.ChangesOnClose(input);
            if (intent == UnsavedChangesOnClose.Contradictory)
                return Refusal("save and discardUnsavedChanges contradict each other. Nothing was closed. Pass one of them.");

            // Starts empty, so the discard path and the nothing-at-stake path reach Close with no
            // notices and no saved paths.
            SavedFirst savedFirst = new(SavedNothing, SavedNothing, Refusal: null);
            // Discarding skips the unsaved-work check entirely, so the document is closed and its
            // changes are lost.
            if (intent is not UnsavedChangesOnClose.Discard)
            {
                // A null list is handled like an empty one: the ?.Count > 0 test is false for
                // both, so the document is closed directly.
                IReadOnlyList<UnsavedOpenDocument>? atStake = WorkNotOnDisk.LostByClosing(app, doc);
                if (atStake?.Count > 0)
                {
                    // Without save or discard, unsaved work is not closed over; the reply names
                    // each document at stake.
                    if (intent is not UnsavedChangesOnClose.Save)
                        return Unsaved(atStake, reference, rule);

                    savedFirst = SaveFirst(app, atStake, reference, inPlace, rule);
                    // After saves report success, the work is read again so a document still
                    // carrying changes is not closed; a refusal from SaveFirst takes precedence
                    // and skips that second look.
                    string? stillAtStake = savedFirst.Refusal ?? StillUnsavedAfterSaving(app, doc);
                    // The refusal still lists the paths saved before it, so the caller knows which
                    // files changed on disk.
                    if (stillAtStake is not null)
                        return Refusal(stillAtStake, savedFirst.Saved);
                }
            }

            // The readback from closing builds the success reply, together with the save notices
            // and saved paths collected above.
            return Close(app, doc)
                .ReplyJson(reference, savedFirst.Notices, savedFirst.Saved);
        }
        catch (Exception error)
        {
            return Refusal(error.Message);
        }
    }

    /// <summary>
    /// Closes the document and reads back what became of it through
    /// <see cref="DocumentCloseReadback.After"/>.
    /// </summary>
    internal static DocumentCloseReadback Close(ISldWorks app, IModelDoc2 doc) =>
        DocumentCloseReadback.After(app, OpenDocument.Close(app, doc));

    /// <summary>
    /// Saves the document in place and then closes it. The save
    /// goes through <see cref="InPlaceSave"/>, which already
    /// refuses a document a saved version would misplace - a part
    /// sat under a drawing or compose-in-context assembly as one
    /// component. Nothing is closed when the save is
    /// not held, so the engineer still has the document open to
    /// resolve whatever made it unsavable.
    /// </summary>
    internal static SavedThenClosed SaveThenClose(ISldWorks app, IModelDoc2 doc, InPlaceSave inPlace)
    {
        // The save is attempted before any close, and a NotSaved outcome leaves the document open.
        InPlaceSaved saved = inPlace.Save(app, doc);
        // Any outcome other than Done or NotSaved throws, rather than closing or keeping the
        // document.
        return saved switch
        {
            InPlaceSaved.Done done => new SavedThenClosed.Closed(done, Close(app, doc)),
            InPlaceSaved.NotSaved notSaved => new SavedThenClosed.NotSaved(notSaved),
            _ => throw new InvalidOperationException("a save outcome of " + saved.GetType().Name),
        };
    }

    /// <summary>
    /// One shared empty list stands for both nothing saved and no notices, so the record fields are
    /// never null.
    /// </summary>
    private static readonly IReadOnlyList<string> SavedNothing = Array.Empty<string>();

    /// <summary>
    /// Saves each document whose unsaved changes closing would lose. Nothing is saved when any of
    /// them is refused by <see cref="InPlaceSave"/>, has never been saved to disk, or is blocked by
    /// the turn's save rule; the refusal is returned instead.
    /// </summary>
    private static SavedFirst SaveFirst(ISldWorks app, IReadOnlyList<UnsavedOpenDocument> atStake,
        string label, InPlaceSave inPlace, TurnSaveRule rule)
    {
        // The first refusal InPlaceSave reports for any document wins, and OfType<string> drops
        // the nulls of documents it accepts. Each check here returns before any write, so one
        // refused document means none are saved.
        string? refused = atStake.Select(document => InPlaceSave.RefusalFor(document.Document))
            .OfType<string>()
            .FirstOrDefault();
        if (refused is not null)
            return new SavedFirst(
                SavedNothing,
                SavedNothing,
                refused + " Nothing was saved or closed: '" + label +
                "' is still open as it was, for the engineer to save in SolidWorks; closing it without " +
                "saving would discard its changes, so do that only if the engineer asks.");

        // Any document with no path stops the whole save, since saving in place needs an existing
        // file.
        if (atStake.Any(document => document.Path is null))
            return new SavedFirst(
                SavedNothing,
                SavedNothing,
                $"'{label}' has never been saved to disk, so there is nowhere to save it in place. Nothing was " +
                $"closed. Save it to a path with save_or_export first.");

        // Every document has a path by this point, so the rule judges real paths rather than
        // labels.
        IReadOnlyList<Blocked> blockedByTheRequest = BlockedIn(atStake, rule);
        if (blockedByTheRequest.Count > 0)
            return new SavedFirst(
                SavedNothing,
                SavedNothing,
                $"Nothing was saved or closed. {Because(blockedByTheRequest)}. VELLAFEN leaves saving those to the user; leave " +
                $"'{label}' open.");

        // ToList runs every save exactly once; without it, each query below would save again. One
        // failed save does not stop the rest, and Path is non-null because of the check above.
        var results = atStake.Select(document => (Path: document.Path!, Saved: inPlace.Save(app, document.Document))).ToList();
        // Only Done outcomes count as saved, in the order of atStake.
        var saved = results.Where(save => save.Saved is InPlaceSaved.Done).Select(save => save.Path).ToList();
        List<string> notices = results
            .Select(save => save.Saved)
            .OfType<InPlaceSaved.Done>()
            .SelectMany(done => done.Notices)
            .ToList();
        // The as-cast turns outcomes that are not NotSaved into null, which the Where then drops.
        var notSaved = results
            .Select(save => (save.Path, Saved: save.Saved as InPlaceSaved.NotSaved))
            .Where(save => save.Saved is not null)
            .ToList();
        // A partial save still refuses the close. For example, with a.sldprt saved and b.sldprt
        // failed, the text is 'Nothing was closed. b.sldprt was not saved: …. Saved: a.sldprt.'
        return new SavedFirst(
            saved,
            notices,
            notSaved.Count == 0
                ? null
                : "Nothing was closed. " + string.Join(
                      "; ",
                      notSaved.Select(save => NameOf(save.Path) + " was not saved: " + FailureOf(save.Saved!))) +
                  "." + (saved.Count > 0
                      ? " Saved: " + string.Join(", ", saved.Select(NameOf)) + "."
                      : ""));
    }

    /// <summary>
    /// Reply text names files by file name alone, without the folder.
    /// </summary>
    private static string NameOf(string path) => System.IO.Path.GetFileName(path);

    /// <summary>
    /// A Failed outcome is worded as SolidWorks refusing the write; any other NotSaved gives its
    /// own Why.
    /// </summary>
    private static string FailureOf(InPlaceSaved.NotSaved notSaved) => notSaved switch
    {
        InPlaceSaved.Failed failed => "SolidWorks refused the write (" + failed.Why + ")",
        null => "it was not saved",
        _ => notSaved.Why,
    };

    /// <summary>
    /// Returns null when nothing remains unsaved; otherwise it names each remaining document,
    /// choosing 'has' or 'have' by count.
    /// </summary>
    private static string? StillUnsavedAfterSaving(ISldWorks app, IModelDoc2 doc)
    {
        IReadOnlyList<UnsavedOpenDocument>? remaining = WorkNotOnDisk.LostByClosing(app, doc);
        return remaining?.Count > 0
            ? $"Saving reported success, but {string.Join(", ", remaining.Select(document => document.Label))} " +
              $"still {(remaining.Count == 1 ? "has" : "have")} changes that are not on disk. Nothing " +
              $"was closed."
            : null;
    }

    /// <summary>
    /// Refuses to lose work and names what would be lost. Where the turn's save rule blocks saving
    /// some of those documents, only discarding is offered.
    /// </summary>
    private static string Unsaved(IReadOnlyList<UnsavedOpenDocument> atStake, string label, TurnSaveRule rule)
    {
        // The lead lists every document at stake by label, not only the named one.
        string lead = $"'{label}' has changes that are not on disk " +
                      $"({string.Join(", ", atStake.Select(document => document.Label))}). " +
                      $"Nothing was closed.";
        // Discarding is offered in both replies, but only for when the user asked for it.
        string discard = "discardUnsavedChanges=true only when the user asked to throw them away";

        IReadOnlyList<Blocked> blocked = BlockedIn(atStake, rule);
        // With nothing blocked, saving is offered. If any document is blocked, only leaving the
        // document open or discarding is offered, together with each blocked document's reason.
        return blocked.Count <= 0
            ? Refusal($"{lead} Pass save=true to save this turn's changes first, or {discard}.")
            : Refusal($"{lead} {Because(blocked)}, so VELLAFEN leaves saving those to the user. Leave " +
                      $"'{label}' open, or pass {discard}.");
    }

    /// <summary>
    /// Which of the documents at stake the turn's save rule blocks from being saved, judged by each
    /// one's own path, or by its label where it has none.
    /// </summary>
    private static IReadOnlyList<Blocked> BlockedIn(IReadOnlyList<UnsavedOpenDocument> atStake, TurnSaveRule rule) =>
        atStake
            .Select(document => rule.Blocks(document.Path ?? document.Label) is { } block ? new Blocked(document, block) : null)
            .OfType<Blocked>()
            .ToList();

    /// <summary>
    /// Two blocked documents give 'A: reason; B: reason', each reason coming from
    /// SaveBlocks.Reason.
    /// </summary>
    private static string Because(IReadOnlyList<Blocked> blocked) =>
        string.Join("; ", blocked.Select(entry => entry.Document.Label + ": " + SaveBlocks.Reason(entry.Block)));

    /// <summary>
    /// A null or empty saved list is written as null, so savedDocuments is left out of the JSON
    /// rather than sent as an empty array.
    /// </summary>
    private static string Refusal(string message, IReadOnlyList<string>? saved = null) =>
        JsonSerializer.Serialize(new CloseDocumentReply(Success: false, message) { SavedDocuments = saved is { Count: > 0 } ? saved : null });

    private sealed record Blocked(UnsavedOpenDocument Document, SaveBlock Block);

    /// <summary>
    /// Refusal is null only when every save succeeded; Saved and Notices can be filled even when it
    /// is set.
    /// </summary>
    private sealed record SavedFirst(IReadOnlyList<string> Saved, IReadOnlyList<string> Notices, string? Refusal);
}

/// <summary>
/// The reply for <c>close_document</c>.
/// </summary>
internal sealed record CloseDocumentReply(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("indeterminate")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Indeterminate = null)
{
    /// <summary>
    /// The documents this turn saved first - absent when nothing was saved.
    /// </summary>
    [JsonPropertyName("savedDocuments")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SavedDocuments { get; init; }
}
