using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Execution.Toolbox.Query;

/// <summary>
/// One answer's catalog of what it talked about, each element carrying the handle it was
/// given, so <c>Addressing</c> finds the one a gate names. An identity no answer element
/// claimed is absent, and a gate quoting one gets no answer handle.
/// </summary>
internal sealed class QueryHandles
{
    private readonly Dictionary<DdmSheet, QueryHandle> _sheets = new();
    private readonly Dictionary<DdmView, QueryHandle> _views = new();
    private readonly Dictionary<DdmNote, QueryHandle> _notes = new();
    private readonly Dictionary<DdmDimension, QueryHandle> _dimensions = new();
    private readonly Dictionary<DdmTable, QueryHandle> _tables = new();
    private readonly List<Addressed> _addressed = [];

    private QueryHandles()
    {
    }

    public static QueryHandles Of(DrawingDocumentModel ddm, IReadOnlyList<DdmDimension> dimensions,
        string activeSheet)
    {
        var handles = new QueryHandles();

        // A sheet is named: an unnamed one has no other way in.
        foreach (var sheet in ddm.Sheets)
        {
            // The second argument is read here as the reason to use when the id is empty;
            // QueryHandle itself is not shown, so that reading comes from how every other call
            // passes a refusal word.
            handles._sheets[sheet] = QueryHandle.Named(sheet.Id, "unnamed");
        }

        // A duplicate display name cannot address its view, so each such view is refused
        // as shared_name.
        handles.AddViews(ddm.Views);

        // One catalog across every sheet: the notes report spans all of them, and a fallback
        // made here yields the id the write session re-derives for the same note,
        // which a per-sheet search would not.
        handles.AddNotes(ddm.Notes, activeSheet);
        // Dimensions come from the editable set the scope built, not from ddm, so the handles
        // quote exactly what the dimension catalog lists.
        handles.AddDimensions(dimensions, activeSheet);

        // Tables are grouped by sheet because the addressed table of a kind is picked within one
        // sheet's list; the index compared below is into that group, not the whole model.
        foreach (var sheet in ddm.Tables.GroupBy(table => table.Sheet))
        {
            handles.AddTables(sheet.ToList(), sheet.Key == activeSheet);
        }

        return handles;
    }

    /// <summary>
    /// Each Of throws KeyNotFoundException for an element not in the model this catalog was built
    /// from.
    /// </summary>
    public QueryHandle Of(DdmSheet sheet) => _sheets[sheet];

    public QueryHandle Of(DdmView view) => _views[view];

    public QueryHandle Of(DdmNote note) => _notes[note];

    public QueryHandle Of(DdmDimension dimension) => _dimensions[dimension];

    public QueryHandle Of(DdmTable table) => _tables[table];

    /// <summary>
    /// The element a gate's entity names — scoped by the gate's own sheet, and for a single
    /// entity narrowed to what the gate's view owns when anything is. No
    /// entity, no answer handle. An entity that still names more than one element is
    /// refused as <c>shared_id</c>.
    /// </summary>
    public IEnumerable<(string Kind, QueryHandle Handle)> Addressing(GateFinding finding) =>
        from entity in finding.Entities ?? Array.Empty<string>()
        let meant = Meant(finding, entity)
        where meant.Count > 0
        select (meant[0].Kind, Handle: meant.Count == 1 ? meant[0].Handle : QueryHandle.None("shared_id"));

    private IReadOnlyList<Addressed> Meant(GateFinding finding, string entity)
    {
        // A finding with no sheet matches across all sheets; the same id on two sheets then counts
        // twice and comes back as shared_id.
        var inScope = _addressed.Where(each => each.DdmId == entity
            && (finding.Sheet == null || each.Sheet == finding.Sheet)).ToList();
        // Owner narrowing applies only when the gate names exactly one entity, and only if some
        // match is owned by that view; otherwise the wider scope stands rather than dropping to
        // nothing.
        if (finding.Entities is { Count: 1 } && inScope.Where(each => each.Owner == finding.View).ToList() is { Count: > 0 } owned)
        {
            return owned;
        }

        return inScope;
    }

    /// <summary>
    /// A view is named by its display name only when no other view answers to the same
    /// name.
    /// </summary>
    private void AddViews(IReadOnlyList<DdmView> views)
    {
        foreach (var view in views)
        {
            // The count includes the view itself, so 1 means unique; two views answering to
            // "Front" both get shared_name.
            var unique = views.Count(other => DrawingViewNames.Answers(other.Name, view.Name)) == 1;
            Record(_views, view, new Addressed(view.Id, "view", view.Sheet, view.Name,
                unique ? QueryHandle.Named(view.Name, "unnamed") : QueryHandle.None("shared_name")));
        }
    }

    /// <summary>
    /// A note's candidate carries its recorded id (none for a fallback id), its owner, its
    /// text and its position.
    /// </summary>
    internal static IReadOnlyList<NoteMatchResolver.Candidate> NoteCandidates(IReadOnlyList<DdmNote> notes) =>
        notes.Select(note => new NoteMatchResolver.Candidate(
            DdmFallbackIds.IsFallback(note.Id) ? null : note.Id,
            Reference.Ddm.DdmNotes.Owner(note), note.Text ?? "", note.PositionM)).ToList();

    internal static IReadOnlyList<DimensionTargetResolver.Candidate> DimensionCandidates(
        IReadOnlyList<DdmDimension> dimensions) =>
        dimensions.Select(dimension => new DimensionTargetResolver.Candidate(
            dimension.Name, dimension.FullName, dimension.View)).ToList();

    private void AddNotes(IReadOnlyList<DdmNote> notes, string activeSheet)
    {
        var candidates = NoteCandidates(notes);

        // ONE matcher for the whole answer: across sheets a second congruence
        // would leave the same physical note named in two places.
        var names = NoteMatchResolver.Handles(candidates, index => notes[index].Sheet != activeSheet);
        for (var index = 0; index < notes.Count; index++)
        {
            Record(_notes, notes[index], new Addressed(
                notes[index].Id, QueryItemKinds.Of(notes[index]), notes[index].Sheet, notes[index].OwnerView,
                notes[index].FormatOwned == true
                    ? QueryHandle.None("format_owned")
                    : QueryHandle.Named(names[index], candidates[index].Name == null ? "unnamed" : "shared_name")));
        }
    }

    private void AddDimensions(IReadOnlyList<DdmDimension> dimensions, string activeSheet)
    {
        // Names line up with dimensions by index, so the candidate list must keep the input order
        // and length.
        var names = DimensionTargetResolver.Handles(DimensionCandidates(dimensions), index => dimensions[index].Sheet != activeSheet);
        for (var index = 0; index < dimensions.Count; index++)
        {
            Record(_dimensions, dimensions[index], new Addressed(
                dimensions[index].Id, "dim", dimensions[index].Sheet, dimensions[index].View,
                QueryHandle.Named(names[index], "shared_name")));
        }
    }

    /// <summary>
    /// A table's name is its annotation kind. An unaddressable kind is refused as
    /// unknown_kind, an addressable one off the active sheet as other_sheet, and on the
    /// active sheet only the table its kind addresses is named.
    /// </summary>
    private void AddTables(IReadOnlyList<DdmTable> tables, bool onActiveSheet)
    {
        var kinds = tables.Select(table => TableAnnotationKind.OfRecorded(table.Type)).ToList();
        for (var index = 0; index < tables.Count; index++)
        {
            // A shared kind cannot be the question's subject: its count and
            // listing name the whole identity category, so pointing at one table would lie.
            Record(_tables, tables[index], new Addressed(tables[index].Id, "table", tables[index].Sheet, tables[index].OwnerView,
                DrawingTableKinds.IsAddressable(kinds[index])
                    ? onActiveSheet
                        ? DrawingTableKinds.Addressed(kinds, kinds[index]) == index
                            ? QueryHandle.Named(kinds[index], "unknown_kind")
                            : QueryHandle.None("shared_kind")
                        : QueryHandle.None("other_sheet")
                    : QueryHandle.None("unknown_kind")));
        }
    }

    private void Record<T>(Dictionary<T, QueryHandle> byElement, T element, Addressed addressed)
        where T : notnull
    {
        // Recording an element twice overwrites its handle in the map but appends a second
        // Addressed, which Meant would then count as shared.
        byElement[element] = addressed.Handle;
        _addressed.Add(addressed);
    }

    private sealed record Addressed(string DdmId, string Kind, string? Sheet, string? Owner, QueryHandle Handle);
}
