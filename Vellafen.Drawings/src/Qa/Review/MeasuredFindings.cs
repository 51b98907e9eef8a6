using System.Globalization;
using System.Text.RegularExpressions;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Qa.Review;

/// <summary>Everything VELLAFEN measured on a drawing sheet: the gate checker's findings and the
/// layout issues, each kept and each thrown out, with why.</summary>
public sealed class MeasuredFindings
{
    /// <summary>The prefix of a group's id.</summary>
    public const string GroupPrefix = "M";

    /// <summary>The code of a note that restates the thread of a hole callout printed in its
    /// view.</summary>
    public const string ThreadNoteCode = "thread.note_repeats_callout";

    /// <summary>Why an overlap finding is not kept on a sheet VELLAFEN did not make unless it is
    /// printed text over printed text.</summary>
    public const string CustomerOverlapsSkipped = "a sheet VELLAFEN did not make shows only text printed over text";

    /// <summary>Why a <c>sheet.view_off_paper</c> finding is not kept on a sheet VELLAFEN did not
    /// make when every view it names lies wholly off the paper.</summary>
    public const string ParkedViewSkipped = "a view wholly off a sheet VELLAFEN did not make is parked";

    /// <summary>Why balloon coverage is not kept on a sheet VELLAFEN did not make: which components
    /// are ballooned there is the sheet's own choice.</summary>
    public const string CustomerBalloonsSkipped = "balloon coverage is measured on VELLAFEN sheets only";

    /// <summary>Why an assembly's blank MATERIAL cell is not kept: an assembly names no material
    /// of its own.</summary>
    public const string AssemblyMaterialSkipped = "an assembly's MATERIAL cell is blank by nature";

    /// <summary>Why a dangling dimension or a blank material cell is not kept when the part is
    /// not loaded.</summary>
    public const string PartNotLoadedSkipped = "the part is not loaded";

    /// <summary>Why a finding is not kept when nothing it is about prints a name.</summary>
    public const string UnnamedSkipped = "what it names prints nothing the review can name";

    private const string SectionLabelFormat = "SECTION {0}-{0}";
    private const string CutLineFormat = "{0}-{0}";
    private const int PairSize = 2;
    private const int SubjectChars = 40;

    private static readonly string[] OverlapCodes =
    [
        "overlap.text_text", "overlap.text_buried", "overlap.note_geometry", "overlap.bend_note_geometry",
        "overlap.line_text", "overlap.leader_text", "overlap.section_letter", "overlap.section_line",
    ];

    private static readonly string[] TextOverTextCodes = ["overlap.text_text", "overlap.text_buried"];

    private static readonly Regex SectionCallout = new("^section (?<label>\\S+) on ", RegexOptions.Compiled);
    private static readonly Regex SectionLineMessage = new("section line (?<label>\\S+) on ", RegexOptions.Compiled);
    private static readonly Regex PlannedViewName = new("'(?<id>[^']+)'", RegexOptions.Compiled);

    public IReadOnlyList<MeasuredGroup> Groups { get; }
    public IReadOnlyList<MeasuredSkip> Excused { get; }
    public IReadOnlyList<MeasuredSkip> Skipped { get; }
    private MeasuredFindings(IReadOnlyList<MeasuredGroup> groups, IReadOnlyList<MeasuredSkip> excused, IReadOnlyList<MeasuredSkip> skipped)
    {
        Groups = groups;
        Excused = excused;
        Skipped = skipped;
    }

    /// <param name="Others">What the finding names beyond its own elements.</param>
    private sealed record Raw(
        ReviewFoundKind Kind,
        string Code,
        string Family,
        IReadOnlyList<PackElement> Elements,
        string? ViewId,
        string Message,
        IReadOnlyList<ReviewSubject> Others);

    /// <summary>The checker's options for this sheet: VELLAFEN's text floor where VELLAFEN drew it,
    /// and none where someone else did.</summary>
    public static CheckOptions OptionsFor(bool madeByVellafen)
        => madeByVellafen ? CheckOptions.Default : new CheckOptions { TextFloor = TextFloor.None };

    public static MeasuredFindings Of(ReviewPack pack, IReadOnlyList<LayoutIssue> layout, bool madeByVellafen, ReferencePrecedent precedent)
    {
        ArgumentNullException.ThrowIfNull(pack);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(precedent);
        var skipped = new List<MeasuredSkip>();
        var options = OptionsFor(madeByVellafen);
        // Gate findings come first, then layout issues, the material cells and thread notes; group
        // ids follow this order, because a group is numbered by where its first finding falls.
        var raw = Gates(pack, options, madeByVellafen, skipped).Concat(Layout(pack, layout, madeByVellafen, skipped)).Concat(MaterialCell(pack, skipped))
            .Concat(madeByVellafen ? ThreadNotes(pack) : []).ToList();

        var excuse = new List<MeasuredSkip>();
        var kept = new List<Raw>();
        foreach (var finding in raw)
        {
            // The view is looked up so the precedent can match it by name; a view id the pack does
            // not resolve, or one that is not a PackView, passes a null name.
            var viewName = finding.ViewId is not null ? pack.Find(finding.ViewId) as PackView : null;
            // An excused finding goes to Excused rather than Skipped, so the reader can tell a
            // finding the reference also has apart from one that does not apply.
            if (precedent.Excuses(finding.Family, finding.Code, viewName?.Name))
                excuse.Add(Skip(finding, $"the reference does {finding.Family}"));
            else if (finding.Kind.NamesSubjects && !SubjectsOf(finding.Kind, [finding])!.Any(Names))
                skipped.Add(Skip(finding, UnnamedSkipped));
            else
                kept.Add(finding);
        }

        // The floor is computed against the document's dimension text height and given in
        // millimetres, and it is attached only to too-small-text groups. With no floor, as on a
        // sheet someone else drew, it stays null.
        double? floorMm = DdmChecker.TextFloorM(options, DdmChecker.DocumentDimensionTextHeightM(pack.Document)) is { } metres
            ? PackText.ToMm(metres) : null;
        return new MeasuredFindings(Grouped(kept, floorMm), excuse, skipped);
    }

    /// <summary>The review's lines about the groups, one per group, as many as the drawing's
    /// budget for the measured section takes.</summary>
    public IReadOnlyList<string> Lines()
    {
        // The budget is fresh on each call, so calling Lines twice gives the same lines.
        var budget = PackBudget.ForDrawing();
        var lines = new List<string>();
        foreach (var group in Groups)
        {
            var line = $"{group.Id} {group.Kind.Name}: {PackText.Joined(group.Cites)}"
                + $"{(group.ViewId is null ? "" : " in " + group.ViewId)}; "
                + $"measured: {string.Join(" | ", group.Messages)}";
            if (!budget.TryTake("measured", line))
            {
                // Nothing is taken for the overflow line, and the count covers the group that
                // failed as well. With 5 groups and 3 lines taken, it reads "(+2 more not
                // listed)".
                lines.Add($"(+{Groups.Count - lines.Count} more not listed)");
                // Once one line fails to fit, later groups are not tried, even a shorter one that
                // might fit, so the order of the lines is kept.
                break;
            }
            lines.Add(line);
        }
        return lines;
    }

    private static MeasuredSkip Skip(Raw finding, string because) => new(finding.Kind.Name, finding.Code, [.. finding.Elements.Select(element => element.Id)], because);

    private static IEnumerable<Raw> Gates(ReviewPack pack, CheckOptions options, bool madeByVellafen, List<MeasuredSkip> skipped)
    {
        // Only failing gates count, and the checker runs over the whole document; the next line
        // drops findings about other sheets.
        foreach (var finding in DdmChecker.Check(pack.Document, options).Findings.Where(finding => finding.Status == GateStatus.Fail))
        {
            // A finding with no sheet is kept, as if it were about this one.
            if (finding.Sheet is not null && finding.Sheet != pack.DdmSheet.Id) continue;
            var named = finding.Entities ?? [];
            var elements = named.Select(pack.BySource).OfType<PackElement>().ToList();
            // Named entities the pack does not hold are kept apart as subjects. An entity that
            // names nothing becomes null and stays in the list, so the overlap test below can see
            // it.
            var outside = named.Where(entity => pack.BySource(entity) is null).Select(entity => OutsideThePack(entity, pack)).ToList();
            // A finding's view is its elements' view, else the view it names.
            var viewId = elements.Select(element => element.ViewId).FirstOrDefault(id => id is not null) ?? pack.ViewNamed(finding.View)?.Id;

            // Codes KindOf does not map are dropped without a skip record.
            if (KindOf(finding, elements) is not { } kind) continue;
            var raw = new Raw(kind, finding.Code, ConstructFamilies.Of(finding, pack.Document), elements, viewId, finding.Message, [.. outside.OfType<ReviewSubject>()]);
            // The skip rules are tested before the unnamed-overlap rule, so a finding dropped for
            // both is recorded under its SkippedBecause reason.
            if (SkippedBecause(raw, pack, madeByVellafen) is { } because)
                skipped.Add(Skip(raw, because));
            else if (kind == ReviewFoundKinds.Overlap && outside.Contains(null))
                skipped.Add(Skip(raw, UnnamedSkipped));
            else
                yield return raw;
        }
    }

    /// <summary>
    /// The overlap arm has to stay first. Its guard tests the code against the whole overlap list,
    /// so a code in that list never reaches the arms below.
    /// </summary>
    private static ReviewFoundKind? KindOf(GateFinding finding, List<PackElement> elements) => finding.Code switch
    {
        _ when OverlapCodes.Contains(finding.Code) => elements.Count >= 2 && RepeatsItsText(elements)
            ? ReviewFoundKinds.DuplicateNote : ReviewFoundKinds.Overlap,
        "sheet.view_off_paper" => ReviewFoundKinds.OffSheet,
        "legibility.text_small" => ReviewFoundKinds.TextTooSmall,
        "attachment.dangling" or "attachment.off_part" or "attachment.none" => ReviewFoundKinds.DanglingDimension,
        "sheet.duplicate_label" => ReviewFoundKinds.DuplicateViewLabel,
        "sheet.section_missing" => ReviewFoundKinds.SectionWithoutView,
        "sheet.view_shows_nothing" => ReviewFoundKinds.ViewShowsNothing,
        _ => null,
    };

    /// <summary>Whether an overlap is a note printed twice: at least two printed annotations, all
    /// of them notes, printing the same text.</summary>
    private static bool RepeatsItsText(IReadOnlyList<PackElement> elements)
    {
        var annotations = elements.Where(IsPrintedAnnotation).ToList();
        // Comparing trimmed, lower-case text makes "4X M6" and " 4x m6 " one note; one distinct
        // value means every annotation prints the same text.
        return annotations.Count >= 2 && annotations.All(element => element is PackNote)
            && annotations.Select(element => element.Printed.Trim().ToLowerInvariant()).Distinct().Count() == 1;
    }

    /// <summary>Whether the element is something printed to say a thing: a dimension, a note, or
    /// a title-block field. A view's label is not an annotation.</summary>
    private static bool IsPrintedAnnotation(PackElement element)
        => element is PackDimension or PackNote { ViewLabel: null } or PackTitleField && element.PrintsText;

    /// <summary>Why a finding is kept out: a dangling dimension on a part that is not loaded, and,
    /// on a sheet VELLAFEN did not make, anything but text over text and views parked off the paper.</summary>
    private static string? SkippedBecause(Raw finding, ReviewPack pack, bool madeByVellafen)
    {
        // The part-not-loaded rule comes first, so it applies on every sheet, including VELLAFEN's
        // own.
        if (finding.Kind == ReviewFoundKinds.DanglingDimension && !pack.PartLoaded) return PartNotLoadedSkipped;
        if (madeByVellafen) return null;
        if (finding.Kind == ReviewFoundKinds.Overlap || finding.Kind == ReviewFoundKinds.DuplicateNote)
            return TextOverTextCodes.Contains(finding.Code) && finding.Elements.Count >= 2 && finding.Elements.All(IsPrintedAnnotation)
                ? null : CustomerOverlapsSkipped;
        // A view wholly off a sheet someone else made is parked there on purpose.
        if (finding.Kind == ReviewFoundKinds.OffSheet && finding.Elements.Count > 0
            && finding.Elements.All(element => element is PackView view && WhollyOff(view, pack)))
        {
            return ParkedViewSkipped;
        }
        return null;
    }

    /// <summary>Whether the view's outline lies wholly outside the sheet's paper.</summary>
    private static bool WhollyOff(PackView view, ReviewPack pack)
    {
        // With fewer than four outline values, or a sheet of unknown size, the view counts as not
        // wholly off, so the finding is kept.
        if (pack.Document.Views.FirstOrDefault(candidate => candidate.Id == view.SourceId)?.OutlineM is not { Length: >= 4 } outline
            || pack.Sheet is not { WidthMm: { } width, HeightMm: { } height })
        {
            return false;
        }

        // The outline is read as left, bottom, right, top in metres, and the paper as running from
        // 0 to its width and height in millimetres.
        var left = PackText.ToMm(outline[0]);
        var bottom = PackText.ToMm(outline[1]);
        var right = PackText.ToMm(outline[2]);
        var top = PackText.ToMm(outline[3]);
        // A view touching the paper edge counts as off: a left edge equal to the width is off, and
        // so is a right edge at 0.
        return left >= width || right <= 0 || bottom >= height || top <= 0;
    }

    private static IEnumerable<Raw> Layout(ReviewPack pack, IReadOnlyList<LayoutIssue> issues, bool madeByVellafen, List<MeasuredSkip> skipped)
    {
        foreach (var issue in issues)
        {
            var kind = issue.Code switch
            {
                "table_outside_safe_area" => ReviewFoundKinds.OffSheet,
                "template_placeholder_unfilled" or "dimension_text_unresolved_token" => ReviewFoundKinds.PlaceholderLeft,
                "section_artifacts_detached" => ReviewFoundKinds.SectionDetached,
                "projected_view_wrong_side" => ReviewFoundKinds.ProjectedWrongSide,
                "balloon_on_reference_view" or "balloon_coverage_incomplete" => ReviewFoundKinds.BalloonsIncomplete,
                "planned_view_missing" => ReviewFoundKinds.PlannedViewMissing,
                _ => null,
            };
            // Layout codes with no kind are dropped without a skip record.
            if (kind is null) continue;

            var elements = new[] { issue.NoteId, issue.DimensionId }
                .OfType<string>()
                .Select(pack.BySource)
                .OfType<PackElement>()
                .ToList();
            if (kind == ReviewFoundKinds.BalloonsIncomplete)
                elements.AddRange(pack.All<PackComponent>().Where(component => !component.Ballooned));
            if (issue.TableType is { } type)
                elements.AddRange(pack.All<PackTable>().Where(table => string.Equals(table.Type, ReviewPack.TypeOf(type), StringComparison.OrdinalIgnoreCase) || table.Type.Contains(type, StringComparison.OrdinalIgnoreCase)));
            // The issue's view is added as an element only for detached-section and wrong-side
            // issues; for other kinds it serves only to place the finding.
            if (pack.ViewNamed(issue.ViewName) is { } viewElement
                && (kind == ReviewFoundKinds.SectionDetached || kind == ReviewFoundKinds.ProjectedWrongSide))
            {
                elements.Add(viewElement);
            }

            // A missing planned view has no element in the pack. It is named by the first quoted
            // id in the message, and when there is none it names nothing.
            var designation = kind == ReviewFoundKinds.PlannedViewMissing ? PlannedViewName.Match(issue.Message) : null;
            ReviewSubject[] others = designation is { Success: true }
                ? [Named("view", designation.Groups["id"].Value)]
                : [];
            // The layout code serves as both code and family.
            var raw = new Raw(kind, issue.Code, issue.Code, [.. elements], elements.Select(e => e.ViewId).FirstOrDefault(id => id is not null) ?? pack.ViewNamed(issue.ViewName)?.Id, issue.Message, others);
            // On a customer sheet the customer chose the balloons: which components are
            // ballooned, and which are not, is theirs.
            if (kind == ReviewFoundKinds.BalloonsIncomplete && !madeByVellafen)
                skipped.Add(Skip(raw, CustomerBalloonsSkipped));
            else
                yield return raw;
        }
    }

    /// <summary>Material cells of the sheet format that print nothing.</summary>
    private static IEnumerable<Raw> MaterialCell(ReviewPack pack, List<MeasuredSkip> skipped)
    {
        foreach (var field in pack.All<PackTitleField>().Where(field => TitleBlockCells.IsMaterial(field.Field) && !field.PrintsText))
        {
            var raw = new Raw(ReviewFoundKinds.MaterialCellEmpty, ConstructFamilies.MaterialCellEmpty, ConstructFamilies.MaterialCellEmpty,
                [field], null, $"the sheet-format cell linked to {field.LinkedProperty} prints nothing", []);
            // The assembly test comes before the loaded test, so an assembly's blank cell is
            // always recorded as blank by nature.
            if (pack.IsAssembly)
                skipped.Add(Skip(raw, AssemblyMaterialSkipped));
            else if (!pack.PartLoaded)
                skipped.Add(Skip(raw, PartNotLoadedSkipped));
            else
                yield return raw;
        }
    }

    /// <summary>A note that restates the thread a hole callout in its view prints, quoting up to
    /// two of those callouts.</summary>
    private static IEnumerable<Raw> ThreadNotes(ReviewPack pack)
        => ThreadNotesRestatingACallout(pack).Select(restated =>
            new Raw(ReviewFoundKinds.DuplicateNote, ThreadNoteCode, ThreadNoteCode, [restated.Note], restated.Note.ViewId,
                $"note \"{restated.Note.Printed}\" restates the thread of " + string.Join(", ", restated.Callouts.Take(2).Select(callout => PackText.Quoted(callout.Printed))),
                []));

    /// <summary>The notes that restate a thread a hole callout in their view prints, paired with
    /// every such callout.</summary>
    public static IEnumerable<(PackNote Note, IReadOnlyList<PackDimension> Callouts)> ThreadNotesRestatingACallout(ReviewPack pack)
    {
        ArgumentNullException.ThrowIfNull(pack);
        var callouts = pack.All<PackDimension>().Where(dimension => dimension.IsHoleCallout).ToList();
        // A note qualifies only when it is not format text and not a view label, sits in a view,
        // and names a thread.
        foreach (var note in pack.All<PackNote>().Where(note => !note.IsFormatText && note.ViewLabel is null && note.ViewId is not null && PackText.NamesAThread(note.Printed)))
        {
            // The callouts in the note's view whose thread the note states.
            var restated = callouts
                .Where(callout => callout.ViewId == note.ViewId && ThreadDesignation.IsStatedByAny(note.Printed, [callout.Printed]))
                .ToList();
            if (restated.Count == 0)
                continue;
            var edges = ReviewPack.EdgesOf(note.Attachments);
            // A note attached to no edges restates the callout; one that is attached must share
            // an edge with one of the callouts.
            if (edges.Count == 0 || restated.Any(callout => ReviewPack.EdgesOf(callout.Attachments).Overlaps(edges)))
                yield return (note, restated);
        }
    }

    /// <summary>The kept findings grouped by <see cref="GroupKey"/>; a finding naming the same
    /// pair as a member already in its group joins it without elements of its own.</summary>
    private static IReadOnlyList<MeasuredGroup> Grouped(IReadOnlyList<Raw> findings, double? heightMm)
    {
        var groups = new List<(string Key, List<Raw> Members)>();
        foreach (var finding in findings)
        {
            var key = GroupKey(finding);
            // A tuple's default has null Members, so an unmatched key makes a new group. Finding a
            // key is linear in the number of groups.
            var group = groups.FirstOrDefault(candidate => candidate.Key == key);
            if (group.Members is null)
                groups.Add((key, [finding]));
            else if (group.Members.Any(member => SamePair(member, finding)))
                group.Members.Add(finding with { Elements = [], Others = [] });
            else
                group.Members.Add(finding);
        }
        // Ids count from one in order of first appearance: M1, M2, and so on.
        return [.. groups.Select((group, i) => GroupOf($"{GroupPrefix}{i + 1}", group.Members, heightMm))];
    }

    /// <summary>The grouping key: the kind, the finding's view (except for blank material cells
    /// and incomplete balloons, which span views), and for a duplicate note its printed text.</summary>
    private static string GroupKey(Raw finding)
    {
        // Blank material cells and incomplete balloons share one group whatever their view. A
        // finding without a view groups with others that have none.
        var view = finding.Kind == ReviewFoundKinds.MaterialCellEmpty || finding.Kind == ReviewFoundKinds.BalloonsIncomplete ? "" : finding.ViewId ?? "";
        var text = finding.Kind == ReviewFoundKinds.DuplicateNote
            ? finding.Elements.FirstOrDefault()?.Printed.Trim().ToLowerInvariant() ?? ""
            : "";
        return $"{finding.Kind.Name}|{view}|{text}";
    }

    /// <summary>What a finding names: its elements' ids and the subjects it names beyond them.</summary>
    private static HashSet<string> PairKeys(Raw finding)
        => finding.Elements.Select(element => element.Id)
            .Concat(finding.Others.Select(other => other.Kind + ":" + other.Text))
            .ToHashSet(StringComparer.Ordinal);

    private static bool SamePair(Raw a, Raw b)
    {
        var pair = PairKeys(a);
        // Two findings that name nothing never count as the same pair, so memberless findings stay
        // separate.
        return pair.Count > 0 && pair.SetEquals(PairKeys(b));
    }

    private static MeasuredGroup GroupOf(string id, IReadOnlyList<Raw> members, double? heightMm)
    {
        var kind = members[0].Kind;
        // Members emptied as repeats are left out here, so they add no cites, subjects or line
        // count.
        var materialElements = members.Where(member => member.Elements.Count > 0 || member.Others.Count > 0).ToList();
        var cites = materialElements.SelectMany(member => member.Elements).Select(element => element.Id).Distinct().ToList();
        var subjects = SubjectsOf(kind, materialElements);
        // Overlaps and duplicate view labels show a pair of subjects a line, every other kind
        // one; an overlap counts a line per member, the others a line per shown subject set.
        var perLine = kind == ReviewFoundKinds.Overlap || kind == ReviewFoundKinds.DuplicateViewLabel ? PairSize : 1;
        // Example: 5 subjects at 2 per line give 3 lines, shown as 1 line and More = 2. An overlap
        // instead counts one line per member that names something.
        var members_ = kind == ReviewFoundKinds.Overlap ? materialElements.Count
            : Math.Max(1, (subjects.Count + perLine - 1) / perLine);
        return new MeasuredGroup(id, kind, members[0].ViewId, cites,
            subjects.Take(perLine).ToList(), Math.Max(0, members_ - 1),
            kind == ReviewFoundKinds.TextTooSmall ? heightMm : null,
            [.. members.Select(member => member.Code).Distinct()],
            [.. members.Select(member => member.Message).Distinct()]);
    }

    /// <summary>What a group's findings name: a missing section by its cut, a missing planned view
    /// by its designation, an overlap by up to two subjects per finding, and every other kind by
    /// its elements, duplicate notes once per text.</summary>
    private static List<ReviewSubject> SubjectsOf(ReviewFoundKind kind, IReadOnlyList<Raw> members)
    {
        if (kind == ReviewFoundKinds.SectionWithoutView)
        {
            // The missing view is named by the cut its section line draws.
            return [.. members.SelectMany(member => member.Elements.OfType<PackView>()).Select(view => Named("view", CutLine(members, view))).Where(Names)];
        }
        if (kind == ReviewFoundKinds.PlannedViewMissing)
            return [.. members.SelectMany(member => member.Others).Where(Names)];
        // Each overlap names its own pair, views naming nothing of their own.
        if (kind == ReviewFoundKinds.Overlap)
        {
            // Each overlap adds at most two subjects, its elements before its outside subjects. A
            // view's subject prints nothing, and it is not filtered out here.
            return [.. members.SelectMany(member => member.Elements.Select(element => SubjectOf(element, asItsGeometry: true)).Concat(member.Others).Take(PairSize))];
        }
        var names = members.SelectMany(member => member.Elements).GroupBy(element => element.Id)
            .Select(group => SubjectOf(group.First(), asItsGeometry: false)).Where(Names);
        return kind == ReviewFoundKinds.DuplicateNote
            ? [.. names.GroupBy(subject => subject.Text.Trim(), StringComparer.OrdinalIgnoreCase).Select(group => group.First())]
            : [.. names];
    }

    private static bool Names(ReviewSubject subject) => subject.Text.Trim().Length > 0;

    /// <summary>The cut a section line in a finding's message names, as <c>B-B</c>, else the
    /// view's own name.</summary>
    private static string CutLine(IReadOnlyList<Raw> members, PackView view)
    {
        var match = members.Select(member => SectionLineMessage.Match(member.Message)).FirstOrDefault(match => match.Success);
        // CutLine yields "B-B" from "section line B on ...", while the format string for a section
        // view's label yields "SECTION B-B".
        return match is null ? view.Name : string.Format(CultureInfo.InvariantCulture, CutLineFormat, match.Groups["label"].Value);
    }

    /// <summary>What a named entity the pack does not hold is: a section callout names its
    /// section view, a note shown on this sheet names its text, anything else names nothing.</summary>
    private static ReviewSubject? OutsideThePack(string entity, ReviewPack pack)
    {
        if (SectionCallout.Match(entity) is { Success: true } section)
            return Named("view", $"SECTION {section.Groups["label"].Value}-{section.Groups["label"].Value}");
        // A note from another sheet, or one not shown, names nothing. The note is cut to 240
        // characters, and an empty result names nothing as well.
        if (pack.Document.Notes.FirstOrDefault(note => note.Id == entity && note.Sheet == pack.DdmSheet.Id && DdmShown.Shows(note)) is { } note
            && PackText.Clean(note.Text, 240) is { Length: > 0 } text)
        {
            return Named("note", text);
        }
        return null;
    }

    /// <summary>The subject a finding names an element by: its printed text, a field's or table's
    /// label where it prints none, a view's name unless the view stands as its geometry, which
    /// names nothing.</summary>
    public static ReviewSubject SubjectOf(PackElement element, bool asItsGeometry) => element switch
    {
        PackDimension dimension => Named("dimension", dimension.Printed),
        PackNote { ViewLabel: { } label } => Named("view", label),
        PackNote note => Named("note", note.Printed),
        PackTitleField field => Named("titleBlockField", field.PrintsText ? field.Printed : field.Field),
        PackTable table => Named("table", table.PrintsText ? table.Printed : table.Type),
        PackBalloon balloon => Named("balloon", balloon.Printed),
        PackSymbol symbol => Named("symbol", symbol.Printed),
        PackView view => Named("view", asItsGeometry ? "" : view.Name),
        PackComponent balloon => Named("balloon", balloon.Item),
        _ => Named("view", element.Printed),
    };

    /// <summary>
    /// Every subject is cut to 40 characters.
    /// </summary>
    private static ReviewSubject Named(string kind, string? text) => new(kind, PackText.Clean(text, SubjectChars));
}
