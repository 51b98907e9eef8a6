using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Families;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One field of a statement a handler took, as the handler's own check reads it from what
/// it asked for. Unlike <see cref="DdmValue"/> this may be unknown - the request can omit
/// a field - and when it is known it is already in the same normal form the drawing is
/// read back in, so comparing the two is comparing one quantity rather than two spellings of it
/// </summary>
public sealed class RequestedValue
{
    /// <summary>
    /// Joins the labels a statement names no value for
    /// </summary>
    private const string LabelSeparator = ", ";

    /// <summary>
    /// Computes the declared value from the request, the sheet being edited and the element acted
    /// on; null means the statement declares nothing for this field.
    /// </summary>
    private readonly Func<RequestContext, DdmValue?> _of;
    /// <summary>
    /// Supplies the wording reported when the value function above returns null.
    /// </summary>
    private readonly Func<RequestContext, string> _unresolved;

    private RequestedValue(string label, DdmValueShape shape, Func<RequestContext, DdmValue?> of, Func<RequestContext, string>? unresolved = null)
    {
        // The label is both the text of reports and what the default wording for no value is built
        // from.
        Label = label;
        Shape = shape;
        _of = of;
        // By default the only reason for no value is that the statement names none
        _unresolved = unresolved ?? (_ => Unnamed([label]));
    }

    /// <summary>
    /// What the statement names, as the reports word it
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// Tells the comparison which kind of quantity to read back from the drawing for this field.
    /// </summary>
    public DdmValueShape Shape { get; }

    /// <summary>
    /// Runs for each check against its own context, so the same static field gives a different
    /// value for each request.
    /// </summary>
    internal DdmValue? Of(RequestContext context) => _of(context);

    /// <summary>
    /// Why no value could be read for this check - phrased as a statement about the drawing
    /// rather than about how hard it was to look, because that is the thing being checked
    /// </summary>
    internal string Unresolved(RequestContext context) => _unresolved(context);

    /// <summary>
    /// The statement names none of these labels, so no value can be declared
    /// </summary>
    internal static string Unnamed(IEnumerable<string> labels) =>
        $"the statement names no {string.Join(LabelSeparator, labels)}";

    /// <summary>
    /// A missing text declares nothing, but an empty string is still a value the drawing is checked
    /// against.
    /// </summary>
    internal static RequestedValue Text(string label, Func<DrawingEditRequest, string?> read) =>
        new(label, DdmValueShape.Text, context => read(context.Request) is { } value ? DdmValue.Text(value) : null);

    /// <summary>
    /// The reader gets the sheet's width and height in metres, so a point asked for in
    /// sheet-relative terms can be turned into the metres the drawing reads back in.
    /// </summary>
    internal static RequestedValue OnSheet(string label, Func<DrawingEditRequest, double, double, (double X, double Y)?> read) =>
        new(label, DdmValueShape.Point, context => read(context.Request, context.Sheet.WidthM, context.Sheet.HeightM) is { } point ? DdmValue.Point([point.X, point.Y]) : null);

    internal static RequestedValue OnTarget(string label, Func<DrawingEditRequest, bool> named, Func<RequestContext, DdmElement, double[]?> read, Func<RequestContext, string> unplaced)
    {
        DdmValue? Of(RequestContext context)
        {
            // Any one of three gaps declares nothing: the request never named the value, no
            // element was acted on, or its position could not be read.
            if (!named(context.Request) || context.Target is not { } target || read(context, target) is not { } point)
                return null;
            return DdmValue.Point(point);
        }

        // An unnamed request reports that the statement names nothing; a named one reports why it
        // could not be placed, so the two cases never share a message.
        return new(label, DdmValueShape.Point, Of, context => named(context.Request) ? unplaced(context) : Unnamed([label]));
    }

    /// <summary>
    /// The size reader always returns both dimensions, so this value is always known; the default
    /// wording for no value never applies to it.
    /// </summary>
    internal static RequestedValue Size(string label, Func<DrawingEditRequest, (double WidthM, double HeightM)> read) =>
        new(label, DdmValueShape.Point, context =>
        {
            // Width becomes the point's X and height its Y, so a sheet size is compared as a point
            // with the sheet read back.
            var (width, height) = read(context.Request);
            return DdmValue.Point([width, height]);
        });

    /// <summary>
    /// Scale has a shape of its own, so it is compared as a ratio rather than as a plain number.
    /// </summary>
    internal static RequestedValue Scale(string label, Func<DrawingEditRequest, double?> read) =>
        new(label, DdmValueShape.Scale, context => read(context.Request) is { } value ? DdmValue.Scale(value) : null);

    internal static RequestedValue Number(string label, Func<DrawingEditRequest, double?> read) =>
        new(label, DdmValueShape.Number, context => read(context.Request) is { } value ? DdmValue.Number(value) : null);

    internal static RequestedValue Count(string label, Func<DrawingEditRequest, int?> read) =>
        new(label, DdmValueShape.Count, context => read(context.Request) is { } value ? DdmValue.Count(value) : null);

    internal static RequestedValue Flag(string label, Func<DrawingEditRequest, bool?> read) =>
        new(label, DdmValueShape.Flag, context => read(context.Request) is { } value ? DdmValue.Flag(value) : null);
}

/// <summary>
/// What each mutation asked the drawing to contain, in the vocabulary the read-back reports
/// in, so a handler's own check is a statement about the same thing the drawing describes
/// </summary>
public static class Requested
{
    /// <summary>
    /// Where the view's centre was asked to be, translated into the sheet metres the read-back reports in
    /// </summary>
    public static readonly RequestedValue ViewCentre = RequestedValue.OnSheet("centre", (request, width, height) =>
        Supplied.Point(request.Center) is { } asked ? SheetGeometry.ToSheetMetres(asked, width, height) : null);

    /// <summary>
    /// Where the statement was asked to put the note or tag, on the same sheet the report reads its
    /// position in; left unsupplied, nothing is said
    /// </summary>
    public static readonly RequestedValue AnnotationPoint = RequestedValue.OnSheet("position", (request, width, height) =>
        Supplied.Point(request.Position) is { } asked ? NoteAnchorPolicy.AnnotationPoint(asked, width, height) : null);

    /// <summary>
    /// Where the table's anchor corner was asked to be. Expressing it the way the report reads the table
    /// back takes the size the tool measured placing it and the anchor the table reports, and says nothing
    /// while either could not be read
    /// </summary>
    public static readonly RequestedValue TableCorner = RequestedValue.OnTarget(
        "position",
        named: request => Supplied.Point(request.Position) is not null,
        read: (context, table) => Supplied.Point(context.Request.Position) is { } asked
            && context.Receipt.TableFootprint is { } footprint
            && table.Carries(DdmFields.Table.Anchor)
            && SwEnumNames.ValueOf<swBOMConfigurationAnchorType_e>(table.Value(DdmFields.Table.Anchor).AsText()) is { } anchor
            ? SheetTablePlacement.AnchorFor(asked, context.Sheet.WidthM, context.Sheet.HeightM, [footprint.WidthM, footprint.HeightM], (swBOMConfigurationAnchorType_e)anchor)
            : null,
        unplaced: context => context.Receipt.TableFootprint is not null
            ? $"{context.Target?.Name ?? "the table"}'s anchor was not read, so the requested corner cannot be placed"
            : $"the tool reported no size for {context.Target?.Name ?? "the table"} it moved, so where the requested corner puts it is unknown");

    /// <summary>
    /// What scale the request asked the view to be at, straight from the tool input
    /// </summary>
    public static readonly RequestedValue Scale = RequestedValue.Scale("scale", request => request.Scale);

    /// <summary>
    /// What a note or callout's new text was asked to be
    /// </summary>
    public static readonly RequestedValue NewText = RequestedValue.Text("text", request => request.NewText);

    /// <summary>
    /// What a dimension's or note's text was asked to become
    /// </summary>
    public static readonly RequestedValue Text = RequestedValue.Text("text", request => request.Text);

    /// <summary>
    /// Which display mode the statement asked the view to show, written the way <see cref="SwEnumNames"/> writes
    /// what a view reads back so the declaration agrees token for token with what the drawing describes; a
    /// word that names no mode declares nothing
    /// </summary>
    public static readonly RequestedValue DisplayMode = RequestedValue.Text(
        "display mode",
        request => ViewDisplayModes.TryResolve(request.DisplayMode, out var mode, out var variant) ? ViewDisplayModes.Token(mode, variant) : null);

    /// <summary>
    /// Which view the statement asked to project, in its canonical spelling rather than the agent's
    /// </summary>
    public static readonly RequestedValue Projection = RequestedValue.Text("projection", request => DrawingProjections.Canonical(request.Projection));

    /// <summary>
    /// Which paper size the statement asked the sheet to be - declared as a size rather than a name,
    /// because what agrees with what the sheet reads back is the size, not whichever spelling was chosen
    /// </summary>
    public static readonly RequestedValue SheetSize = RequestedValue.Size("sheet size", request =>
    {
        // The size is resolved whatever the request holds, so even an unnamed paper size declares
        // whatever size the resolver gives back.
        var size = SheetGeometry.Resolve(request.SheetSize);
        return (size.WidthMetres, size.HeightMetres);
    });

    /// <summary>
    /// How many decimals the numbers shown should carry
    /// </summary>
    public static readonly RequestedValue Precision = RequestedValue.Count("precision", request => request.Precision);

    /// <summary>
    /// Which tolerance rule the dimension was asked to be written under, as the token it reads back as
    /// rather than the request's own word; a convention that cannot be named that way declares nothing
    /// </summary>
    public static readonly RequestedValue ToleranceKind = RequestedValue.Text("tolerance", request =>
        DrawingDimensionToleranceKinds.ToSolidWorks(request.ToleranceKind) is { } kind ? SwEnumNames.Of<swTolType_e>(kind) : null);

    /// <summary>
    /// The plus and minus bounds the dimension was asked to carry, in millimetres - not present for a
    /// convention that carries no limits, because such a bound would be a check the report could never answer
    /// </summary>
    public static readonly RequestedValue ToleranceMax = RequestedValue.Number("tolerance max", request =>
        DrawingDimensionToleranceKinds.CarriesLimits(request.ToleranceKind)
            ? DrawingDimensionToleranceKinds.StatesBothLimits(request.ToleranceKind)
                ? request.ToleranceMaxMm
                : request.ToleranceMaxMm ?? request.ToleranceMinMm
            : null);

    /// <summary>
    /// A lower bound is declared only for conventions that state both limits; a single-limit
    /// convention carries it in the upper bound instead.
    /// </summary>
    public static readonly RequestedValue ToleranceMin = RequestedValue.Number("tolerance min", request =>
        DrawingDimensionToleranceKinds.StatesBothLimits(request.ToleranceKind) ? request.ToleranceMinMm : null);

    /// <summary>
    /// Which text the statement asked the dimension to keep in one of its two text parts - the prefix or
    /// the suffix; read through <see cref="DrawingDimensionTextParts.Kept"/>, the same place the handler
    /// reads its own check from, so the two can never read a different text for the same part
    /// </summary>
    public static readonly RequestedValue DimensionPrefix = RequestedValue.Text("prefix",
        request => DrawingDimensionTextParts.Kept(request, "prefix"));

    /// <summary>
    /// Prefix and suffix read from the same place the handler checks, keyed by part name; a key
    /// spelled wrongly would silently declare nothing.
    /// </summary>
    public static readonly RequestedValue DimensionSuffix = RequestedValue.Text("suffix",
        request => DrawingDimensionTextParts.Kept(request, "suffix"));

    /// <summary>
    /// Which text the statement asked a callout to carry above or below its feature, read the same way
    /// <see cref="DimensionPrefix"/> is
    /// </summary>
    public static readonly RequestedValue CalloutAbove = RequestedValue.Text("line above", request =>
        DrawingDimensionTextParts.Kept(request, "calloutAbove"));

    /// <summary>
    /// Its label differs from the one above so the two callout lines stay distinct in reports.
    /// </summary>
    public static readonly RequestedValue CalloutBelow = RequestedValue.Text("line below", request =>
        DrawingDimensionTextParts.Kept(request, "calloutBelow"));

    /// <summary>
    /// Which way the statement asked the view to be aligned - canonical, so `horizontal` is tested
    /// as the `Horizontal` it finds; a word naming no way declares nothing
    /// </summary>
    public static readonly RequestedValue Alignment = RequestedValue.Text("alignment", request => DrawingViewAlignments.Canonical(request.Alignment));

    /// <summary>
    /// Which view the statement asked this one to be lined up with, by the name it was supplied under -
    /// undeclared when unnamed
    /// </summary>
    public static readonly RequestedValue AlignedTo = RequestedValue.Text("view to line up with", request => request.TargetViewName);

    /// <summary>
    /// Which length unit the statement named for the dimensions' values, as the token it reads back as;
    /// undeclared when the statement named no unit
    /// </summary>
    public static readonly RequestedValue LinearUnit = RequestedValue.Text("unit", request =>
        LinearUnitVocabulary.LengthUnit(request.DimensionUnit) is { } unit ? SwEnumNames.Of<swLengthUnit_e>(unit) : null);

    /// <summary>
    /// What the title block cells were asked to hold - each label names what changed rather than a bare
    /// "text", so the reports over them stay distinct
    /// </summary>
    public static readonly RequestedValue CompanyName = RequestedValue.Text("company name", request => request.CompanyName);

    /// <summary>
    /// Revision and its description have separate labels, so a report over one is never taken for a
    /// report over the other.
    /// </summary>
    public static readonly RequestedValue Revision = RequestedValue.Text("revision", request => request.Revision);

    /// <summary>
    /// This field is declared only when the request supplies it.
    /// </summary>
    public static readonly RequestedValue RevisionDescription = RequestedValue.Text("revision description", request => request.RevisionDescription);

    /// <summary>
    /// Which field the statement named
    /// </summary>
    public static readonly RequestedValue FieldName = RequestedValue.Text("field", request => request.FieldName);

    /// <summary>
    /// What a sheet or drawing view was asked to be named
    /// </summary>
    public static readonly RequestedValue NewName = RequestedValue.Text("name", request => request.NewName);

    /// <summary>
    /// Which sheet the statement named - a distinct label from <see cref="NewName"/>
    /// </summary>
    public static readonly RequestedValue SheetName = RequestedValue.Text("sheet name", request => request.SheetName);

    /// <summary>
    /// That the statement asked for parentheses around the value
    /// </summary>
    public static readonly RequestedValue Parenthesised = RequestedValue.Flag("parentheses", _ => true);
}
