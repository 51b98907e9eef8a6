/*
 * Turns a drawing's StandardUse into the localized lines a person reads, each carrying a message
 * key, English text and a JObject of the values in that text. For puts the source line first,
 * chosen by Source, then adds an assembly-sheet line, a parts-list line and a could-not-recreate
 * line when each applies. The could-not-recreate line needs both a request to recreate and either
 * a drawing of another model or a ReplicaMiss for the same reference. Everything is static and
 * keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Says in prose a person reads which reference a drawing followed, and why it could not be
/// recreated where that was asked for.
/// </summary>
internal static class StandardUseLine
{
    /// <summary>
    /// The lines for one drawing's standard: where it was drawn from, a sheet or parts list left
    /// out, and a recreation that did not happen.
    /// </summary>
    public static IReadOnlyList<LocalizedText> For(StandardUse use, bool askedToRecreate, ReplicaMiss miss = null)
    {
        // A null use or a missing reference name gives an empty list rather than null, so callers
        // can always iterate the result.
        if (use?.ReferenceName is not { } reference)
            return new List<LocalizedText>();

        // The order is fixed: source line first, then the assembly sheet, then the parts list,
        // then the recreation line.
        var lines = new List<LocalizedText> { Source(use, reference) };
        if (use.PlainAssemblySheetNotDrawn is { } notDrawn)
            lines.Add(AssemblySheetNotDrawn(notDrawn));
        if (use.PartsListLeftOut)
            lines.Add(NoPartsList(reference));

        // Goes through the same private overload as the public CouldNotRecreate, so both paths
        // produce identical text.
        var notRecreated = CouldNotRecreate(use, reference, askedToRecreate, miss);
        if (notRecreated is not null) lines.Add(notRecreated);
        return lines;
    }

    /// <summary>
    /// The JObject keys match the placeholders in the English text, so a translation can substitute
    /// the same values.
    /// </summary>
    private static LocalizedText AssemblySheetNotDrawn(string reference)
        => new LocalizedText(
            "drawings.assemblySheetNotDrawn",
            $"Your reference for assemblies, {reference}, was not drawn as a second sheet.",
            new JObject { ["reference"] = reference });

    private static LocalizedText NoPartsList(string reference)
        => new LocalizedText(
            "drawings.referenceShowsNoPartsList",
            $"{reference} shows no parts list, so none was drawn.",
            new JObject { ["reference"] = reference });

    /// <summary>
    /// The line saying a drawing could not be recreated, for a caller that has the use and the
    /// miss separately. Null when there is nothing to say.
    /// </summary>
    public static LocalizedText CouldNotRecreate(StandardUse use, bool askedToRecreate, ReplicaMiss miss)
        => use?.ReferenceName is { } reference
            ? CouldNotRecreate(use, reference, askedToRecreate, miss)
            : null;

    /// <summary>"Drawing it from your spec sheet, attached to this chat."</summary>
    public static LocalizedText UsingChatReference(string reference)
        => new LocalizedText(
            "drawings.usingChatReference",
            $"Drawing it from {reference}, attached to this chat.",
            new JObject { ["reference"] = reference });

    public static LocalizedText UsingStoredReference(string reference, string standard)
        => new LocalizedText(
            "drawings.usingStoredReference",
            $"Drawing it from {reference} in {standard}.",
            new JObject { ["reference"] = reference, ["standard"] = standard });

    /// <summary>
    /// The first match wins: chat scope, then more than one followed sheet, then a standard part
    /// with a mirror source, then the generic part-type line. A chat-scoped use with three sheets
    /// still gets the chat line. A standard part whose MirrorSource is null falls through to the
    /// generic line.
    /// </summary>
    private static LocalizedText Source(StandardUse use, string reference) =>
        use.ChatScoped
            ? UsingChatReference(reference)
            : use is { SheetsFollowed.Count: > 1 } sheets
                ? FollowingSheets(reference, sheets.SheetsFollowed)
                : use is { Because: ReferenceChoiceReason.StandardPart } mirror
                  && mirror.MirrorSource is { } source
                    ? new LocalizedText(
                        "drawings.usingMirrorSource",
                        $"This part mirrors {source}, so it is drawn from {reference} in {use.StandardName}.",
                        new JObject
                        {
                            ["model"] = source,
                            ["reference"] = reference,
                            ["standard"] = use.StandardName
                        })
                    : new LocalizedText(
                        "drawings.usingReference",
                        $"Following {reference}, your {use.PartType} reference.",
                        new JObject { ["reference"] = reference, ["partType"] = use.PartType });

    /// <summary>Each sheet followed, with the kind of model it was learned for, said together.</summary>
    private static LocalizedText FollowingSheets(
        string reference,
        IReadOnlyList<LearnedSheetRole> roles)
    {
        // Each role becomes a LearnedSheetType from its Sheet and the part type it reports for
        // "assembly".
        var sheets = roles
            .Select(role => new LearnedSheetType(role.PartTypeFor("assembly"), role.Sheet))
            .ToList();
        // The prose and the "sheets" payload are built from the same list, so they list the same
        // sheets in the same order.
        return new LocalizedText(
            "drawings.usingReferenceSheets",
            $"Following {reference}: {LearnedSheetType.SaidTogether(sheets)}.",
            new JObject { ["reference"] = reference, ["sheets"] = LearnedSheetPayload.Of(sheets) });
    }

    private static LocalizedText CouldNotRecreate(StandardUse use, string reference, bool asked, ReplicaMiss miss)
    {
        // Without a request to recreate there is no line, even when a miss was recorded.
        if (!asked) return null;
        // Drawing another model takes precedence over any miss. A use chosen for a standard part
        // skips this check and falls through to the miss check.
        if (use.DrawsAnotherModel && use.Because != ReferenceChoiceReason.StandardPart)
            return CouldNotRecreate("drawsAnotherModel", use.ReferenceModel, use.TargetModel);
        // A miss counts only for the reference shown, compared ignoring case, so "A.dwg" matches
        // "a.DWG". A miss for any other reference gives no line.
        return miss is { } known
               && string.Equals(known.Reference, reference, StringComparison.OrdinalIgnoreCase)
                   ? CouldNotRecreate(known.Reason, use.ReferenceModel, use.TargetModel)
                   : null;
    }

    /// <summary>
    /// Null model or target names become empty strings in the payload; the interpolated prose
    /// already renders them empty.
    /// </summary>
    private static LocalizedText CouldNotRecreate(string reason, string model, string target) =>
        new LocalizedText(
            "drawings.couldNotRecreate",
            $"Couldn't recreate it: {Because(reason, model, target)}. Drawn in its style instead.",
            new JObject
            {
                ["reason"] = reason,
                ["model"] = model ?? "",
                ["fileName"] = target ?? ""
            });

    /// <summary>
    /// Only these two reasons are recognised; ReplicaMiss.FellBackToPlanning supplies
    /// "recreationStopped". Any other reason throws ArgumentOutOfRangeException, so a new reason
    /// needs a case here.
    /// </summary>
    private static string Because(string reason, string model, string target) => reason switch
    {
        "drawsAnotherModel" => $"that drawing is of {model}, not {target}",
        "recreationStopped" => "it stopped before it finished",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason,
            "a reason a drawing was not recreated")
    };
}
