using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox.Query;

/// <summary>
/// What one query asks about, fixed before any family runs: the editable dimension set
/// (active sheet → primary → first sheet), the name-addressing facts, the answer's
/// handles, and what the request's WHERE parameters narrow to. Every family —
/// views/components/sheets/references/BOM, notes/tables/format, dimensions/gdts — reads
/// one instance, so a sheet or view becomes addressable in the whole query surface by
/// being answered here once.
/// </summary>
internal sealed class QueryScope
{
    private QueryScope(DrawingDocumentModel ddm, QueryRequest request)
    {
        Ddm = ddm;
        Request = request;
        // One rule for the whole surface, so the sheet a query reports is one every write
        // thinks about.
        ActiveSheet = ActiveSheetOf(ddm);
        Dimensions = DdmDimensions.Editable(ddm).ToList();
        Handles = QueryHandles.Of(ddm, Dimensions, ActiveSheet);
    }

    public DrawingDocumentModel Ddm { get; }

    /// <summary>The editable dimension set the dimension/gdt catalog is built from and the
    /// handles quote.</summary>
    public IReadOnlyList<DdmDimension> Dimensions { get; }

    public QueryRequest Request { get; }

    /// <summary>The sheet authored writes target, when the document has a resolvable one.</summary>
    public string? ActiveSheet { get; }

    public QueryHandles Handles { get; }

    public bool ManySheets => Ddm.Sheets.Count > 1;

    public static QueryScope Of(DrawingDocumentModel ddm, QueryRequest request) => new(ddm, request);

    /// <summary>
    /// The single rule for WHICH sheet a drawing-wide request answers about:
    /// the document's active sheet, then the only sheet there is.
    /// </summary>
    internal static string? ActiveSheetOf(DrawingDocumentModel ddm)
    {
        // With several sheets and no recorded active one, the answer is null and no sheet counts
        // as active.
        return ddm.ActiveSheet ?? (ddm.Sheets.Count == 1 ? ddm.Sheets[0].Id : null);
    }

    /// <summary>The model tree view a WHERE names — exact display name.</summary>
    public DdmView? ModelView(string? name) =>
        name is null ? null : Ddm.Views.FirstOrDefault(view => view.Name == name);

    public bool InView(string? ownerView) =>
        Request.View is not { } wanted
        || (ownerView is not null && DrawingViewNames.Answers(ownerView, wanted.Trim()));

    /// <summary>Dimension and GD&amp;T reports carry no owning view; they answer to a
    /// component through their own attachments.</summary>
    public bool OnComponent(IEnumerable<DdmAttachment>? attachments)
    {
        var wanted = Request.Component;
        return wanted is null || (attachments ?? Enumerable.Empty<DdmAttachment>())
            .Any(attached => new ComponentNames(attached.Component ?? "", attached.ComponentPath)
                .Answers(wanted.Trim()));
    }

    /// <summary>The sheet clause, spoken on a multi-sheet document only.</summary>
    public QueryLine OnSheet(QueryLine line, string? sheet) =>
        line.When(ManySheets && sheet is not null, "sheet", QueryText.Name(sheet!));
}
