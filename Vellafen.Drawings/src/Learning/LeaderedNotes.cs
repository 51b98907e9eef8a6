using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// The reviewer's own labels, read off a finished drawing and kept apart from the identity index.
///
/// A leadered note is a sentence somebody TYPED for a view or for one component, and the drawing
/// will carry it verbatim. It is not an identity, because it floats next to a part instead of
/// being written on it, so it is read here together with the origin the identity index gives it.
///
/// Balloons are left out. Everything past this point is deterministic, so the same marked-up
/// drawing always gives the same list.
/// </summary>
public static class LeaderedNotes
{
    const double MetresToMm = 1000d;

    /// <summary>The leadered labels a drawing carries, in the order it carries them.</summary>
    public static IReadOnlyList<ReadLeaderNote> Read(DrawingDocumentModel ddm, ComponentIdentityIndex identities)
    {
        ArgumentNullException.ThrowIfNull(ddm);
        ArgumentNullException.ThrowIfNull(identities);
        // Balloons are dropped here, as are notes not owned by a view or not the customer's own.
        // The output keeps the document's note order, so a re-read gives the same list.
        return ddm.Notes
            .Where(note => !note.IsBalloon.GetValueOrDefault()
                        && DdmNotes.IsOwnedByAView(note) && DdmNotes.IsTheCustomersOwn(note))
            .Select(note => Read(note, ddm, identities))
            .ToList();
    }

    /// <summary>
    /// One note, read back. The text is kept whole: CaseOf, HasNumber and the classification
    /// all read the same one-line text.
    /// </summary>
    static ReadLeaderNote Read(DdmNote note, DrawingDocumentModel ddm, ComponentIdentityIndex identities)
    {
        // Normalized once so that every classifier below sees the same single-line text.
        string text = AnnotationWords.OneLine(note.Text);
        AttachedTo attached = DdmAttachments.Read(note.Attachments);
        LabelTextOrigin origin = identities.OriginOf(attached.Component, text);
        string draftingClass = DraftingProse.ClassOf(text);
        // Only a note whose text is literal rather than derived from the component's identity can
        // count as an instruction. Any other note stays a component label whatever its wording.
        bool isInstruction = origin.IsLiteral && DraftingProse.ReadsAsInstruction(text);
        return new ReadLeaderNote(
            Text: text,
            Kind: isInstruction ? "process_note" : "component_label",
            ViewName: note.OwnerView ?? "",
            ViewRole: ViewRoleOf(note, ddm),
            Target: attached,
            Origin: origin,
            TextCase: AnnotationWords.CaseOf(text),
            ProcessClass: isInstruction ? draftingClass : "unclassified",
            PartSpecific: isInstruction ? AnnotationWords.HasNumber(text) : origin.IsLiteral,
            Leadered: DdmNotes.IsLeadered(note),
            TextOffsetMm: TextOffsetMm(note));
    }

    /// <summary>
    /// Which kind of view the note sits on -- "part", "assembly", and the rest of the vocabulary
    /// in DdmViewRoles. Falls back to the raw OwnerKind when the owning view is not in the
    /// document.
    /// </summary>
    static string ViewRoleOf(DdmNote note, DrawingDocumentModel ddm)
    {
        // The first view whose name equals OwnerView wins. Duplicate view names resolve to the
        // earlier one.
        DdmView? ownerView = ddm.Views.FirstOrDefault(view => view.Name == note.OwnerView);
        return ownerView is null ? note.OwnerKind : DdmViewRoles.RoleOf(ownerView, ddm);
    }

    /// <summary>
    /// How far the label floats from what it points at, in millimetres: the text position against
    /// AttachM, or failing that against the first attachment point that has one.
    /// </summary>
    static double? TextOffsetMm(DdmNote note)
    {
        // Position and attachment are in metres; only X and Y are used, so a point with fewer than
        // two entries gives no offset instead of throwing.
        if (note.PositionM is not { Length: >= 2 } text)
        {
            return null;
        }

        // AttachM wins over the per-attachment points. Otherwise the first attachment whose point
        // has at least two entries is used, in attachment order.
        double[]? point = note.AttachM is { Length: >= 2 } attach
            ? attach
            : note.Attachments.Select(a => a.PointM).FirstOrDefault(p => p is { Length: >= 2 });
        if (point is null)
        {
            return null;
        }

        double dx = text[0] - point[0];
        double dy = text[1] - point[1];
        // Planar distance converted to millimetres and rounded to 0.1 mm. For example, dx 0.003 m
        // and dy 0.004 m give 0.005 m, which is 5.0 mm.
        return Math.Round(Math.Sqrt((dx * dx) + (dy * dy)) * MetresToMm, 1);
    }
}
