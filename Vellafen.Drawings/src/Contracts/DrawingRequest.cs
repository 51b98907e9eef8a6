using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// What the user asked for on the drawing - and nothing more. Not a sheet description
/// with the model's fields filled in; the views, the tolerances, and what the title
/// block bears, each only where the user gave them.
///
/// <para>Every field is optional, which is what keeps the workflow usable rather than a
/// questionnaire: the user who says only "make me a drawing" gets the standard drawing,
/// and the user who has a drawing in their hand gets that. What the user does say travels
/// with the request, because the agent acts on it - and because, for a document somebody
/// may have to rely on, the drawing has to be able to say what it was asked to be.</para>
/// </summary>
public sealed record DrawingRequest
{
    /// <summary>
    /// The sheet and its projection - where the sheet itself was asked for, rather than
    /// the view arrangement. Optional: the standard sheet and projection are right until
    /// somebody says otherwise.
    /// </summary>
    [JsonPropertyName("sheet")]
    public RequestedSheet? Sheet { init; get; }

    /// <summary>
    /// The views the user asked for - which may be none at all. When this is absent,
    /// <see cref="OmitViewKinds"/> alone is a normal thing to say: they want the drawing
    /// without the front view, and otherwise the standard three.
    /// </summary>
    [JsonPropertyName("views")]
    public List<RequestedView>? Views { init; get; }

    /// <summary>
    /// Also left out, for any reason: "a drawing without the section." Leaving a view off
    /// is a <i>better</i> answer than filling a space with a view nobody asked for - but
    /// only when the user was the one who said so, and said why.
    /// </summary>
    [JsonPropertyName("omitViewKinds")]
    public List<string>? OmitViewKinds { init; get; }

    /// <summary>The dimensions the drawing is to show. Absent: the standard set.</summary>
    [JsonPropertyName("dimensions")]
    public RequestedDimensioning? Dimensions { init; get; }

    /// <summary>The geometric tolerances and datums the user asked for, whole.</summary>
    [JsonPropertyName("tolerances")]
    public RequestedTolerancing? Tolerances { init; get; }

    /// <summary>Notes, surface finishes and the assembly information - what gets written.</summary>
    [JsonPropertyName("annotations")]
    public RequestedAnnotations? Annotations { init; get; }

    /// <summary>What the title block bears, where the user gave it.</summary>
    [JsonPropertyName("titleBlock")]
    public RequestedTitleBlock? TitleBlock { init; get; }

    /// <summary>An assembly drawing's own choices - the part and the scope, and what leaves the BOM.</summary>
    [JsonPropertyName("assembly")]
    public RequestedAssembly? Assembly { init; get; }

    /// <summary>
    /// Why - the decision the drawing records (an ECN, an as-built, an ASME Y14.5
    /// commitment). Optional, but it travels: the user is best placed to say what a change
    /// notice turns on.
    /// </summary>
    [JsonPropertyName("rationale")]
    public string? Rationale { init; get; }

    /// <summary>
    /// The user's own words asking for the model to be recreated. Optional, but where the
    /// request came from the user's mouth it must be copied here exactly: the quote is checked
    /// against what the user actually said.
    /// </summary>
    [JsonPropertyName("recreateSaid")]
    public string? RecreateSaid { init; get; }

    /// <summary>
    /// The user's own words asking for a drawing OTHER THAN a copy - "draw me one that
    /// isn't a copy", "don't recreate it; draw me what the part is". This is the mirror of
    /// <see cref="RecreateSaid"/>: where `recreateSaid` quotes the user asking for the copy,
    /// this quotes them asking for something else. Optional.
    /// </summary>
    [JsonPropertyName("notACopySaid")]
    public string? NotACopySaid { init; get; }

    /// <summary>
    /// The user's own words on which VIEWS the drawing should have - "start with just the
    /// front, top, and right, and I'll tell you what else later." Optional, and deliberately
    /// not derivable from the views themselves, for the same reason `recreateSaid` is not
    /// derivable from anything: the JSON keys are in English whatever language the user
    /// speaks, and the question of whether THESE views were asked for has to be answerable
    /// for any model, in any language, without parsing English tokens.
    /// </summary>
    [JsonPropertyName("viewsSaid")]
    public string? ViewsSaid { init; get; }

    /// <summary>True where the user asked for particular views - rather than being offered a standard.</summary>
    [JsonIgnore]
    public bool ChoosesViews => Views is { Count: > 0 };

    /// <summary>
    /// Also where the user asked to LEAVE ONE OUT. Equally a choice about the views - "the
    /// standard three, but not the section", "everything except the detail".
    /// </summary>
    private bool OmitsViews => OmitViewKinds is { Count: > 0 };

    /// <summary>
    /// The request, with the quoted words on the views and the assembly kept only where the
    /// user's words bear them out.
    /// </summary>
    public DrawingRequest HeardIn(string? userWords)
    {
        // The `with` expression copies the record, and only these two members are replaced; every
        // other field carries over as it was. A null Assembly stays null, because the
        // null-conditional call is skipped.
        return this with
        {
            ViewsSaid = UserWords.Heard(ViewsSaid, userWords),
            Assembly = Assembly?.HeardIn(userWords),
        };
    }

    /// <summary>
    /// The request with its view choices dropped where nothing the user said backs them: when
    /// no words on the views were supplied, the chosen views, the omitted view kinds and the
    /// rationale are cleared, so the standard views apply. Otherwise the request is unchanged.
    /// </summary>
    public DrawingRequest WithOnlyTheViewsTheUserSaid()
    {
        // Both halves are needed. Without the second, a request that chose nothing about the views
        // would be rebuilt for nothing. Without the first, views backed by the user's words would
        // be thrown away. A ViewsSaid dropped earlier by HeardIn counts as not supplied here, so
        // the views go with it.
        if (Supplied.Text(ViewsSaid) is null && (ChoosesViews || OmitsViews))
        {
            // The rationale is cleared together with the views, so a reason given for a view
            // choice does not outlive that choice. Sheet, dimensions, tolerances, annotations,
            // title block and assembly are kept.
            return this with { Views = null, OmitViewKinds = null, Rationale = null };
        }

        // This returns the same instance, not a copy, so callers can compare by reference to see
        // that nothing was dropped.
        return this;
    }

    /// <summary>Nothing choosing about the drawing at all - the standard paper to be had, so an agent that has nothing of its own to ask checks no further.</summary>
    [JsonIgnore]
    public bool IsEmpty => LeavesTheSheetToTheStandard(OmitViewKinds) && Assembly is null && Annotations is null;

    /// <summary>
    /// The request with the assembly's part choice removed, where the assembly chose one.
    /// </summary>
    public DrawingRequest WithoutThePartChoice()
    {
        // The pattern both checks and binds. It binds only a non-null assembly whose ChoosesParts
        // is true. A null Assembly, or one that chose no parts, falls through here.
        if (Assembly is not { ChoosesParts: true } assembly)
        {
            // The instance is returned unchanged when there is no part choice to remove.
            return this;
        }

        // Only the Assembly member is replaced, with the assembly's own copy minus its part
        // choice. The rest of the request is kept.
        return this with { Assembly = assembly.WithoutThePartChoice() };
    }

    /// <summary>
    /// True when the user asked for the model to be recreated, in words, in this conversation.
    /// </summary>
    public bool AsksToRecreate(string? userWords)
    {
        // The answer rests on the quote being found in the user's words, not on the quote merely
        // being present. A RecreateSaid the user never wrote does not count as asking.
        return UserWords.Said(RecreateSaid, userWords);
    }

    /// <summary>
    /// True when the user asked for a drawing OTHER THAN a copy of the part, in words, in
    /// this conversation - rather than this being a decision the agent makes on its own.
    /// </summary>
    public bool AsksForOtherThanACopy(string? userWords)
    {
        // This is the same check as AsksToRecreate, made against NotACopySaid. The two quotes are
        // checked independently, so both can come back true.
        return UserWords.Said(NotACopySaid, userWords);
    }

    /// <summary>
    /// Every quoted fragment from the request that the user never actually said, in
    /// this conversation - `recreateSaid`, `notACopySaid`, `viewsSaid`, or the assembly's
    /// scope and BOM quotes. This is the structural check over a model's OWN
    /// paraphrase of the user's words: a verb or phrase that was not literally
    /// written by the person nudges the drawing into doing something they didn't
    /// ask for.
    /// </summary>
    public IReadOnlyList<string> QuotesTheUserNeverSaid(string? userWords)
    {
        // Each label is paired with its quote, and the array order fixes the order of the report.
        // Null or whitespace quotes are skipped, so an optional quote that was never given is
        // never reported. A missing Assembly yields null scope and BOM quotes, which are skipped
        // the same way. Each entry is the label, a space and the quote in single quotes, for
        // example viewsSaid 'just the front'. When every quote is backed by the user's words, the
        // list is empty.
        return new[] { ("recreateSaid", RecreateSaid), ("notACopySaid", NotACopySaid), ("viewsSaid", ViewsSaid), ("ScopeSaid", Assembly?.ScopeSaid), ("bomSaid", Assembly?.BomSaid) }
            .Where(quote => !string.IsNullOrWhiteSpace(quote.Item2) && !UserWords.Said(quote.Item2, userWords))
            .Select(quote => $"{quote.Item1} '{quote.Item2}'")
            .ToList();
    }

    /// <summary>
    /// The deliberately empty request - where the user asked for nothing in particular.
    /// </summary>
    public static readonly DrawingRequest None = new();

    /// <summary>
    /// The omitted view kinds come in as a parameter rather than being read from the property, and
    /// IsEmpty passes OmitViewKinds. Rationale, Annotations, Assembly and the quoted-words fields
    /// are not looked at here. IsEmpty adds Assembly and Annotations itself, so a request carrying
    /// only a rationale or quotes still counts as empty.
    /// </summary>
    private bool LeavesTheSheetToTheStandard(List<string>? omittedViewKinds) =>
        Sheet is null && !ChoosesViews
        && (omittedViewKinds is not { Count: > 0 })
        && Dimensions is null && Tolerances is null
        && TitleBlock is null;

    /// <summary>The base view the request asked for, if it asked for one - the <i>first</i> orthographic view in it.</summary>
    public string? BaseViewKind => Views?.FirstOrDefault(view => DrawingViewKinds.IsOrthographic(view.Kind))?.Kind;
}

// ----- the sheet it was asked for -------------------------------

/// <summary>The sheet the user asked for - when the sheet itself was asked for, rather than the arrangement.</summary>
public sealed class RequestedSheet
{
    /// <summary>A standard size (<c>A4</c>, <c>A3</c>, ...) or a name (<c>Custom</c>).</summary>
    [JsonPropertyName("size")]
    public string? Size { init; get; }

    /// <summary>The drawing scale - one value for the sheet, since the sheet has one.</summary>
    [JsonPropertyName("scale")]
    public double? Scale { init; get; }

    /// <summary>A standard drawing projection (<c>FirstAngle</c>, <c>ThirdAngle</c>).</summary>
    [JsonPropertyName("projection")]
    public string? Projection { init; get; }

    /// <summary>The drafting standard.</summary>
    [JsonPropertyName("standard")]
    public string? Standard { init; get; }

    /// <summary>Units for everything on the sheet.</summary>
    [JsonPropertyName("units")]
    public string? Units { init; get; }
}

// ----- the views it asked for -----------------------------------

/// <summary>
/// One view the user asked for - its kind, and anything about how it is to be shown.
/// Everything but the kind is optional.
/// </summary>
public sealed class RequestedView
{
    /// <summary>A standard view name (<c>Front</c>, <c>Top</c>, ...) or any that SOLIDWORKS drafts.</summary>
    [JsonPropertyName("kind")]
    public string Kind { init; get; } = "";

    /// <summary>This view's own scale - for an isometric or detail view kept readable on a small sheet.</summary>
    [JsonPropertyName("scale")]
    public double? Scale { init; get; }

    /// <summary>Its display mode (<c>Shaded</c>, <c>HiddenLinesVisible</c>, ...).</summary>
    [JsonPropertyName("displayMode")]
    public string? DisplayMode { init; get; }

    /// <summary>Display the assembly's components as exploded.</summary>
    [JsonPropertyName("exploded")]
    public bool? Exploded { init; get; }

    /// <summary>The section, for a view the user asked that way.</summary>
    [JsonPropertyName("section")]
    public RequestedSection? Section { init; get; }

    /// <summary>The detail - where it is and how big.</summary>
    [JsonPropertyName("detail")]
    public RequestedDetail? Detail { init; get; }

    /// <summary>Callouts the view is to bear.</summary>
    [JsonPropertyName("callouts")]
    public List<RequestedCallout>? Callouts { init; get; }

    /// <summary>Why this view - on the drawing what says the views were not arbitrary.</summary>
    [JsonPropertyName("reason")]
    public string? Reason { init; get; }
}

/// <summary>One callout the user asked for, and the feature it is to point at.</summary>
public sealed class RequestedCallout
{
    /// <summary>The callout's text (<c>Ø6 H7, 8 holes, M6</c>).</summary>
    [JsonPropertyName("text")]
    public string Text { init; get; } = "";

    /// <summary>The feature the leader points at, named for the consult.</summary>
    [JsonPropertyName("targetFeature")]
    public string TargetFeature { init; get; } = "";
}

/// <summary>
/// The section the user asked for - how the cut is described, either through a feature or by
/// an axis, an offset and a label.
/// </summary>
public sealed class RequestedSection
{
    /// <summary>Where the section was taken along (<c>X</c>, <c>Y</c>, <c>Z</c>).</summary>
    [JsonPropertyName("axis")]
    public string? Axis { init; get; }

    /// <summary>A named dimension of the drawn model whose value places the cut.</summary>
    [JsonPropertyName("throughFeature")]
    public string? ThroughFeature { init; get; }

    /// <summary>A distance in millimeters - may be negative, placing the cutting line on the model's other side.</summary>
    [JsonPropertyName("offsetMm")]
    public double? OffsetMm { init; get; }

    /// <summary>An explicit section letter, or empty for the next available.</summary>
    [JsonPropertyName("label")]
    public string? Label { init; get; }
}

/// <summary>
/// The detail the user asked for - the region to magnify, given by a named feature, a center
/// point and (optionally) a radius.
/// </summary>
public sealed class RequestedDetail
{
    /// <summary>The named dimension whose view the detail views.</summary>
    [JsonPropertyName("targetFeature")]
    public string? TargetFeature { init; get; }

    /// <summary>The magnified region's center, in millimeters.</summary>
    [JsonPropertyName("centerMm")]
    public double[]? CenterMm { init; get; }

    /// <summary>The magnified region's radius, in millimeters.</summary>
    [JsonPropertyName("radiusMm")]
    public double? RadiusMm { init; get; }

    /// <summary>The detail view's own letter, or empty for the next available.</summary>
    [JsonPropertyName("label")]
    public string? Label { init; get; }
}

// ----- the tolerances and datums it asked for -------------------

/// <summary>
/// The dimensions the drawing is to show - and which ones it is to leave off. Each entry is
/// the <i>drawn model's</i> own dimension name, copied from the model - never a trimmed
/// spelling of it.
/// </summary>
public sealed class RequestedDimensioning
{
    /// <summary>
    /// The model's own dimension name - copied verbatim from the model's `dimensions[].name`, not
    /// reworded - for each dimension the drawing is to show rather than leave to the standard set.
    /// </summary>
    [JsonPropertyName("emphasiseFeatures")]
    public List<string>? EmphasiseFeatures { init; get; }

    /// <summary>
    /// The model's own dimension name - copied verbatim from the model's `dimensions[].name`,
    /// not reworded - for each one the drawing must NOT carry.
    /// </summary>
    [JsonPropertyName("omitFeatures")]
    public List<string>? OmitFeatures { init; get; }

    /// <summary>A cap on how many are drawn per view - where the user asked for a cleaner drawing.</summary>
    [JsonPropertyName("maxPerView")]
    public int? MaxPerView { init; get; }
}

/// <summary>
/// The geometric tolerances and datums the user asked for. Each geometric tolerance names its
/// characteristic and its datums, so a reference frame can be built from what was asked rather
/// than guessed.
/// </summary>
public sealed class RequestedTolerancing
{
    /// <summary>The feature control frames the user asked for, whole.</summary>
    [JsonPropertyName("geometric")]
    public List<RequestedGeometricTolerance>? Geometric { init; get; }

    /// <summary>The datum features the datum references are built from.</summary>
    [JsonPropertyName("datums")]
    public List<RequestedDatum>? Datums { init; get; }
}

/// <summary>
/// One geometric tolerance the user asked for - the characteristic, the tolerance value,
/// and the feature it applies to (a drawn dimension name).
/// </summary>
public sealed class RequestedGeometricTolerance
{
    /// <summary>A geometric characteristic (<c>Position</c>, ...).</summary>
    [JsonPropertyName("characteristic")]
    public string Characteristic { init; get; } = "";

    /// <summary>The tolerance value before any modifier, in millimeters.</summary>
    [JsonPropertyName("toleranceMm")]
    public double ToleranceMm { init; get; }

    /// <summary>True for a cylindrical or circular tolerance zone.</summary>
    [JsonPropertyName("diameterZone")]
    public bool DiameterZone { init; get; }

    /// <summary>The material condition (<c>Mmc</c>, <c>Lmc</c>, <c>Rfs</c>).</summary>
    [JsonPropertyName("materialCondition")]
    public string? MaterialCondition { init; get; }

    /// <summary>The datums the frame refers to, in order of precedence, named as the datums are.</summary>
    [JsonPropertyName("datums")]
    public List<string>? Datums { init; get; }

    /// <summary>The feature the tolerance applies to - a drawn dimension's name.</summary>
    [JsonPropertyName("targetFeature")]
    public string TargetFeature { init; get; } = "";
}

/// <summary>One datum feature the user asked for.</summary>
public sealed class RequestedDatum
{
    /// <summary>The datum's letter.</summary>
    [JsonPropertyName("label")]
    public string Label { init; get; } = "";

    /// <summary>The feature the datum is taken from - a drawn dimension's name.</summary>
    [JsonPropertyName("targetFeature")]
    public string? TargetFeature { init; get; }

    /// <summary>Where the datum's normal is taken along (<c>0</c> = X, for example).</summary>
    [JsonPropertyName("normalAxis")]
    public int? NormalAxis { init; get; }
}

// ----- the annotations it asked for -----------------------------

/// <summary>The notes, surface finishes and the assembly information the user asked for.</summary>
public sealed class RequestedAnnotations
{
    /// <summary>Notes to write, in the zone asked for.</summary>
    [JsonPropertyName("notes")]
    public List<RequestedNote>? Notes { init; get; }

    /// <summary>Surface finishes, per face or per feature.</summary>
    [JsonPropertyName("surfaceFinishes")]
    public List<RequestedSurfaceFinish>? SurfaceFinishes { init; get; }

    /// <summary>Bore callouts for the drilled features.</summary>
    [JsonPropertyName("holeCallouts")]
    public bool? HoleCallouts { init; get; }

    /// <summary>Center marks on the circular features.</summary>
    [JsonPropertyName("centerMarks")]
    public bool? CenterMarks { init; get; }

    /// <summary>Center lines.</summary>
    [JsonPropertyName("centerLines")]
    public bool? CenterLines { init; get; }

    /// <summary>Cosmetic threads for the threaded holes.</summary>
    [JsonPropertyName("cosmeticThreads")]
    public bool? CosmeticThreads { init; get; }

    /// <summary>A mass note, for an assembly.</summary>
    [JsonPropertyName("massNote")]
    public bool? MassNote { init; get; }
}

/// <summary>One note the user asked for.</summary>
public sealed class RequestedNote
{
    /// <summary>The note's text.</summary>
    [JsonPropertyName("text")]
    public string Text { init; get; } = "";

    /// <summary>The zone it is to stand in (<c>General</c>, <c>BottomLeft</c>, ...).</summary>
    [JsonPropertyName("zone")]
    public string? Zone { init; get; }
}

/// <summary>One surface finish the user asked for - where, and the roughness.</summary>
public sealed class RequestedSurfaceFinish
{
    /// <summary>The feature the finish applies to - a drawn face's name.</summary>
    [JsonPropertyName("targetFeature")]
    public string TargetFeature { init; get; } = "";

    /// <summary>Roughness average Ra, in <b>µm</b>.</summary>
    [JsonPropertyName("roughnessRaMicrometres")]
    public double RoughnessRaMicrometres { init; get; }
}

/// <summary>What the title block is to bear - where the user gave it.</summary>
public sealed class RequestedTitleBlock
{
    /// <summary>The part number.</summary>
    [JsonPropertyName("partNumber")]
    public string? PartNumber { init; get; }

    /// <summary>The description.</summary>
    [JsonPropertyName("description")]
    public string? Description { init; get; }

    /// <summary>The material.</summary>
    [JsonPropertyName("material")]
    public string? Material { init; get; }

    /// <summary>The finish.</summary>
    [JsonPropertyName("finish")]
    public string? Finish { init; get; }

    /// <summary>The revision.</summary>
    [JsonPropertyName("revision")]
    public string? Revision { init; get; }

    /// <summary>The drawn-by name.</summary>
    [JsonPropertyName("drawnBy")]
    public string? DrawnBy { init; get; }

    /// <summary>The company.</summary>
    [JsonPropertyName("company")]
    public string? Company { init; get; }
}
