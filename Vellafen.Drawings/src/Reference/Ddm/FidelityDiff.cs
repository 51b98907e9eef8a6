using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// How close a drawing document the generator produced comes to the reference
/// drawing document. Every feature class is checked: sheets, sheet formats, views,
/// dimensions, callouts, notes, balloons, annotations, tables, the title block and
/// the document preferences. The two documents are paired feature by feature. Each
/// feature is recorded as reproduced, equivalent, mismatched, missing or extra. A
/// paired feature also records how far it landed from where the reference put it.
///
/// The score is the mean fidelity of the classes that hold any feature. The blocking
/// list names what keeps each class out of a clean fidelity run.
public static class FidelityDiff
{
    /// Within this distance a feature counts as in the same place as the reference's.
    private const double MetresToMm = 1000.0;
    private const double ReproducedWithinMm = 2.0;

    /// Beyond this share of the reference sheet's diagonal a feature holds none of its
    /// placement score.
    private const double RelocatedBeyondSheetFraction = 0.05;
    private const double WholeScore = 1.0;
    private const int ScoreDecimals = 4;
    private const string DatumKey = "datum";
    private const string DatumTargetKey = "datum target";

    public static FidelityReport Compare(DrawingDocumentModel reference, DrawingDocumentModel candidate)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(candidate);
        var report = new FidelityReport();
        CompareSheets(reference, candidate, report.Sheets);
        CompareSheetFormat(reference, candidate, report.SheetFormat);
        CompareViews(reference, candidate, report.Views);
        CompareViewContent(reference, candidate, report.ViewContent);
        CompareDimensions(reference, candidate, report.Dimensions, report.DimensionText);
        CompareCallouts(reference, candidate, report.HoleCallouts,
            d => DdmDimensions.IsHoleCallout(d));
        CompareCallouts(reference, candidate, report.ChamferDimensions,
            d => DdmDimensions.IsChamfer(d));
        CompareNotes(reference, candidate, report.SheetNotes,
            n => !DdmNotes.IsLeadered(n));
        CompareNotes(reference, candidate, report.LeaderNotes,
            DdmNotes.IsLeadered);
        CompareBalloons(reference, candidate, report.Balloons);
        CompareWeldSymbols(reference, candidate, report.WeldSymbols);
        CompareGeometricTolerances(reference, candidate, report.GeometricTolerances);
        CompareDatums(reference, candidate, report.Datums);
        CompareSurfaceFinishes(reference, candidate, report.SurfaceFinishes);
        CompareTables(reference, candidate, report.Tables);
        CompareTitleBlock(reference, candidate, report.TitleBlock);
        ComparePreferences(reference, candidate, report.Preferences);

        // Only classes holding at least one feature enter the mean, so an empty class neither
        // raises nor lowers the score. With no features anywhere the score is the whole score, 1.
        // For example, classes at 1.0, 0.5 and one empty class average to 0.75.
        report.Score = Math.Round(report.Classes()
            .Where(c => c.Components.Items.Count > 0)
            .Select(c => c.Components.Fidelity)
            .DefaultIfEmpty(WholeScore)
            .Average(), ScoreDecimals);
        // Blocking reasons are gathered after scoring and in class order. A class can add up to
        // five lines: missing, extra, mismatched, reworded, relocated.
        report.Blocking.AddRange(report.Classes()
            .SelectMany(c => BlockingReasons(c.Name, c.Components)));
        return report;
    }

    /// One feature class brought down to what keeps it out of a clean fidelity run.
    private static IEnumerable<string> BlockingReasons(string name, FidelityClass result)
    {
        if (result.Missing.Count > 0)
            yield return $"{name}: {result.Missing.Count} the reference has and the candidate does not " +
                         $"({string.Join(", ", result.Missing)})";
        if (result.Extra.Count > 0)
            yield return $"{name}: {result.Extra.Count} the reference does not have " +
                         $"({string.Join(", ", result.Extra)})";
        if (result.Mismatched.Count > 0)
            yield return $"{name}: {result.Mismatched.Count} holding a different value " +
                         $"({string.Join("; ", result.Mismatched)})";
        if (result.Reworded.Count > 0)
            yield return $"{name}: {result.Reworded.Count} drawn differently " +
                         $"({string.Join("; ", result.Reworded)})";
        // Relocated is a count, while the worst distance comes from the recorded errors. Max is
        // only reached when at least one position error was recorded.
        if (result.Relocated > 0)
            yield return $"{name}: {result.Relocated} nowhere near where the reference puts them, " +
                         $"worst {result.PositionErrorsMm.Max():0.#} mm";
    }

    private static void CompareSheets(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        // Sheets pair by index, never by id. Inserting a sheet in the candidate shifts every later
        // sheet onto a different reference sheet.
        for (var i = 0; i < Math.Min(reference.Sheets.Count, candidate.Sheets.Count); i++)
        {
            var a = reference.Sheets[i];
            var b = candidate.Sheets[i];
            // The first-angle flag is compared as a nullable value, so an unread flag only matches
            // another unread flag. Describe prints any value that is not true as third-angle.
            if (Nearly(a.WidthM, b.WidthM) && Nearly(a.HeightM, b.HeightM)
                && Nearly(a.ScaleNumerator, b.ScaleNumerator)
                && Nearly(a.ScaleDenominator, b.ScaleDenominator)
                && a.FirstAngle == b.FirstAngle)
                result.Add(SheetKey(i), "reproduced", Describe(a));
            else
                result.Add(SheetKey(i), "mismatched",
                    Describe(a) + " vs " + Describe(b));
        }
        // Only one of these two loops ever runs, because at most one list is longer than the
        // other.
        for (var i = candidate.Sheets.Count; i < reference.Sheets.Count; i++)
            result.Add(SheetKey(i), "missing", reference.Sheets[i].Id);
        for (var i = reference.Sheets.Count; i < candidate.Sheets.Count; i++)
            result.Add(SheetKey(i), "extra", candidate.Sheets[i].Id);
    }

    private static string SheetKey(int index) => $"sheet {index + 1}";

    private static string Describe(DdmSheet s) =>
        $"{s.WidthM}x{s.HeightM} m {s.ScaleNumerator}:{s.ScaleDenominator} " +
        (s.FirstAngle == true ? "first" : "third") + "-angle";

    /// The sheet format each sheet names, and the lettering the format carries. A
    /// sheet whose format file is named differently from the reference's counts as
    /// equivalent when the lettering matches the reference's.
    private static void CompareSheetFormat(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        // Lettering is compared once for the whole document, before any sheet is looked at. Every
        // sheet's verdict then rests on that same document-wide result.
        var lettering = new FidelityClass();
        CompareLettering(reference, candidate, lettering);
        for (var i = 0; i < Math.Max(reference.Sheets.Count, candidate.Sheets.Count); i++)
        {
            var key = "format of " + SheetKey(i);
            if (i >= reference.Sheets.Count)
                result.Add(key, "extra", FormatFileOf(candidate.Sheets[i]));
            else if (i >= candidate.Sheets.Count)
                result.Add(key, "missing", FormatFileOf(reference.Sheets[i]));
            else
            {
                var a = FormatFileOf(reference.Sheets[i]);
                var b = FormatFileOf(candidate.Sheets[i]);
                // A sheet pair where neither side names a format adds nothing to the class.
                if (a is null && b is null)
                    continue;
                // Format file names compare case-insensitively. A missing name on one side
                // compares as an empty string, so it only matches another missing name.
                if (string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase))
                    result.Add(key, "reproduced", a);
                else
                {
                    // A differently named format that draws the reference's lettering
                    // element for element is equivalent; the names are still reported.
                    var sameDrawing = lettering.Reference > 0
                        && lettering.Matched == lettering.Reference
                        && lettering.Extra.Count == 0;
                    result.Add(key, sameDrawing ? "equivalent" : "mismatched",
                        (a ?? "no format named") + " vs " + (b ?? "no format named"));
                }
            }
        }
        // The lettering itself is part of the same score: a format whose file name
        // matches but whose title block is empty is not the format the reference named.
        result.Items.AddRange(lettering.Items);
    }

    /// The file a sheet names its format after — the folder it names it in is a
    /// deposit detail the drawing does not carry forward.
    private static string? FormatFileOf(DdmSheet sheet)
    {
        var name = sheet.TemplateName;
        // Only the file name is kept. "a/b/A3.slddrt" and "c/A3.slddrt" therefore compare as the
        // same format.
        return string.IsNullOrEmpty(name) ? null : Path.GetFileName(name);
    }

    /// Which of the reference's format lettering the candidate carries, asked once per
    /// document rather than once per sheet.
    private static void CompareLettering(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        // The candidate list is consumed as matches are found. A text the reference prints twice
        // needs two copies in the candidate, and each leftover copy is reported as extra.
        var referenceLettering = Lettering(reference);
        var candidateLettering = Lettering(candidate);
        foreach (var text in referenceLettering)
            result.Add(text, candidateLettering.Remove(text)
                ? "reproduced" : "missing");
        foreach (var text in candidateLettering)
            result.Add(text, "extra");
    }

    /// The lettering a document's sheet format owns: the canonical text of each
    /// format-owned note that is not a title-block property cell, in ordinal order.
    private static List<string> Lettering(DrawingDocumentModel model)
    {
        // Title-block cells are recognised by note id. This keeps property values, which differ
        // from drawing to drawing, out of the format's fixed lettering.
        var propertyCells = model.TitleBlock.Cells.Select(c => c.NoteId).ToHashSet(StringComparer.Ordinal);
        return model.Notes
            .Where(n => n.FormatOwned == true && !propertyCells.Contains(n.Id))
            .Select(DdmNotes.CanonicalText)
            .Where(text => text.Length > 0)
            .OrderBy(text => text, StringComparer.Ordinal)
            .ToList();
    }

    private static void CompareViews(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        // A null placement scale means no sheet extent was read. Views are then only measured in
        // raw metres, and their placement score stays unset.
        var placement = PlacementScale.Of(reference, candidate);
        var unmatched = candidate.Views.ToList();
        foreach (var view in reference.Views)
        {
            var key = ViewKey(view, reference);
            // The first unclaimed candidate view with the same role and sheet wins. Two reference
            // views sharing a key are paired with candidates in list order.
            var cand = unmatched.FirstOrDefault(v => ViewKey(v, candidate) == key);
            if (cand is null)
            {
                result.Add(key, "missing");
                continue;
            }
            // The candidate view is claimed before it is judged. A mismatched candidate is never
            // reported again as extra.
            unmatched.Remove(cand);
            // Scale is checked before sketches, and only one finding is kept per view. A view that
            // fails both checks is reported with its scale difference alone.
            if (!Nearly(view.ScaleDecimal, cand.ScaleDecimal))
            {
                result.Add(key, "mismatched",
                    $"scale {view.ScaleDecimal} vs {cand.ScaleDecimal}");
                continue;
            }
            var sketches = SketchDifference(view, cand);
            if (sketches is not null)
            {
                result.Add(key, "mismatched", sketches);
                continue;
            }
            // Placement is scored only for a view that is otherwise reproduced.
            RecordPlacement(result.Add(key, "reproduced", ScaleOf(view)),
                view.PositionM, cand.PositionM, placement);
        }
        foreach (var extra in unmatched)
            result.Add(ViewKey(extra, candidate), "extra");
    }

    /// Whether each view draws what the reference's view of the same name draws: its
    /// outline and the annotations it carries. A view with no outline to compare and
    /// no carried content on either side is skipped.
    private static void CompareViewContent(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        foreach (var view in reference.Views)
        {
            // Content is paired by view name, unlike view fidelity, which pairs by role and sheet.
            // Two renamed views are therefore skipped here even if the view class paired them.
            var cand = candidate.Views.FirstOrDefault(v => v.Name == view.Name);
            if (cand is null)
                continue;
            var refContent = DdmViewAnnotations.Of(reference.Annotations, view.Name);
            var candContent = DdmViewAnnotations.Of(candidate.Annotations, cand.Name);
            var outline = OutlineOf(view, cand, candidate);
            // A view is skipped only when there is no outline to compare and neither side carries
            // content. Content carried by the candidate alone is still judged.
            if (outline is null && !DdmViewContent.Carries(refContent) && !DdmViewContent.Carries(candContent))
                continue;
            var problem = DdmViewContent.Joined([outline?.Unlike, DdmViewContent.CarriedDifference(refContent, candContent)]);
            result.Add(view.Name, problem is null ? "reproduced" : "mismatched", problem);
        }
    }

    /// The reference's outline set against the candidate's, or null when either side
    /// has none to compare with.
    private static OutlineComparison? OutlineOf(DdmView reference, DdmView candidate, DrawingDocumentModel owner)
    {
        var refLines = reference.Polylines;
        if (refLines is null || !DdmViewContent.Comparable(refLines))
            return null;
        var candLines = candidate.Polylines;
        // A candidate with no polylines at all gives no outline comparison. A candidate whose
        // polylines cannot be compared yields a fixed difference instead.
        if (candLines is null)
            return null;
        if (!DdmViewContent.Comparable(candLines))
            return new OutlineComparison("what it draws could not be read back, so it is not shown to match the reference");
        // The candidate's own sheet gives the extent. When that sheet is not found, zero width and
        // height are passed on.
        var sheet = owner.Sheets.FirstOrDefault(s => s.Id == candidate.Sheet);
        return new OutlineComparison(DdmViewContent.Difference(refLines, candLines,
            sheet?.WidthM ?? 0, sheet?.HeightM ?? 0));
    }

    private sealed record OutlineComparison(string? Unlike);

    /// Which sketches one view shows or hides unlike the other, or null when they agree.
    private static string? SketchDifference(DdmView reference, DdmView candidate)
    {
        var differing = DdmViewSketches.DifferingIn(reference, candidate);
        return differing is { Count: > 0 }
            ? "shows or hides the sketches [" + string.Join(", ", differing) + "] unlike the reference"
            : null;
    }

    private static string ScaleOf(DdmView view) =>
        view.ScaleDecimal is { } scale ? $"scale {scale}" : "no scale read";

    /// A view is matched by where it belongs on its sheet and what it is, never by the
    /// name a deposit gave it — and a detail by what part of its parent it enlarges,
    /// not by the parent alone.
    private static string ViewKey(DdmView view, DrawingDocumentModel owner)
    {
        var role = DdmViewRoles.RoleOf(view, owner);
        // A view whose sheet id is not found keys as "no sheet". All such views with the same role
        // collide on one key.
        var sheetIndex = owner.Sheets.FindIndex(s => s.Id == view.Sheet);
        var sheet = sheetIndex < 0 ? "no sheet" : SheetKey(sheetIndex);
        // A detail view with a subject carries it in the key. Two details of one parent on one
        // sheet therefore stay apart.
        return view.DetailSubject?.Kind() is { Length: > 0 } subject
            ? $"{role}({subject}):{sheet}"
            : $"{role}:{sheet}";
    }

    /// Dimensions pair up under the same key — view, type and what they are attached
    /// to — each with the candidate dimension nearest in value. A reference dimension
    /// left unpaired is then matched to a leftover candidate dimension in the same
    /// view, of the same type, reading alike and close enough in value, and recorded
    /// as equivalent under the candidate's key.
    private static void CompareDimensions(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result, FidelityClass text)
    {
        var placement = PlacementScale.Of(reference, candidate);
        // Only shown dimensions count here; callouts are judged under their own classes.
        var refDims = reference.Dimensions
           .Where(DdmShown.Shows)
           .Where(d => !DdmDimensions.IsCallout(d))
           .ToList();
        var candDims = candidate.Dimensions
           .Where(DdmShown.Shows)
           .Where(d => !DdmDimensions.IsCallout(d))
           .ToList();
        var unmatchedRef = new List<DdmDimension>();
        // The first pass pairs within the exact key, which is view, type and attachment. The
        // second pass pairs across attachments by view, type, value and reading.
        foreach (var (refDim, candDim) in ByNearestValueWithinItsKey(refDims, candDims, reference, candidate))
        {
            if (candDim is null)
            {
                unmatchedRef.Add(refDim);
                continue;
            }
            // Each paired candidate is removed so the fallback pass cannot reuse it.
            candDims.Remove(candDim);
            PairDimensions(result, text, refDim, reference, candDim, candidate, placement, null);
        }
        foreach (var refDim in unmatchedRef)
        {
            // The fallback takes the first leftover candidate that qualifies, not the closest one.
            // Its meaning must match exactly, because PairDimensions skips the value check for
            // these pairs.
            var cand = candDims.FirstOrDefault(c =>
                SameViewAndValue(refDim, reference, c, candidate) &&
                MeaningOf(refDim) == MeaningOf(c));
            if (cand is null)
            {
                result.Add(DimensionKey(refDim, reference), "missing");
                continue;
            }
            candDims.Remove(cand);
            PairDimensions(result, text, refDim, reference, cand, candidate,
                placement, DimensionKey(cand, candidate));
        }
        foreach (var extra in candDims)
            result.Add(DimensionKey(extra, candidate), "extra");
    }

    /// A dimension pairing's findings: its value in the dimension class, how it
    /// renders its text in the text class, and its placement.
    private static void PairDimensions(FidelityClass result, FidelityClass text,
        DdmDimension a, DrawingDocumentModel refOwner,
        DdmDimension b, DrawingDocumentModel candOwner,
        PlacementScale? placement, string? matchedUnderAnotherKey)
    {
        var key = DimensionKey(a, refOwner);
        // Value differences are judged only for pairs under the same key. A fallback pair was
        // already required to be close in value and alike in meaning, and is recorded as
        // equivalent.
        if (matchedUnderAnotherKey is null)
        {
            var difference = DimensionDifference(a, b);
            if (difference is not null)
            {
                result.Add(key, "mismatched", difference);
                return;
            }
        }
        var finding = matchedUnderAnotherKey is null
            ? result.Add(key, "reproduced", DdmDimensionText.RenderedAs(a))
           : result.Add(key, "equivalent", "matched " + matchedUnderAnotherKey);
        // Text and placement are recorded for both reproduced and equivalent pairs. A mismatched
        // pair returns before either is recorded.
        RecordPrintedText(text, key, a, b);
        RecordPlacement(finding, a.PositionM, b.PositionM, placement);
    }

    /// Hole and chamfer callouts, matched by their view and the text they print.
    private static void CompareCallouts(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result,
        Func<DdmDimension, bool> kind)
    {
        // Callouts are taken from every shown dimension of the given kind. Matching is by view and
        // printed text, so a callout that prints differently shows up as one missing and one
        // extra.
        bool Printed(DdmDimension d) => DdmShown.Shows(d) && kind(d);
        CompareByKey(
            reference.Dimensions.Where(d => Printed(d)),
            candidate.Dimensions.Where(d => Printed(d)),
            result,
            CalloutKey,
            reference, candidate, d => d.PositionM);
    }

    private static string CalloutKey(DdmDimension d, DrawingDocumentModel owner) =>
        DimensionViewKey(d, owner) + "|" + (DdmDimensionText.Printed(d) ?? d.Type);

    /// A geometric tolerance frame, matched by what it is attached to and its text.
    private static void CompareGeometricTolerances(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        CompareByKey(
            reference.Annotations.GeometricTolerances.Where(DdmShown.Shows),
            candidate.Annotations.GeometricTolerances.Where(DdmShown.Shows),
            result, (g, _) => Attached(g.Attachments, g.AttachmentStatus, g.Text ?? ""),
            reference, candidate, g => g.Position);
    }

    /// A datum tag, matched by its label and what it is attached to, and a datum
    /// target, matched by its label.
    private static void CompareDatums(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        CompareByKey(
            reference.Annotations.DatumTags.Where(DdmShown.Shows),
            candidate.Annotations.DatumTags.Where(DdmShown.Shows),
            result, (d, _) => Attached(d.Attachments, d.AttachmentStatus, "datum " + d.Label),
            reference, candidate, d => d.Position);
        // Datum targets are not filtered by Shows and carry no attachment in their key. Targets
        // sharing a label pair in list order.
        CompareByKey(
            reference.Annotations.DatumTargets,
            candidate.Annotations.DatumTargets,
            result, (d, _) => "datum target " + d.Label,
            reference, candidate, d => d.Position);
    }

    /// A surface texture symbol, matched by what it is attached to, its symbol and
    /// its texts.
    private static void CompareSurfaceFinishes(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        CompareByKey(
            reference.Annotations.SurfaceFinishes.Where(DdmShown.Shows),
            candidate.Annotations.SurfaceFinishes.Where(DdmShown.Shows),
            result,
            (f, _) => Attached(f.Attachments, f.AttachmentStatus, f.Symbol + " " + Texts(f.Texts)),
            reference, candidate, f => f.Position);
    }

    /// Pairing one annotation kind whose items are matched by a key rather than by
    /// value. Anything left over in the candidate is reported as extra. A paired
    /// item's distance from where the reference put it is recorded.
    private static void CompareByKey<T>(IEnumerable<T> reference, IEnumerable<T> candidate,
        FidelityClass result, Func<T, DrawingDocumentModel, string> key,
        DrawingDocumentModel refOwner, DrawingDocumentModel candOwner,
        Func<T, double[]?> position) where T : class
    {
        var placement = PlacementScale.Of(refOwner, candOwner);
        // The candidate list is copied so that removing matched items does not touch the document.
        // The loop keeps the first-come pairing for duplicate keys.
        var unmatched = candidate.ToList();
        foreach (var item in reference)
        {
            var wanted = key(item, refOwner);
            var cand = unmatched.FirstOrDefault(c => key(c, candOwner) == wanted);
            if (cand is null)
            {
                result.Add(wanted, "missing");
                continue;
            }
            unmatched.Remove(cand);
            // Keyed annotations record their distance but never a placement score. Only views,
            // dimensions, notes and tables are scored for placement.
            RecordDistance(result.Add(wanted, "reproduced"),
                position(item), position(cand), placement);
        }
        foreach (var extra in unmatched)
            result.Add(key(extra, candOwner), "extra");
    }

    /// An annotation's printed key, prefixed with what it is attached to when that
    /// was read, so two of them differing only in what they point at do not read as one.
    private static string Attached(IReadOnlyList<DdmAttachment>? attachments, string? status, string printed)
    {
        var attachedClass = AttachedClassOf(attachments, status);
        // "face|datum A" and "edge|datum A" stay apart. With no attachment read, both would read
        // "datum A".
        return string.IsNullOrEmpty(attachedClass) ? printed : attachedClass + "|" + printed;
    }

    /// A symbol's texts in key order, each in canonical form — same order on both
    /// sides, so a difference shows exactly once.
    private static string Texts(IReadOnlyDictionary<string, string> texts) =>
        string.Join(";", texts.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Key + "=" + DdmNotes.Canonical(pair.Value)));

    /// How positions on the candidate's sheet map onto the reference's sheet, and the
    /// reference sheet's diagonal in millimetres. Null when either document's first
    /// sheet reports no extent.
    private sealed record PlacementScale(
        double ReferenceWidthM, double ReferenceHeightM,
        double CandidateWidthM, double CandidateHeightM,
        double ReferenceDiagonalMm)
    {
        public static PlacementScale? Of(DrawingDocumentModel reference, DrawingDocumentModel candidate)
        {
            // Only the first sheet of each document sets the scale. Features on later sheets of a
            // different size are still mapped through it.
            if (SheetExtentM(reference) is not var (referenceWidth, referenceHeight)
                || SheetExtentM(candidate) is not var (candidateWidth, candidateHeight))
                return null;
            var width = referenceWidth * MetresToMm;
            var height = referenceHeight * MetresToMm;
            return new PlacementScale(referenceWidth, referenceHeight,
                candidateWidth, candidateHeight,
                Math.Sqrt(width * width + height * height));
        }

        /// Where the candidate's point lands on the reference's sheet, measured in
        /// millimetres from where the reference put it.
        public double ErrorMm(double[] reference, double[] candidate)
        {
            // The candidate coordinate is rescaled in proportion to the reference sheet. For
            // example, x = 0.2 on a 0.4 m wide candidate maps to 0.1 on a 0.2 m wide reference, so
            // proportional placement shows zero error.
            var x = reference[0] - candidate[0] / CandidateWidthM * ReferenceWidthM;
            var y = reference[1] - candidate[1] / CandidateHeightM * ReferenceHeightM;
            return Math.Sqrt(x * x + y * y) * MetresToMm;
        }
    }

    /// The extent of a document's first sheet in metres, or null when it reports no
    /// positive width and height.
    private static (double WidthM, double HeightM)? SheetExtentM(DrawingDocumentModel model)
    {
        var sheet = model.Sheets.FirstOrDefault();
        // Both extents must be present and positive. This keeps ErrorMm from dividing by zero.
        return sheet?.WidthM is { } width && sheet.HeightM is { } height && width > 0 && height > 0
            ? (width, height) : null;
    }

    /// Records a feature's distance from where the reference drew it and scores it: a
    /// feature holds its whole share within two millimetres, none beyond a twentieth of
    /// the reference sheet's diagonal, and a linear share in between. Without a sheet
    /// scale only the distance is recorded.
    private static void RecordPlacement(FidelityItem item,
        double[]? reference, double[]? candidate, PlacementScale? placement)
    {
        // The distance is recorded even without a scale. The score is only set when a scale
        // exists, so it is never computed from raw metres.
        if (RecordDistance(item, reference, candidate, placement) is not { } errorMm
            || placement is null)
            return;
        item.PlacementScore = PlacementScoreOf(errorMm, placement.ReferenceDiagonalMm);
    }

    /// Records a feature's distance from where the reference puts it, in millimetres,
    /// mapped through the sheet scale when there is one.
    private static double? RecordDistance(FidelityItem item,
        double[]? reference, double[]? candidate, PlacementScale? placement)
    {
        // Positions with fewer than two coordinates record nothing, and leave both the error and
        // the score unset.
        if (reference is not { Length: >= 2 } || candidate is not { Length: >= 2 })
            return null;
        item.PositionErrorMm = placement is null
            ? Distance(reference, candidate) * MetresToMm
            : placement.ErrorMm(reference, candidate);
        return item.PositionErrorMm;
    }

    private static double PlacementScoreOf(double errorMm, double sheetDiagonalMm)
    {
        if (errorMm <= ReproducedWithinMm)
            return WholeScore;
        var reach = sheetDiagonalMm * RelocatedBeyondSheetFraction;
        // For example, on the 514.4 mm diagonal the reach is about 25.7 mm. An error of 13.86 mm
        // scores 1 - 11.86 / 23.72 = 0.5. A sheet whose reach is 2 mm or less gives no partial
        // credit.
        return reach <= ReproducedWithinMm
            ? 0
            : Math.Clamp(1 - (errorMm - ReproducedWithinMm) / (reach - ReproducedWithinMm), 0, 1);
    }

    /// How two paired dimensions render their text, recorded in the text class of its
    /// own where the renderings are comparable.
    private static void RecordPrintedText(FidelityClass text, string key,
        DdmDimension reference, DdmDimension candidate)
    {
        // Dimensions whose renderings cannot be compared add nothing to the text class. That class
        // can therefore hold fewer items than the dimension class.
        if (!DdmDimensionText.RenderingIsComparable(reference, candidate))
            return;
        var referenceShows = DdmDimensionText.RenderedAs(reference);
        var candidateShows = DdmDimensionText.RenderedAs(candidate);
        if (referenceShows == candidateShows)
            text.Add(key, "reproduced", referenceShows);
        else
            text.Add(key, "mismatched",
                $"'{referenceShows}' vs '{candidateShows}'");
    }

    private static bool SameViewAndValue(DdmDimension a, DrawingDocumentModel refOwner,
        DdmDimension b, DrawingDocumentModel candOwner)
    {
        var refView = refOwner.Views.FirstOrDefault(v => v.Name == a.View);
        var candView = candOwner.Views.FirstOrDefault(v => v.Name == b.View);
        // A view not found by name falls back to the raw view name. Such a dimension only matches
        // another unresolved view of the same name.
        var refKey = refView is null ? a.View : ViewKey(refView, refOwner);
        var candKey = candView is null ? b.View : ViewKey(candView, candOwner);
        if (refKey != candKey) return false;
        // A missing type equals an empty type, and an unread diametric flag counts as not
        // diametric.
        if ((a.Type ?? "") != (b.Type ?? "") || (a.Diametric == true) != (b.Diametric == true)) return false;
        // The system value is preferred when present, otherwise the value as stored. The tolerance
        // is the constant 0.05 in those units.
        var av = a.SystemValueMm ?? a.Value;
        var bv = b.SystemValueMm ?? b.Value;
        return Nearly(av, bv, RelocatedBeyondSheetFraction);
    }

    private static List<(DdmDimension reference, DdmDimension? candidate)> ByNearestValueWithinItsKey(
        List<DdmDimension> refDims, List<DdmDimension> candDims,
        DrawingDocumentModel reference, DrawingDocumentModel candidate)
    {
        var candByKey = candDims
            .GroupBy(d => DimensionKey(d, candidate), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var pairs = new List<(DdmDimension, DdmDimension?)>();
        foreach (var rd in refDims)
        {
            var key = DimensionKey(rd, reference);
            if (!candByKey.TryGetValue(key, out var bucket) || bucket.Count == 0)
            {
                pairs.Add((rd, null));
                continue;
            }
            var cand = bucket
                .OrderBy(c => Math.Abs((c.Value ?? double.MaxValue / 2) - (rd.Value ?? 0)))
                .First();
            // Taking from the bucket means each candidate pairs once. Earlier reference dimensions
            // get the first choice of nearest value.
            bucket.Remove(cand);
            pairs.Add((rd, cand));
        }
        return pairs;
    }

    /// What separates two paired dimensions: a value that differs, or the same value
    /// read as a different kind of measurement.
    private static string? DimensionDifference(DdmDimension a, DdmDimension b)
    {
        // The stored value must agree to within 0.0001. Looser agreement is only allowed in the
        // fallback pass.
        if (!Nearly(a.Value, b.Value, 0.0001))
            return $"value {a.Value} vs {b.Value}";
        if (MeaningOf(a) != MeaningOf(b))
            return "read as " + MeaningOf(a) + " vs " + MeaningOf(b);
        return null;
    }

    /// How a dimension reads: its linear unit, whether its print is bracketed, and its
    /// suffix class.
    private static string MeaningOf(DdmDimension d)
    {
        // No protocol unit reads as "document units", so an unread unit only matches another
        // unread unit.
        var unit = d.Protocol?.LinearUnit ?? "document units";
        var parenthesis = d.ShowParenthesis == true ? " in parentheses" : "";
        var suffix = DdmDimensionText.SuffixClass(d) is { Length: > 0 } fit
            ? " suffixed '" + fit + "'"
            : "";
        return unit + parenthesis + suffix;
    }

    private static string DimensionViewKey(DdmDimension d, DrawingDocumentModel owner) =>
        owner.Views.FirstOrDefault(v => v.Name == d.View) is { } view
            ? ViewKey(view, owner)
            : d.View!;

    /// The key a dimension is paired under: its view, its type, and what it is
    /// attached to — or its owning feature when no attachment was read.
    private static string DimensionKey(DdmDimension d, DrawingDocumentModel owner)
    {
        var viewKey = DimensionViewKey(d, owner);
        // The key uses the attachment when one was read, otherwise the owning feature, and
        // otherwise "?".
        var ownedBy = AttachedClassOf(d.Attachments, d.AttachmentStatus) is { Length: > 0 } attachedClass
            ? attachedClass
            : d.OwningFeature ?? "?";
        return $"{viewKey}|{d.Type}|{ownedBy}";
    }

    /// What an attachment points at: its component, feature, body or kind, the first
    /// there is.
    private static string PointsAt(DdmAttachment a) =>
        a.Component ?? a.Feature ?? a.Body ?? a.Kind;

    /// What a record's resolved attachments point at, distinct and in ordinal order.
    /// Empty unless the attachment status was read.
    private static string AttachedClassOf(IReadOnlyList<DdmAttachment>? attachments, string? status)
    {
        if (!AttachmentWasRead(status))
            return "";
        // Unresolved attachments are dropped. A record whose attachments all failed to resolve
        // keys as if nothing was attached.
        if (attachments is not { Count: not 0 } items || items.Where(a => a.Resolved).ToList() is not { Count: not 0 } resolved)
            return "";
        // Attachments are distinct and sorted, so the key does not depend on the order they were
        // read in. Two faces of one component read as one.
        return string.Join("+", resolved.Select(PointsAt).Distinct(StringComparer.Ordinal)
            .OrderBy(c => c, StringComparer.Ordinal));
    }

    private static string AttachedClassOf(DdmNote n) => AttachedClassOf(n.Attachments, n.AttachmentStatus);

    /// Whether a record's attachment status names the entity it resolved to, or says
    /// it has none.
    private static bool AttachmentWasRead(string? status) =>
        DdmAttachmentStatus.NamesAnEntity(status) || status == "none";

    /// Notes pair up by their key: what they are attached to and their canonical text.
    /// A reference note left unpaired is matched to the candidate note on the same
    /// attachment whose text is closest, and recorded as equivalent.
    private static void CompareNotes(DrawingDocumentModel reference, DrawingDocumentModel candidate,
        FidelityClass result, Func<DdmNote, bool> carriesALeader)
    {
        var placement = PlacementScale.Of(reference, candidate);
        // The leader predicate splits notes between sheet notes and leader notes. Each note lands
        // in exactly one of the two classes.
        var refNotes = reference.Notes.Where(n => IsTheCustomersNote(n) && carriesALeader(n) && DdmShown.Shows(n)).ToList();
        var candNotes = candidate.Notes.Where(n => IsTheCustomersNote(n) && carriesALeader(n) && DdmShown.Shows(n)).ToList();
        var missing = new List<DdmNote>();
        foreach (var r in refNotes)
        {
            // An exact key match is taken first for every reference note. Only the rest go to text
            // reconciliation, so a closer text match cannot take a note's exact partner.
            var c = candNotes.FirstOrDefault(c => NoteKey(c) == NoteKey(r));
            if (c is null) missing.Add(r);
            else { candNotes.Remove(c); PairNotes(result, NoteKey(r), "reproduced", null, r, c, placement); }
        }
        // Whatever the key misses is reconciled by the text of a note held on the same
        // attachment: a reworded note is present, not missing.
        foreach (var r in missing)
        {
            // Notes with no attachment never reconcile and stay missing.
            if (ClosestByText(r, candNotes) is not { } c)
                result.Add(NoteKey(r), "missing");
            else
            {
                candNotes.Remove(c);
                PairNotes(result, NoteKey(r), "equivalent",
                    $"'{DdmNotes.WrittenText(r)}' vs '{DdmNotes.WrittenText(c)}' on the same attachment {AttachedClassOf(r)}",
                    r, c, placement);
            }
        }
        foreach (var leftover in candNotes) result.Add(NoteKey(leftover), "extra");
    }

    /// A paired note's finding, with its rewording and its placement against where the
    /// reference put it.
    private static void PairNotes(FidelityClass result, string key, string outcome, string? reworded, DdmNote a, DdmNote b, PlacementScale? placement)
    {
        // A reworded pair keeps no detail text, and its rewording is stored as the rendering
        // instead.
        var item = result.Add(key, outcome, reworded is null ? DdmNotes.WrittenText(a) : null);
        item.RenderingCompared = true;
        item.Rendering = reworded;
        RecordPlacement(item, a.PositionM, b.PositionM, placement);
    }

    /// The candidate note on the same attachment whose text is most similar. Null for
    /// a note attached to nothing, which could otherwise be reconciled with anything.
    private static DdmNote? ClosestByText(DdmNote a, List<DdmNote> candidates)
    {
        if (AttachedClassOf(a) is not { Length: > 0 } attached)
            return null;
        return candidates
            .Where(n => AttachedClassOf(n) == attached)
            .OrderByDescending(n => NoteSimilarity.Score(DdmNotes.WrittenText(a), DdmNotes.WrittenText(n)))
            .ThenBy(n => DdmNotes.WrittenText(n), StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// A note the drawing's author placed: neither owned by the sheet format nor a
    /// balloon.
    private static bool IsTheCustomersNote(DdmNote n) => n.FormatOwned != true && n.IsBalloon != true;

    /// A note's key: its canonical text, prefixed with what it is attached to when
    /// that was read.
    private static string NoteKey(DdmNote n)
    {
        var attachedClass = AttachedClassOf(n);
        return string.IsNullOrEmpty(attachedClass) ? DdmNotes.CanonicalText(n) : attachedClass + "|" + DdmNotes.CanonicalText(n);
    }

    /// Balloons pair up by the bill-of-materials row each names and what it is
    /// attached to.
    private static void CompareBalloons(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result) =>
        CompareByKey(
            reference.Notes.Where(n => n.IsBalloon == true && DdmShown.Shows(n)),
            candidate.Notes.Where(n => n.IsBalloon == true && DdmShown.Shows(n)),
            result, (n, _) => BalloonKey(n),
            reference, candidate, n => n.PositionM);

    /// A balloon names the bill-of-materials row it points at and the thing it is
    /// attached to: pointing a balloon at a different feature is a fault.
    private static string BalloonKey(DdmNote n)
    {
        // A balloon with no attachment read keys on its row alone, so it cannot clash with a
        // balloon that has one.
        var what = AttachedClassOf(n);
        return string.IsNullOrEmpty(what)
            ? "row " + DdmNotes.CanonicalText(n)
            : "row " + DdmNotes.CanonicalText(n) + " on " + what;
    }

    private static void CompareWeldSymbols(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result) =>
        CompareByKey(
            reference.Annotations.WeldSymbols.Where(DdmShown.Shows),
            candidate.Annotations.WeldSymbols.Where(DdmShown.Shows),
            result, (w, _) => Attached(w.Attachments, w.AttachmentStatus, Texts(w.Texts)),
            reference, candidate, w => w.Position);

    /// Tables pair up by their key. A paired table whose rows differ is mismatched.
    private static void CompareTables(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        var placement = PlacementScale.Of(reference, candidate);
        var unmatched = candidate.Tables.ToList();
        foreach (var table in reference.Tables)
        {
            var key = TableKey(table);
            // Table keys compare case-insensitively, unlike row keys, which compare ordinally.
            var cand = unmatched.FirstOrDefault(t =>
                string.Equals(TableKey(t), key, StringComparison.OrdinalIgnoreCase));
            if (cand is null)
            {
                result.Add(key, "missing");
                continue;
            }
            unmatched.Remove(cand);
            // Placement is scored only for tables whose rows agree.
            if (RowDifference(table, cand) is { } rowDifference)
            {
                result.Add(key, "mismatched", rowDifference);
                continue;
            }
            RecordPlacement(result.Add(key, "reproduced",
                $"{table.RowCount} rows"), table.PositionM, cand.PositionM, placement);
        }
        foreach (var extra in unmatched)
            result.Add(TableKey(extra), "extra");
    }

    /// What decides that two tables are one. A bill of materials is keyed by its table
    /// type, its own type, its numbering, its cut-list setting and its columns, each
    /// column with the custom property it reads; any other table by its type and its
    /// column titles.
    private static string TableKey(DdmTable t) =>
        t.Bom is { } bom
            ? $"{t.Type}|{bom.Type}|{bom.Numbering} numbering|cut list {bom.DetailedCutList}"
              + $"[{string.Join(",", bom.Columns.Select(BomColumnKey))}]"
            : t.Type + "[" + string.Join(",", t.ColumnTitles) + "]";

    private static string BomColumnKey(DdmBomColumn c) =>
        c.CustomProperty is { Length: > 0 } property ? c.Title + "(" + property + ")" : c.Title;

    /// What a row says: its item, part name, components in the row's own order, and
    /// whether it is a cut-list body.
    private static string BomRowKey(DdmBomRow r) =>
        $"{r.Item}|{r.PartName}|{string.Join("+", r.Components)}"
        + (r.CutListBody ? "|cut list body" : "");

    /// What separates two tables paired by key: their row counts, rows one lists and
    /// the other does not, or the first row out of order. Tables without a bill of
    /// materials on both sides are compared by row count alone.
    private static string? RowDifference(DdmTable reference, DdmTable candidate)
    {
        // A bill of materials on just one side also falls back to comparing row counts.
        if (reference.Bom is not { } refBom || candidate.Bom is not { } candBom)
            return reference.RowCount == candidate.RowCount
                ? null : $"{reference.RowCount} rows vs {candidate.RowCount}";
        // A duplicate of the same row counts as many times as it is printed: a missing
        // copy of a listed component's row is the fault, and counting copies once apiece
        // lets two rows vanish without a trace.
        var refRows = refBom.Rows.Select(BomRowKey).ToList();
        var candRows = candBom.Rows.Select(BomRowKey).ToList();
        // For example, reference rows [A, A, B] against candidate [A, B] leave A missing once and
        // nothing extra.
        var missingRows = Surplus(refRows, candRows);
        var extraRows = Surplus(candRows, refRows);
        // Order is checked only when both sides hold the same rows. Otherwise the first
        // out-of-order row would just repeat the surplus.
        var sameOrder = missingRows.Count == 0 && extraRows.Count == 0
           ? FirstRowOutOfOrder(refRows, candRows) : null;
        // Equal multisets already imply equal counts.
        if (refRows.Count == candRows.Count && missingRows.Count == 0 && extraRows.Count == 0 && sameOrder is null)
            return null;
        return string.Join(" and ", new[]
        {
            refRows.Count == candRows.Count ? null : $"{refRows.Count} rows vs {candRows.Count}",
            missingRows.Count == 0 ? null
                : "rows [" + string.Join("; ", missingRows) + "] are not listed",
            extraRows.Count == 0 ? null
                : "rows [" + string.Join("; ", extraRows) + "] are listed instead",
            sameOrder
        }.Where(part => part is not null));
    }

    /// The rows of one list that the other does not have, a duplicate at a time, so two
    /// copies of one row are matched against two copies and not one.
    private static List<string> Surplus(List<string> rows, List<string> others)
    {
        var remaining = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in others)
            remaining[r] = remaining.TryGetValue(r, out var n) ? n + 1 : 1;
        var unmatched = new List<string>();
        foreach (var r in rows)
        {
            // Each match uses up one copy. The remaining count never falls below zero.
            if (remaining.TryGetValue(r, out var n) && n > 0)
                remaining[r] = n - 1;
            else
                unmatched.Add(r);
        }
        return unmatched;
    }

    private static string? FirstRowOutOfOrder(List<string> reference, List<string> candidate)
    {
        for (var i = 0; i < Math.Min(reference.Count, candidate.Count); i++)
            if (!string.Equals(reference[i], candidate[i], StringComparison.Ordinal))
                return $"row {i + 1} reads {candidate[i]} where the reference reads {reference[i]}";
        return null;
    }

    private static void CompareTitleBlock(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        var unmatched = candidate.TitleBlock.Cells.ToList();
        foreach (var cell in reference.TitleBlock.Cells)
        {
            // A cell is matched by note id first, and then by its linked text or its shown text.
            var exact = unmatched.FirstOrDefault(c => c.NoteId == cell.NoteId)
                ?? unmatched.FirstOrDefault(c => (c.LinkedText ?? c.Text) == (cell.LinkedText ?? cell.Text));
            if (exact is null)
            {
                result.Add(cell.NoteId + "=" + cell.Text, "missing");
                continue;
            }
            unmatched.Remove(exact);
            // Surrounding whitespace is ignored, while case still counts.
            if (string.Equals((cell.Text ?? "").Trim(), (exact.Text ?? "").Trim(), StringComparison.Ordinal))
                result.Add(cell.NoteId, "reproduced", cell.Text);
            else if (LooksLikeDate(cell.Text) && LooksLikeDate(exact.Text))
                result.Add(cell.NoteId, "equivalent",
                    $"date '{cell.Text}' vs '{exact.Text}'");
            else
                result.Add(cell.NoteId, "mismatched",
                    $"'{cell.Text}' vs '{exact.Text}'");
        }
        foreach (var extra in unmatched)
            result.Add(extra.NoteId + "=" + extra.Text, "extra");
    }

    private static void ComparePreferences(DrawingDocumentModel reference,
        DrawingDocumentModel candidate, FidelityClass result)
    {
        foreach (var key in reference.Document.Preferences)
        {
            // Preference values compare ordinally, so "True" and "true" mismatch.
            if (!candidate.Document.Preferences.TryGetValue(key.Key, out var value))
                result.Add(key.Key, "missing");
            else if (string.Equals(key.Value, value, StringComparison.Ordinal))
                result.Add(key.Key, "reproduced", key.Value);
            else
                result.Add(key.Key, "mismatched", key.Value + " vs " + value);
        }
        foreach (var key in candidate.Document.Preferences.Keys.Where(k =>
                     !reference.Document.Preferences.ContainsKey(k)))
            result.Add(key, "extra");
    }

    private static bool LooksLikeDate(string? text) =>
        text is not null && text.Length is >= 6 and <= 12
        && Regex.IsMatch(text.Trim(), @"^\d{1,4}[-/.]\d{1,2}[-/.]\d{1,4}$");

    private static bool Nearly(double? a, double? b, double tolerance = 1e-6) =>
        a is null && b is null || a is not null && b is not null && Math.Abs(a.Value - b.Value) <= tolerance;

    private static double Distance(double[] a, double[] b) =>
        Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));
}
