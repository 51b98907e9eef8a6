using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Program;

/// <summary>The letter cases an annotation's text may be written in.</summary>
public static class AnnotationTextCases
{
    public const string Upper = "upper";
    public const string Lower = "lower";
    public const string Title = "title";
    public const string AsAuthored = "as_authored";
    public const string Mixed = "mixed";

    /// <summary>The cases the habit names and the program asks for, in one order.</summary>
    public static readonly IReadOnlyList<string> All = [Upper, Lower, Title, AsAuthored, Mixed];

    /// <summary>The habit's word in the program's; `null` for one nobody names.</summary>
    public static string? Canonical(string? textCase)
    {
        // Spaces become underscores so "As Authored" matches as_authored; other separators such as
        // '-' are not mapped and read as no case.
        var key = (textCase ?? "").Trim().ToLowerInvariant().Replace(' ', '_');
        return All.Contains(key, StringComparer.Ordinal) ? key : null;
    }

    /// <summary>Cases that rewrite the authored text into one rule.</summary>
    public static bool HasOneRule(string? textCase)
    {
        var key = Canonical(textCase);
        // as_authored and mixed both leave the text alone, so only these three rewrite it.
        return key == Upper || key == Lower || key == Title;
    }

    /// <summary>The text with the case's rule applied. Any other case keeps whatever the author wrote.</summary>
    public static string Apply(string? textCase, string text) => Canonical(textCase) switch
    {
        Upper => text.ToUpperInvariant(),
        Lower => text.ToLowerInvariant(),
        Title => string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Capitalised)),
        _ => text,
    };

    static string Capitalised(string word)
    {
        if(word.Length == 0)
            return word;
        char first = char.ToUpperInvariant(word[0]);
        // The rest of each word is lowered, so "M12X40" becomes "M12x40" under title case.
        return first + word[1..].ToLowerInvariant();
    }
}

/// <summary>The leader styles the program names.</summary>
public static class LeaderStyles
{
    public const string Straight = "straight";
    public const string Bent = "bent";
    public const string Underlined = "underlined";
    public const string None = "none";

    /// <summary>The styles the habit names and the program asks for, in one order.</summary>
    public static readonly IReadOnlyList<string> All = [Straight, Bent, Underlined, None];

    /// <summary>The habit's word in the program's; `null` for one nobody draws.</summary>
    public static string? Canonical(string? style)
    {
        // Unlike the case and detail-kind names, spaces are not turned into underscores; no style
        // name holds one.
        var key = (style ?? "").Trim().ToLowerInvariant();
        return All.Contains(key, StringComparer.Ordinal) ? key : null;
    }
}

/// <summary>A note put on a component: what it says, and where.</summary>
public sealed class AttachedAnnotationIntent
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("view")]
    public string View { get; set; } = "";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("textSource")]
    public string TextSource { get; set; } = "literal";

    /// <summary>What the note is for.</summary>
    [JsonPropertyName("annotationClass")]
    public string AnnotationClass { get; set; } = "component_label";

    /// <summary>The component the note's leader points at; a feature note names `Feature` instead.</summary>
    [JsonPropertyName("component")]
    public string? Component { get; set; }

    [JsonPropertyName("feature")]
    public string? Feature { get; set; }

    [JsonPropertyName("noteClass")]
    public string? NoteClass { get; set; }

    [JsonPropertyName("leaderStyle")]
    public string? LeaderStyle { get; set; }

    [JsonPropertyName("textOffsetMm")]
    public double[]? TextOffsetMm { get; set; }

    [JsonPropertyName("partSpecific")]
    public bool PartSpecific { get; set; }

    [JsonPropertyName("step")]
    public ProgramStep Step { get; set; } = new();

    /// <summary>
    /// Component wins over Feature when both are set; with neither the note reads as on the view.
    /// </summary>
    public string Describe() => $"\"{Text}\" on {Component ?? Feature ?? "the view"} in {View}"
        + (PartSpecific ? " (part specific)" : "");
}

/// <summary>Where a weld's size came from.</summary>
public static class WeldSizeSources
{
    public const string Model = "model";
    public const string Reference = "reference";
    public const string Unstated = "unstated";

    /// <summary>The sources a weld's size may come from.</summary>
    public static readonly IReadOnlyList<string> All = [Model, Reference, Unstated];

    /// <summary>The source a slot's size comes from.</summary>
    public static string OfSlot(string? slot) => slot switch
    {
        "linked_property" => Model,
        "above_left_text" or "below_left_text" => Reference,
        _ => Canonical(slot),
    };

    /// <summary>The account the intent states; an invented one reads as unstated.</summary>
    public static string Canonical(string? source)
    {
        var key = (source ?? "").Trim().ToLowerInvariant();
        // Unlike the other Canonical methods, this never returns null: an unknown or missing
        // source reads as unstated.
        return All.Contains(key, StringComparer.Ordinal) ? key : Unstated;
    }
}

/// <summary>What a weld symbol spells: its symbol and the texts above and below.</summary>
public sealed class WeldSymbolTemplate
{
    /// <summary>The symbol's name in the program's words.</summary>
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("textAbove")]
    public string? TextAbove { get; set; }

    [JsonPropertyName("textBelow")]
    public string? TextBelow { get; set; }

    [JsonPropertyName("symmetric")]
    public bool? Symmetric { get; set; }

    [JsonPropertyName("fieldWeld")]
    public bool? FieldWeld { get; set; }

    /// <summary>Whether anything is spelled.</summary>
    public bool Carries => !string.IsNullOrWhiteSpace(Symbol)
        || !string.IsNullOrWhiteSpace(TextAbove)
        || !string.IsNullOrWhiteSpace(TextBelow);
}

/// <summary>A weld symbol in one view and the template that spells it.</summary>
public sealed class WeldSymbolIntent
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("view")]
    public string View { get; set; } = "";

    /// <summary>The thing the symbol's arrow rests on; a feature symbol names `Feature` instead.</summary>
    [JsonPropertyName("component")]
    public string? Component { get; set; }

    [JsonPropertyName("feature")]
    public string? Feature { get; set; }

    [JsonPropertyName("template")]
    public WeldSymbolTemplate Template { get; set; } = new();

    /// <summary>Where a size in `template` came from; `unstated` when the intent carries none.</summary>
    [JsonPropertyName("sizeSource")]
    public string SizeSource { get; set; } = "unstated";

    [JsonPropertyName("step")]
    public ProgramStep Step { get; set; } = new();

    public string Describe() =>
        $"{Template.Symbol ?? "weld symbol"} on {Component ?? Feature ?? "the view"} in {View}";
}

/// <summary>One column a BOM was read down.</summary>
public sealed class BomColumnHabit
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    /// <summary>The property's name for a custom column; a standard column carries none.</summary>
    [JsonPropertyName("customProperty")]
    public string? CustomProperty { get; set; }
}

/// <summary>How a list of the model's parts looked on a company's drawings.</summary>
public sealed class BomHabit
{
    /// <summary>Which kind of table the habit reads into.</summary>
    [JsonPropertyName("bomType")]
    public string BomType { get; set; } = "";

    [JsonPropertyName("columns")]
    public List<BomColumnHabit> Columns { get; set; } = new();

    [JsonPropertyName("numbering")]
    public string? Numbering { get; set; }

    /// <summary>Whether a detailed BOM was drawn with its cut list folded in.</summary>
    [JsonPropertyName("detailedCutList")]
    public bool DetailedCutList { get; set; }

    [JsonPropertyName("balloonViews")]
    public List<BalloonViewHabit> BalloonViews { get; set; } = new();

    /// <summary>Which corner of the sheet BOMs are anchored to.</summary>
    [JsonPropertyName("anchorCorner")]
    public string? AnchorCorner { get; set; }

    /// <summary>The offset the anchor was placed at.</summary>
    [JsonPropertyName("anchorOffsetMm")]
    public double[]? AnchorOffsetMm { get; set; }

    /// <summary>The habit in one line: type, numbering, columns, anchor, and the views it was ballooned on.</summary>
    public string Describe() => BomType
        + (Numbering is { Length: > 0 } ? ", " + Numbering + " numbering" : "")
        + (DetailedCutList ? ", detailed cut list" : "")
        + (Columns.Count == 0 ? "" : ", columns " + string.Join(" | ", Columns.Select(c => c.Title)))
        + (AnchorCorner is { Length: > 0 } ? ", anchored " + AnchorCorner : "")
        + (BalloonViews.Count == 0 ? "" : ", ballooned on " + string.Join(", ", BalloonViews.Select(view => view.Describe())));
}

/// <summary>A view a company's drawings put balloons in, and how many.</summary>
public sealed class BalloonViewHabit
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    [JsonPropertyName("balloons")]
    public int Balloons { get; set; }

    public string Describe() => $"{Role} x{Balloons}";
}

/// <summary>What a detail makes readable up close.</summary>
public static class DetailTargetKinds
{
    public const string Component = "component";
    public const string Feature = "feature";
    public const string FeatureType = "feature_type";

    /// <summary>The kinds the habit names and the program asks for, in one order.</summary>
    public static readonly IReadOnlyList<string> All = [Component, Feature, FeatureType];

    /// <summary>The habit's word in the program's; `null` for an aspect the habit does not detail.</summary>
    public static string? Canonical(string? kind)
    {
        var key = (kind ?? "").Trim().ToLowerInvariant().Replace(' ', '_');
        return All.Contains(key, StringComparer.Ordinal) ? key : null;
    }
}

/// <summary>What a detail makes readable up close: a whole piece, a feature, or a feature type.</summary>
public sealed class DetailTarget
{
    /// <summary>One of `DetailTargetKinds`.</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = DetailTargetKinds.Component;

    /// <summary>The component the detail is about.</summary>
    [JsonPropertyName("component")]
    public string? Component { get; set; }

    /// <summary>The feature the detail shows, when the kind is a feature.</summary>
    [JsonPropertyName("feature")]
    public string? Feature { get; set; }

    /// <summary>The feature type the detail shows, when the kind is a feature type.</summary>
    [JsonPropertyName("featureType")]
    public string? FeatureType { get; set; }

    /// <summary>The feature's name for a feature detail, the type's for a type detail, else the component's.</summary>
    public string Describe() => Kind switch
    {
        DetailTargetKinds.Feature => Feature ?? Kind,
        DetailTargetKinds.FeatureType => FeatureType ?? Kind,
        _ => Component ?? Kind,
    };

    /// <summary>
    /// Whether entities of `Component`/`Feature` lie within what this detail draws.
    /// </summary>
    /// <remarks>
    /// `ComponentFiles.AreTheSamePart` reads differing spellings of one part as the one part.
    /// </remarks>
    public bool Encloses(string? component, string? feature) =>
        ComponentFiles.AreTheSamePart(Component, component)
        || Feature is { Length: > 0 } && string.Equals(Feature, feature, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A name an object sends twice, differing only in letter case, and where it does.</summary>
internal sealed record NameReadTwice(string Path, string Name)
{
    /// <summary>
    /// Path is empty only when the duplicate sits on the root object, so the caller's
    /// whole-document label stands in for a path that would otherwise read as nothing.
    /// </summary>
    public string Fault(string whole) =>
        (Path.Length == 0 ? whole : Path) + " names '" + Name + "' twice; names are read in any case, so send each once";
}

/// <summary>How programs are read and written, and the check for names sent twice.</summary>
internal static class ProgramJson
{
    const char MemberSeparator = '.';

    /// <summary>
    /// Unknown members are refused and names matched in any case, so a misspelt or doubly sent
    /// field faults instead of being dropped; NamedTwiceWithin covers the duplicates this setting
    /// cannot see.
    /// </summary>
    public static readonly JsonSerializerOptions Strict = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The first property of an object whose name another property repeats in any case; `null` when none does.</summary>
    public static string? NamedTwice(JsonElement shape)
    {
        if(shape.ValueKind != JsonValueKind.Object)
            return null;
        // Grouping ignores case because Strict reads names case-insensitively: "id" and "ID" would
        // both bind to one property and the later one would silently win. Order of first
        // appearance is kept, so for {"a":1,"b":2,"A":3} the answer is "a".
        var named = shape.EnumerateObject()
            .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Skip(1).Any());
        // The first member of the group is returned, so the message names the spelling the object
        // sent first.
        return named?.First().Name;
    }

    /// <summary>The first name sent twice at any depth, with the path to the object that sends it.</summary>
    public static NameReadTwice? NamedTwiceWithin(JsonElement node, string path = "") => node.ValueKind switch
    {
        JsonValueKind.Object => NamedTwice(node) is { } name
            ? new NameReadTwice(path, name)
            : node.EnumerateObject()
                .Select(field => NamedTwiceWithin(field.Value, Member(path, field.Name)))
                .FirstOrDefault(found => found is not null),
        JsonValueKind.Array => node.EnumerateArray()
            .Select((item, index) => NamedTwiceWithin(item, $"{path}[{index}]"))
            .FirstOrDefault(found => found is not null),
        _ => null,
    };

    static string Member(string path, string name) =>
        path.Length == 0 ? name : $"{path}{MemberSeparator}{name}";
}

/// <summary>What an agent may pass to read the drawing; each description is what the agent reads to choose a filter.</summary>
public sealed class QueryRequest
{
    /// <summary>The field a query request's topic travels in, spelled once for the schema and the parse.</summary>
    public const string TopicField = "topic";

    /// <summary>What to read: the sheet, its views, annotations, dims, tables, or the findings of its check.</summary>
    [JsonPropertyName("topic")]
    [JsonRequired]
    [Description("What to read: the sheet, its views, annotations, dims, tables, the findings of its check, "
        + "the model, the company standard, the entity ids of one view, or a picture of the sheet.")]
    public string Topic { get; set; } = "";

    /// <summary>Only this view, named as the views topic names it.</summary>
    [JsonPropertyName("view")]
    [Description("Only this view, named as the views topic names it.")]
    public string? View { get; set; }

    /// <summary>Only what belongs to this component.</summary>
    [JsonPropertyName("component")]
    [Description("Only what belongs to this component.")]
    public string? Component { get; set; }

    /// <summary>Only items of this kind, as the answer names them.</summary>
    [JsonPropertyName("kind")]
    [Description("Only items of this kind, as the answer names them.")]
    public string? Kind { get; set; }

    /// <summary>Carry on a long answer from the item its last line names.</summary>
    [JsonPropertyName("cursor")]
    [Description("Carry on a long answer from the item its last line names.")]
    public int? Cursor { get; set; }

    /// <summary>The filters the agent actually passed, by their schema names.</summary>
    public IEnumerable<string> GivenFilters()
    {
        // Names come from nameof lowered, so they match the JSON names only while each property's
        // name equals its JsonPropertyName in any case.
        if(View is { })
            yield return nameof(View).ToLowerInvariant();
        if(Component is { })
            yield return nameof(Component).ToLowerInvariant();
        if(Kind is { })
            yield return nameof(Kind).ToLowerInvariant();
        if(Cursor is { })
            yield return nameof(Cursor).ToLowerInvariant();
    }

    public string? Fault()
    {
        // Topic is matched ignoring case and surrounding spaces.
        if(QueryTopics.Canonical(Topic) is null)
            return $"'{Topic}' is not a query topic; the topics are "
                + string.Join(", ", QueryTopics.All);
        // A filter that is present but blank is refused rather than ignored, since dropping it
        // would widen the query without saying so.
        var blank = BlankFilter();
        if(blank is { })
            return $"{blank} is empty; leave it out to query without that filter";
        // A cursor of 0 is allowed; only below 0 faults.
        if(Cursor is { } negative && negative < 0)
            return $"{nameof(Cursor).ToLowerInvariant()} {Cursor} is negative; a cursor counts items from 0";
        return null;
    }

    /// <summary>
    /// When no filter is blank, FirstOrDefault yields the default tuple, whose Name is null, and
    /// that means none.
    /// </summary>
    string? BlankFilter() => new (string Name, string? Value)[]
    {
        ("view", View),
        ("component", Component),
        ("kind", Kind),
    }.FirstOrDefault(filter => filter.Value is { } value && string.IsNullOrWhiteSpace(value)).Name;
}

/// <summary>What finishing an op promises the sheet shows.</summary>
public sealed class OpExpectation
{
    /// <summary>
    /// Positions get a looser allowance than dimension values: 0.1 mm against 0.05 mm.
    /// </summary>
    public const double ViewPositionToleranceMm = 0.1;
    public const double DimensionValueToleranceMm = 0.05;

    /// <summary>What to check.</summary>
    [JsonPropertyName("kind")]
    [Description("What to check.")]
    public string Kind { get; set; } = "";

    /// <summary>The scale, for sheet_scale and view_scale.</summary>
    [JsonPropertyName("scale")]
    [Description("The scale, for sheet_scale and view_scale.")]
    public double? Scale { get; set; }

    [JsonPropertyName("sheetMm")]
    [Description("[x, y] in millimetres from the sheet's bottom left corner, for view_placed.")]
    public double[]? SheetMm { get; set; }

    /// <summary>How far the position or value may be off, in millimetres.</summary>
    [JsonPropertyName("toleranceMm")]
    [Description("How far the position or value may be off, in millimetres.")]
    public double? ToleranceMm { get; set; }

    /// <summary>The value in millimetres, for dimension_value.</summary>
    [JsonPropertyName("valueMm")]
    [Description("The value in millimetres, for dimension_value.")]
    public double? ValueMm { get; set; }

    /// <summary>The fewest leaders, for leader_attached.</summary>
    [JsonPropertyName("minLeaders")]
    [Description("The fewest leaders, for leader_attached.")]
    public int? MinLeaders { get; set; }

    /// <summary>The component the leader attaches to, for leader_attached.</summary>
    [JsonPropertyName("component")]
    [Description("The component the leader attaches to, for leader_attached.")]
    public string? Component { get; set; }

    /// <summary>The text it reads, for note_text and field_text.</summary>
    [JsonPropertyName("text")]
    [Description("The text it reads, for note_text and field_text.")]
    public string? Text { get; set; }

    /// <summary>The component rows, for bom_rows.</summary>
    [JsonPropertyName("rows")]
    [Description("The component rows, for bom_rows.")]
    public int? Rows { get; set; }

    /// <summary>The column headers, for bom_rows.</summary>
    [JsonPropertyName("columns")]
    [Description("The column headers, for bom_rows.")]
    public List<string> Columns { get; set; } = new();

    /// <summary>The title block field, for field_text.</summary>
    [JsonPropertyName("field")]
    [Description("The title block field, for field_text.")]
    public string? Field { get; set; }

    /// <summary>The fewest annotations added, for annotation_added.</summary>
    [JsonPropertyName("atLeast")]
    [Description("The fewest annotations added, for annotation_added.")]
    public int? AtLeast { get; set; }

    public static OpExpectation SheetScaleOf(double scale) =>
        new () { Kind = OpExpectationKinds.SheetScale, Scale = Rounded(scale) };

    public static OpExpectation ViewPlacedAt(double xMm, double yMm) => new ()
    {
        Kind = OpExpectationKinds.ViewPlaced,
        SheetMm = new[] { Rounded(xMm), Rounded(yMm) },
        ToleranceMm = ViewPositionToleranceMm,
    };

    public static OpExpectation ViewScaleOf(double scale) =>
        new () { Kind = OpExpectationKinds.ViewScale, Scale = Rounded(scale) };

    public static OpExpectation DimensionValueOf(double valueMm) => new ()
    {
        Kind = OpExpectationKinds.DimensionValue,
        ValueMm = Rounded(valueMm),
        ToleranceMm = DimensionValueToleranceMm,
    };

    public static OpExpectation LeaderAttachedTo(string component) => new ()
    {
        Kind = OpExpectationKinds.LeaderAttached,
        MinLeaders = 1,
        Component = component,
    };

    public static OpExpectation NoteReading(string text) =>
        new () { Kind = OpExpectationKinds.NoteText, Text = text };

    /// <summary>
    /// The column list is copied, so later changes to the caller's list do not alter the
    /// expectation.
    /// </summary>
    public static OpExpectation BomRowPerComponent(int components, IReadOnlyList<string> columns) => new ()
    {
        Kind = OpExpectationKinds.BomRows,
        Rows = components,
        Columns = columns.ToList(),
    };

    public static OpExpectation FieldReading(string field, string text) => new ()
    {
        Kind = OpExpectationKinds.FieldText,
        Field = field,
        Text = text,
    };

    public static OpExpectation AtLeastOneAnnotation() =>
        new () { Kind = OpExpectationKinds.AnnotationAdded, AtLeast = 1 };

    /// <summary>
    /// An unknown kind describes itself by its own name.
    /// </summary>
    public string Describe() => Kind switch
    {
        OpExpectationKinds.SheetScale => $"sheet scale {Scale}",
        OpExpectationKinds.ViewPlaced => $"view at ({SheetMm?[0]}, {SheetMm?[1]}) mm ±{ToleranceMm}",
        OpExpectationKinds.ViewScale => $"view scale {Scale}",
        OpExpectationKinds.DimensionValue => $"value {ValueMm} mm ±{ToleranceMm}",
        OpExpectationKinds.LeaderAttached => $"≥{MinLeaders} leader(s)" + (Component is { } ? " on " + Component : ""),
        OpExpectationKinds.NoteText => "note reads \"" + Text + "\"",
        OpExpectationKinds.BomRows => $"{Rows} component row(s)"
            + (Columns.Count == 0 ? "" : ", columns " + string.Join(" | ", Columns)),
        OpExpectationKinds.FieldText => Field + " reads \"" + Text + "\"",
        OpExpectationKinds.AnnotationAdded => $"≥{AtLeast} annotation(s)",
        _ => Kind,
    };

    /// <summary>
    /// Four places keep a tenth of a micron and drop float noise, e.g. 0.1 + 0.2 stored as 0.3 not
    /// 0.30000000000000004.
    /// </summary>
    static double Rounded(double value) => Math.Round(value, 4);
}

/// <summary>One op of a program: the tool it runs, its arguments, and what the sheet must show once it has run.</summary>
public sealed class ProgramOp
{
    /// <summary>This op's id, referenced by other ops' arguments or dependsOn.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>The tool to run.</summary>
    [JsonPropertyName("tool")]
    public string Tool { get; set; } = "";

    /// <summary>The tool's arguments.</summary>
    [JsonPropertyName("arguments")]
    public JsonObject Arguments { get; set; } = new();

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "";

    [JsonPropertyName("phase")]
    public string Phase { get; set; } = "";

    /// <summary>What this op creates that later ops work with.</summary>
    [JsonPropertyName("creates")]
    public string? Creates { get; set; }

    /// <summary>Whether the program may go on when this op fails.</summary>
    [JsonPropertyName("optional")]
    public bool Optional { get; set; }

    [JsonPropertyName("step")]
    public ProgramStep Step { get; set; } = new();

    [JsonPropertyName("dependsOn")]
    public List<string> DependsOn { get; set; } = new();

    [JsonPropertyName("expects")]
    public List<OpExpectation> Expects { get; set; } = new();
}

/// <summary>The topics a drawing query may read.</summary>
public static class QueryTopics
{
    public const string Sheet = "sheet";
    public const string Views = "views";
    public const string Annotations = "annotations";
    public const string Dims = "dims";
    public const string Tables = "tables";
    public const string Findings = "findings";
    public const string Model = "model";
    public const string Standard = "standard";
    public const string Entities = "entities";
    public const string Render = "render";

    /// <summary>The topics offered to the agent, in one order.</summary>
    public static readonly IReadOnlyList<string> All =
        [Sheet, Views, Annotations, Dims, Tables, Findings, Model, Standard, Entities, Render];

    /// <summary>The topic's canonical spelling, or none when no such topic is served.</summary>
    public static string? Canonical(string? topic)
        => All.FirstOrDefault(known => string.Equals(known, topic?.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>The phases a program runs in, in order.</summary>
public static class ProgramPhases
{
    public const string Sheet = "sheet";
    public const string Views = "views";
    public const string Layout = "layout";
    public const string DerivedViews = "derived_views";
    public const string Dimensions = "dimensions";
    public const string Annotations = "annotations";
    public const string Tables = "tables";
    public const string TitleBlock = "title_block";

    /// <summary>
    /// Order of this list is the order phases run in; inserting a phase shifts the index of every
    /// later one.
    /// </summary>
    public static readonly IReadOnlyList<string> InOrder =
        [Sheet, Views, Layout, DerivedViews, Dimensions, Annotations, Tables, TitleBlock];

    /// <summary>The phase's place; an unknown phase orders last.</summary>
    public static int Order(string? phase)
    {
        // Matching is exact: a phase in another case or with spaces orders last.
        var index = InOrder.ToList().IndexOf(phase ?? "");
        // Unknown phases get Count, one past the last, e.g. 8, so they sort after title_block and
        // tie with each other.
        return index >= 0 ? index : InOrder.Count;
    }
}

/// <summary>The expectation kinds, named once where the program carries them.</summary>
public static class OpExpectationKinds
{
    public const string SheetScale = "sheet_scale";
    public const string ViewPlaced = "view_placed";
    public const string ViewScale = "view_scale";
    public const string DimensionValue = "dimension_value";
    public const string LeaderAttached = "leader_attached";
    public const string NoteText = "note_text";
    public const string BomRows = "bom_rows";
    public const string FieldText = "field_text";
    public const string AnnotationAdded = "annotation_added";

    /// <summary>The kinds that can be checked, in one order.</summary>
    public static readonly IReadOnlyList<string> All =
        [SheetScale, ViewPlaced, ViewScale, DimensionValue, LeaderAttached, NoteText, BomRows, FieldText, AnnotationAdded];
}
