using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// A kind of finding: its wire name and its English wording.
/// </summary>
public sealed record ReviewFoundKind(string Name, string English)
{
    /// <summary>Whether the wording has a place for the subjects it is about.</summary>
    public bool NamesSubjects => English.Contains("{subjects}", StringComparison.Ordinal);
}

/// <summary>
/// The kinds of what a review found.
/// </summary>
public static class ReviewFoundKinds
{
    /// <summary>
    /// Name is the wire value and must stay stable once clients read it. English is fallback
    /// wording, and its {subjects} place takes the list built by ReviewListWords.Named.
    /// </summary>
    public static readonly ReviewFoundKind Overlap = new(
        "overlap",
        "Separate {subjects}");

    public static readonly ReviewFoundKind DuplicateNote = new(
        "duplicateNote",
        "Delete the repeat of {subjects}");

    public static readonly ReviewFoundKind OffSheet = new(
        "offSheet",
        "Move {subjects} back onto the paper");

    /// <summary>
    /// Besides {subjects}, this wording carries a {height} place that the caller must fill.
    /// NamesSubjects only checks for {subjects}.
    /// </summary>
    public static readonly ReviewFoundKind TextTooSmall = new(
        "textTooSmall",
        "Raise {subjects} to at least {height} mm");

    /// <summary>
    /// This is the only kind whose wording has no {subjects} place, so NamesSubjects is false for
    /// it. A client should not try to list subjects in it.
    /// </summary>
    public static readonly ReviewFoundKind MaterialCellEmpty = new(
        "materialCellEmpty",
        "Assign the part a material so the MATERIAL cell prints it");

    public static readonly ReviewFoundKind PlaceholderLeft = new(
        "placeholderLeft",
        "Replace the placeholder text in {subjects}");

    public static readonly ReviewFoundKind DanglingDimension = new(
        "danglingDimension",
        "Reattach {subjects} to the part");

    public static readonly ReviewFoundKind DuplicateViewLabel = new(
        "duplicateViewLabel",
        "Give {subjects} different labels");

    public static readonly ReviewFoundKind SectionWithoutView = new(
        "sectionWithoutView",
        "Add the section view that {subjects} cuts");

    public static readonly ReviewFoundKind SectionDetached = new(
        "sectionDetached",
        "Reattach {subjects} to its section line");

    public static readonly ReviewFoundKind ProjectedWrongSide = new(
        "projectedWrongSide",
        "Move {subjects} to the side its projection puts it on");

    public static readonly ReviewFoundKind BalloonsIncomplete = new(
        "balloonsIncomplete",
        "Add {subjects}");

    public static readonly ReviewFoundKind PlannedViewMissing = new(
        "plannedViewMissing",
        "Add the planned view {subjects}");

    public static readonly ReviewFoundKind ViewShowsNothing = new(
        "viewShowsNothing",
        "Check the model behind {subjects}: the view shows nothing");

    /// <summary>
    /// A new kind must be added here as well as declared above, or anything walking All will not
    /// see it.
    /// </summary>
    public static readonly IReadOnlyList<ReviewFoundKind> All = new[]
    {
        Overlap, DuplicateNote, OffSheet, TextTooSmall, MaterialCellEmpty,
        PlaceholderLeft, DanglingDimension, DuplicateViewLabel, SectionWithoutView,
        SectionDetached, ProjectedWrongSide, BalloonsIncomplete, PlannedViewMissing,
        ViewShowsNothing,
    };
}

/// <summary>
/// The named things a review listed, as the wire means them.
/// </summary>
public static class ReviewSubjectKinds
{
    /// <summary>
    /// These are wire values, matched ordinally, so case matters. Each one needs an entry in
    /// English below, or ReviewSubject.English throws KeyNotFoundException for a subject of that
    /// kind.
    /// </summary>
    public const string Note = "note";
    public const string Dimension = "dimension";
    public const string View = "view";
    public const string Table = "table";
    public const string Balloon = "balloon";
    public const string Symbol = "symbol";
    /// <summary>
    /// Printed as "the {text} cell", so Text should be the cell's label alone.
    /// </summary>
    public const string TitleBlockField = "titleBlockField";

    /// <summary>What a view with no text of its own is called.</summary>
    public const string PartOutline = "the part outline";

    /// <summary>The kinds, in the order each is listed.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Note, Dimension, View, Table, Balloon, Symbol, TitleBlockField,
    };

    /// <summary>English wording for each kind, for a client with no other.</summary>
    public static readonly IReadOnlyDictionary<string, string> English =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Note] = "the note \u201c{text}\u201d",
            [Dimension] = "the dimension \u201c{text}\u201d",
            [View] = "{text}",
            [Table] = "the table \u201c{text}\u201d",
            [Balloon] = "balloon {text}",
            [Symbol] = "the symbol \u201c{text}\u201d",
            [TitleBlockField] = "the {text} cell",
        };
}

/// <summary>
/// What a review item is about: its kind and its text.
/// </summary>
/// <remarks>
/// A <i>view</i> with an empty <see cref="Text"/> is the part's outline.
/// </remarks>
public sealed record ReviewSubject(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("text")] string Text)
{
    /// <summary>
    /// What the subject means in English, for a client with no wording of its own.
    /// </summary>
    [JsonIgnore]
    public string English => Kind == ReviewSubjectKinds.View && Text.Length == 0
        ? ReviewSubjectKinds.PartOutline
        : ReviewSubjectKinds.English[Kind].Replace("{text}", Text, StringComparison.Ordinal);
}

/// <summary>
/// What a review could not check, named so it is never taken for what it checked
/// and found nothing wrong in.
/// </summary>
public static class ReviewGaps
{
    /// <summary>
    /// These are wire names. A gap is reported so an empty item list is not read as a clean sheet.
    /// Each name must also appear in All.
    /// </summary>
    public const string NoImage = "noImage";

    public const string ModelUnavailable = "modelUnavailable";

    public const string PartNotLoaded = "partNotLoaded";

    public const string SheetUnread = "sheetUnread";

    /// <summary>
    /// Along with the other names here, this must stay unique within ReviewGaps, since clients tell
    /// gaps apart by these strings alone.
    /// </summary>
    public const string PackIncomplete = "packIncomplete";

    public const string ReferenceUnread = "referenceUnread";

    public static readonly IReadOnlyList<string> All = new[]
    {
        NoImage, ModelUnavailable, PartNotLoaded, SheetUnread, PackIncomplete,
        ReferenceUnread,
    };
}

/// <summary>What a review's basis is told with.</summary>
public static class ReviewBasisKinds
{
    /// <summary>Compared with a reference drawing.</summary>
    public const string Reference = "reference";

    /// <summary>No reference of the type in question.</summary>
    public const string MissingType = "missingType";

    /// <summary>Several references of the type in question.</summary>
    public const string Several = "several";

    /// <summary>The reference's type could not be read.</summary>
    public const string UnknownType = "unknownType";

    /// <summary>No reference could be read at all.</summary>
    public const string Unavailable = "unavailable";

    /// <summary>A drawing the user attached to the chat.</summary>
    public const string ChatReference = "chatReference";

    /// <summary>The sheet alone, before anything was read against it.</summary>
    public const string Sheet = "sheet";

    /// <summary>
    /// This list must match the constants above. Each kind has a factory on ReviewBasis that fills
    /// Standard, Reference or Type. Only UnknownType, ChatReference and Sheet may leave Standard null, and
    /// then it is left out of the JSON.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Reference, MissingType, Several, UnknownType, Unavailable, ChatReference, Sheet,
    };
}

/// <summary>
/// What a review was read against: a reference drawing, a standard, or both.
/// </summary>
public sealed record ReviewBasis(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("standard"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Standard,
    [property: JsonPropertyName("reference"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reference = null,
    [property: JsonPropertyName("type"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Type = null)
{
    /// <summary>Compared with this reference.</summary>
    public static ReviewBasis ComparedWith(string reference, string standard) =>
        new(ReviewBasisKinds.Reference, standard, Reference: reference);

    /// <summary>No reference of this type.</summary>
    public static ReviewBasis NoReferenceOfType(string type, string standard) =>
        new(ReviewBasisKinds.MissingType, standard, Type: type);

    /// <summary>Several references of this type.</summary>
    public static ReviewBasis SeveralOfType(string type, string standard) =>
        new(ReviewBasisKinds.Several, standard, Type: type);

    /// <summary>The reference's type could not be read.</summary>
    public static ReviewBasis TypeUnread(string? standard = null) =>
        new(ReviewBasisKinds.UnknownType, standard);

    /// <summary>No reference could be read at all.</summary>
    public static ReviewBasis ReferencesUnread(string standard) =>
        new(ReviewBasisKinds.Unavailable, standard);

    /// <summary>A drawing the user attached to the chat.</summary>
    public static ReviewBasis AttachedToTheChat(string reference) =>
        new(ReviewBasisKinds.ChatReference, null, Reference: reference);

    /// <summary>The sheet alone, before anything was read against it.</summary>
    public static ReviewBasis Sheet => new(ReviewBasisKinds.Sheet, null);
}
