using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The three families of attached symbol, materialized: geometric tolerances, datum tags and
/// surface finishes whose <see cref="IViewOwned.OwnerView"/> is the sheet or one of the sheet's
/// views. Each is put back where the reference has it.
/// <para>
/// Attached to the model: each attached entity is looked for, and the symbol is attached to them
/// all. An entity that is not found makes the symbol unrecreatable rather than attached to
/// something else. A symbol that belongs to the sheet itself and names entities is not
/// recreated, because entities are looked for only inside a view.
/// </para>
/// <para>
/// What the recreated symbol prints is compared with what the reference symbol printed, and a
/// difference is recorded as a miss.
/// </para>
/// </summary>
internal static class ReplicaSymbols
{
    private const int OneBased = 1;
    private const string GapSeparator = "; ";

    /// <summary>The symbols that are put back and the ones the log is first told were not.</summary>
    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet) =>
        OnTheSheet(reference, sheet)
            .Where(symbol => !ReplicaGeometricTolerancing.HeldBack(symbol.Phase))
            .Select(symbol => ReplicaUnshown.Element(symbol.Phase, symbol.Named.Element, symbol.Unshown)
                ?? new ReplicaElement(symbol.Phase, symbol.Named.Element, symbol.Recreate, 1));

    /// <summary>The shown symbols held back in this build, which the log is told were left out.</summary>
    public static IEnumerable<ReplicaLeftOut> HeldBack(DrawingDocumentModel reference, DdmSheet sheet) =>
        OnTheSheet(reference, sheet)
            .Where(symbol => symbol.Unshown == null && ReplicaGeometricTolerancing.HeldBack(symbol.Phase))
            .Select(symbol => new ReplicaLeftOut(symbol.Phase, symbol.Named.Element, symbol.Named.Printed,
                "GD&T is not recreated in this build"));

    /// <summary>
    /// Families are concatenated in a fixed order, so symbols are recreated geometric tolerances
    /// first, then datum tags, then surface finishes.
    /// </summary>
    private static IEnumerable<SymbolOnTheSheet> OnTheSheet(DrawingDocumentModel reference,
                                                            DdmSheet sheet) =>
        Of(reference, sheet, reference.Annotations.GeometricTolerances, ReplicaGeometricTolerances.Family)
            .Concat(Of(reference, sheet, reference.Annotations.DatumTags, ReplicaDatumTags.Family))
            .Concat(Of(reference, sheet, reference.Annotations.SurfaceFinishes, ReplicaSurfaceFinishes.Family));

    private static IEnumerable<SymbolOnTheSheet> Of<T>(DrawingDocumentModel reference, DdmSheet sheet,
                                                       IEnumerable<T> symbols, SymbolFamily<T> family)
        where T : class, IAttachedSymbol, IViewOwned, IDdmShown
    {
        // Owners are the sheet and its views; symbols owned by any other sheet's view are dropped
        // before numbering.
        var owners = ReplicaContext.OwnersOn(reference, sheet);
        return symbols.Where(symbol => owners.Contains(symbol.OwnerView))
            .Select((symbol, ordinal) =>
            {
                // The ordinal counts only symbols of this family on this sheet, so the log name
                // "Noun 2" is the second such symbol here, numbered from one.
                var expression = family.Named(symbol);
                var element = $"{family.Noun} {1 + ordinal} '{ReplicaAnnotations.Excerpt(expression)}' " +
                              $"in '{symbol.OwnerView}'";
                return new SymbolOnTheSheet(family.Phase, PrintedElement.Of(element, expression), symbol.Why(),
                    context => Recreate(context, family, symbol, element));
            });
    }

    private static void Recreate<T>(ReplicaContext context, SymbolFamily<T> family, T reference, string element)
        where T : class, IAttachedSymbol, IViewOwned, IDdmShown
    {
        // A symbol is refused before any host or selection is made, so a refusal here leaves the
        // document untouched.
        var relation = Unrecorded(reference) ?? family.Unwritable(reference);
        if (relation != null)
        {
            context.Log.Missed(family.Phase, element, relation);
            return;
        }

        // The sheet's own id is compared without regard to case; a symbol whose owner matches it
        // is hosted on the sheet, any other owner is looked up as a view.
        using var host = string.Equals(reference.OwnerView, context.Sheet.Id, StringComparison.OrdinalIgnoreCase)
            ? ReplicaAnnotations.OnTheSheet(context)
            : ReplicaAnnotations.InView(context, reference.OwnerView);
        if (host.Refusal != null)
        {
            context.Log.Missed(family.Phase, element, host.Refusal);
            return;
        }

        var attachments = reference.Attachments ?? new List<DdmAttachment>();
        var picked = Attach(context, host.View, attachments, family.Tip(reference));
        if (picked.Entities.Count < attachments.Count)
        {
            // The partial selection is cleared so the entities already picked do not carry over to
            // the next symbol's selection.
            context.Doc.ClearSelection2(true);
            context.Log.Missed(family.Phase, element,
                "what it is attached to was not all found, and it is never attached to another entity: " +
                string.Join(GapSeparator, picked.Gaps));
            return;
        }

        Draw(context, family, reference, element, picked, attachments.Count);
    }

    /// <summary>
    /// The why, when what the reference's symbol is attached to was never read. A symbol recorded
    /// as attached to nothing has nothing to be looked for; any other symbol without attachments
    /// is not drawn unattached.
    /// </summary>
    private static string Unrecorded(IAttachedSymbol reference) =>
        reference.Attachments is { Count: > 0 } || reference.AttachmentStatus == "none"
            ? null
            : "what it is attached to was not recorded when the reference was read (" +
              (reference.AttachmentStatus ?? "no attachment status") +
              "), so it is not drawn unattached";

    private static ReplicaSelection Attach(ReplicaContext context, IView view, IReadOnlyList<DdmAttachment> attachments,
                                           double[] tip)
    {
        // A symbol recorded as attached to nothing still clears the selection, so the inserter
        // does not attach it to whatever was left selected.
        if (attachments.Count == 0)
        {
            context.Doc.ClearSelection2(true);
            return ReplicaSelection.Unpicked([]);
        }

        return view is not null
            ? ReplicaEntities.SelectIdentified(context, view, attachments, tip)
            : ReplicaSelection.Unpicked([$"it belongs to the sheet and names {attachments.Count} entities, " +
                                        "which are looked for only inside a view"]);
    }

    private static void Draw<T>(ReplicaContext context, SymbolFamily<T> family, T reference, string element,
                               ReplicaSelection picked, int attachments) where T : class, IAttachedSymbol, IViewOwned, IDdmShown
    {
        var drawn = family.Draw(context, reference);
        // The selection is cleared right after drawing, whether or not drawing succeeded, so it
        // cannot leak into the next symbol.
        context.Doc.ClearSelection2(true);
        var annotation = drawn?.Annotation;
        if (annotation is null)
        {
            context.Log.Missed(family.Phase, element,
                family.Inserter + " returned nothing on " + On(picked) + context.TakeBackThisElement());
            return;
        }

        var expression = family.Prints(reference);
        var printed = drawn.Prints();
        // A readback that differs from the reference text is a miss, even though the symbol was
        // drawn; a readback that could not be made is only noted as a fault below.
        if (printed is not null && !string.Equals(printed, expression, StringComparison.Ordinal))
        {
            context.Log.Missed(family.Phase, element,
                $"it printed '{printed}' where the reference prints '{expression}'{context.TakeBackThisElement()}");
            return;
        }

        var faults = picked.Gaps.Concat(drawn.Faults).ToList();
        if (printed is null)
        {
            faults.Add($"what it prints could not be read back, so it is not confirmed to print " + $"the reference's '{expression}'");
        }

        var placement = ReplicaAnnotations.Place(annotation, family.Position(reference));
        if (placement is not null)
        {
            faults.Add(placement);
        }

        // Attachments are checked only when the reference had some. A symbol SolidWorks left
        // unattached skips the leader check, since that check counts leaders on something
        // attached.
        if (attachments > 0 && ReplicaAnnotations.AttachedToSomething(annotation) != true)
        {
            faults.Add("SolidWorks left it attached to nothing, so it stands where the reference's does " +
                       "without following its entity");
        }
        else
        {
            // The reference's leader count is used when known; otherwise one leader per attached
            // entity is expected, e.g. three attachments expect three leaders.
            var shortfall = ReplicaAnnotations.LeaderShortfall(annotation, family.Leaders(reference) ?? attachments);
            if (shortfall is not null)
            {
                faults.Add(shortfall);
            }
        }

        context.Log.Outcome(family.Phase, element, "on " + On(picked), faults);
    }

    /// <summary>
    /// An empty pick means the reference was recorded as attached to nothing, since a shortfall
    /// against recorded attachments is refused earlier.
    /// </summary>
    private static string On(ReplicaSelection picked) =>
        picked.Entities.Count == 0 ? "no entity, as the reference" : picked.How;

    /// <summary>One recreatable symbol on the sheet and what the log names it by.</summary>
    private sealed record SymbolOnTheSheet(string Phase, PrintedElement Named, DdmUnshown? Unshown,
                                           Action<ReplicaContext> Recreate);
}
