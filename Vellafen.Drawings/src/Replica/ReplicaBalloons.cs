/*
 * Recreates one balloon note from a reference drawing in the replica. Draw finds the note's view
 * and selects the entities the balloon should attach to, with Attachments possibly putting a BOM
 * row's component in front. It then inserts a BOM balloon built by OptionsFor, places it and adds
 * leaders. A balloon that SolidWorks leaves unattached is removed and logged as missed. Otherwise
 * the text is reconciled by ItsOwnText or Numbered, which read back what the balloon prints and
 * call SetBomBalloonText only on a mismatch; problems gathered on the way go to the log with the
 * outcome.
 */
using System;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

internal static class ReplicaBalloons
{
    private const string Phase = "balloons";

    /// <summary>
    /// A null BalloonTextKind does not match &lt; 0, so a balloon with no recorded text kind counts
    /// as a BOM balloon, as do kinds of zero or more.
    /// </summary>
    public static bool IsBomBalloon(DdmNote note)
    {
        return note.IsBalloon is true && note.BalloonTextKind is not < 0;
    }

    private const swBalloonStyle_e DefaultStyle = swBalloonStyle_e.swBS_Circular;

    private const int InsertedOwnText = 0;
    private const int OwnText = 1;
    private const string NoLowerText = "";

    public static void Draw(ReplicaContext context, DdmNote note, string element)
    {
        // The host is disposed when Draw returns, early returns included; a null View comes with
        // its reason in Refusal, which is logged as missed.
        using var host = ReplicaAnnotations.InView(context, note.OwnerView);
        var view = host.View;
        if (view is null) { context.Log.Missed(Phase, element, host.Refusal ?? ""); return; }
        var selection = ReplicaEntities.SelectAll(context, view, Attachments(context, note), note.AttachM, 1);
        if (selection.Entities.Count == 0)
        {
            context.Log.Missed(Phase, element,
                "nothing to balloon: " + string.Join("; ", selection.Gaps.DefaultIfEmpty("the reference balloon's entity was not read")));
            return;
        }
        var extension = context.Doc.Extension;
        var inserted = extension.InsertBOMBalloon2(OptionsFor(extension, note));
        if (inserted is not INote balloon)
        {
            context.Log.Missed(Phase, element, $"InsertBOMBalloon2 returned no balloon on {selection.How}");
            return;
        }
        // The annotation can be null here, and then the attachment check below is skipped.
        var annotation = inserted.GetAnnotation() as IAnnotation;
        // Starts from the selection's gaps so that one log entry carries every problem for this
        // balloon.
        var gaps = new System.Collections.Generic.List<string>(selection.Gaps);
        var placed = ReplicaAnnotations.Place(annotation, note.PositionM);
        if (placed is not null) gaps.Add(placed);
        // A balloon left attached to nothing reads "?" once the drawing rebuilds, so it is removed rather than left.
        var how = selection.How;
        if (annotation is not null && ReplicaAnnotations.AttachedToSomething(annotation) is false)
        {
            var refusal = DrawingViewAnnotations.Remove(context.Doc, view, annotation);
            var problem = $"SolidWorks left the balloon on {how} attached to nothing";
            context.Log.Missed(Phase, element, refusal is null
                ? $"{problem}, so it would read '?'; it was removed"
                : $"{problem}, and it could not be removed ({refusal}), so a balloon that reads '?' once the drawing rebuilds stays on the sheet");
            return;
        }
        var wanted = ReplicaAnnotations.Leaders(balloon, annotation, note.AttachM, 1);
        gaps.AddRange(wanted);
        var added = new System.Collections.Generic.List<string>();
        string outcome;
        {
            // Kind 1 means the reference printed its own text; any other kind is handled as an
            // item number, and how that is fixed depends on whether ReplicaBom reports the
            // reference BOM as recreated.
            outcome = CarriesOwnText(note)
                ? ItsOwnText(balloon, Wanted(note), added)
                : Numbered(balloon, note, ReplicaBom.Recreated(context.Reference), added);
        }
        gaps.AddRange(added);
        context.Log.Outcome(Phase, element, $"{outcome} on {selection.How}", gaps);
    }

    private static bool CarriesOwnText(DdmNote note) => note.BalloonTextKind is 1;

    /// <summary>
    /// Null text becomes the empty string, which Numbered treats as nothing to match.
    /// </summary>
    private static string Wanted(DdmNote note) => note.Text?.Trim() ?? NoLowerText;

    private static string ItsOwnText(INote balloon, string text, System.Collections.Generic.List<string> problems)
    {
        var before = Printed(balloon);
        var claim = $"its own text '{text}'";
        // The balloon is rewritten only when it does not already print the text; otherwise the
        // claim is returned as is.
        return Prints(before, text) ? claim : Rewritten(balloon, text, before, claim, problems);
    }

    private static string Numbered(INote balloon, DdmNote note, bool numberedByBom, System.Collections.Generic.List<string> problems)
    {
        var before = Printed(balloon);
        var wanted = Wanted(note);
        // Example: SolidWorks printed '3' and the reference reads '3' or has no text, so nothing
        // is changed and 'item 3' is returned.
        if (string.IsNullOrEmpty(wanted) || Prints(before, wanted)) return $"item {before}";
        // With a recreated BOM the wanted number goes in as inserted text and the mismatch is
        // always recorded. Without one the balloon is rewritten to its own text, and if that is
        // refused the label falls back to 'item' plus the printed number.
        return numberedByBom ? Renumbered(balloon, before, wanted, problems) : Rewritten(balloon, wanted, before, $"item {before}", problems);
    }

    private static string Renumbered(INote balloon, string number, string wanted, System.Collections.Generic.List<string> problems)
    {
        // A failed call counts as not applied through ValueOr(false). Success also needs the
        // balloon to print exactly the wanted text afterwards. A problem is recorded either way,
        // e.g. numbered '3' where the reference reads '5'.
        var applied = ComRead.Attempt("INote.SetBomBalloonText", () =>
            balloon.SetBomBalloonText(
                InsertedOwnText, wanted, InsertedOwnText,
                NoLowerText)).ValueOr(false);
        var now = Printed(balloon);
        problems.Add(applied && string.Equals(now, wanted, StringComparison.Ordinal)
            ? $"SolidWorks numbered it '{number}', so it carries the reference's '{wanted}' as its text"
            : $"SolidWorks numbered it '{number}' where the reference reads '{wanted}'");
        return $"item {now}";
    }

    private static string Rewritten(INote balloon, string text, string before, string otherwise, System.Collections.Generic.List<string> problems)
    {
        // The call's result is ignored; reading the printed text back decides success.
        ComRead.Attempt("INote.SetBomBalloonText", () =>
            balloon.SetBomBalloonText(
                OwnText, text, OwnText,
                NoLowerText));
        var now = Printed(balloon);
        if (Prints(now, text)) return $"its own text '{text}' where SolidWorks printed '{before}'";
        problems.Add($"SolidWorks refused it, so it reads '{now}' where the reference reads '{text}'");
        return otherwise;
    }

    /// <summary>
    /// A null read compares as the empty string, ordinally and so case-sensitively.
    /// </summary>
    private static bool Prints(string? reads, string text) => string.Equals(reads ?? NoLowerText, text, StringComparison.Ordinal);

    /// <summary>
    /// Trimmed so surrounding whitespace causes no mismatch; null when the read yields no value.
    /// </summary>
    private static string? Printed(INote balloon) => ComRead.Attempt("INote.GetText", () => balloon.GetText()).Value?.Trim();

    private static BalloonOptions OptionsFor(IModelDocExtension extension, DdmNote note)
    {
        // The reference's style is used when one is recorded, circular otherwise; the size is
        // overridden only when the note records one.
        var options = BomInserter.ItemBalloonOptions(extension, note.BalloonStyle is { } style ? (swBalloonStyle_e)style : DefaultStyle);
        if (note.BalloonSize is { } size) options.Size = size;
        if (CarriesOwnText(note))
        {
            // Own-text balloons are inserted already carrying the wanted upper text, so ItsOwnText
            // rewrites only if SolidWorks prints something else.
            options.UpperTextContent = InsertedOwnText;
            options.UpperText = Wanted(note);
        }
        return options;
    }

    private static System.Collections.Generic.IReadOnlyList<DdmAttachment> Attachments(ReplicaContext context, DdmNote note)
    {
        var lead = note.Attachments.FirstOrDefault();
        // Only a first attachment that was resolved without a component is replaced; every other
        // case, including an empty list, keeps the note's own attachments.
        if (lead is not { Resolved: true, Component: null }) return note.Attachments;
        var row = context.Reference.Tables
            .Select(table => table.Bom)
            .OfType<DdmBom>()
            .SelectMany(bom => bom.Rows)
            .FirstOrDefault(row => string.Equals(row.Item?.Trim(), note.Text?.Trim(), StringComparison.Ordinal));
        var component = row?.Components.FirstOrDefault();
        if (component is null) return note.Attachments;
        // The first attachment becomes an edge on the row's first component, and the remaining
        // attachments follow unchanged.
        var resolved = new DdmAttachment { Kind = "edge", Component = component };
        return new[] { resolved }.Concat(note.Attachments.Skip(1)).ToList();
    }
}
