using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// The plan-side face of the asked/enlarged/rescaled fit ladder. The model movers
/// (<see cref="ProgramViewLayout"/>) own the placement decisions, and this only shapes the
/// result for each consumer.
/// <para>
/// <b>The PLAN document</b> is the existing <see cref="DrawingPlan"/>. Applying the
/// decisions is a projection of the plan the universal fill already laid out: the
/// chosen scale and sheet, the placed views, the exact file's own prose notes, and the
/// sheet-fit marker or review-required warning.
/// </para>
/// </summary>
public static class ProgramPlanAdapter
{
    /// <summary>
    /// The plan the engine's program realizes over: the projected sheet and view
    /// list, and the prose notes carried over resolved. Nothing else of the plan changes.
    /// </summary>
    public static DrawingPlan Apply(DrawingPlan plan, DrawingProgram program, ModelContextSummary model)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(model);

        // Views from every sheet are gathered, but the result always holds exactly one sheet.
        var planned = plan.Sheets.SelectMany(s => s.Views).ToList();
        var specs = ProgramViewLayout.Specs(program, model, planned);
        // With no view specs there is nothing to lay out, and the input plan is returned unchanged
        // with no markers.
        if (specs.Count == 0) return plan;

        // Sheet falls back from the program's size, to the plan's first sheet, to the geometry
        // default; scale ignores zero or negative values.
        var sheetSize = !string.IsNullOrEmpty(program.SheetSize) ? program.SheetSize!
            : plan.Sheets.FirstOrDefault()?.Size ?? SheetGeometry.DefaultSizeToken;
        var scale = program.Scale > 0 ? program.Scale : plan.Meta.DefaultScale;
        var projection = ProgramViewLayout.ProjectionOf(program);
        // An exact co-authoring keeps its sheet, its scale, and its own placement: only
        // the asked rung is tried, and it is taken whether or not the views fit it.
        var exact = program.Replay is { Exact: true };
        string? fitWarning = null;
        // A sheet-format standard STATES its scale and supplies the format around its
        // labels and title block: the sheet is the FORMAT's paper, so the views are fitted
        // on it and KEEP the paper where they cannot fit. The enlarge-then-rescale walk
        // is the wrong tool there.
        var stated = program.DocumentStyle?.SheetFormatFileName is { Length: > 0 };
        // The asked rung is always first, then every larger sheet at the asked scale, then smaller
        // scales on the asked sheet; enlargement is tried before rescaling so a standard's scale
        // is kept when possible.
        var ladder = new List<(string Size, double Scale, string Tag)> { (sheetSize, scale, "asked") };
        if (!exact && !stated)
        {
            // Only sizes after the asked one in the ladder are added; if the asked size is not in
            // the ladder, SkipWhile consumes everything and no enlarged rung is added.
            foreach (var size in SheetGeometry.LadderFor(sheetSize).SkipWhile(s =>
                         !string.Equals(s, sheetSize, StringComparison.OrdinalIgnoreCase)).Skip(1))
                ladder.Add((size, scale, "enlarged"));
            // The filter drops any scale at or above the asked one, so a rescaled rung never
            // enlarges the drawing.
            foreach (var rescaled in StandardScaleLadder
                         .DownToOneRungBelow(StandardScaleLadder.ForStandard(plan.Meta.Standard), scale)
                         .Where(s => s < scale))
                ladder.Add((sheetSize, rescaled, "rescaled"));
        }
        var keptScale = scale;
        (string Tag, ProgramSheetLayout Fit)? settled = null;
        foreach (var (size, rungScale, tag) in ladder)
        {
            var placed = ProgramViewLayout.Place(program, model, specs, size, rungScale, projection,
                plan.Meta.Standard, plan.KeepOuts);
            // A rung with no overflow at a scale no coarser than one rung below the asked scale is
            // accepted even when Fits is false; scales are compared as ratios, so 0.5 (1:2) is
            // coarser than 0.25 (1:4).
            var onTheBook = placed.Overflow == null
                && rungScale <= StandardScaleLadder.OneRungBelow(
                    StandardScaleLadder.ForStandard(plan.Meta.Standard), keptScale);
            // A rung that neither fits nor is exact nor on the book is skipped, except the last
            // rung, which is always taken so a layout is settled. Example: asked A3 at 1:2
            // overflows, the loop moves to A2 at 1:2; if nothing fits, the final rescaled rung is
            // kept as "crowded".
            if (!(placed.Fits || exact || onTheBook) && (size, rungScale, tag) != ladder[^1])
                continue;
            // The overflow prose is kept as the warning only for a non-exact result that does not
            // fit; an exact replay carries no fit warning from here.
            if (!placed.Fits && !exact)
                fitWarning = placed.Overflow;
            settled = (placed.Fits ? tag : "crowded", placed);
            break;
        }
        // The ladder always holds the asked rung and the last rung always settles, so settled is
        // never null here.
        var chosen = settled!.Value;
        // A stated format takes precedence over the tag: with only the asked rung tried, an unfit
        // result is reported here rather than through the crowded branch.
        if (stated && !chosen.Fit.Fits)
        {
            // The stated scale is the standard's and the format is the shop's, and the views
            // do not fit that paper, so both are kept and the crowding is left to be arranged.
            fitWarning = $"the views crowd {sheetSize} at {ViewFitRepair.FormatScale(scale)}, which is the "
                + "paper and the scale this standard states and supplies a sheet format for, so both are "
                + "kept and the crowding is left to be arranged";
            // Every marker added here also makes the returned plan require human review.
            program.Markers.Add(new ProgramMarker { Code = "sheet.crowded", Message = fitWarning + "." });
        }
        else if (chosen.Tag == "rescaled")
        {
            fitWarning = $"the layout estimate could not fit the views on one sheet at {sheetSize} at "
                         + $"{ViewFitRepair.FormatScale(scale)}, so the drawing is at {ViewFitRepair.FormatScale(chosen.Fit.Scale)}";
            // The program itself is rewritten so later steps draw at the rescaled scale, not only
            // the returned plan.
            program.Scale = chosen.Fit.Scale;
            program.Markers.Add(new ProgramMarker { Code = "sheet.rescaled", Message = fitWarning + "." });
        }
        else if (chosen.Tag == "enlarged")
        {
            fitWarning = $"the views do not fit {sheetSize} at {ViewFitRepair.FormatScale(scale)}, and the "
                         + $"scale a standard states is what makes a drawing readable, so the drawing is on "
                         + $"{chosen.Fit.SheetSize} at {ViewFitRepair.FormatScale(scale)} rather than shrunk "
                         + $"onto {sheetSize}";
            // As with the rescale, the program carries the enlarged sheet forward.
            program.SheetSize = chosen.Fit.SheetSize;
            program.Markers.Add(new ProgramMarker { Code = "sheet.enlarged", Message = fitWarning + "." });
        }
        else if (chosen.Tag == "crowded")
        {
            // Every rung said no: the views are crowded on the one sheet.
            program.Markers.Add(new ProgramMarker
            {
                Code = "sheet.crowded",
                Message = fitWarning + "; the views are crowded on one sheet, so check the view spacing."
            });
        }

        // The warnings above quote the asked sheet and scale, so these are overwritten only after
        // all messages are built.
        sheetSize = chosen.Fit.SheetSize;
        scale = chosen.Fit.Scale;
        if (chosen.Fit.HabitRationale is { } note) program.Rationale.Add(note);

        return new DrawingPlan
        {
            Meta = new DrawingMeta
            {
                SchemaVersion = plan.Meta.SchemaVersion,
                Purpose = plan.Meta.Purpose,
                DrawingType = plan.Meta.DrawingType,
                Standard = plan.Meta.Standard,
                Projection = projection,
                Units = plan.Meta.Units,
                DefaultScale = scale,
                RequestedScale = plan.Meta.RequestedScale,
                TemplatePath = plan.Meta.TemplatePath,
                TemplateSource = plan.Meta.TemplateSource,
                TemplateArtifactId = plan.Meta.TemplateArtifactId,
                TemplateChoice = plan.Meta.TemplateChoice,
                RequiresSectionView = program.Views.Any(v => v.Role == "section"),
                RequiresFlatPattern = program.Views.Any(v => v.Role == "flat_pattern"),
                ModelMakesAFlatPattern = plan.Meta.ModelMakesAFlatPattern,
                FlatPatternAbsent = plan.Meta.FlatPatternAbsent,
                StandardId = plan.Meta.StandardId,
                StandardVersion = plan.Meta.StandardVersion,
                SourceReferenceFingerprints = plan.Meta.SourceReferenceFingerprints,
                StandardConfidence = plan.Meta.StandardConfidence,
                RequiresHumanReview = plan.Meta.RequiresHumanReview || program.Markers.Count > 0,
                StandardCoverage = plan.Meta.StandardCoverage,
                // The fit decision's own prose, else the sheet step's rationale when that
                // step asks for review.
                SheetFitWarning = fitWarning
                                  ?? (program.SheetStep.ReviewCode == null ? null : program.SheetStep.Rationale)
            },
            Sheets =
            [
                new DrawingSheetPlan
                {
                    Name = chosen.Fit.SheetName,
                    Size = sheetSize,
                    Scale = scale,
                    Views = chosen.Fit.Views.ToList(),
                    MinimumScale = chosen.Fit.MinimumScale
                }
            ],
            AnnotationPolicy = AnnotationPolicyFor(program, plan.AnnotationPolicy, sheetSize),
            QaChecks = plan.QaChecks.ToList(),
            TitleBlock = plan.TitleBlock,
            Dates = plan.Dates,
            RevisionTable = RevisionTableFor(program, plan.RevisionTable, sheetSize),
            Bom = plan.Bom,
            Balloons = plan.Balloons,
            PartsListFit = plan.PartsListFit,
            KeepOuts = plan.KeepOuts,
            DatumScheme = plan.DatumScheme,
            Metadata = plan.Metadata,
            Requested = plan.Requested,
            GeometricTolerances = plan.GeometricTolerances,
            SurfaceFinishes = plan.SurfaceFinishes,
            ViewScaleLabels = plan.ViewScaleLabels,
            Program = program
        };
    }

    /// <summary>
    /// The annotation policy the program draws with: the model's own dimensions, tolerances
    /// and notes are not imported, and the program's notes are appended, each at the exact
    /// file's own place where the replay had one.
    /// </summary>
    internal static AnnotationPolicy AnnotationPolicyFor(
        DrawingProgram program, AnnotationPolicy? existing, string sheetSize)
    {
        var (sheetW, sheetH) = SheetDimensions(program, sheetSize);

        // The exact file's own notes are prose that does not survive JSON — they live
        // on the replay.
        var replayNotes = program.Replay is { Exact: true } record ? record.Notes : null;
        var notes = new List<PlannedNote>();
        foreach (var text in program.Notes)
        {
            // Notes are matched by trimmed, case-insensitive text, and only replay notes with a
            // position count; when two replay notes match, the first wins.
            var placed = replayNotes?.FirstOrDefault(n => string.Equals(n.Text.Trim(), text.Trim(),
                StringComparison.OrdinalIgnoreCase) && n.PositionMm != null);
            notes.Add(new PlannedNote
            {
                // The file's own prose as authored, written where the file had it
                // (the replay dispatch's convention).
                Text = placed?.Text is { Length: > 0 } authored ? authored : text,
                NormalizedPosition = placed?.PositionMm is { Length: >= 2 } at && sheetW > 0 && sheetH > 0
                    ? SheetGeometry.Normalized(at, sheetW, sheetH) : null,
                PlacementSource = placed != null ? "reference" : "program"
            });
        }

        return new AnnotationPolicy
        {
            ImportModelDimensions = false,
            ImportTolerances = false,
            ImportNotes = false,
            // These defaults are the plan's own — a plan without a policy leaves them at
            // the properties' defaults.
            CosmeticThreads = existing?.CosmeticThreads ?? true,
            InsertCenterMarks = existing?.InsertCenterMarks ?? false,
            InsertCenterLines = existing?.InsertCenterLines ?? false,
            MaxDimsPerView = existing?.MaxDimsPerView
                             ?? AnnotationPolicy.DefaultMaxDimsPerView,
            AddUndimensionedNote = false,
            // The co-authored work's prose, appended in the file's own wording at
            // the file's own places.
            CustomNotes = notes,
            // The existing notes zone stays as the fallback for the prose that had
            // no place of its own.
            NotesZone = existing?.NotesZone,
            NotesNormalizedPosition = notes.FirstOrDefault(n => n.NormalizedPosition != null)
                                      ?.NormalizedPosition
                ?? existing?.NotesNormalizedPosition,
            NoteFontName = existing?.NoteFontName
        };
    }

    /// <summary>
    /// The revision table the block layer fills and freezes — the stock's same
    /// one, landing the file's own authored columns and place (at the
    /// file's own relative position, by the same frame arithmetic reference
    /// dispatch uses), so a kept header table lands where the original
    /// sheet had it instead of at the stock's bottom-row default.
    /// </summary>
    internal static RevisionTablePlan? RevisionTableFor(
        DrawingProgram program, RevisionTablePlan? existing, string sheetSize)
    {
        // An assembly keeps the stock's typed table unchanged.
        if (program.Archetype.Archetype == "assembly") return existing;
        // The file's own tables are typed — a threads table, a general table, a
        // parameter/material table — and a revision table is only the one whose
        // type NAMES it.
        if (program.Replay is not { Exact: true } record)
            return program.TableHabit?.Carries("Revision") == false
                && existing != null ? null : existing;
        // The first table whose type contains "Revision" is taken; an exact replay with none drops
        // the revision table entirely.
        var revision = record.Tables.FirstOrDefault(t =>
            t.Type.Contains("Revision", StringComparison.OrdinalIgnoreCase));
        if (revision == null) return null;
        var (sheetW, sheetH) = SheetDimensions(program, sheetSize);
        // Empty replay columns fall back to the existing table's columns, or an empty list.
        var columns = revision.Columns.Count > 0 ? revision.Columns.ToList()
                      : existing?.Columns ?? [];
        return new RevisionTablePlan
        {
            Anchored = revision.Anchored ?? existing?.Anchored ?? false,
            AnchorType = existing?.AnchorType,
            NormalizedPosition = revision.PositionMm is not { Length: >= 2 } p || sheetW <= 0 || sheetH <= 0
                ? existing?.NormalizedPosition
                : SheetGeometry.Normalized(p, sheetW, sheetH),
            // The replay's own columns where it has any, the existing table's otherwise.
            Columns = columns,
            // The table's own form rides on its columns: when those are still
            // the ones it was authored WITH, the form stays; otherwise the stale
            // form is dropped and the generated shape stands.
            Form = existing is { Form: { } form } && System.Linq.Enumerable.SequenceEqual(
                       existing.Columns, columns, StringComparer.Ordinal)
                ? form : null,
            InitialRevision = existing?.InitialRevision
        };
    }

    /// <summary>
    /// The sheet's own paper dimensions in mm — the kept sheet's from an exact
    /// replay, the size token's otherwise.
    /// </summary>
    private static (double W, double H) SheetDimensions(DrawingProgram program, string sheetSize)
    {
        var (w, h) = SheetGeometry.ResolveMm(sheetSize);
        // An exact replay's own sheet dimensions win when both are positive, so normalized
        // positions follow the authored paper, not the size token.
        if (program.Replay is { Exact: true, SheetWidthMm: { } rw, SheetHeightMm: { } rh } && rw > 0 && rh > 0)
            return (rw, rh);
        return (w, h);
    }
}

/// <summary>
/// What the engine's layout settled on, in the vocabulary the stock speaks.
/// </summary>
public sealed record ProgramSheetLayout(
    string SheetName,
    string SheetSize,
    double Scale,
    double MinimumScale,
    IReadOnlyList<DrawingViewSpec> Views,
    bool Fits,
    string? Overflow,
    string? HabitRationale);
