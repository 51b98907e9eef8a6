/*
 * Captures what became of one deposited drawing file and renders it as a JSON object for the
 * panel. A refused file is built with no artifact id, and a saved one can later be withdrawn,
 * which clears that id and sets a reason. StoredAs passes a saved file on as a stored reference.
 * ToPayload combines the record with a learn outcome to pick the status, the reason and the
 * learned details to report.
 */
using System.Collections.Generic;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Reference;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What one deposited drawing ended up as: a standard the person keeps -
/// the pair saves with its own mate, and nothing saves if either half fails -
/// or a refusal that says why, so the panel line can carry the codes.
/// </summary>
internal sealed record DrawingArtifactUpload(string Path, string FileName, string ArtifactId, bool Learnable, string Reason, int? Limit = null)
{
    /// <summary>
    /// The key defaults to the file name without its extension, so "A-101.dwg" pairs under "A-101".
    /// </summary>
    public IReadOnlyList<string> PairKeys { get; init; } = new[] { System.IO.Path.GetFileNameWithoutExtension(Path) };

    public string NamesakePath { get; init; }

    public bool AlreadyHeld { get; init; }

    public IReadOnlyList<string> Replaced { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<string> Kept { get; init; } = System.Array.Empty<string>();

    public CreatedStandard NewStandard { get; init; }

    public IReadOnlyList<string> LeftModified { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Saved depends only on the id, so clearing it in WithdrawnFor makes a withdrawn file read as
    /// unsaved everywhere.
    /// </summary>
    public bool Saved => ArtifactId != null;

    public static DrawingArtifactUpload Refused(RefusedReference refused) =>
        new DrawingArtifactUpload(
            refused.Path,
            System.IO.Path.GetFileName(refused.Path),
            null,
            DrawingReferenceKinds.IsLearnable(refused.Path),
            refused.Reason)
        {
            NamesakePath = refused.NamesakePath
        };

    public DrawingArtifactUpload Withdrawn() => WithdrawnFor("pair_not_saved");

    /// <summary>
    /// The copy keeps PairKeys, Replaced, Kept and the other fields; only the id, reason and
    /// namesake change.
    /// </summary>
    public DrawingArtifactUpload WithdrawnFor(string reason) =>
        this with { ArtifactId = null, Reason = reason, NamesakePath = null };

    public StoredReference StoredAs(string attachmentId)
    {
        string artifactId = ArtifactId;
        // An unsaved or withdrawn file has nothing to store, so callers get null.
        if (artifactId == null)
        {
            return null;
        }
        // A standard that was already held is marked not withdrawable, so withdrawing this deposit
        // leaves it in place.
        return new StoredReference(attachmentId, Path, artifactId)
        {
            PairKeys = PairKeys,
            Withdrawable = !AlreadyHeld
        };
    }

    /// <summary>
    /// Withdrawal applies only to a fresh save that pairs with a drawing whose every pair key the
    /// learn step refused.
    /// </summary>
    public bool WithdrawnBy(DrawingReferenceLearnOutcome learn) =>
        Saved
        && !AlreadyHeld
        && DrawingReferenceKinds.PairsWithADrawing(FileName)
        && learn.RefusedEveryDrawingOf(PairKeys);

    public JObject ToPayload(DrawingReferenceLearnOutcome learn)
    {
        bool withdrawn = WithdrawnBy(learn);
        bool learned = !Learnable || learn.Learned(FileName);

        UnlearnedReference entry = withdrawn ? learn.SharedRefusalOf(PairKeys) : null;
        // The reason is chosen in this order: the pair's shared refusal code, then the file's own
        // reason, then the learn code for a file that saved but was not learned.
        string reason = entry?.Code
            ?? Reason
            ?? (Saved && !learned ? learn.UnlearnedCode(FileName) : null);

        if (entry is null && !learned)
        {
            UnlearnedReference own = learn.UnlearnedEntryOf(FileName);
            // The file's own entry is kept only when its code matches the chosen reason, so the
            // detail and namesake agree with that reason.
            entry = own is not null && own.Code == reason ? own : null;
        }

        // A refusal code on an already held standard does not hide its artifact id.
        bool refused = withdrawn
            || entry is not null && DrawingStandardUploadFailures.IsRefusal(entry.Code) && !AlreadyHeld;

        var payload = new JObject { ["fileName"] = FileName };
        // A file that is not learnable counts as learned, so it can still report saved.
        payload["status"] = Saved && learned && !withdrawn ? "saved" : "failed";
        payload["reason"] = reason;
        payload["limit"] = Limit;
        payload["namesakePath"] = NamesakePath ?? entry?.NamesakePath;
        payload["detail"] = entry?.Said;
        payload["artifactId"] = refused ? null : ArtifactId;
        payload["learnable"] = Learnable;
        payload["replaced"] = Replaced.Count == 0 ? null : new JArray(Replaced);
        payload["kept"] = Kept.Count == 0 ? null : new JArray(Kept);

        // The not-learned names and sheet details are reported only for files that were learnable
        // and learned.
        IReadOnlyList<string> notLearned = Learnable && learned ? learn.NotLearnedBy(FileName) : null;
        payload["notLearned"] = notLearned is { Count: > 0 } ? new JArray(notLearned) : null;

        IReadOnlyList<LearnedSheetType> sheets = Learnable && learned ? learn.SheetsOf(FileName) : null;
        payload["learnedSheets"] = sheets is { Count: > 0 } ? LearnedSheetPayload.Of(sheets) : null;

        payload["newStandard"] = NewStandard?.Name;
        payload["newStandardId"] = NewStandard?.StandardId;
        payload["leftModified"] = LeftModified.Count == 0 ? null : new JArray(LeftModified);
        return payload;
    }
}
