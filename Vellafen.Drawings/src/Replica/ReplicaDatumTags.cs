using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Lays back the reference's datum feature symbols: the tag is inserted on the entity the
/// reference's tag is attached to and given the reference's letter, then read back through
/// <see cref="ViewAnnotationReader.ReadDatumTag"/> so both letters are laid against one form.
/// </summary>
internal static class ReplicaDatumTags
{
    public static readonly SymbolFamily<DatumTagInfo> Family = new("datum tags", "datum tag", "InsertDatumTag2")
    {
        Prints = Prints,
        Named = Prints,
        Unwritable = Unwritable,
        Draw = Draw,
        Position = tag => tag.Position,
        Tip = tag => tag.LeaderTipM,
        // The reference records no leader count for a tag, so one leader per attachment is expected.
        Leaders = _ => null,
    };

    /// <summary>A datum tag prints its letter.</summary>
    public static string Prints(DatumTagInfo tag) => (tag.Label ?? "").Trim();

    private static string? Unwritable(DatumTagInfo tag)
    {
        var lost = new List<string>();
        if (string.IsNullOrWhiteSpace(tag.Label))
            lost.Add("no letter");
        if (tag.Position is not { Length: >= 2 })
            lost.Add("no position to insert it at");
        return lost.Count == 0 ? null : $"it records {string.Join(", ", lost)}, so it is left out rather than printed otherwise";
    }

    private static DrawnSymbol? Draw(ReplicaContext context, DatumTagInfo reference)
    {
        var (tag, letterWritten) = DrawingAnnotationInsertOps.DatumTag(context.Doc, Prints(reference));
        if (tag is null)
            return null;

        var faults = letterWritten ? new List<string>() : ["SolidWorks refused its letter"];
        return new DrawnSymbol(
            ComRead.Attempt("IDatumTag.GetAnnotation", () => tag.GetAnnotation() as IAnnotation).Value,
            () => Prints(ViewAnnotationReader.ReadDatumTag(tag, reference.OwnerView, new DrawingStructure(), null)),
            faults);
    }
}

/// <summary>How many budgets an element of one kind may spend.</summary>
internal static class ReplicaKinds
{
    /// <summary>The layer audit reads and writes the layer table once, an ordinary element's work.</summary>
    public const int Layers = ReplicaElement.OneBudget;
}

/// <summary>
/// The storage prefixes of the document preference groups the replica replays: a recorded
/// preference belongs to a group when its name starts with the group's prefix.
/// </summary>
internal static class IUserPreferenceStorage
{
    public const string swUnits = "swUnits";
    public const string swDetailing = "swDetailing";
    public const string swLineFont = "swLineFont";
}
