using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The kinds a drawing's review finding may be, and only these.
/// </summary>
public static class ReviewItemKinds
{
    /// <summary>
    /// The missing kinds alone.
    /// </summary>
    public static readonly IReadOnlyList<string> Missing = new[]
    {
        MissingSize, MissingLocation, MissingCallout, MissingView,
        MissingNote, MissingTitleEntry, MissingTable, MissingBalloon,
        MissingTolerance,
    };

    /// <summary>
    /// Missing kinds come first, so All starts with the same entries as Missing. A new missing kind
    /// must go into Missing to count for IsMissing.
    /// </summary>
    public static readonly IReadOnlyList<string> All = Missing
        .Concat(new[]
        {
            // --- What is on the drawing is not what the model says ---
            WrongValue,
            Conflict,
            Redundant,

            // --- The drawing does not accord with the standards it states ---
            DiffersFromStandard,
        })
        .ToArray();

    /// <summary>
    /// A size the drawing should carry and does not.
    /// </summary>
    public const string MissingSize = "missing_size";

    /// <summary>
    /// A feature is dimensioned but does not say where -- not what size it
    /// is, where it is.
    /// </summary>
    public const string MissingLocation = "missing_location";

    public const string MissingCallout = "missing_callout";

    public const string MissingView = "missing_view";

    public const string MissingNote = "missing_note";

    /// <summary>
    /// A title-block cell the drawing leaves blank.
    /// </summary>
    public const string MissingTitleEntry = "missing_title_entry";

    /// <summary>
    /// A table a part of this class carries -- a hole schedule, a special
    /// notes table, the material list -- that the drawing leaves out.
    /// </summary>
    public const string MissingTable = "missing_table";

    /// <summary>
    /// A balloon the drawing's standards make mandatory, but which is not
    /// there.
    /// </summary>
    public const string MissingBalloon = "missing_balloon";

    /// <summary>
    /// A tolerance a part of this class needs that the drawing does not
    /// state.
    /// </summary>
    public const string MissingTolerance = "missing_tolerance";

    /// <summary>
    /// A feature value on the drawing the model does not have, or does
    /// not as written.
    /// </summary>
    public const string WrongValue = "wrong_value";

    /// <summary>
    /// A value the drawing itself says two ways in one view or sheet.
    /// </summary>
    public const string Conflict = "conflict";

    /// <summary>
    /// The same value drawn again as an extra dimension where its feature
    /// already carries one.
    /// </summary>
    public const string Redundant = "redundant";

    /// <summary>
    /// The drawing's own scheme beside the library's preference on the
    /// same attribute -- as against <see cref="Conflict"/>, which is the
    /// drawing against <i>itself</i>.
    /// </summary>
    public const string DiffersFromStandard = "differs_from_standard";

    /// <summary>
    /// Whether the kind is one of the missing-feature kinds.
    /// </summary>
    public static bool IsMissing(string? kind) =>
        kind is not null && Missing.Contains(kind, StringComparer.Ordinal);
}

/// <summary>
/// The feature classes findings are about.
/// </summary>
public static class ReviewFeatureClasses
{
    public const string Hole = "hole";

    public const string Slot = "slot";

    public const string Bend = "bend";

    public const string Fillet = "fillet";

    public const string Chamfer = "chamfer";

    public const string Round = "round";

    /// <summary>
    /// A feature that has faces but was not matched to a class.
    /// </summary>
    public const string Unclassified = "unclassified";

    /// <summary>
    /// Unlike Unclassified, which has faces but no matched class, Other is a class in its own
    /// right.
    /// </summary>
    public const string Other = "other";

    /// <summary>
    /// The classes a size is measured on -- the ones a missing size or a
    /// missing location is about.
    /// </summary>
    public static readonly IReadOnlyList<string> Sized = new[] { Hole, Slot, Bend, Fillet };
}

/// <summary>
/// What a finding is about besides a feature's class -- the attributes
/// of a drawing -- and the words a cited fact is matched under
/// (<see cref="ReviewItem.Subject"/>).
/// </summary>
public static class ReviewItemSubjects
{
    /// <summary>
    /// No attribute, and no class of feature the finding turns on either.
    /// </summary>
    public const string Overall = "overall";

    /// <summary>
    /// These words are compared after Of, so they must stay lower-case and trimmed to ever match.
    /// </summary>
    public const string Paper = "paper";

    public const string Scale = "scale";

    public const string Units = "units";

    public const string Decimals = "decimals";

    public const string Projection = "projection";

    public const string DraftingStandard = "drafting_standard";

    /// <summary>
    /// A subject lower-cased and trimmed, so a word written two ways is
    /// one subject.
    /// </summary>
    public static string Of(string? subject) => (subject ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// The subject is trimmed and lower-cased before the match, so " Scale " counts as a sheet
    /// attribute.
    /// </summary>
    public static bool IsSheetAttribute(string? subject) =>
        SheetAttributes.Contains(Of(subject), StringComparer.Ordinal);

    /// <summary>
    /// The sheet's own attributes -- the ones a <see cref="ReviewItem"/>
    /// about the drawing as a whole turns on.
    /// </summary>
    public static readonly IReadOnlyList<string> SheetAttributes = new[]
    {
        Paper, Scale, Units, Decimals, Projection, DraftingStandard,
    };

    /// <summary>
    /// Only the sized classes count here: chamfer, round, unclassified and other are not feature
    /// classes for this test.
    /// </summary>
    public static bool IsFeatureClass(string? subject) =>
        ReviewFeatureClasses.Sized.Contains(Of(subject), StringComparer.Ordinal);
}

/// <summary>
/// One thing a drawing was found to be wrong or missing (see
/// <see cref="ReviewItemKinds"/>), read against the facts it was stacked
/// from. <see cref="Cites"/> names those facts.
///
/// <para><see cref="Evidence"/> is where the reader is pointed when the
/// drawing's own words carry the finding: a title-block cell ("C3"), a
/// dimension's text, an annotation.</para>
/// </summary>
/// <param name="Evidence">
/// Where in the drawing's documents the finding was read -- a
/// title-block cell ("C3"), a dimension annotation's text, an
/// annotation -- empty when the drawing's own words did not carry it.
/// </param>
public sealed record ReviewItem(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("cites")] IReadOnlyList<string> Cites,
    [property: JsonPropertyName("line")] string Line,
    [property: JsonPropertyName("evidence")] string Evidence);
