using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;

namespace Vellafen.Drawings.Planning;

/// <summary>What the reference says the drawn part is, and the values to complete a reference's blanks with.</summary>
/// <remarks>
/// The title block slots the model completes are not noted anywhere differently. Which slot
/// a linked value drives is the registered fact, so it is what decides the material.
/// </remarks>
public sealed record ReferencedPart(PartMaterial Material, IReadOnlyList<string> Names)
{
    /// <summary>A reference that was read and names nothing.</summary>
    public static readonly ReferencedPart Unread = new(PartMaterial.Unread, Array.Empty<string>());

    /// <summary>
    /// The slots a drawing's own prose most often names the part by, in the order first
    /// trusted: the number a drawing is registered under and its description.
    /// </summary>
    private static readonly TitleBlockSlot[] NamingSlots =
    [
            TitleBlockSlot.PartNumber,
            TitleBlockSlot.DrawingNumber,
            TitleBlockSlot.Description
    ];

    /// <summary>
    /// Shortest a name may be to be recognised in running text. Shorter and the same letters
    /// turn up by accident.
    /// </summary>
    private const int ShortestName = 3;

    /// <summary>The names and the material the reference drawing gives its drawn part.</summary>
    public static ReferencedPart Of(DrawingDocumentModel reference, ModelMeasure? measure)
    {
        // Reference is dereferenced unconditionally below, so a null fails here rather than
        // mid-query.
        ArgumentNullException.ThrowIfNull(reference);

        var printed = reference.Notes
                .SelectMany(note => PropertyLinkParser.LinkedCells(
                        DdmNotes.Unformatted(note.LinkedText), note.Text))
                .ToList();

        // Material values are collapsed and compared case-insensitively, so the same material
        // written twice counts once.
        var changes = printed
                .Where(cell => TitleBlockFieldMapper.Map(cell.PropertyName) == TitleBlockSlot.Material)
                .Select(cell => Supplied.Text(cell.Value))
                .OfType<string>()
                .Select(DdmNotes.Collapse)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        // File names come first, then slots in NamingSlots order, and Distinct keeps the first
        // spelling of each name.
        var names = Enumerable.Empty<string>()
                .Concat([reference.File])
                .Concat(reference.Views.Select(view => view.RefModelFile).OfType<string>())
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .Concat(Array.Empty<string>()
                        .Concat(NamingSlots.SelectMany(slot => printed
                                .Where(cell => TitleBlockFieldMapper.Map(cell.PropertyName) == slot)
                                .Select(cell => Supplied.Text(cell.Value))
                                .OfType<string>())))
                .Select(DdmNotes.Collapse)
                .Where(name => name.Length >= ShortestName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        // Only a single agreed material is passed on; none or conflicting values leave the
        // material to the file and measure.
        IEnumerable<string> name = changes.Count == 1 ? changes : Array.Empty<string>();
        var file = DrawingDocumentKinds.OfFile(ReplicaIdentity.DrawnModelOf(reference));

        return new(
                PartMaterial.Of(name, file, measure?.MassKg, measure?.VolumeM3),
                names);
    }

    /// <summary>Whether prose is talking about this part, rather than about something near it.</summary>
    public bool IsNamedIn(string? text)
    {
        return Names.Any(name => DdmNotes.Mentions(text, name));
    }
}
