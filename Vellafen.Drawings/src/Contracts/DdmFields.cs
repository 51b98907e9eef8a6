/*
 * Builds a static catalogue of field descriptors for each kind of drawing element: document,
 * custom property, preference, text format, sheet, title block cell, view, dimension, note and
 * table, with a census of annotation families at the end. Each descriptor is made by a typed
 * DdmField factory (Text, Count, Flag, Length, Number, Placed, Extent, Scale or Outline) from the
 * element kind, a label and a selector that pulls one value from an element. Many are chained
 * through ReadAt with a function that builds a subject string from the element. Collections are
 * flattened to one string by Joined. Everything is static readonly state, built in textual order
 * when the class is first used.
 */
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Contracts;

public static class DdmFields
{
    /// <summary>
    /// Shared by every flattened list field, so changing it changes the text of layers, hidden
    /// components, section lines and detail circles together.
    /// </summary>
    private const string ListSeparator = ", ";

    /// <summary>
    /// Joins with the separator and maps an empty result to null, so "no entries" reads as an
    /// absent value rather than an empty string. For example, ["A", "B"] gives "A, B", while [] and
    /// [""] both give null. ["", ""] gives ", ", because the separator alone is not empty.
    /// </summary>
    private static string? Joined(IEnumerable<string> parts)
    {
        var text = string.Join(ListSeparator, parts);
        return text.Length == 0 ? null : text;
    }

    public static class Document
    {
        /// <summary>
        /// One constant per nested class, so every field in the class is tagged with the same
        /// element kind.
        /// </summary>
        private const DdmElementKind Kind = DdmElementKind.Document;

        public static readonly DdmField<DdmDocument> DraftingStandard = DdmField<DdmDocument>.Text(Kind, "drafting standard", document => document.DraftingStandard);

        public static readonly DdmField<DdmDocument> LinearUnit = DdmField<DdmDocument>.Text(Kind, "linear unit", document => document.LinearUnit);

        public static readonly DdmField<DdmDocument> UnitSystem = DdmField<DdmDocument>.Text(Kind, "unit system", document => document.UnitSystem);

        public static readonly DdmField<DdmDocument> LinearDecimals = DdmField<DdmDocument>.Count(Kind, "linear decimals", document => document.LinearDecimals);

        public static readonly DdmField<DdmDocument> AngularDecimals = DdmField<DdmDocument>.Count(Kind, "angular decimals", document => document.AngularDecimals);

        /// <summary>
        /// Null when the document has no layer collection, and also null when the collection is
        /// empty, through Joined. Names are sorted ordinally so the text does not depend on the
        /// order the layers arrive in: layers "b" and "A" give "A, b". The read subject is a fixed
        /// string, not built from the document.
        /// </summary>
        public static readonly DdmField<DdmDocument> Layers = DdmField<DdmDocument>.Text(Kind, "layers", document => document.Layers is { } layers
            ? Joined(layers.Select(layer => layer.Name).OrderBy(name => name, StringComparer.Ordinal))
            : null).ReadAt(_ => "document:layers");

        /// <summary>
        /// Static initialisers run in textual order, so this list must stay below the fields it
        /// names. Placed above them, it would capture nulls. Every list named All holds each field
        /// declared in its class, in declaration order.
        /// </summary>
        public static readonly IReadOnlyList<DdmField<DdmDocument>> All
            = [DraftingStandard, LinearUnit, UnitSystem, LinearDecimals, AngularDecimals, Layers];
    }

    public static class Property
    {
        private const DdmElementKind Kind = DdmElementKind.Property;

        public static readonly DdmField<DdmCustomProperty> Value = DdmField<DdmCustomProperty>.Text(Kind, "value", property => property.Value);

        public static readonly DdmField<DdmCustomProperty> Resolved = DdmField<DdmCustomProperty>.Text(Kind, "resolved", property => property.Resolved);

        public static readonly DdmField<DdmCustomProperty> Linked = DdmField<DdmCustomProperty>.Flag(Kind, "linked", property => property.Linked);

        public static readonly IReadOnlyList<DdmField<DdmCustomProperty>> All = [Value, Resolved, Linked];
    }

    public static class Preference
    {
        /// <summary>
        /// Preferences are plain strings, so the selector returns the value itself, and the kind is
        /// passed inline because no Kind constant exists here.
        /// </summary>
        public static readonly DdmField<string> Value = DdmField<string>.Text(DdmElementKind.Preference, "value", value => value);

        public static readonly IReadOnlyList<DdmField<string>> All = [Value];
    }

    public static class TextFormat
    {
        private const DdmElementKind Kind = DdmElementKind.TextFormat;

        public static readonly DdmField<DdmTextFormat> TypeFace = DdmField<DdmTextFormat>.Text(Kind, "type face", format => format.TypeFace);

        /// <summary>
        /// Built with the Length factory from a millimetre value, unlike the plain text and flag
        /// fields beside it.
        /// </summary>
        public static readonly DdmField<DdmTextFormat> Height = DdmField<DdmTextFormat>.Length(Kind, "height", format => format.CharHeightMm);

        public static readonly DdmField<DdmTextFormat> Bold = DdmField<DdmTextFormat>.Flag(Kind, "bold", format => format.Bold);

        public static readonly DdmField<DdmTextFormat> Italic = DdmField<DdmTextFormat>.Flag(Kind, "italic", format => format.Italic);

        public static readonly DdmField<DdmTextFormat> Underline = DdmField<DdmTextFormat>.Flag(Kind, "underline", format => format.Underline);

        public static readonly IReadOnlyList<DdmField<DdmTextFormat>> All = [TypeFace, Height, Bold, Italic, Underline];
    }

    public static class Sheet
    {
        private const DdmElementKind Kind = DdmElementKind.Sheet;

        /// <summary>
        /// Builds a ReadAt function from the sheet's Id and a read key. Sheet fields with the same
        /// key, such as the three using "properties", get the same subject.
        /// </summary>
        private static Func<DdmSheet, string?> Read(string read)
            => sheet => DdmReadSubjects.Of(DdmReadSubjects.Sheet(sheet.Id), read);

        /// <summary>
        /// The sheet's Id doubles as its name, and the same Id keys every read subject made by Read
        /// above.
        /// </summary>
        public static readonly DdmField<DdmSheet> Name = DdmField<DdmSheet>.Text(Kind, "name", sheet => sheet.Id);

        public static readonly DdmField<DdmSheet> PaperSize = DdmField<DdmSheet>.Text(Kind, "paper size", sheet => sheet.PaperSize)
            .ReadAt(Read("properties"));

        /// <summary>
        /// Needs both WidthM and HeightM. If either is null, the property pattern fails and the
        /// field is null rather than a half-filled pair.
        /// </summary>
        public static readonly DdmField<DdmSheet> Size = DdmField<DdmSheet>.Extent(Kind, "size", sheet => sheet is { WidthM: { } width, HeightM: { } height } ? [width, height] : null);

        /// <summary>
        /// The ratio comes from the numerator and denominator pair through SheetGeometry.Ratio,
        /// whereas a view's scale is taken directly as a decimal.
        /// </summary>
        public static readonly DdmField<DdmSheet> Scale = DdmField<DdmSheet>.Scale(Kind, "scale", sheet => SheetGeometry.Ratio(sheet.ScaleNumerator, sheet.ScaleDenominator))
            .ReadAt(Read("properties"));

        /// <summary>
        /// Null when FirstAngle is unset. Otherwise the flag is turned into projection text by
        /// DrawingProjections.Of.
        /// </summary>
        public static readonly DdmField<DdmSheet> Projection = DdmField<DdmSheet>.Text(Kind, "projection", sheet => sheet.FirstAngle is { } angle ? DrawingProjections.Of(angle) : null)
            .ReadAt(Read("properties"));

        public static readonly DdmField<DdmSheet> Template = DdmField<DdmSheet>.Text(Kind, "template", sheet => sheet.TemplateName)
            .ReadAt(Read("template"));

        public static readonly DdmField<DdmSheet> Format = DdmField<DdmSheet>.Text(Kind, "format", sheet => sheet.SheetFormatName)
            .ReadAt(Read("formatName"));

        public static readonly DdmField<DdmSheet> FormatVisible = DdmField<DdmSheet>.Flag(Kind, "format visible", sheet => sheet.FormatVisible)
            .ReadAt(Read("formatVisible"));

        public static readonly IReadOnlyList<DdmField<DdmSheet>> All
            = [Name, PaperSize, Size, Scale, Projection, Template, Format, FormatVisible];
    }

    public static class TitleBlockCell
    {
        private const DdmElementKind Kind = DdmElementKind.TitleBlockCell;

        public static readonly DdmField<DdmTitleBlockCell> Text = DdmField<DdmTitleBlockCell>.Text(Kind, "text", cell => cell.Text);

        public static readonly DdmField<DdmTitleBlockCell> LinkedText = DdmField<DdmTitleBlockCell>.Text(Kind, "linked text", cell => cell.LinkedText);

        public static readonly DdmField<DdmTitleBlockCell> Position = DdmField<DdmTitleBlockCell>.Placed(Kind, "position", cell => cell.PositionM);

        public static readonly IReadOnlyList<DdmField<DdmTitleBlockCell>> All = [Text, LinkedText, Position];
    }

    public static class View
    {
        private const DdmElementKind Kind = DdmElementKind.View;

        /// <summary>
        /// Like the sheet helper, but keyed by the view's Name, because views have no Id field
        /// here.
        /// </summary>
        private static Func<DdmView, string?> Read(string read)
            => view => DdmReadSubjects.Of(DdmReadSubjects.View(view.Name), read);

        public static readonly DdmField<DdmView> Name = DdmField<DdmView>.Text(Kind, "name", view => view.Name);

        public static readonly DdmField<DdmView> Type = DdmField<DdmView>.Text(Kind, "type", view => view.Type);

        public static readonly DdmField<DdmView> Orientation = DdmField<DdmView>.Text(Kind, "orientation", view => view.OrientationName);

        public static readonly DdmField<DdmView> BaseView = DdmField<DdmView>.Text(Kind, "base view", view => view.BaseViewName);

        public static readonly DdmField<DdmView> Alignment = DdmField<DdmView>.Text(Kind, "alignment", view => view.Alignment);

        public static readonly DdmField<DdmView> Position = DdmField<DdmView>.Placed(Kind, "position", view => view.PositionM);

        public static readonly DdmField<DdmView> Outline = DdmField<DdmView>.Outline(Kind, "outline", view => view.OutlineM);

        public static readonly DdmField<DdmView> Scale = DdmField<DdmView>.Scale(Kind, "scale", view => view.ScaleDecimal);

        public static readonly DdmField<DdmView> UsesSheetScale = DdmField<DdmView>.Flag(Kind, "uses sheet scale", view => view.UseSheetScale);

        public static readonly DdmField<DdmView> FollowsParentScale = DdmField<DdmView>.Flag(Kind, "follows parent scale", view => view.UseParentScale);

        /// <summary>
        /// One text value combines the display mode and the edges-in-shaded flag through
        /// ViewDisplayModes.Shown. Its read subject is keyed only by "edgesInShadedMode".
        /// </summary>
        public static readonly DdmField<DdmView> DisplayMode = DdmField<DdmView>.Text(Kind, "display mode",
            view => ViewDisplayModes.Shown(view.DisplayMode, view.EdgesInShadedMode))
            .ReadAt(Read("edgesInShadedMode"));

        public static readonly DdmField<DdmView> ProjectedDimensions = DdmField<DdmView>.Flag(Kind, "projected dimensions", view => view.ProjectedDimensions)
            .ReadAt(Read("projectedDimensions"));

        public static readonly DdmField<DdmView> FlatPattern = DdmField<DdmView>.Flag(Kind, "flat pattern", view => view.IsFlatPattern);

        public static readonly DdmField<DdmView> Configuration = DdmField<DdmView>.Text(Kind, "configuration", view => view.ReferencedConfiguration);

        /// <summary>
        /// Sorted ordinally like document layers, but with no null guard, so HiddenComponents must
        /// be non-null. An empty collection still gives null through Joined.
        /// </summary>
        public static readonly DdmField<DdmView> HiddenComponents = DdmField<DdmView>.Text(Kind, "hidden components", view
                => Joined(view.HiddenComponents.OrderBy(name => name, StringComparer.Ordinal)))
            .ReadAt(Read("hiddenComponents"));

        /// <summary>
        /// The value comes from DdmViewSketches.Described, and the subject from
        /// DdmReadSubjects.SketchesOf rather than this class's Read helper.
        /// </summary>
        public static readonly DdmField<DdmView> HiddenSketches = DdmField<DdmView>.Text(Kind, "hidden sketches", DdmViewSketches.Described)
            .ReadAt(view => DdmReadSubjects.SketchesOf(view.Name));

        /// <summary>
        /// Kept in source order with no sorting. A missing label becomes an empty string so it
        /// keeps its place: labels null and "B" give ", B". No lines at all give null.
        /// </summary>
        public static readonly DdmField<DdmView> SectionLines = DdmField<DdmView>.Text(Kind, "section lines",
            view => Joined(view.SectionLines.Select(line => line.Label ?? string.Empty)))
            .ReadAt(Read("sectionLines"));

        /// <summary>
        /// Null when the view has no detail, and also when the detail has no labels, through
        /// Joined.
        /// </summary>
        public static readonly DdmField<DdmView> DetailCircles = DdmField<DdmView>.Text(Kind, "detail circles", view
            => view.Detail is { } detail ? Joined(detail.Labels) : null)
            .ReadAt(Read("detailCircles"));

        public static readonly IReadOnlyList<DdmField<DdmView>> All =
        [
            Name,
            Type,
            Orientation,
            BaseView,
            Alignment,
            Position,
            Outline,
            Scale,
            UsesSheetScale,
            FollowsParentScale,
            DisplayMode,
            ProjectedDimensions,
            FlatPattern,
            Configuration,
            HiddenComponents,
            HiddenSketches,
            SectionLines,
            DetailCircles
        ];
    }

    public static class Dimension
    {
        private const DdmElementKind Kind = DdmElementKind.Dimension;

        /// <summary>
        /// A dimension's subject needs both its owning view and its Id, so ids only have to be
        /// distinct within a view for subjects to differ.
        /// </summary>
        private static Func<DdmDimension, string?> Read(string read)
            => dimension => DdmReadSubjects.Of(DdmReadSubjects.Dimension(dimension.View, dimension.Id), read);

        public static readonly DdmField<DdmDimension> Position = DdmField<DdmDimension>.Placed(Kind, "position", dimension => dimension.PositionM)
            .ReadAt(Read("position"));

        public static readonly DdmField<DdmDimension> Value = DdmField<DdmDimension>.Length(Kind, "value", dimension => dimension.SystemValueMm)
            .ReadAt(Read("systemValue"));

        /// <summary>
        /// Text is derived by DdmDimensionText.WordsBesideTheSuffix, separate from the raw
        /// DisplayText and Suffix fields below.
        /// </summary>
        public static readonly DdmField<DdmDimension> Text = DdmField<DdmDimension>.Text(Kind, "text", DdmDimensionText.WordsBesideTheSuffix)
            .ReadAt(Read("text"));

        public static readonly DdmField<DdmDimension> DisplayText = DdmField<DdmDimension>.Text(Kind, "display text", dimension => dimension.DisplayText);

        public static readonly DdmField<DdmDimension> Suffix = DdmField<DdmDimension>.Text(Kind, "suffix", dimension => dimension.Suffix)
            .ReadAt(Read("suffix"));

        public static readonly DdmField<DdmDimension> Parentheses = DdmField<DdmDimension>.Flag(Kind, "parentheses", dimension => dimension.ShowParenthesis)
            .ReadAt(Read("parenthesis"));

        public static readonly DdmField<DdmDimension> Inspection = DdmField<DdmDimension>.Flag(Kind, "inspection", dimension => dimension.Inspection)
            .ReadAt(Read("inspection"));

        public static readonly DdmField<DdmDimension> Reference = DdmField<DdmDimension>.Flag(Kind, "reference", dimension => dimension.IsReference);

        public static readonly DdmField<DdmDimension> Dangling = DdmField<DdmDimension>.Flag(Kind, "dangling", dimension => dimension.IsDangling)
            .ReadAt(Read("dangling"));

        /// <summary>
        /// This field and the four after it read through Protocol with null propagation, so a
        /// dimension without a protocol gives null for all five, not an exception.
        /// </summary>
        public static readonly DdmField<DdmDimension> Tolerance = DdmField<DdmDimension>.Text(Kind, "tolerance", dimension => dimension.Protocol?.ToleranceType);

        public static readonly DdmField<DdmDimension> ToleranceMin = DdmField<DdmDimension>.Number(Kind, "tolerance min", dimension => dimension.Protocol?.ToleranceMin);

        public static readonly DdmField<DdmDimension> ToleranceMax = DdmField<DdmDimension>.Number(Kind, "tolerance max", dimension => dimension.Protocol?.ToleranceMax);

        public static readonly DdmField<DdmDimension> Precision = DdmField<DdmDimension>.Count(Kind, "precision", dimension => dimension.Protocol?.PrimaryPrecision);

        public static readonly DdmField<DdmDimension> DocumentPrecision = DdmField<DdmDimension>.Flag(Kind, "document precision", dimension => dimension.Protocol?.UsesDocumentPrecision);

        public static readonly DdmField<DdmDimension> Driven = DdmField<DdmDimension>.Flag(Kind, "driven", dimension => dimension.IsDriven);

        public static readonly DdmField<DdmDimension> Layer = DdmField<DdmDimension>.Text(Kind, "layer", dimension => dimension.Layer);

        /// <summary>
        /// Passes AnnotationLayerOverride.ExplicitColour as a method group. Note.ExplicitColour
        /// does the same, so both kinds share one rule for the colour count.
        /// </summary>
        public static readonly DdmField<DdmDimension> ExplicitColour = DdmField<DdmDimension>.Count(Kind, "explicit colour", AnnotationLayerOverride.ExplicitColour);

        public static readonly DdmField<DdmDimension> Visibility = DdmField<DdmDimension>.Text(Kind, "visibility", dimension => dimension.Visible);

        public static readonly IReadOnlyList<DdmField<DdmDimension>> All =
        [
            Position,
            Value,
            Text,
            DisplayText,
            Suffix,
            Parentheses,
            Inspection,
            Reference,
            Dangling,
            Tolerance,
            ToleranceMin,
            ToleranceMax,
            Precision,
            DocumentPrecision,
            Driven,
            Layer,
            ExplicitColour,
            Visibility
        ];
    }

    public static class Note
    {
        private const DdmElementKind Kind = DdmElementKind.Note;

        /// <summary>
        /// The owner comes from DdmReadSubjects.OwnerOf rather than a field on the note, then pairs
        /// with the note's Id and the read key.
        /// </summary>
        private static Func<DdmNote, string?> Read(string read)
            => note => DdmReadSubjects.Of(DdmReadSubjects.Note(DdmReadSubjects.OwnerOf(note), note.Id), read);

        public static readonly DdmField<DdmNote> Text = DdmField<DdmNote>.Text(Kind, "text", note => note.Text)
            .ReadAt(Read("text"));

        public static readonly DdmField<DdmNote> LinkedText = DdmField<DdmNote>.Text(Kind, "linked text", note => note.LinkedText);

        public static readonly DdmField<DdmNote> Position = DdmField<DdmNote>.Placed(Kind, "position", note => note.PositionM)
            .ReadAt(Read("position"));

        public static readonly DdmField<DdmNote> Attach = DdmField<DdmNote>.Placed(Kind, "attach point", note => note.AttachM);

        public static readonly DdmField<DdmNote> Leaders = DdmField<DdmNote>.Count(Kind, "leaders", note => note.LeaderCount);

        public static readonly DdmField<DdmNote> Layer = DdmField<DdmNote>.Text(Kind, "layer", note => note.Layer);

        public static readonly DdmField<DdmNote> ExplicitColour = DdmField<DdmNote>.Count(Kind, "explicit colour", AnnotationLayerOverride.ExplicitColour);

        public static readonly IReadOnlyList<DdmField<DdmNote>> All
            = [Text, LinkedText, Position, Attach, Leaders, Layer, ExplicitColour];
    }

    public static class Table
    {
        private const DdmElementKind Kind = DdmElementKind.Table;

        /// <summary>
        /// The only table field with a read subject, built inline from the table's owner, its Id
        /// and the key "type".
        /// </summary>
        public static readonly DdmField<DdmTable> Type = DdmField<DdmTable>.Text(Kind, "type", table => table.Type)
            .ReadAt(table => DdmReadSubjects.Of(DdmReadSubjects.Table(DdmReadSubjects.OwnerOf(table), table.Id), "type"));

        public static readonly DdmField<DdmTable> Title = DdmField<DdmTable>.Text(Kind, "title", table => table.Title);

        public static readonly DdmField<DdmTable> Rows = DdmField<DdmTable>.Count(Kind, "rows", table => table.RowCount);

        public static readonly DdmField<DdmTable> Columns = DdmField<DdmTable>.Count(Kind, "columns", table => table.ColumnCount);

        /// <summary>
        /// All rows are flattened to one text value by TableRows.Joined, so any change in a cell
        /// changes this single field.
        /// </summary>
        public static readonly DdmField<DdmTable> Content = DdmField<DdmTable>.Text(Kind, "content", table => TableRows.Joined(table.Rows));

        public static readonly DdmField<DdmTable> Position = DdmField<DdmTable>.Placed(Kind, "position", table => table.PositionM);

        /// <summary>
        /// Same rule as sheet size: both width and height must be present, or the field is null.
        /// </summary>
        public static readonly DdmField<DdmTable> Size = DdmField<DdmTable>.Extent(Kind, "size", table => table is { WidthM: { } width, HeightM: { } height } ? [width, height] : null);

        public static readonly DdmField<DdmTable> Anchored = DdmField<DdmTable>.Flag(Kind, "anchored", table => table.Anchored);

        public static readonly DdmField<DdmTable> Anchor = DdmField<DdmTable>.Text(Kind, "anchor", table => table.AnchorType);

        public static readonly IReadOnlyList<DdmField<DdmTable>> All = [Type, Title, Rows, Columns, Content, Position, Size, Anchored, Anchor];
    }

    /// <summary>
    /// The annotation census's count: its kinds, and each one's
    /// count beside its plural word for the summary line above it.
    /// </summary>
    public static class Census
    {
        /// <summary>
        /// The count given to each member of a family that is counted one element at a time.
        /// </summary>
        private const int SingleMember = 1;

        /// <summary>
        /// The plural noun a kind is taken under in the census's summary
        /// line, or null when the kind is not in the census.
        /// </summary>
        public static string? PluralOf(DdmElementKind kind)
            => Families.FirstOrDefault(family => family.Kind == kind)?.Plural;

        /// <summary>
        /// Wraps one annotation as a census member counted once, for families where each element
        /// stands for itself.
        /// </summary>
        private static CensusMember Single(IViewOwned member) => new(member, SingleMember);

        /// <summary>
        /// The order here sets the order of Kinds and of the Count dictionary's source. The first
        /// five families count each element once through Single. Centre marks and hatches instead
        /// give each style its own Count, so three hatches sharing one style make one member with
        /// count 3.
        /// </summary>
        public static readonly IReadOnlyList<CensusFamily> Families =
        [
            new(DdmElementKind.WeldSymbols, "weld symbols", families
                => families.WeldSymbols.Select(Single)),

            new(DdmElementKind.GeometricTolerances, "GD&T frames", families
                => families.GeometricTolerances.Select(Single)),

            new(DdmElementKind.DatumTags, "datum tags", families
                => families.DatumTags.Select(Single)),

            new(DdmElementKind.DatumTargets, "datum targets", families
                => families.DatumTargets.Select(Single)),

            new(DdmElementKind.SurfaceFinishes, "surface finishes", families
                => families.SurfaceFinishes.Select(Single)),

            new(DdmElementKind.CentreMarks, "centre marks", families
                => families.CenterMarkStyles.Select(style => new CensusMember(style, style.Count))),

            new(DdmElementKind.Hatches, "hatches", families
                => families.HatchStyles.Select(style => new CensusMember(style, style.Count)))
        ];

        /// <summary>
        /// Must be declared after Families, because static initialisers run in textual order.
        /// Declared earlier, it would read a null Families and fail when the type is initialised.
        /// </summary>
        public static readonly IReadOnlyList<DdmElementKind> Kinds
            = Families.Select(family => family.Kind).ToList();

        /// <summary>
        /// One Count field per census kind, with an identity selector over an int. ToDictionary
        /// throws on a repeated key, so two families with the same kind would make type
        /// initialisation fail.
        /// </summary>
        public static readonly IReadOnlyDictionary<DdmElementKind, DdmField<int>> Count
            = Kinds.ToDictionary(kind => kind, kind => DdmField<int>.Count(kind, "count", count => count));
    }
}
