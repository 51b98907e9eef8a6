using System.Text;
using System.Text.Json;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Critique;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Critique;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// What one sheet's careful-mode visual review is asked, and what it may give back. The review
/// contributes only what an annotated image can show that the structured critiques cannot — a
/// DIFFERENT view of the same ground truth, never a revision of it, so findings already shown
/// are withheld by construction.
/// </summary>
public sealed class DrawingVisualReviewBrief
{
    public const string AsItsReferenceDrawsItHeading =
        "=== AS ITS REFERENCE DRAWS IT (correct by definition; never report) ===";

    public const string PartNotLoadedHeading =
        "=== THE PART IS NOT LOADED ===";

    private const string PartNotLoadedMeaning =
        "Its model file was not found, so every view prints without its geometry. That is not a "
        + "finding: add nothing about views, dimensions or tolerances.";

    private const string CandidatePrefix = "C";
    public const int MaxAdded = 6;
    public const int MaxActionChars = 160;
    public const int MaxEvidenceChars = 240;
    public const int EvidencePerItem = 3;

    /// <summary>The mark given to the sheet's title block.</summary>
    public const string TitleBlockMarkId = "T1";
    private const string TitleBlockMarkKind = "title_block";
    private const string TitleBlockMarkName = "title block";

    public DrawingReviewFocus Focus { get; }

    /// <summary>
    /// Whether the part is actually loaded. When it is not, the views print without their
    /// geometry — the reviewer must be told, or it reports every unprinted feature as a drawing
    /// fault.
    /// </summary>
    public bool PartLoaded { get; }

    public double SheetWidthM { get; }

    public double SheetHeightM { get; }

    public IReadOnlyList<CritiqueMark> Marks { get; }

    public IReadOnlyList<VisualCandidate> Candidates { get; }

    public IReadOnlyList<DrawingRevision> Found { get; }

    public IReadOnlyList<DrawingRevision> AsItsReferenceDrawsIt { get; }

    private DrawingVisualReviewBrief(
        double sheetWidthM,
        double sheetHeightM,
        IReadOnlyList<(CritiqueMark Mark, DdmView View)> viewMarks,
        CritiqueMark? titleBlockMark,
        IReadOnlyList<VisualCandidate> candidates,
        IReadOnlyList<DrawingRevision> found,
        IReadOnlyList<DrawingRevision> asItsReferenceDrawsIt,
        DrawingReviewFocus focus,
        bool partLoaded)
    {
        Focus = focus;
        PartLoaded = partLoaded;
        SheetWidthM = sheetWidthM;
        SheetHeightM = sheetHeightM;
        // The title block mark goes last and never enters ViewOfMark, so a finding grounded on T1
        // carries no view name.
        Marks = viewMarks.Select(m => m.Mark).Concat(titleBlockMark == null
            ? Array.Empty<CritiqueMark>() : new[] { titleBlockMark }).ToList();
        // ToDictionary throws if two view marks share an id that differs only in letter case,
        // since the comparer treats them as one key.
        ViewOfMark = viewMarks.ToDictionary(m => m.Mark.Id, m => m.View.Name, StringComparer.OrdinalIgnoreCase);
        Candidates = candidates;
        Found = found;
        AsItsReferenceDrawsIt = asItsReferenceDrawsIt;
    }

    public static DrawingVisualReviewBrief? For(
        DrawingRevisionSheet revisions,
        DrawingDocumentModel ddm,
        DrawingReviewFocus focus = DrawingReviewFocus.Release,
        bool partLoaded = true)
    {
        ArgumentNullException.ThrowIfNull(revisions);
        ArgumentNullException.ThrowIfNull(ddm);

        // Release focus keeps every revision. Any other focus keeps only those DrawingReadability
        // covers.
        var considered = revisions.Revisions
            .Where(revision => focus == DrawingReviewFocus.Release || DrawingReadability.Covers(revision))
            .ToList();
        // Falls back to the first sheet when the active id matches none. With no sheet, or a
        // missing or non-positive size, there is no brief at all.
        var sheet = ddm.Sheets.FirstOrDefault(s => s.Id == ddm.ActiveSheet) ?? ddm.Sheets.FirstOrDefault();
        if (sheet?.WidthM is not { } width || width <= 0
            || sheet.HeightM is not { } height || height <= 0)
            return null;

        var viewMarks = CritiqueRubric.ViewMarks(ddm, sheet.Id);
        var markedViews = viewMarks.Select(m => m.View.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Ids are numbered after canonical ordering and after dropping candidates with nothing
        // visible, so they run C1, C2, … without gaps. A marker with no view name is sheet-level
        // and always counts as visible.
        var candidates = Canonical(considered.Where(revision => revision.Heuristic))
            .Select(revision => (Revision: revision,
                Visible: revision.Markers.Where(marker =>
                    marker.ViewName == null || markedViews.Contains(marker.ViewName)).ToList()))
            .Where(entry => entry.Visible.Count > 0)
            .Select((entry, index) => new VisualCandidate($"{CandidatePrefix}{index + 1}", entry.Revision, entry.Visible))
            .ToList();
        var found = Canonical(considered.Where(revision => !revision.Heuristic)).ToList();

        return new DrawingVisualReviewBrief(
            width, height, viewMarks, TitleBlockMark(ddm, sheet.Id), candidates, found,
            Canonical(revisions.AsItsReferenceDrawsIt).ToList(), focus, partLoaded);
    }

    /// <summary>
    /// A deterministic order keeps candidate ids and prompt text stable for the same input. Ordinal
    /// comparers avoid culture-dependent results.
    /// </summary>
    private static IEnumerable<DrawingRevision> Canonical(IEnumerable<DrawingRevision> revisions) => revisions
        .OrderBy(revision => DrawingRevisionSheets.CategoryRank(revision.Category))
        .ThenBy(revision => revision.Severity, StringComparer.Ordinal)
        .ThenBy(revision => revision.Action ?? revision.Text ?? "", StringComparer.Ordinal)
        .ThenBy(revision => string.Join("|",
            revision.Markers.Select(marker => marker.Message).Order(StringComparer.Ordinal)),
            StringComparer.Ordinal);

    /// <summary>
    /// The sheet's title block, outlined. Labels span several text entities, so the per-cell
    /// boxes are merged into one region; a cell with no extent says nothing about placement.
    /// </summary>
    public static CritiqueMark? TitleBlockMark(DrawingDocumentModel ddm, string sheetId)
    {
        // Only extents of at least four numbers are used, read as min x, min y, max x, max y. For
        // example, [0.10, 0.00, 0.20, 0.05] and [0.15, 0.02, 0.30, 0.06] merge into [0.10, 0.00,
        // 0.30, 0.06].
        var boxes = ddm.TitleBlock.Cells
            .Where(cell => cell.Sheet == sheetId && cell.ExtentM is { Length: >= 4 })
            .Select(cell => cell.ExtentM!)
            .ToList();
        // No sized cell on this sheet means no T1 mark, so the reviewer cannot ground anything on
        // the title block.
        if (boxes.Count == 0) return null;
        return new CritiqueMark
        {
            Id = TitleBlockMarkId,
            Kind = TitleBlockMarkKind,
            Name = TitleBlockMarkName,
            BoxM = new[]
            {
                boxes.Min(box => box[0]),
                boxes.Min(box => box[1]),
                boxes.Max(box => box[2]),
                boxes.Max(box => box[3]),
            },
        };
    }

    /// <summary>The prompt: the marks, then what is already found, then what to answer.</summary>
    public string Describe()
    {
        var text = new StringBuilder();
        text.AppendLine("=== MARKS ON THE IMAGE ===");
        foreach (var mark in Marks)
            text.Append(mark.Id).Append(" = ").AppendLine(mark.Name);

        text.AppendLine();
        text.AppendLine("=== FOUND (established; do not repeat) ===");
        if (Found.Count == 0)
            text.AppendLine("(none)");
        foreach (var revision in Found)
            text.Append("- ").AppendLine(Line(revision.Category, revision.Markers));

        text.AppendLine();
        text.AppendLine("=== CANDIDATES (answer every id) ===");
        if (Candidates.Count == 0)
            text.AppendLine("(none)");
        foreach (var candidate in Candidates)
            text.Append(candidate.Id).Append(": ").AppendLine(Line(candidate.Revision.Category, candidate.Visible));

        // This notice must come before the reference section so the reviewer reads it even when
        // that section is omitted.
        if (!PartLoaded)
        {
            text.AppendLine();
            text.AppendLine(PartNotLoadedHeading);
            text.AppendLine(PartNotLoadedMeaning);
        }

        // The reference section is left out entirely when empty, unlike FOUND and CANDIDATES,
        // which print "(none)".
        if (AsItsReferenceDrawsIt.Count == 0)
            return text.ToString();

        text.AppendLine();
        text.AppendLine(AsItsReferenceDrawsItHeading);
        foreach (var revision in AsItsReferenceDrawsIt)
            text.Append("- ").AppendLine(Line(revision.Category, revision.Markers));
        return text.ToString();
    }

    /// <summary>The review's voice: parse, ground, clamp.</summary>
    public DrawingVisualReview Read(string json)
    {
        // Malformed JSON throws here; only well-formed JSON of the wrong shape is tolerated below.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var seen = new List<DrawingReviewMarker>();
        var dismissed = new List<DrawingReviewMarker>();

        foreach (var answer in Items(root, "candidates"))
        {
            // Ids match regardless of case. A candidate never answered, or answered without a
            // boolean "seen", is neither seen nor dismissed.
            var candidate = Candidates.FirstOrDefault(
                c => string.Equals(c.Id, Text(answer, "id"), StringComparison.OrdinalIgnoreCase));
            if (candidate == null || !answer.TryGetProperty("seen", out var flag)
                || flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                continue;
            (flag.GetBoolean() ? seen : dismissed).AddRange(candidate.Visible);
        }

        // The cap of MaxAdded applies after grounding and filtering, so rejected items do not use
        // up places.
        var added = Items(root, "revisions")
            .Select(Grounded)
            .OfType<VisualRevision>()
            .Where(revision => PartLoaded || !DrawnFromThePart.Contains(revision.Category, StringComparer.Ordinal))
            .Take(MaxAdded)
            .ToList();

        return new DrawingVisualReview(seen, dismissed, added);
    }

    private static readonly string[] DrawnFromThePart = { "views", "dimensions", "tolerances" };

    private VisualRevision? Grounded(JsonElement item)
    {
        var action = FirstLine(Text(item, "action"));
        var evidence = FirstLine(Text(item, "evidence"));
        // In readability mode the model's own category label is ignored; the category comes from
        // the action alone.
        var category = Focus == DrawingReviewFocus.Readability
            ? ReadabilityCategory(action)
            : Text(item, "category");
        if (category == null || !DrawingRevisionCategories.Order.Contains(category, StringComparer.Ordinal)) return null;
        // An over-long action is rejected, not truncated, because a cut action would no longer
        // match the catalogue.
        if (action == null || action.Length > MaxActionChars) return null;
        if (evidence == null) return null;
        // Any severity other than exactly "blocker", including a missing one, becomes "review".
        var severity = Text(item, "severity") == "blocker"
            ? "blocker" : "review";
        // A mark the brief never gave cannot ground a finding; grounding that would only invent one.
        var mark = Text(item, "mark");
        if (mark == null || !Marks.Any(known => string.Equals(known.Id, mark, StringComparison.OrdinalIgnoreCase)))
            return null;
        // A known mark with no view, which is T1, yields a null view.
        var view = ViewOfMark.TryGetValue(mark, out var named) ? named : null;
        // Evidence is kept, cut to MaxEvidenceChars, only in readability mode. Otherwise it must
        // still be present but is discarded.
        if (Focus == DrawingReviewFocus.Readability)
            return new VisualRevision(category, severity, action, view,
                evidence.Length <= MaxEvidenceChars ? evidence : evidence[..MaxEvidenceChars]);
        return new VisualRevision(category, severity, action, view, null);
    }

    /// <summary>
    /// A readability finding is exactly one action in one category of the control. Anything
    /// else — retitling, restructuring, a new title block, an action outside the catalogue —
    /// is not a readability finding, whatever category the model labelled it with.
    /// </summary>
    private static string? ReadabilityCategory(string? action) =>
        action != null && DrawingReadability.Actions.Contains(action)
            ? DrawingRevisionCatalog.CategoryOf(action)
            : null;

    /// <summary>The mark id keyed to its view, case-insensitively — the model may echo the id in either case.</summary>
    public IReadOnlyDictionary<string, string> ViewOfMark { get; }

    /// <summary>A finding's line, its views named by their marks where they have one.</summary>
    private string Line(string category, IReadOnlyList<DrawingReviewMarker> markers)
    {
        var views = markers.Select(marker => marker.ViewName).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A view with a mark is named by its mark id so the text matches the image; an unmarked
        // view keeps its name. No view at all reads "sheet".
        var where = views.Count == 0
            ? "sheet"
            : string.Join(", ", views.Select(view =>
                ViewOfMark.FirstOrDefault(m => string.Equals(m.Value, view, StringComparison.OrdinalIgnoreCase)).Key ?? view));
        var messages = markers.Select(marker => marker.Message).Distinct().ToList();
        // With five distinct messages, three are shown, followed by " (+2 more like it)".
        var more = messages.Count > EvidencePerItem ? $" (+{messages.Count - EvidencePerItem} more like it)" : "";
        return $"[{category}] at {where}: {string.Join(" | ", messages.Take(EvidencePerItem))}{more}";
    }

    private static IEnumerable<JsonElement> Items(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var items)
            || items.ValueKind != JsonValueKind.Array) return Enumerable.Empty<JsonElement>();
        // Non-object array entries are skipped silently rather than failing the whole answer.
        return items.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToList();
    }

    /// <summary>
    /// Missing, non-string or whitespace-only values all read as null, which the callers treat as
    /// absent.
    /// </summary>
    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
        && value.GetString() is { } text && !string.IsNullOrWhiteSpace(text)
            ? text.Trim() : null;

    /// <summary>A model that padded its answer with paragraphs owes the system one line.</summary>
    private static string? FirstLine(string? text) => text?.Split('\n')[0].Trim() is { Length: > 0 } line ? line : null;
}
