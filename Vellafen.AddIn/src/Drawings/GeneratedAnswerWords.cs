using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Sentences the program writes for the user about a drawing it made: what it
/// took from the standard, what it chose itself, what could not be done, and
/// what the sheet check found.
/// </summary>
internal static class GeneratedAnswerWords
{
    /// <summary>Said when the sheet could not be read.</summary>
    public const string SheetNotRead = "the sheet could not be read";

    /// <summary>The facts that describe the sheet itself.</summary>
    private static readonly HashSet<string> SheetFacts =
        new(new[] { "sheet_format", "paper", "projection", "scale" }, StringComparer.Ordinal);

    /// <summary>The facts that Taken words itself.</summary>
    private static readonly HashSet<string> TakenFacts =
        new(new[] { "sheet_format", "paper", "projection", "scale", "views", "arrangement", "text_style", "date_format", "tables" }, StringComparer.Ordinal);

    /// <summary>Whether the fact describes the sheet itself.</summary>
    public static bool DescribesTheSheet(DrawnFact fact) => SheetFacts.Contains(fact.Code);

    /// <summary>
    /// Heads a statement of what was taken from the user's standard, or from a
    /// reference attached to this chat only.
    /// </summary>
    public static string FromHeading(DrawnFrom? from) =>
        from is { ChatScoped: true, Reference: not null } chatScoped
            ? $"**From {chatScoped.Reference}**, attached to this chat:"
        : from is { Reference: { } reference }
            ? $"**From your standard** ({reference} in {from.Standard}):"
        : (from?.Standard?.Length > 0)
            ? $"**From your standard** ({from.Standard}):"
        : "**From your standard:**";

    /// <summary>
    /// Table kinds not listed here are still named, as the kind followed by " table", so a new kind
    /// shows up in the text without a change here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TableNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["revision"] = "revision table",
            ["bom"] = "BOM",
            ["hole"] = "hole table",
            ["weldment"] = "cut list",
            ["general"] = "general table",
        };

    /// <summary>
    /// Keys are the contents a saved file may lack. Incomplete looks each one up directly, so a
    /// kind missing from this table throws instead of being printed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ContentNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["views"] = "the views",
            ["bom"] = "the BOM",
            ["balloons"] = "the balloons",
        };

    /// <summary>What a fact took from the standard, as a phrase.</summary>
    public static string Taken(DrawnFact fact) => fact.Code switch
    {
        "sheet_format" => fact.Value switch
        {
            "vellafen" => "VELLAFEN's sheet format and title block",
            "solidworks" => "SolidWorks' default sheet format",
            _ => "sheet format and title block",
        },
        "paper" => fact.Value + " sheet",
        "projection" => DrawingProjections.IsFirstAngle(fact.Value) ? "first-angle projection" : "third-angle projection",
        "scale" => fact.Was is null ? "scale " + fact.Value : $"scale {fact.Value} (your standard: {fact.Was})",
        "views" => Views(fact.Kinds),
        "arrangement" => "view arrangement",
        "text_style" => "text and dimension style",
        "date_format" => "date format",
        "tables" => Joined(fact.Kinds.Select(kind => TableNames.TryGetValue(kind, out var name) ? name : kind + " table").ToList()),
        _ => Chosen(fact),   // a choice or a dimension is already a written sentence
    };

    /// <summary>A fact as a sentence, for a choice the program made or a phrase capitalized.</summary>
    public static string Chosen(DrawnFact fact) => fact.Code switch
    {
        "views" => Capitalized(Views(fact.Kinds)),
        "added_views" => "Added the " + Views(fact.Kinds),
        "left_out_views" => fact.Kinds.Count > 0
            ? "Left out the " + Views(fact.Kinds) + " your standard uses"
            : $"Left out {fact.Count ?? 0} of the reference's views",
        "dimensions" => (fact.Value switch
            {
                "measured" => Counted.Of(fact.Count ?? 0, "dimension") + " measured from the solid; the model marks none for drawing",
                "drawn" => Counted.Of(fact.Count ?? 0, "dimension") + " drawn on the sheet, as your reference draws its own",
                _ => Counted.Of(fact.Count ?? 0, "dimension") + " from the model",
            }),
        "asked_notes" => $"Added {(fact.Texts.Count == 1 ? "the note" : "the notes")} {Joined(fact.Texts.Select(SheetWords.Quoted).ToList())} you asked for",
        "scale_raised" => ScaleRaised(fact),
        "scale_raised_to_fill" => ScaleRaised(fact) + "; " + fact.Value + " is the largest standard scale that fits the sheet",
        "date_order" => DateOrderChosen(fact),
        _ when TakenFacts.Contains(fact.Code) => Capitalized(Taken(fact)),
        _ => Capitalized(fact.Value ?? fact.Code),   // text and table styles carry their ready sentence
    };

    /// <summary>The date order that was chosen, and what it was chosen by.</summary>
    private static string DateOrderChosen(DrawnFact fact)
    {
        // Only the first kind says how the order was settled; any other kind, or none, falls to
        // the wording that names no source at all.
        var how = fact.Kinds.FirstOrDefault();
        // Any value other than "day_first" or "year_first", including an empty or unknown one, is
        // written as month first.
        var order = DateOrderWords(fact.Value);
        return how switch
        {
            "drafting_standard" => $"Dated {order}, as {fact.Texts.FirstOrDefault()} writes dates: no reference or model date settles the order",
            "computer" => $"Dated {order}, as this computer writes dates: no reference or model date settles the order",
            _ => $"Dated {order}: no reference, model or computer date settles the order",
        };
    }

    /// <summary>A date order in the user's words.</summary>
    private static string DateOrderWords(string order) => order == "day_first"
        ? "day first"
        : order == "year_first"
        ? "year first"
        : "month first";

    /// <summary>Why the drawing was drawn at a larger scale than the one asked for.</summary>
    private static string ScaleRaised(DrawnFact fact) =>
        $"Drawn at {fact.Value} instead of {fact.Was}: at {fact.Was} its views would cover only {fact.Count ?? 0}% of the sheet, too small to read";

    /// <summary>The sentences, together.</summary>
    public static string Items(IEnumerable<string> items) => string.Join("; ", items);

    /// <summary>The sentence for a drawing that could not be drawn.</summary>
    public static string NoDrawingSaved(NothingDrawn nothing) =>
        $"No drawing was saved: the {Views(nothing.Views)} could not be drawn — {nothing.Why}.";

    /// <summary>
    /// A drawing file that was saved but is incomplete, with the contents that did not
    /// come out as planned.
    /// </summary>
    public static string Incomplete(string file, string? folder, IReadOnlyList<string> notAsPlanned) =>
        (folder is null ? $"**{file}**" : $"**{file}** in `{folder}`")
            + " is incomplete. Not as planned: " + Joined(notAsPlanned.Select(kind => ContentNames[kind]).ToList()) + ".";

    /// <summary>A statement saying the sheet was drawn but not checked, and why.</summary>
    public static string Unchecked(string reason) => $"_{NotChecked(reason)}_";

    /// <summary>The statement on its own.</summary>
    public static string NotChecked(string reason) => "Sheet not checked: " + reason + ".";

    /// <summary>Leads a sentence about the sheet check.</summary>
    private const string CheckedAfterDrawing = "Sheet check: ";

    /// <summary>The check fixed nothing itself.</summary>
    private const string NothingTidiedAutomatically = "none fixed automatically";

    /// <summary>The check saw the sheet and its layout was in order.</summary>
    private const string NothingNeededTidying = "nothing in the layout needed fixing";

    /// <summary>The measured checks found nothing, and the sheet image was not judged.</summary>
    private const string MeasuredChecksFoundNothing = "the measured checks found nothing in the layout to fix";

    /// <summary>
    /// Added after what the check did whenever the image was not judged. For example,
    /// CheckedInBrief(2, 1, false, 0) gives "Sheet check: 2 fixed automatically, 1 to review; the
    /// sheet image was not checked."
    /// </summary>
    private const string SheetImageNotChecked = "the sheet image was not checked";

    /// <summary>Joins the clauses of a sentence.</summary>
    private const string ClauseSeparator = "; ";

    /// <summary>
    /// Every sheet check sentence ends with this once; the clauses inside are joined with the
    /// separator and never end with their own full stop.
    /// </summary>
    private const string SentenceEnd = ".";

    /// <summary>Points the user at the items the sheet check left for review.</summary>
    public static string StillNeedsUnnamed(int count) =>
        "**To review:** " + Counted.Of(count, "item") + " the sheet check found; ask for a review to see where.";

    /// <summary>The sentence for a sheet the check did not change.</summary>
    public static string CheckedUnchanged(bool leftForTheUser, bool imageJudged, int failedChecks) =>
        leftForTheUser ? "Sheet check: " + NothingTidiedAutomatically + SentenceEnd : CheckedInBrief(tidied: 0, left: 0, imageJudged, failedChecks);

    /// <summary>
    /// "Sheet check: " followed by what the check did, and by a note when the
    /// sheet image was not judged.
    /// </summary>
    public static string CheckedInBrief(int tidied, int left, bool imageJudged, int failedChecks) =>
        CheckedAfterDrawing
        + string.Join(ClauseSeparator, new[] { WhatTheCheckDid(tidied, left, imageJudged, failedChecks), imageJudged ? null : SheetImageNotChecked }.OfType<string>())
        + SentenceEnd;

    /// <summary>What the measured checks fixed, left or found.</summary>
    private static string WhatTheCheckDid(int tidied, int left, bool imageJudged, int failedChecks) =>
        tidied > 0
            ? left > 0 ? Tidied(tidied) + ", " + LeftForYou(left) : Tidied(tidied)
        : left > 0 ? NothingTidiedAutomatically + ", " + LeftForYou(left)
        : failedChecks > 0 ? ChecksFailed(failedChecks)
        : imageJudged ? NothingNeededTidying
        : MeasuredChecksFoundNothing;

    /// <summary>The layout checks the sheet could not pass.</summary>
    private static string ChecksFailed(int count) => Counted.Of(count, "check") + " failed";

    /// <summary>How many problems the check fixed itself: "2 fixed automatically".</summary>
    private static string Tidied(int count) => count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " fixed automatically";

    /// <summary>
    /// The count is printed with the invariant culture, so the number reads the same whatever the
    /// user's regional settings; it pairs with Tidied to make "2 fixed automatically, 1 to review".
    /// </summary>
    private static string LeftForYou(int count) => count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " to review";

    /// <summary>
    /// Joins phrases in English list form: none gives an empty string, one stands alone, and three
    /// give "a, b and c" with no comma before "and". Callers that mention kinds by name rely on
    /// this to read as a sentence.
    /// </summary>
    private static string Joined(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1],
    };

    /// <summary>The text with its first letter in upper case.</summary>
    public static string Capitalized(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>View kinds as words, in view order: "front and top views".</summary>
    private static string Views(IReadOnlyList<string> kinds) => Joined(kinds.Select(DrawingViewKinds.Words).ToList()) + (kinds.Count == 1 ? " view" : " views");

    /// <summary>View kinds as the check prints them: "front view, top view".</summary>
    public static string ListedViews(IEnumerable<string> kinds) => string.Join(", ", kinds.Select(kind => DrawingViewKinds.Words(kind) + " view"));
}
