using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Families;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Quiets the text that prints over the drawing. Floating dimensions are pulled
/// back toward what they measure first; then the labels the listed findings
/// name are carried, one move at a time, to places where they cost less.
/// </summary>
internal static class TextSeats
{
    /// <summary>How far a label is taken out to either side of its line.</summary>
    private const int FarthestStep = 8;

    /// <summary>How far a note with no leader is taken out.</summary>
    private const int FarthestStepOfALabel = 2;

    /// <summary>The most moves one drawing is walked through.</summary>
    private const int MostRepairs = 24;

    /// <summary>
    /// 1e-5 m is 0.01 mm, the distance within which an endpoint counts as lying on an anchor.
    /// </summary>
    private const double FixedPointToleranceMetres = 1e-5;
    private const double MetresToMm = 1000d;

    /// <summary>
    /// Half the dimension pitch is the unit for every trial step in both candidate generators.
    /// </summary>
    private static readonly double StepMetres = FamilyTables.Default.Metres(FamilyClauses.DimensionPitchMm) / 2d;

    /// <summary>
    /// Findings that put a label off the drawing area, and how the reason for
    /// its move names them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> OffTheDrawingArea =
        new Dictionary<string,
            string>(StringComparer.Ordinal)
        {
            ["sheet.text_outside"] = "it ran past the printed border", ["overlap.text_format"] = "it printed over the sheet format",
        };

    public static IReadOnlyList<ReadabilityRepair> Plan(
        DrawingDocumentModel ddm,
        ReadabilityWorkList toRepair,
        CancellationToken cancellationToken)
    {
        var planning = new Planning(ddm, toRepair, cancellationToken);
        PullFloatingDimensionsIn(planning);
        SeparateText(planning);
        // Floating dimensions are pulled in before any label is separated, so separation scores
        // against the pulled-in positions. Both passes add to the same Repairs list, so pull-ins
        // count toward MostRepairs.
        return planning.Repairs;
    }

    private static void PullFloatingDimensionsIn(Planning planning)
    {
        // Only seats standing past their row are considered, and only when the float gate is
        // listed for that dimension's view.
        foreach (var seat in planning.Seats.Values.Where(seat =>
            seat.PastItsRow > 0 && ReadabilityRepairs.ListsGate(planning.ToRepair, "legibility.dimension_floats", seat.Dimension.View)))
        {
            var item = planning.Field.Placed.FirstOrDefault(each =>
                each.Id == seat.Dimension.Id && each.View == seat.Dimension.View);
            if (item is null) continue;
            var now = planning.Score(item);
            var why = $"its dimension line floated {Mm(seat.FreeRun)} mm out from what it measures";

            // There are two targets: the line standing at its row, or half a pitch beyond it.
            // "inward" is the distance from the current run to the target, and the text is moved
            // against the outward direction by that much. For example, with a free run of 20 mm, a
            // row of 10 mm and a pitch of 8 mm, the text moves 10 mm or 6 mm inward. Unlike the
            // separation pass, an equal cost is accepted here, because pulling the line in is the
            // point of the move.
            var fitted = new[] { seat.Row, seat.Row + seat.Pitch / 2d }
                .Select(run => seat.FreeRun - run)
                .Select(inward => Translated(item, Anchored(seat.Dimension), -seat.OutwardX * inward, -seat.OutwardY * inward))
                .Where(candidate => planning.SeatTakes(seat.Dimension, item, candidate))
                .Select(candidate => (candidate, Score: planning.Score(candidate.Moved)))
                .Where(scored => scored.Score.Cost <= now.Cost && !scored.Score.MeetsAnythingNewSince(now))
                .OrderBy(scored => scored.Score.Cost)
                .Select(scored =>
                {
                    var request = MoveOf(planning, scored.candidate, seat.Dimension, why);
                    return request is null ? null : new Choice(scored.candidate, now.Cost - scored.Score.Cost, request);
                })
                .OfType<Choice>()
                .FirstOrDefault();

            // Take marks the dimension as moved, so the separation pass leaves it alone
            // afterwards.
            if (fitted is not null) Take(planning, fitted);
        }
    }

    /// <summary>
    /// Carries the labels the listed findings name, the move that gains most
    /// first, until no move lowers a label's cost or the repairs run out. A
    /// label already moved is left alone.
    /// </summary>
    private static void SeparateText(Planning planning)
    {
        var listed =
            planning.Measure.Findings()
                .Where(finding => ReadabilityWeights.Weighs(finding.Code) && ReadabilityRepairs.ListsGate(planning.ToRepair, finding.Code, finding.View!))
                .ToList();
        var entities = listed.SelectMany(finding =>
            finding.Entities ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);

        // The limit counts every repair already recorded, including the pull-ins.
        while (planning.Repairs.Count < MostRepairs)
        {
            // Each label moves at most once. Every round re-scores all remaining labels against
            // the field as it now stands, because the previous move may have changed their costs.
            var chosen =
                entities.Where(id => !planning.Moved.Contains(id))
                    .Select(id => BestMoveOf(planning, id, listed))
                    .OfType<Choice>()
                    .OrderByDescending(choice => choice.Gain)
                    .ThenBy(choice => choice.Candidate.Travel)
                    .FirstOrDefault();
            // Nothing left lowers any label's cost, so further rounds would find nothing either.
            if (chosen is null) return;
            Take(planning, chosen);
        }
    }

    /// <summary>The one place that could carry this label without worse.</summary>
    private static Choice? BestMoveOf(Planning planning, string id, IReadOnlyList<GateFinding> listed)
    {
        var item = Placed(planning, id);
        if (item is null || !Movable(item)) return null;

        var now = planning.Score(item);
        // A label that already costs nothing cannot gain from a move.
        if (now.Cost == 0) return null;
        // A dimension is matched by id and view, because one id may appear in more than one view.
        // A note is matched by id alone and is only looked up when no dimension matched.
        var dimension = planning.Ddm.Dimensions.FirstOrDefault(each => each.Id == id && each.View == item.View);
        var note = dimension is null ? planning.Ddm.Notes.FirstOrDefault(each => each.Id == id) : null;

        // Cheapest place first, then the shortest move.
        var why = WhyMoved(listed, id);
        // A candidate must cost strictly less and must make no weighted pair heavier. This stops a
        // move from trading one overlap for a new one.
        return Candidates(planning, item, dimension, note)
            .Where(candidate => dimension is null || planning.SeatTakes(dimension, item, candidate))
            .Select(candidate => (candidate, Score: planning.Score(candidate.Moved)))
            .Where(scored =>
                scored.Score.Cost < now.Cost && !scored.Score.MeetsAnythingNewSince(now))
            .OrderBy(scored => scored.Score.Cost)
            .ThenBy(scored => scored.candidate.Travel)
            .Select(scored =>
            {
                var request = dimension is not null ? MoveOf(planning, scored.candidate, dimension, why)
                    : note is not null ? MoveOf(planning, scored.candidate, note, why) : null;
                return request is null ? null : new Choice(scored.candidate, now.Cost - scored.Score.Cost, request);
            })
            .OfType<Choice>().FirstOrDefault();
    }

    /// <summary>
    /// What to try for a label: a seated dimension walks along its own line, a
    /// leadered dimension or a note steps out every way, and a note with no
    /// leader only a little.
    /// </summary>
    private static IEnumerable<Candidate> Candidates(Planning planning, PlacedText item, DdmDimension? dimension, DdmNote? note)
    {
        if (dimension is not null)
        {
            // A seated dimension only walks along its own line. An unseated dimension without a
            // leader gets no candidates, so it never moves.
            return planning.Seats.TryGetValue(dimension.Id, out var seat)
                ? AcrossItsLine(item, dimension, seat)
                : ViewGeometry.IsLeadered(dimension.DisplayData)
                    ? AnyWay(item, Anchored(dimension), FarthestStep)
                    : Enumerable.Empty<Candidate>();
        }

        // A null note has no anchors and takes the wider step range.
        return AnyWay(item, Anchored(note), note is not null && !DdmNotes.IsLeadered(note) ? FarthestStepOfALabel : FarthestStep);
    }

    /// <summary>
    /// Steps along the dimension's outward direction either side, as long as
    /// the run it then stands at stays between its row less a pitch and the
    /// run it is allowed.
    /// </summary>
    private static IEnumerable<Candidate> AcrossItsLine(PlacedText item, DdmDimension dimension, DimensionSeat seat)
    {
        var anchored = Anchored(dimension);
        for (var step = 1; step <= FarthestStep; step++)
        foreach (var sense in new[] { -1, 1 })
        {
            var along = sense * step * StepMetres;
            var inward = seat.FreeRun + along;
            // The run after the step must stay between the row less one pitch and the allowed run.
            // Each step is half a pitch, so with FarthestStep at 8 the walk reaches up to four
            // pitches either way.
            if (inward < seat.Row - seat.Pitch || inward > seat.Allowed) continue;

            yield return Translated(
                item,
                anchored,
                seat.OutwardX * along,
                seat.OutwardY * along);
        }
    }

    /// <summary>
    /// Steps out in every compass direction, a step farther each round.
    /// </summary>
    private static IEnumerable<Candidate> AnyWay(
        PlacedText item,
        IReadOnlyList<double[]> anchored,
        int farthest)
    {
        for (var step = 1; step <= farthest; step++)
        foreach (var (dx, dy) in Compass)
            yield return Translated(item, anchored, dx * step * StepMetres, dy * step * StepMetres);
    }

    /// <summary>
    /// Every point on the drawing the text reads against: its dimension's
    /// extension line origins and, for a leadered one, its arrowheads.
    /// </summary>
    private static IReadOnlyList<double[]> Anchored(DdmDimension dimension)
    {
        var display = dimension.DisplayData;
        if (display is null) return Array.Empty<double[]>();

        var lines = ExtensionLines.Of(display.Arrowheads, ViewGeometry.DisplayLines(display)
            .Select(line => new DisplayLine(line.X1, line.Y1, line.X2, line.Y2)).ToList());
        var outline = lines.Select(line => line.Origin)
            .Concat(ViewGeometry.IsLeadered(dimension.DisplayData) ? display.Arrowheads : Enumerable.Empty<double[]>());
        // Points with fewer than two coordinates are dropped, because Follow reads [0] and [1] of
        // each anchor.
        return outline.Where(point => point is not null && point.Length >= 2).ToList();
    }

    private static IReadOnlyList<double[]> Anchored(DdmNote? note) =>
        (note?.DisplayData?.Arrowheads ?? []).Where(point => point is not null && point.Length >= 2).ToList();

    /// <summary>
    /// Carries the label's ink, and any leader's, by the step. Points it is
    /// anchored to stay where they are.
    /// </summary>
    private static Candidate Translated(
        PlacedText item,
        IReadOnlyList<double[]> anchored,
        double dx,
        double dy)
    {
        var lines = item.Lines.Select(line =>
        {
            // Endpoints lying on an anchor stay put, so leaders and extension lines stretch
            // instead of detaching from what they point at.
            var (x1, y1) = Follow(line.X1, line.Y1, anchored, dx, dy);
            var (x2, y2) = Follow(line.X2, line.Y2, anchored, dx, dy);
            return (x1, y1, x2, y2);
        }).ToList();

        return new Candidate(item.Moved(dx, dy, lines), dx, dy);
    }

    private static (double X, double Y) Follow(
        double x,
        double y,
        IReadOnlyList<double[]> fixedPoints,
        double dx,
        double dy) =>
        fixedPoints.Any(point =>
            Math.Abs(point[0] - x) <= FixedPointToleranceMetres &&
            Math.Abs(point[1] - y) <= FixedPointToleranceMetres)
            ? (x, y)
            : (x + dx, y + dy);

    /// <summary>
    /// The request that carries a dimension's text to the chosen place.
    /// </summary>
    private static DrawingEditRequest? MoveOf(
        Planning planning,
        Candidate chosen,
        DdmDimension dimension,
        string why)
    {
        var position = Target(planning, chosen, dimension.PositionM);
        return position is null ? null : new DrawingEditRequest
        {
            Tool = "move_drawing_dimension",
            Mode = "auto_refine",
            DimensionId = dimension.Id,
            DimensionFullName = dimension.FullName,
            DimensionOwnerView = dimension.View,
            Position = position,
            Reason = why,
        };
    }

    private static DrawingEditRequest? MoveOf(
        Planning planning,
        Candidate chosen,
        DdmNote note,
        string why)
    {
        var position = Target(planning, chosen, note.PositionM);
        return position is null ? null : new DrawingEditRequest
        {
            Tool = "move_drawing_note",
            Mode = "auto_refine",
            NoteId = note.Id,
            Position = position,
            Reason = why,
        };
    }

    /// <summary>
    /// The moved position, normalised to the size of the sheet the text is on.
    /// </summary>
    private static double[]? Target(Planning planning, Candidate chosen, double[] position)
    {
        // No request is made without a two-coordinate position or a sheet of positive size, so the
        // move is then dropped.
        if (position is null || position.Length < 2 || SheetOf(planning.Ddm, chosen.Moved.Sheet) is not { } sheet)
            return null;

        // The position is given as a fraction of the sheet. For example, on a sheet 0.42 m wide, x
        // = 0.21 m moved by 0.0042 m becomes 0.2142 / 0.42 = 0.51.
        return
        [
            (position[0] + chosen.Dx) / sheet.W,
            (position[1] + chosen.Dy) / sheet.H,
        ];
    }

    /// <summary>
    /// Records the move and folds it into the field every later move is
    /// scored against.
    /// </summary>
    private static void Take(Planning planning, Choice choice)
    {
        // A request with no reason is recorded with an empty one.
        planning.Repairs.Add(new ReadabilityRepair(choice.Request, choice.Request.Reason ?? ""));
        // The moved text is folded into both the field and the measure before later candidates are
        // scored, so the next choices see it in its new place.
        planning.Place(choice.Candidate.Moved);
        planning.Moved.Add(choice.Candidate.Moved.Id);
    }

    private static PlacedText? Placed(Planning planning, string id) =>
        planning.Field.Placed.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Only a placed text box moves; a table and a bend note stay where they are.
    /// </summary>
    private static bool Movable(PlacedText item) =>
        item.IsPlacedTextBox && item.Kind != "table" && !item.BendNote;

    private static (double W, double H)? SheetOf(DrawingDocumentModel ddm, string sheetId)
    {
        var sheet = ddm.Sheets.FirstOrDefault(sheet => sheet.Id == sheetId);
        // A sheet with a missing or zero size yields null, which makes Target refuse the move.
        return sheet is { WidthM: > 0, HeightM: > 0 } ? (sheet.WidthM!.Value, sheet.HeightM!.Value) : null;
    }

    /// <summary>
    /// Why the label moved, for the person reading the repair: what it ran off
    /// or printed over.
    /// </summary>
    private static string WhyMoved(IReadOnlyList<GateFinding> findings, string id)
    {
        var about = findings.Where(finding => finding.Entities?.Contains(id) is true).ToList();
        // Findings about running off the drawing area name no other text, so only the remaining
        // findings contribute the labels this one printed over.
        var hit = about.Where(finding => !OffTheDrawingArea.ContainsKey(finding.Code))
            .SelectMany(finding => finding.Entities ?? Array.Empty<string>())
            .Where(other => other != id)
            .Distinct(StringComparer.Ordinal).ToList();

        // The off-area reasons come first, then the overlap. For example: "it ran past the printed
        // border and it printed over D1, N3". With no findings the result is empty.
        return string.Join(" and ", [
            ..OffTheDrawingArea.Where(off => about.Any(finding => finding.Code == off.Key)).Select(off => off.Value),
            ..hit.Count > 0 ? new[] { $"it printed over {string.Join(", ", hit)}" } : [],
        ]);
    }

    /// <summary>
    /// Rounds to whole millimetres in invariant culture, so 0.0123 m reads as "12".
    /// </summary>
    private static string Mm(double metres) => (metres * MetresToMm).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The diagonals have unit length, so a step of a given count travels the same distance in
    /// every direction.
    /// </summary>
    private static readonly (double X, double Y)[] Compass =
    [
        (1d, 0d), (-1d, 0d), (0d, 1d), (0d, -1d),
        (Math.Sqrt(.5), Math.Sqrt(.5)), (-Math.Sqrt(.5), Math.Sqrt(.5)),
        (Math.Sqrt(.5), -Math.Sqrt(.5)), (-Math.Sqrt(.5), -Math.Sqrt(.5)),
    ];

    /// <summary>
    /// One label at its new place together with the move that carries it there.
    /// </summary>
    private sealed record Candidate(PlacedText Moved, double Dx, double Dy)
    {
        /// <summary>
        /// Travel breaks ties between equal costs in favour of the shortest move.
        /// </summary>
        public double Travel => Math.Sqrt(Dx * Dx + Dy * Dy);
    }

    private sealed record LengthAsDrawn(MeasuredSpan Span, double[] Outline, IReadOnlyList<DisplayLine> Edges)
    {
        public bool Takes(PlacedText from, Candidate to) =>
            Span.Moving(BoxOf(from), BoxOf(to.Moved), Outline, Edges) == LengthMoveFault.None;

        private static double[] BoxOf(PlacedText text)
        {
            var box = TextFootprint.BoundsOf(text.Cells);
            return [box.MinX, box.MinY, box.MaxX, box.MaxY];
        }
    }

    /// <summary>
    /// A label and the place the process decided to carry it to, with the move
    /// that carries it there.
    /// </summary>
    private sealed record Choice(Candidate Candidate, int Gain, DrawingEditRequest Request);

    /// <summary>
    /// How well a place reads: its cost and the weighted pairs it is part of,
    /// in the field and in the measure.
    /// </summary>
    private sealed record Scored(
        int Cost,
        IReadOnlyDictionary<string, PairWeight> Within,
        IReadOnlyDictionary<string, PairWeight> Measured)
    {
        /// <summary>
        /// Whether this place makes any weighted pair heavier than it was at
        /// <paramref name="now"/>, in the field or in the measure.
        /// </summary>
        public bool MeetsAnythingNewSince(Scored now) =>
            ReadabilityWeights.HeavierIn(Within, now.Within).Count > 0 ||
            ReadabilityWeights.HeavierIn(Measured, now.Measured).Count > 0;
    }

    /// <summary>
    /// The drawing being walked through and its lines, read once: every
    /// candidate is scored against all of them, so they are never built again.
    /// </summary>
    private sealed class Planning(
        DrawingDocumentModel ddm,
        ReadabilityWorkList toRepair,
        CancellationToken cancellationToken)
    {
        /// <summary>Labels already carried, which a later move must leave alone.</summary>
        public HashSet<string> Moved { get; } = new(StringComparer.Ordinal);

        public List<ReadabilityRepair> Repairs { get; } = new();

        public DrawingDocumentModel Ddm { get; } = ddm;
        public ReadabilityWorkList ToRepair { get; } = toRepair;
        public TextField Field { get; set; } = TextField.ToPlaceIn(ddm);

        /// <summary>
        /// The same drawing as the gates measure it, with every move folded in.
        /// </summary>
        public TextField Measure { get; set; } = TextField.Of(ddm);

        public CancellationToken CancellationToken { get; } = cancellationToken;

        /// <summary>
        /// Every view's drawn edges, read once. They do not depend on the move
        /// under consideration, so the planner never asks for them again.
        /// </summary>
        private readonly Dictionary<DdmView, IReadOnlyList<DisplayLine>> _edges = new();
        /// <summary>
        /// A null result is cached too, so a dimension with no span or outline is not looked up
        /// again.
        /// </summary>
        private readonly Dictionary<DdmDimension, LengthAsDrawn?> _lengths = new();

        /// <summary>Every dimension's seat, by the id its finding names it under.</summary>
        public IReadOnlyDictionary<string, DimensionSeat> Seats { get; } =
            DimensionFloats.SeatsOf(ddm).GroupBy(seat => seat.Dimension.Id, StringComparer.Ordinal)
                .ToDictionary(seats => seats.Key, seats => seats.First(), StringComparer.Ordinal);

        /// <summary>
        /// Whether carrying one dimension's text from one place to another still
        /// reads against the span it measures. A dimension with no span, or
        /// whose view has no outline, takes any place.
        /// </summary>
        public bool SeatTakes(DdmDimension dimension, PlacedText from, Candidate to) =>
            LengthOf(dimension) is not { } length || length.Takes(from, to);

        private LengthAsDrawn? LengthOf(DdmDimension dimension)
        {
            if (_lengths.TryGetValue(dimension, out var length)) return length;

            var span = ViewGeometry.SpanOf(dimension);
            LengthAsDrawn? result = null;
            // The view must match on both name and sheet, because view names can repeat across
            // sheets.
            if (span is not null &&
                Ddm.Views.FirstOrDefault(view => view.Name == dimension.View && view.Sheet == dimension.Sheet) is { OutlineM: { } outline } view)
                result = new LengthAsDrawn(span, outline, EdgesOf(view));

            _lengths[dimension] = result;
            return result;
        }

        private IReadOnlyList<DisplayLine> EdgesOf(DdmView view) =>
            _edges.TryGetValue(view, out var edges) ? edges :
            _edges[view] = view.RefModelIsAssembly == true ? [] : ViewGeometry.DrawnEdges(view);

        public Scored Score(PlacedText item)
        {
            // Cancellation is checked on every score, since scoring is the work repeated for each
            // candidate.
            CancellationToken.ThrowIfCancellationRequested();

            var findings = Field.FindingsOf(item);
            return new Scored(
                findings.Sum(finding => ReadabilityWeights.Of(finding.Code)) + (Field.InTheUnreadMargin(item) ? 4 : 0),
                ReadabilityWeights.PairsAmong(findings),
                ReadabilityWeights.PairsAmong(Measure.FindingsOf(item)));
        }

        /// <summary>Counts this move against the measure as well as the pairs it scores by.</summary>
        public void Place(PlacedText moved)
        {
            // The field and the measure are replaced together so that cost and gate pairs stay in
            // step.
            Field = Field.With(moved);
            Measure = Measure.With(moved);
        }
    }
}
