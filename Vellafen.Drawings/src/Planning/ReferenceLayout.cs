using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Planning;

/// <summary>What the reference drawing shows, read out of the model that carries it: its sheets,
/// views and tables.</summary>
public sealed record ReferenceLayout(string? Reference, IReadOnlyList<ReferenceLayoutSheet> Sheets)
{
    /// <summary>How far from the view it names, as a fraction of the sheet's height, a label may
    /// lie.</summary>
    private const double LabelReachOfSheetHeight = 0.1;

    /// <summary>Whether any sheet prints a parts list.</summary>
    public bool ShowsAPartsList => Sheets.Any(sheet => sheet.ShowsAPartsList);

    /// <summary>The overall flat pattern size the reference was prepared with, read off the view it
    /// gave the flat pattern. Absent where the reference carries none.</summary>
    public ViewOverallSize? FlatOverallSize => Sheets.OrderBy(sheet => sheet.Number).SelectMany(sheet => sheet.Views)
        .FirstOrDefault(view => view.Role == ReferenceViewRole.FlatPattern)?.OverallSize;

    /// <summary>The layout the reference drawing in <paramref name="reference"/> shows: its sheets
    /// and view frames as normalised fractions of the sheet, its captions and its tables.
    /// <paramref name="formatOf"/> names the sheet format a sheet was laid down under.</summary>
    public static ReferenceLayout From(DrawingDocumentModel reference, Func<DdmSheet, string?> formatOf)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(formatOf);
        // Sheets are numbered by their position in index order, starting at 1.
        var sheets = reference.Sheets.OrderBy(sheet => sheet.Index)
            .Select((sheet, position) => SheetOf(reference, sheet, position + 1, formatOf(sheet)))
            .OfType<ReferenceLayoutSheet>().ToList();
        return new ReferenceLayout(reference.File, sheets);
    }

    private static ReferenceLayoutSheet? SheetOf(
        DrawingDocumentModel reference, DdmSheet sheet, int number, string? format)
    {
        // A sheet without a positive width and height cannot normalise anything, so it is dropped.
        // The position numbers given in From are still counted past it.
        if (sheet is not { WidthM: double width and > 0, HeightM: double height and > 0 })
            return null;
        var sheetScale = ReferenceSheet.ScaleOf(sheet);

        // Keyed by view name, so two views on one sheet sharing a name would make ToDictionary
        // throw.
        var onPaper = reference.Views.Where(view => string.Equals(view.Sheet, sheet.Id, StringComparison.Ordinal))
            .Select(view => Normalized(view.OutlineM, width, height) is { } box && OnThePaper(box)
                ? (view, box) : ((DdmView view, double[] box)?)null).OfType<(DdmView view, double[] box)>()
            .ToDictionary(placed => placed.view.Name, StringComparer.Ordinal);

        var notes = SheetNotes(reference, sheet, width, height);
        // The flat pattern is labelled from both the sheet's unowned notes and its own free notes.
        // Its bend-note and overall-size readings use the original model view, looked up by name
        // in onPaper.
        var views = onPaper.Values.Select(placed => Classified(placed.view, placed.box, onPaper, sheetScale, width, height))
            .Select(view => view.Role != ReferenceViewRole.FlatPattern ? view : Labelled(view, [.. notes,
                .. FreeNotesOf(reference, sheet, view.Name, width, height)]) with
            {
                BendNotes = DdmBendNotes.ShownOn(reference, sheet.Id, view.Name) ?? false,
                OverallSize = DdmOverallSize.StatedOn(reference, onPaper[view.Name].view),
            })
            .Select(view => view with { Dimensions = DimensionsShownOn(reference, onPaper[view.Name].view) }).ToList();
        var keepOuts = KeepOutsOf(reference, sheet, width, height);
        return new ReferenceLayoutSheet(number, UnitConvert.MetersToMm(width), UnitConvert.MetersToMm(height),
            ReferenceSheet.PaperOf(sheet), sheetScale, ReferenceSheet.ProjectionOf(sheet), format, views, keepOuts,
            TableOf(reference, sheet, width, height, "swTableAnnotation_RevisionBlock"),
            TableOf(reference, sheet, width, height, "swTableAnnotation_BillOfMaterials"),
            ShowsBalloons(reference, sheet, onPaper.Keys))
        {
            GeneralNotes = ReferenceSheetNotes.General(reference, sheet, width, height, views, keepOuts),
            LeaderNotes = ReferenceSheetNotes.Leadered(reference, sheet, views),
            WeldSymbols = ShownWeldSymbols(reference, sheet),
        };
    }

    /// <summary>How many of the model's weld symbols the sheet prints: those owned by a view on the
    /// sheet that are shown.</summary>
    private static int ShownWeldSymbols(DrawingDocumentModel reference, DdmSheet sheet)
    {
        // A weld counts only when its owner view is one of this sheet's owners and the weld is
        // shown. A weld whose owner lies on another sheet never counts here.
        var owners = DdmSheetScope.OwnersOn(reference, sheet.Id);
        return reference.Annotations.WeldSymbols.Count(weld =>
            owners.Contains(weld.OwnerView) && DdmShown.Shows(weld));
    }

    private static int? DimensionsShownOn(DrawingDocumentModel reference, DdmView view)
    {
        // Count only what was actually read: a view whose dimensions were never opened carries none
        // in the model, and counting that absence would report a dimensioning that did not happen.
        if (reference.UnreadBecause(DdmReadSubjects.Dimensions(view.Name)) is not null)
            return null;
        return DdmDimensions.ShownOn(reference, view).Count();
    }

    private static bool ShowsBalloons(
        DrawingDocumentModel reference, DdmSheet sheet, IEnumerable<string> viewsOnIt)
    {
        var views = viewsOnIt.ToHashSet(StringComparer.Ordinal);
        // A balloon counts for the sheet when it sits on the sheet directly or when it belongs to
        // one of the views placed on the paper.
        return reference.Notes.Any(note =>
            note.IsBalloon == true && (string.Equals(note.Sheet, sheet.Id, StringComparison.Ordinal)
                                       || note.OwnerView is { } owner && views.Contains(owner)));
    }

    /// <summary>
    /// Only tables placed on the sheet itself count: a table owned by a view is ignored, and so is
    /// one without at least an x and y position. The anchor is normalised as a zero-size box so
    /// that OnThePaper can test it. Where several match, the first one on the paper is kept.
    /// </summary>
    private static ReferenceTable? TableOf(
        DrawingDocumentModel reference, DdmSheet sheet, double width, double height, string type) =>
        reference.Tables.Where(table => string.Equals(table.Sheet, sheet.Id, StringComparison.Ordinal)
            && string.IsNullOrEmpty(table.OwnerView) && string.Equals(table.Type, type, StringComparison.Ordinal)
            && table.PositionM is { Length: >= 2 })
            .Select(table => new ReferenceTable(table.AnchorType,
                [table.PositionM![0] / width, table.PositionM[1] / height], table.ColumnTitles,
                new TableSize
                {
                    ColumnWidthsM = [.. table.ColumnWidthsM],
                    RowHeightsM = [.. table.RowHeightsM],
                    TitleVisible = table.TitleVisible == true,
                }, ReferenceTables.FormOf(table)))
            .FirstOrDefault(table => OnThePaper([table.Anchor[0], table.Anchor[1], table.Anchor[0], table.Anchor[1]]));

    /// <summary>The view classified by its role among the views on the paper, at its scale against
    /// the sheet's, with its parent and, for a projection, the side of the parent it lies on.</summary>
    private static ReferenceLayoutView Classified(
        DdmView view, double[] box, IReadOnlyDictionary<string, (DdmView view, double[] box)> onPaper,
        double? sheetScale, double width, double height)
    {
        // The view's scale is taken relative to the sheet's. A 1:2 view on a 1:4 sheet gives 0.5 /
        // 0.25 = 2. Where either scale is missing or not positive, the view counts as at sheet
        // scale (1.0) instead of dividing by zero.
        var scale = sheetScale is > 0 && view.ScaleDecimal is > 0 ? view.ScaleDecimal.Value / sheetScale.Value : 1.0;
        (DdmView view, double[] box)? parent = view.BaseViewName is { } parentName && onPaper.TryGetValue(parentName, out var found) ? found : null;
        var role = RoleOf(view, parent is not null, onPaper.Values.Any(other => ProjectsFrom(other.view, view)));
        var side = role == ReferenceViewRole.Projected && parent is { } owner ? SideOf(box, owner.box, width, height) : null;
        return new ReferenceLayoutView(view.Name, role, KindOf(view, role), parent?.view.Name, side, box, scale,
            ViewDisplayModes.Shown(view.DisplayMode, view.EdgesInShadedMode), Frame: ReferenceViewFrame.Of(view));
    }

    /// <summary>The alignments a projected view carries against the view it is projected
    /// from.</summary>
    private static readonly string[] AlignedToParent = ["swViewAligned", "swViewAlignBoth"];

    private static ReferenceViewRole RoleOf(DdmView view, bool hasParent, bool hasAlignedChildren)
    {
        if (view.IsFlatPattern == true)
            return ReferenceViewRole.FlatPattern;
        if (DrawingViewKinds.IsSection(view.Type))
            return ReferenceViewRole.Section;
        if (DrawingViewKinds.IsDetail(view.Type))
            return ReferenceViewRole.Detail;
        if (DrawingViewKinds.IsAuxiliary(view.Type))
            return ReferenceViewRole.Auxiliary;
        // The explicit alignment to a parent on the paper is checked before the axis test. This
        // way an aligned child is Projected even where its frame would make it look pictorial.
        if (hasParent && AlignedToParent.Contains(view.Alignment, StringComparer.Ordinal))
            return ReferenceViewRole.Projected;
        // A view with aligned children, or one that faces an axis, is orthographic. It is Base
        // only when it has no parent on the paper; a view whose parent lies off the paper
        // therefore falls back to Base.
        return hasAlignedChildren || FacesAnAxis(view)
            ? (hasParent ? ReferenceViewRole.Projected : ReferenceViewRole.Base)
            : ReferenceViewRole.Pictorial;
    }

    /// <summary>True where the child names the parent as its base view and is aligned to it.</summary>
    private static bool ProjectsFrom(DdmView child, DdmView parent) =>
        string.Equals(child.BaseViewName, parent.Name, StringComparison.Ordinal)
        && AlignedToParent.Contains(child.Alignment, StringComparer.Ordinal);

    private static string KindOf(DdmView view, ReferenceViewRole role) => role switch
    {
        ReferenceViewRole.FlatPattern => "flat_pattern",
        ReferenceViewRole.Section => "section",
        ReferenceViewRole.Detail => "detail",
        ReferenceViewRole.Auxiliary => "auxiliary",
        ReferenceViewRole.Pictorial => "isometric",
        ReferenceViewRole.Projected => "projected",
        _ => OrthographicKindOf(view),
    };

    private static string OrthographicKindOf(DdmView view) =>
        ReferenceViewFrame.Of(view)?.Facing
        ?? DrawingViewKinds.Orthographic.FirstOrDefault(kind =>
            StandardViewNames.SameView(DrawingAddViewKinds.NamedOrientation(kind), view.OrientationName)) ?? "front";

    /// <summary>Whether the view faces along one of the axes: as its frame tells where it carries
    /// one, else as its named orientation does.</summary>
    private static bool FacesAnAxis(DdmView view) =>
        ReferenceViewFrame.Of(view)?.FacesAnAxis
        ?? !DrawingAddViewKinds.IsPictorial(DrawingAddViewKinds.NamedOrientation(view.OrientationName));

    /// <summary>The side of its parent a placed position lies on, read from which direction from
    /// the parent's centre it lies on the sheet, judged in metres so a sheet's proportions do not
    /// skew it.</summary>
    internal static string SideOf(double[] box, double[] parentBox, double width, double height)
    {
        // Offsets are scaled back to sheet units before being compared. On a wide sheet, a
        // normalised 0.1 sideways step is longer than a 0.1 vertical step, and comparing fractions
        // would misjudge the side.
        var offsetX = (box.CentreX() - parentBox.CentreX()) * width;
        var offsetY = (box.CentreY() - parentBox.CentreY()) * height;
        // Ties go horizontal, and a zero offset reads as right_of or above, so every pair of boxes
        // gets a side.
        return Math.Abs(offsetX) >= Math.Abs(offsetY)
            ? (offsetX >= 0 ? "right_of" : "left_of")
            : (offsetY >= 0 ? "above" : "below");
    }

    /// <summary>The flat pattern with its label: the nearest single-line note, neither a handedness
    /// note nor a scale wording, centred within the view's width and lying above or below it within
    /// <see cref="LabelReachOfSheetHeight"/> of the sheet's height.</summary>
    private static ReferenceLayoutView Labelled(ReferenceLayoutView flat, IReadOnlyList<LabelCandidate> notes)
    {
        // The candidate must be centred horizontally within the flat view's frame and lie clearly
        // above or below it. Notes level with the frame get a gap of -1 and are excluded by the
        // next filter.
        var label = notes
            .Where(note => !note.Text.Contains('\n') && !HandednessNotes.Names(note.Text)
                && !ViewScaleWording.IsALabel(note.Text))
            .Where(note => note.Box.CentreX() >= flat.Box[0] && note.Box.CentreX() <= flat.Box[2])
            .Select(note => (note, gap: GapBetween(note.Box, flat.Box)))
            .Where(candidate => candidate.gap >= 0 && candidate.gap <= LabelReachOfSheetHeight)
            .OrderBy(candidate => candidate.gap).Select(candidate => candidate.note).FirstOrDefault();
        return label is null ? flat
            : flat with { Label = label.Text.Trim(), LabelAbove = label.Box.CentreY() > flat.Box[3],
                LabelFormat = label.Format };
    }

    /// <summary>The vertical gap between a note's box and a view frame's: below the view, the note's
    /// top meets its bottom edge; above it, the note's bottom meets its top. Zero where they meet; -1
    /// where the note runs level with the frame (projecting beyond its edges included) and is neither
    /// above nor below it.</summary>
    private static double GapBetween(double[] note, double[] view) =>
        note.CentreY() > view[3] ? Math.Max(0, note[1] - view[3])
        : note.CentreY() < view[1] ? Math.Max(0, view[1] - note[3]) : -1d;

    private static IReadOnlyList<LabelCandidate> SheetNotes(
        DrawingDocumentModel reference, DdmSheet sheet, double width, double height) =>
        Placed(LeaderlessTextOn(reference, sheet).Where(note => string.IsNullOrEmpty(note.OwnerView)), width, height);

    /// <summary>The leaderless notes the view owns, bend notes and notes the model does not print as
    /// written aside.</summary>
    private static IReadOnlyList<LabelCandidate> FreeNotesOf(
        DrawingDocumentModel reference, DdmSheet sheet, string view, double width, double height) =>
        Placed(LeaderlessTextOn(reference, sheet).Where(note =>
            string.Equals(note.OwnerView, view, StringComparison.Ordinal)
            && !SheetMetalBendNotes.IsBendNote(note.Text, note.LinkedText) && PrintsAsWritten(note)), width, height);

    /// <summary>Leaderless text notes on the sheet that the sheet format does not own.</summary>
    private static IEnumerable<DdmNote> LeaderlessTextOn(DrawingDocumentModel reference, DdmSheet sheet) =>
        reference.Notes.Where(note => string.Equals(note.Sheet, sheet.Id, StringComparison.Ordinal)
            && note.FormatOwned != true && DdmNotes.IsLeaderless(note)
            && !string.IsNullOrWhiteSpace(note.Text));

    /// <summary>Whether the note prints as the model's linked text would; true where it links
    /// none.</summary>
    private static bool PrintsAsWritten(DdmNote note) =>
        Vellafen.Drawings.Contracts.Supplied.Text(note.LinkedText) is not { } model
        || string.Equals(Printed(model), Printed(note.Text), StringComparison.Ordinal);

    /// <summary>What a note visibly says: carriage returns dropped, formatting markup stripped and
    /// glyphs as printed, trimmed.</summary>
    private static string Printed(string? text) =>
        PrintedGlyphs.Of(PrintedGlyphs.Unformatted(Unbroken(text))).Trim();

    /// <summary>
    /// Only carriage returns are stripped, so line feeds survive. Labelled relies on them to reject
    /// multi-line notes.
    /// </summary>
    private static string Unbroken(string? text) => (text ?? "").Replace("\r", "");

    private static IReadOnlyList<LabelCandidate> Placed(IEnumerable<DdmNote> notes, double width, double height) =>
        notes.Select(note =>
        {
            var box = Normalized(note.ExtentM, width, height);
            // Notes whose extent cannot be normalised are skipped rather than placed at the
            // origin.
            return box is null ? null : new LabelCandidate(Unbroken(note.Text), box, note.TextFormat);
        }).OfType<LabelCandidate>().ToList();

    private static IReadOnlyList<double[]> KeepOutsOf(
        DrawingDocumentModel reference, DdmSheet sheet, double width, double height)
    {
        // Table boxes that fail to normalise are dropped, as are those centred off the paper.
        // Format-owned notes are kept only when their centre is within the measured safe area.
        // Keep-outs ruled by the format are appended as given.
        IEnumerable<double[]?> placed = reference.Tables.Where(table =>
                string.Equals(table.Sheet, sheet.Id, StringComparison.Ordinal) && string.IsNullOrEmpty(table.OwnerView))
            .Select(table => Normalized(DdmTables.BoxM(table), width, height));
        // A note the sheet format owns keeps its place too, where it lies inside the sheet's
        // measured safe area.
        var safe = SheetFormatCatalog.MeasuredSafeArea(width, height);
        IEnumerable<double[]> owned = reference.Notes.Where(note =>
                string.Equals(note.Sheet, sheet.Id, StringComparison.Ordinal) && note.FormatOwned == true)
            .Select(note => Normalized(note.ExtentM, width, height)).OfType<double[]>()
            .Where(box => safe.Contains(box.CentreX(), box.CentreY()));
        // The keep-outs the sheet format rules.
        var ruled = FormatRuling.Of(sheet)?.Normalized().KeepOuts ?? [];
        return [.. placed.OfType<double[]>().Where(OnThePaper).Concat(owned).Concat(ruled)];
    }

    /// <summary>
    /// Orders each corner pair with Min and Max, so a box given in either corner order becomes
    /// [left, bottom, right, top] as fractions of the sheet. For example, metres [0.3, 0.1, 0.1,
    /// 0.2] on a 0.4 by 0.25 sheet give [0.25, 0.4, 0.75, 0.8]. Fewer than four values yields null,
    /// and the callers drop that item.
    /// </summary>
    internal static double[]? Normalized(double[]? metres, double width, double height) =>
        metres is { Length: >= 4 }
            ? [Math.Min(metres[0], metres[2]) / width, Math.Min(metres[1], metres[3]) / height,
                Math.Max(metres[0], metres[2]) / width, Math.Max(metres[1], metres[3]) / height,]
            : null;

    /// <summary>
    /// The bounds are strict, so a centre lying exactly on a sheet edge counts as off the paper.
    /// </summary>
    private static bool OnThePaper(double[] box) =>
        box.CentreX() is > 0 and < 1 && box.CentreY() is > 0 and < 1;
}
