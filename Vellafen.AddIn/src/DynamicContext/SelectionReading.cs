using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.ContextPipeline;
using Vellafen.FeatureEngine;
using Xarial.XCad.SolidWorks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Host findings and reasons for the save blocks, one per
/// <see cref="SaveBlock"/>.
/// </summary>
internal static class SaveBlocks
{
    /// <summary>
    /// Whether an unsaved-document entry names the given document.
    /// </summary>
    internal static bool Names(UnsavedDocument entry, string document)
    {
        // Compared through BuildDocument, so a path-only name still matches an entry known by
        // title, and the reverse.
        return BuildDocument.Named(document).NamesTheSameDocumentAs(new BuildDocument(entry.Path, entry.Title));
    }

    internal static HostFindingKind Finding(SaveBlock block)
    {
        // Any block not listed, including values added later, reports as unreported.
        return block switch
        {
            SaveBlock.StartUnknown => HostFindingKinds.NotSavedStartUnknown,
            SaveBlock.EarlierChanges => HostFindingKinds.NotSavedEarlierChanges,
            SaveBlock.MayHoldEarlierChanges => HostFindingKinds.NotSavedMayHoldEarlierChanges,
            _ => HostFindingKinds.NotSavedUnreported,
        };
    }

    internal static string Reason(SaveBlock block)
    {
        return block switch
        {
            SaveBlock.StartUnknown =>
                "what was unsaved when this turn began could not be read",
            SaveBlock.EarlierChanges =>
                "it held unsaved changes before this turn, and saving it would commit them too",
            SaveBlock.MayHoldEarlierChanges =>
                "its assembly held unsaved changes before this turn, some of which may be in it, and saving it could commit them too",
            _ => "it changed during this turn, but no step reported changing it",
        };
    }
}

/// <summary>
/// What <see cref="SelectionReader"/> actually read, and how.
///
/// Kept distinct from "nothing selected" on purpose: a failed read is an
/// unknown, not an empty selection.
/// </summary>
internal sealed class SelectionReading
{
    /// <summary>
    /// Private so every reading goes through a factory that pairs its source with the matching
    /// items and note.
    /// </summary>
    private SelectionReading(
        SelectionSource source,
        IReadOnlyList<Dictionary<string, object?>> items,
        string? note)
    {
        Source = source;
        Items = items;
        Note = note;
    }

    public SelectionSource Source { get; }

    /// <summary>The selected items. Empty unless <see cref="Source"/> is
    /// Live or Recent; <see cref="SelectionSource.Unreadable"/> means unknown,
    /// never "the user selected nothing".</summary>
    public IReadOnlyList<Dictionary<string, object?>> Items { get; }

    /// <summary>What the model is told beside Source: how stale a recent pick
    /// is, that an unreadable selection is an unknown rather than an empty one,
    /// and what NOT to do with an empty one.</summary>
    public string? Note { get; }

    public static SelectionReading Live(IReadOnlyList<Dictionary<string, object?>> items)
    {
        return new SelectionReading(SelectionSource.Live, items, null);
    }

    public static SelectionReading Recent(IReadOnlyList<Dictionary<string, object?>> items, TimeSpan age)
    {
        // The age is rounded and never shown below 1 s, so a pick that is only milliseconds old
        // still reads as "1 s ago".
        return new SelectionReading(
            SelectionSource.Recent,
            items,
            "SolidWorks reports nothing selected right now; these are the user's last real pick, made "
            + $"{Math.Max(1, (int)Math.Round(age.TotalSeconds))} s ago and replayed because SolidWorks drops the "
            + "graphics-area selection when focus leaves the modeling window. Treat them as the target of "
            + "\"this face\" / \"the selected face\" unless the user says otherwise.");
    }

    public static SelectionReading None()
    {
        return new SelectionReading(
            SelectionSource.None,
            Array.Empty<Dictionary<string, object?>>(),
            "Nothing is selected and no recent pick is on record. Do NOT substitute a default face, the largest "
            + "face, a faceSelector or the model origin — that silently edits geometry the user never chose. "
            + "Either resolve the target explicitly (locate_face / locate_edge / get_body_topology) or tell the "
            + "user which entity to click.");
    }

    public static SelectionReading Unreadable(string reason)
    {
        return new SelectionReading(
            SelectionSource.Unreadable,
            Array.Empty<Dictionary<string, object?>>(),
            reason + " This is a READ failure, not an empty selection: what the user has selected is UNKNOWN. "
            + "Retry get_selection before concluding nothing is selected, and never fall back to a default face.");
    }

    /// <summary>Everything the tool returns, split out so the tool is a thin
    /// caller and the payload is testable on its own.</summary>
    public Dictionary<string, object?> ToPayload(int maxItems = int.MaxValue)
    {
        // count is the full number of items even when maxItems trims the list, so the model can
        // tell items were left out.
        Dictionary<string, object?> payload = new Dictionary<string, object?>
        {
            ["source"] = SourceToken(Source),
            ["count"] = Items.Count,
            ["items"] = Items.Take(maxItems).Select(SelectionReader.NamedByHandle).ToList(),
        };

        if (Note is not null)
        {
            // An unreadable reading puts its note under "error" so the caller cannot mistake it
            // for an empty selection with a note.
            payload[Source == SelectionSource.Unreadable ? "error" : "note"] = Note;
        }

        return payload;
    }

    private static string SourceToken(SelectionSource source) =>
        source switch
        {
            SelectionSource.Live => "live",
            SelectionSource.Recent => "recent",
            SelectionSource.None => "none",
            _ => "unreadable",
        };
}
