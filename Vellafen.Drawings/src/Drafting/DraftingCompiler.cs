/*
 * Turns a summarised model and an optional set of learned drafting rules into a DrawingProgram in
 * one pass of `DraftingCompiler.Compile`. The pass settles the archetype and part type first, then
 * orientation, projection and views, then sheet and scale, then dimensions, and last the notes,
 * labels, view scales, display modes, styles and markers. Each stage writes into the shared
 * program and can read what the stages before it wrote. The order therefore matters: for example,
 * learned view scales multiply the final sheet scale, and the sheet-format lookup needs the
 * settled sheet size. The private helpers read rule values out of JSON nodes and either return
 * defaults or null, or edit the program in place.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Families;
using Vellafen.Drawings.Planning;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Drafting;

/// <summary>Compiles the model, the archetype, the learned rules and the family into a drawing program.</summary>
public static class DraftingCompiler
{
    /// <summary>
    /// Runs every stage against one DrawingProgram and returns it. A null input throws at once.
    /// Stages with no data either leave their part of the program at its default or add a marker. A
    /// missing envelope or missing geometry does not throw.
    /// </summary>
    public static DrawingProgram Compile(DraftingCompilerInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ModelContextSummary model = input.Model;

        var program = new DrawingProgram { Model = model.File };

        // 1. What the part is, and the part type it is drawn as.
        ArchetypeDecision archetype = ArchetypeClassifier.Classify(model);
        // A part type given in the input wins; only when it is null is the type derived from the
        // classified archetype.
        PartTypeDecision partType = input.PartType ?? PartTypeDecision.FromArchetype(archetype);
        program.Archetype = archetype;
        program.PartType = partType;
        program.Rationale.Add($"archetype {archetype.Archetype} ({archetype.Confidence:0.00}): "
            + string.Join("; ", archetype.Evidence));
        program.Rationale.Add("part type " + partType.Describe());
        // Only a close call is flagged: there must be a runner-up and a confidence below 0.75. A
        // confident classification with a runner-up, or a weak one with none, adds no marker.
        if (archetype.RunnerUp is not null && archetype.Confidence < 0.75)
        {
            program.Markers.Add(new ProgramMarker
            {
                Code = "archetype.ambiguous",
                Message = $"The part reads as {archetype.Archetype} but could be {archetype.RunnerUp}; "
                        + "the view set and dimension scheme follow the first.",
            });
        }

        // 2. The rules in scope for the part type, and the drafting values they give.
        var scope = RuleScopes.ForPartType(partType.Type);
        // With no scope for the part type, the drafting values are still read, under the "any"
        // scope.
        DraftingValues drafting = DraftingValues.For(input.DraftingStandard, input.Rules, scope ?? "any");
        // This lookup returns null when the part type has no scope or no rule set was given. Every
        // learned step that goes through it is then skipped, while the steps that call Find with
        // "any" still run.
        var Rule = (string path) =>
        {
            if (scope is null || input.Rules is null)
            {
                return null;
            }

            return input.Rules.Lookup(path, scope).Rule;
        };

        // 4. Orientation. A stated front view overrules the one the references learned.
        StandardRule? arrangement = input.PreferredFrontView is null
            ? Rule("learn.views.front") : null;
        // The learned arrangement is only looked up when no front view was stated, so the rule id
        // passed to the solver is null whenever the source is "user".
        string? stated = input.PreferredFrontView ?? arrangement?.Value?.GetValue<string>();
        program.Orientation = OrientationSolver.Solve(
            model, archetype, stated,
            input.PreferredFrontView != null ? "user" : "rule",
            arrangement?.Id);
        program.Rationale.Add($"front view {program.Orientation.Chosen.ModelView}: "
                              + program.Orientation.Step.Rationale);
        // The message reads the second-ranked candidate by index, so it relies on the solver
        // giving at least two candidates whenever it reports ambiguity.
        if (program.Orientation.Ambiguous)
        {
            program.Markers.Add(new ProgramMarker
            {
                Code = "orientation.ambiguous", View = "front",
                Message = $"{program.Orientation.Chosen.ModelView} and "
                          + $"{program.Orientation.Candidates[1].ModelView} score alike as the front "
                          + $"view; {program.Orientation.Chosen.ModelView} was taken.",
            });
        }

        // 5. The views this standard draws for the part, placed in the projection it draws in.
        // When the sheet solver settles on another scale, the views are solved again at it.
        StandardRule? standardViews = Rule("learn.views.set");
        // Only the first entry of the learned view-set array is used, and its "views" list becomes
        // the role names handed to the coverage solver. With no rule, the selection is null.
        List<string>? viewSelection = standardViews?.Value?.AsArray().FirstOrDefault()?["views"]?.AsArray()
            .Select(v => v!.GetValue<string>()).ToList();
        program.Projection = drafting.Text(FamilyClauses.SheetProjection);
        if (drafting.IsLearned(FamilyClauses.SheetProjection))
        {
            program.Rationale.Add($"views are projected in {program.Projection} angle, which is how the "
                                  + "references project theirs");
        }

        // The dimension text height is read once and passed to both coverage solves, so the first
        // solve and any re-solve size annotations alike.
        double textHeight = drafting.Mm(FamilyClauses.DimensionTextHeightMm);

        // Everything below that needs the part's full overall size is skipped together when
        // the envelope could not be read: there is nothing to derive a scale, a sheet or a
        // placement from.
        ExtentsMm? envelope = model.Geometry?.Envelope;
        // The scale learned from the references, applied when the request says nothing about
        // scale. It is matched against the part's own extent because that is what a reference's
        // scale is a ratio of.
        double sheetScale = input.RequestedScale ?? 1.0;
        // This resolves to the requested scale, else the learned scale matched to the part's span,
        // else null. With the 1.0 fallback below, the first solve runs at requested ?? learned ??
        // 1.0.
        double? preferredScale = input.RequestedScale ?? (envelope is null ? null
            : PreferredScale(Rule("learn.sheet.scale"), envelope));
        // The coverage input is kept so that its Scale can be compared with the sheet solver's
        // scale below. That comparison decides whether the views are solved again.
        var coverage = new ViewCoverageInput
        {
            Model = model, Archetype = archetype, Orientation = program.Orientation,
            LearnedViewRoles = viewSelection, LearnedViewRuleId = standardViews?.Id, Family = drafting.Family,
            TextHeightMm = textHeight,
            TheStandardSaysWhatGetsADetail = Rule("learn.views.detail_targets") is not null,
            Scale = preferredScale ?? sheetScale, FirstAngle = program.Projection == "first",
        };
        (List<ProgramView> views, List<ProgramMarker> proposed) = ViewCoverageSolver.Solve(coverage);
        // The proposed markers are kept only from this first solve; a re-solve at another scale
        // replaces the views alone.
        program.Views = views;
        program.Markers.AddRange(proposed);
        if (envelope is not null)
        {
            // 6. The dimension offsets the references keep, where the family learned them.
            FamilyClause firstOffset = FamilyClauses.DimensionFirstOffsetMinimumMm;
            FamilyClause pitch = FamilyClauses.DimensionPitchMm;
            // A dimension habit is recorded only when the family learned at least one of the two
            // offsets. The rule id comes from the first offset when it has one, and the reference
            // count is the larger of the two.
            if (drafting.IsLearned(firstOffset) || drafting.IsLearned(pitch))
            {
                program.DimensionHabit = new DimensionHabit
                {
                    RuleId = drafting.RuleIdFor(firstOffset) ?? drafting.RuleIdFor(pitch),
                    FirstOffsetMm = drafting.IsLearned(firstOffset) ? drafting.Mm(firstOffset) : null,
                    PitchMm = drafting.IsLearned(pitch) ? drafting.Mm(pitch) : null,
                    References = Math.Max(drafting.ReferencesFor(firstOffset), drafting.ReferencesFor(pitch)),
                };
            }

            // The sheet and the scale. A requested sheet or scale wins over a learned one.
            string? preferredSheet = PreferredSheet(Rule("learn.sheet.paper"));
            // A request overrides both learned preferences here, but the learned values are still
            // computed so PreferenceIsMeasured can check them.
            double? learnedPreferredScale = PreferredScale(Rule("learn.sheet.scale"), envelope);
            var scaleInput = new ScaleSheetInput
            {
                Envelope = envelope, Views = views, DraftingStandard = input.DraftingStandard,
                PreferredSheet = input.RequestedSheet ?? preferredSheet,
                PreferredScale = input.RequestedScale ?? learnedPreferredScale,
                // A requested sheet is fixed; a learned preference counts as measured only when
                // nothing was requested and the references also gave a view set.
                SheetIsFixed = input.RequestedSheet != null,
                PreferenceIsMeasured = input.RequestedSheet == null && input.RequestedScale == null
                    && preferredSheet != null && learnedPreferredScale.HasValue
                    && viewSelection is { Count: > 0 },
                FirstOffsetMm = drafting.Mm(firstOffset),
                PitchMm = drafting.Mm(pitch),
            };
            // The sheet solver gets the views from the first coverage solve, and its size, scale
            // and step become the program's own.
            ScaleSheetResult solved = ScaleSheetSolver.Solve(scaleInput);
            program.SheetSize = solved.SheetSize;
            program.Scale = solved.Scale;
            program.SheetStep = solved.Step;
            program.Rationale.Add(solved.Step.Rationale);
            // A sheet that does not fit is still used; the misfit is reported as a marker that
            // reuses the solver's rationale.
            if (!solved.Fits)
            {
                program.Markers.Add(new ProgramMarker { Code = "sheet.no_fit", Message = solved.Step.Rationale });
            }
            // The views were first solved at the scale the coverage input carried: the requested
            // scale, else the learned one, else 1.0. They are solved again only when the sheet
            // solver's scale differs from that value.
            if (Math.Abs(solved.Scale - coverage.Scale) > 1e-9)
            {
                (views, proposed) = ViewCoverageSolver.Solve(new ViewCoverageInput
                {
                    Model = model, Archetype = archetype, Orientation = program.Orientation,
                    LearnedViewRoles = viewSelection, LearnedViewRuleId = standardViews?.Id,
                    Family = drafting.Family, TextHeightMm = textHeight,
                    TheStandardSaysWhatGetsADetail = Rule("learn.views.detail_targets") is not null,
                    Scale = solved.Scale, FirstAngle = program.Projection == "first",
                });
                program.Views = views;
            }
        }
        else
        {
            program.Markers.Add(new ProgramMarker
            {
                Code = "model.no_envelope",
                Message = "The model envelope could not be read; sheet and scale are unmeasured.",
            });
        }

        // An assembly drawing is balloons over a BOM unless the standard shows otherwise.
        string? outrankedBy = AssemblyDrawingPolicy.OutrankedBy(Rule);
        // Balloons-only holds only for an assembly whose standard shows nothing that outranks the
        // balloons-over-BOM habit. When something does outrank it, the derived views and
        // dimensions are kept and the reason is written to the rationale.
        bool balloonsOnly = archetype.Archetype == "assembly" && outrankedBy == null;
        if (archetype.Archetype == "assembly" && outrankedBy != null)
        {
            program.Rationale.Add($"assembly: '{outrankedBy}' shows this standard's assembly drawings carry more "
                                  + "than balloons over a BOM, so the derived views and dimensions the procedure "
                                  + "proposed are kept");
        }

        if (balloonsOnly)
        {
            // The views to drop are copied into their own list first, because removing items from
            // program.Views while enumerating it would throw.
            List<ProgramView> dropped = program.Views
                .Where(v => v.Section is not null || v.Detail is not null || v.Role == "auxiliary")
                .ToList();
            foreach (var view in dropped)
            {
                program.Views.Remove(view);
            }
            // Dimensions and datums are cleared, and coverage is marked not applicable, so the
            // dimension stage below is skipped entirely for a balloons-only assembly.
            program.Dimensions.Clear();
            program.Datums.Clear();
            program.Coverage = new CoverageReport
            {
                NotApplicable = "an assembly drawing carries balloons over a BOM, not dimensions",
            };
            program.Rationale.Add("assembly: balloons over a BOM, so no section, detail or auxiliary views and no dimensions"
                                  + (dropped.Count > 0 ? $" ({dropped.Count} view(s) the procedure proposed were dropped)" : ""));
        }
        else if (model.Geometry is not null)
        {
            // 7. Dimensions: every intent to a degree of freedom, and the leftovers declared.
            DimensionSchemeResult scheme = DimensionSchemeCompiler.Compile(new DimensionSchemeInput
            {
                Geometry = model.Geometry,
                Archetype = archetype,
                Orientation = program.Orientation,
                Views = program.Views, Family = drafting.Family,
            });
            program.Datums = scheme.Datums;
            program.Dimensions = scheme.Dimensions;
            program.Coverage = scheme.Coverage;
            program.Markers.AddRange(scheme.Markers);
            // An exact replay needs three things in order: a learned dimension-records rule, a
            // transfer that returns a result, and a replay the transfer marked exact. The
            // requested sheet and scale are passed along so the replay cannot override them.
            if (Rule("learn.dimensions.records") is { } continuedScheme
                && DimensionTransfer.Apply(program, model.Geometry, continuedScheme, model.File) is not null
                && program.Replay is { Exact: true } scheming)
            {
                ReplayExactly(program, scheming, input.RequestedSheet, input.RequestedScale, drafting.Family);
            }

            // The scheme's notes are added after any replay, and the rationale reports the
            // scheme's own counts of intents, degrees of freedom and uncovered ones.
            program.Notes.AddRange(scheme.Notes);
            program.Rationale.Add($"{scheme.Dimensions.Count} dimension intents over {scheme.Coverage.DegreesOfFreedom} degrees of freedom "
                                  + $"({scheme.Coverage.Uncovered.Count} uncovered)");
        }

        // 8. The reference's general notes, to be drawn as given rather than authored.
        if (Rule("learn.notes.canon") is { } noteCanon && noteCanon.Value is JsonArray notes)
        {
            foreach (var note in notes)
            {
                // Entries with no text, or with an empty string, are skipped without a marker.
                var text = note?["text"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(text))
                {
                    // A missing "seen" counts as 0 and a missing "of" as 1. A note with neither
                    // count is therefore drawn but still flagged as a partial precedent, because 0
                    // is less than 1.
                    var (seen, of) = (note?["seen"]?.GetValue<int>() ?? 0,
                                       note?["of"]?.GetValue<int>() ?? 1);
                    // A part-specific note is never drawn; it only adds a marker, so it cannot
                    // leak another part's value onto this drawing.
                    if (note?["partSpecific"]?.GetValue<bool>() == true)
                    {
                        // A note read in one part tells for that part, not this one.
                        program.Markers.Add(new ProgramMarker
                        {
                            Code = "note.part_specific",
                            Message = $"The reference note \"{text}\" names a value that may not apply to this part.",
                        });
                    }
                    else
                    {
                        program.Notes.Add(text);
                        if (seen < of)
                        {
                            program.Markers.Add(new ProgramMarker
                            {
                                Code = "note.partial_precedent",
                                Message = $"\"{text}\" appears on {seen} of {of} references.",
                            });
                        }
                    }
                }
            }
        }

        // 9. The section labels the reference drawing used, applied to the authored sections in
        //    the same order the authoring enumerates them.
        JsonObject? sectionConvention = input.Rules?.Find("learn.sections.convention", "any")?.Value as JsonObject;
        // This convention is looked up with Find under "any" rather than through the scoped
        // lookup, so it applies even when the part type has no rule scope.
        if (sectionConvention?["labels"] is JsonArray convention)
        {
            // Each label keeps only the text before its first hyphen, trimmed, and is kept only if
            // that is a single character. Duplicates are dropped case-insensitively. For example,
            // ["A-A", "b-b", "B-B", "AA"] gives ["A", "b"].
            var labels = convention.OfType<JsonValue>()
                .Select(v => v.TryGetValue(out string? t) ? t : null)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t!.Split('-')[0].Trim())
                .Where(t => t.Length == 1)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Labels go to the section views in the order program.Views lists them. Sections
            // beyond the number of learned labels keep the labels they already had.
            int used = 0;
            foreach (var view in program.Views.Where(v => v.Section is not null))
            {
                if (used >= labels.Count)
                {
                    break;
                }
                view.Section!.Label = labels[used++];
            }
        }

        // 10. The scale the references draw each kind of view at, relative to the sheet scale.
        ApplyLearnedViewScales(program, Rule("learn.views.scale"));

        // 11. Detail targets learned from the references' detail regions.
        DetailTargetCompiler.Emit(program, model, Rule("learn.views.detail_targets"), drafting.Family);

        // 12. How the references show each kind of view.
        ApplyLearnedViewDisplay(program, Rule("learn.views.display"));

        // The annotations the learned rules ask for.
        AnnotationIntentCompiler.Emit(program, model, Rule);

        // 13. The document formatting the references share.
        program.DocumentStyle = CopiedStyle(input.Rules);

        // The layout habit the references share: where the front view sits, the gaps to its
        // projections and the corner of the pictorial.
        program.Layout = LayoutHabitOf(Rule("learn.views.layout"));

        // The table that graphs the standard's own heading blocks, where it draws one.
        program.TableHabit = TableHabitCompiler.Compile(Rule);
        // The learned view scales, detail targets, display modes and annotations above run after
        // the sheet solve and any replay, so program.Scale is final when view scales are
        // multiplied from it. The table habit adds a rationale line only when a habit was
        // compiled.
        if (program.TableHabit is { } habit)
        {
            program.Rationale.Add(TableHabitCompiler.Describe(habit));
        }

        // The corner the reference's general notes sit in.
        program.NotesAnchor = NotesAnchorOf(Rule("learn.notes.anchor"));
        // A notes anchor is null when no entry named a corner, and then no rationale is added.
        if (program.NotesAnchor is { } noteCorner)
        {
            program.Rationale.Add($"the notes block sits at the {noteCorner.Corner} of the sheet, "
                                  + "where the references put theirs");
        }

        // The dimension style the references share.
        program.DimensionStyle = DimensionStyleCompiler.Compile(Rule);
        if (program.DimensionStyle is { } readStyle)
        {
            program.Rationale.Add(DimensionStyleCompiler.Describe(readStyle));
        }

        // The number of dimensions the references put on each view.
        DimensionBudget.Apply(program, Rule("learn.dimensions.perView"));

        // The sheet-format file the references use for this sheet, when stated as a copied rule.
        StandardRule? formatFile = input.Rules?.Find("copy.sheet.format/"
            + SheetGeometry.PaperEnumFor(program.SheetSize), "any");
        // The format rule is keyed by the paper of the final program.SheetSize, so this lookup
        // must follow the sheet solve and any replay. It is used only when it comes from the
        // "copy" channel, and only its first listed file counts.
        if (formatFile is { Channel: "copy" } && formatFile.Value?["formatFiles"] is JsonArray files
            && files.FirstOrDefault() is JsonObject file)
        {
            // When no document preferences were copied, a fresh style is created just to carry the
            // sheet-format file, and the rationale below then reports zero properties and formats.
            program.DocumentStyle ??= new DocumentStyle();
            program.DocumentStyle.SheetFormatFileName = file["fileName"]?.GetValue<string>();
            program.DocumentStyle.SheetFormatSha256 = file["sha256"]?.GetValue<string>();
            program.DocumentStyle.SheetFormatRuleId = formatFile.Id;
        }
        if (program.DocumentStyle is not null)
        {
            program.Rationale.Add($"document style copied from the references: {program.DocumentStyle.Preferences.Count} properties, "
                                  + $"{program.DocumentStyle.TextFormats.Count} text formats");
        }

        // 14. Coverage awareness: flag parts whose dimension coverage cannot be verified.
        if (!Archetypes.ExactCompleteness.Contains(archetype.Archetype))
        {
            program.Markers.Add(new ProgramMarker
            {
                Code = "coverage.best_effort",
                Message = $"{archetype.Archetype} parts get a best-effort dimension scheme; check completeness by hand.",
            });
        }

        // The program is returned even when stages were skipped; the markers list what could not
        // be measured or applied.
        return program;
    }

    /// <summary>
    /// Draws each plain view of a learned role at the references' ratio to the sheet scale.
    /// Sections and details keep their own scale.
    /// </summary>
    private static void ApplyLearnedViewScales(DrawingProgram program, StandardRule? rule)
    {
        // A missing rule, or a rule value that is not an array, leaves every view at the scale it
        // was given.
        if (rule?.Value is not JsonArray entries)
        {
            return;
        }

        // These counters only choose which rationale lines to add; they do not change any view.
        int ownScale = 0;
        int heldAtSheet = 0;
        foreach (JsonObject entry in entries.OfType<JsonObject>())
        {
            string? role = RuleValue.Text(entry["role"]);
            if (role is null)
            {
                continue;
            }
            // An entry is skipped when its median ratio is missing, not numeric, zero or negative,
            // so a view can never get a zero or negative scale from here.
            if (RuleValue.Median(entry["ofSheetScale"]) is not double ratio || ratio <= 0)
            {
                continue;
            }

            // Views are matched to the role case-insensitively. When two entries name the same
            // role, the later entry's ratio overwrites the earlier one's.
            foreach (ProgramView view in program.Views.Where(v => v.Detail is null && v.Section is null
                         && string.Equals(v.Role, role, StringComparison.OrdinalIgnoreCase)))
            {
                // The scale is relative to the sheet. For example, a sheet at 0.5 with a ratio of
                // 2 draws the view at 1.0.
                view.Scale = program.Scale * ratio;
                // The rule id is recorded only on a view whose step does not already cite a rule,
                // so an earlier source is kept.
                view.Step.RuleId ??= rule.Id;
                // A ratio of exactly 1 still sets the scale explicitly; that is counted as holding
                // the view at the sheet scale rather than leaving it to inherit from its parent.
                if (ratio == 1)
                {
                    heldAtSheet++;
                }
                else
                {
                    ownScale++;
                }
            }
        }

        if (ownScale > 0)
        {
            program.Rationale.Add($"{ownScale} view(s) are drawn at their own scale rather than the sheet's, which is "
                                  + "how the references draw a view of that kind");
        }
        if (heldAtSheet > 0)
        {
            program.Rationale.Add($"{heldAtSheet} view(s) are held at the sheet scale so they do not inherit the scale of "
                                  + "the view they are projected from, which is how the references draw them");
        }
    }

    /// <summary>Shows each view of a learned role in the display mode the references use for it.</summary>
    private static void ApplyLearnedViewDisplay(DrawingProgram program, StandardRule? rule)
    {
        // Display modes apply to every view of the role, sections and details included, unlike the
        // learned scales, which skip them.
        if (rule?.Value is not JsonArray entries)
        {
            return;
        }

        int applied = 0;
        // Entries that are not JSON objects are passed over by OfType, so a malformed entry is
        // silently ignored.
        foreach (JsonObject entry in entries.OfType<JsonObject>())
        {
            string? role = RuleValue.Text(entry["role"]);
            if (role is null)
            {
                continue;
            }
            string? displayMode = RuleValue.Text(entry["displayMode"]);
            // An empty display mode is skipped as well as a missing one, so a view never gets an
            // empty mode from a rule.
            if (string.IsNullOrEmpty(displayMode))
            {
                continue;
            }

            // A later entry for the same role overwrites the earlier mode, and each assignment
            // adds to the applied count.
            foreach (ProgramView view in program.Views.Where(v =>
                         string.Equals(v.Role, role, StringComparison.OrdinalIgnoreCase)))
            {
                view.DisplayMode = displayMode;
                // As with scales, the rule id fills in only where the view's step cites none.
                view.Step.RuleId ??= rule.Id;
                applied++;
            }
        }

        if (applied > 0)
        {
            program.Rationale.Add($"{applied} view(s) are shown the way the references show a view of that kind, "
                                  + "which is what makes the pictorial read as a solid rather than an outline");
        }
    }

    /// <summary>The sheet corner most references put their notes in, with the mean offset from it.</summary>
    private static SheetCornerHabit? NotesAnchorOf(StandardRule? rule)
    {
        // A missing rule, or a value that is not an array, gives no anchor. The program then has
        // no notes corner at all.
        if (rule?.Value is not JsonArray entries)
        {
            return null;
        }

        // Corners are grouped ordinally, so "top-left" and "Top-Left" count apart. The groups are
        // sorted by size, and because LINQ ordering is stable, a tie goes to the corner that
        // appears first.
        var corners = entries.OfType<JsonObject>()
            .Select(entry => (Corner: RuleValue.Text(entry["corner"]), Offset: RuleValue.Pair(entry["offsetMm"])))
            .Where(entry => entry.Corner is not null)
            .GroupBy(entry => entry.Corner!, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .ToList();
        if (corners.Count == 0)
        {
            return null;
        }

        // For entries [BR, BR, TL] the top group is BR, with two references.
        var top = corners[0];
        // Only entries that gave an offset pair are averaged, so the offset can rest on fewer
        // entries than the reference count. When none gave one, the offset is null.
        List<double[]> offsets = top.Select(entry => entry.Offset).OfType<double[]>().ToList();
        // The mean is taken per axis: offsets (10, 20) and (14, 30) give (12, 25).
        return new SheetCornerHabit
        {
            RuleId = rule.Id,
            Corner = top.Key,
            OffsetMm = offsets.Count == 0 ? null
                : new[] { offsets.Average(offset => offset[0]), offsets.Average(offset => offset[1]) },
            References = top.Count(),
        };
    }

    /// <summary>The view layout the references share, or null when they state none of it.</summary>
    private static LayoutHabit? LayoutHabitOf(StandardRule? rule)
    {
        // A layout rule whose value is not an object gives no habit.
        if (rule?.Value is not JsonObject layout)
        {
            return null;
        }

        // The isometric corner and its offset come from the same nested object; when that object
        // is absent, both are null.
        var isometric = layout["isometricCorner"] as JsonObject;
        double[]? isoOffset = MedianPair(isometric?["offsetMm"]);
        // The reference count is the rule's corroboration total, not the number of samples behind
        // any one median.
        var habit = new LayoutHabit
        {
            RuleId = rule.Id,
            FrontFraction = MedianPair(layout["frontCentreFractionOfSheet"]),
            GapSideMm = MedianStat(layout["gapFrontToSideMm"]),
            GapTopMm = MedianStat(layout["gapFrontToTopMm"]),
            GapToRoleMm = GapToRole(layout["gapFrontToMm"]),
            OffsetFromFrontMm = OffsetFromFront(layout["offsetFromFrontMm"]),
            ExtentOfSpan = OffsetFromFront(layout["extentOfSpan"]),
            IsoCorner = isometric?["corner"]?.GetValue<string>(),
            IsoOffsetMm = isoOffset,
            References = rule.Corroboration.Of,
        };

        // Only a front position, a side or top gap, or an isometric corner keeps the habit.
        // Per-role gaps, offsets, spans or an isometric offset on their own return null.
        if (habit.FrontFraction != null || habit.GapSideMm.HasValue || habit.GapTopMm.HasValue || habit.IsoCorner != null)
        {
            return habit;
        }
        return null;
    }

    /// <summary>
    /// Builds a role-to-pair map that is keyed case-insensitively. It is empty, never null, when
    /// the node is not an object, so callers can index it without a null check. It is also used for
    /// the extent-of-span values.
    /// </summary>
    private static Dictionary<string, double[]> OffsetFromFront(JsonNode? node)
    {
        var result = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        if (node is not JsonObject byRole)
        {
            return result;
        }

        foreach (var (role, value) in byRole)
        {
            double[]? pair = RuleValue.Pair(value);
            // Pairs with fewer than two values are dropped, so every stored entry has an x and a
            // y.
            if (pair != null && pair.Length >= 2)
            {
                result[role] = pair;
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a role-to-gap map from each role's median. It is empty when the node is not an
    /// object, and case-insensitive like the offsets.
    /// </summary>
    private static Dictionary<string, double> GapToRole(JsonNode? node)
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (node is not JsonObject byRole)
        {
            return result;
        }

        foreach (var (role, value) in byRole)
        {
            // A median that is missing, not numeric, infinite or NaN drops that role, so every
            // stored gap is finite.
            if (RuleValue.Median(value) is double gap && double.IsFinite(gap))
            {
                result[role] = gap;
            }
        }
        return result;
    }

    /// <summary>The document preferences and text formats the references share, copied as they are.</summary>
    private static DocumentStyle? CopiedStyle(StandardRuleSet? rules)
    {
        // Both copied rules are looked up under "any", so document style does not depend on the
        // part type's scope.
        StandardRule? preferences = rules?.Find("copy.document.preferences", "any");
        // Without at least one preference the whole style is null, even when text formats were
        // learned.
        if (preferences?.Value is not JsonObject values || values.Count == 0)
        {
            return null;
        }

        var style = new DocumentStyle { RuleId = preferences.Id, References = preferences.Corroboration.Of };
        foreach (var (name, value) in values)
        {
            // Only string-valued preferences are copied; numbers, booleans and nested values are
            // left out.
            if (value is JsonValue text && text.TryGetValue<string>(out var preference))
            {
                style.Preferences[name] = preference;
            }
        }

        // Text formats are optional: a style with preferences but no formats rule is still
        // returned, with an empty format table.
        if (rules?.Find("copy.document.textFormats", "any")?.Value is JsonObject formats)
        {
            foreach (var (name, value) in formats)
            {
                if (value is JsonObject format)
                {
                    style.TextFormats[name] = new DdmTextFormat
                    {
                        TypeFace = format["typeFace"]?.GetValue<string>(),
                        CharHeightMm = format["charHeightMm"]?.GetValue<double?>(),
                        CharHeightPts = format["charHeightPts"]?.GetValue<int?>(),
                        Bold = format["bold"]?.GetValue<bool?>(),
                        Italic = format["italic"]?.GetValue<bool?>(),
                        Underline = format["underline"]?.GetValue<bool?>(),
                    };
                }
            }
        }
        // The returned style may still be extended later by the sheet-format step in Compile.
        return style;
    }

    /// <summary>
    /// Takes the sheet, scale and derived views of the reference drawing the dimensions were
    /// transferred from, and leaves out derived views the reference does not have.
    /// </summary>
    private static void ReplayExactly(DrawingProgram program, ReferenceReplay replay, string? requestedSheet,
                                      double? requestedScale, FamilyTable family)
    {
        // Each change is recorded as "old -> new" text. A non-empty list both replaces the sheet
        // step and extends the rationale.
        var changes = new List<string>();
        // A requested sheet is never replaced by the reference's sheet.
        if (requestedSheet is null)
        {
            string? sheet = SheetGeometry.TokenForPaperEnum(replay.PaperSize);
            if (sheet != null && sheet != program.SheetSize)
            {
                changes.Add("sheet " + program.SheetSize + " -> " + sheet);
                program.SheetSize = sheet;
            }
        }

        // The scale is replaced only when none was requested and the reference's scale is positive
        // and differs by more than 1e-9. For example, 0.5 replaces 1.0, but 0.5000000001 does not
        // replace 0.5.
        if (!requestedScale.HasValue && replay.Scale is double scale
            && scale > 0 && Math.Abs(scale - program.Scale) > 1e-9)
        {
            changes.Add($"scale {program.Scale:0.###} -> {scale:0.###}");
            program.Scale = scale;
        }

        // A reference view counts as derived when it carries a section line or a detail.
        bool referenceHasDerived = replay.Views.Any(v => v.SectionLines.Count > 0 || v.Detail is not null);
        bool assembly = program.Archetype.Archetype == "assembly";
        // Derived views are replayed only for parts that are not assemblies. For an assembly the
        // branch only records in the rationale whether the reference has derived views.
        if (assembly && !referenceHasDerived)
        {
            program.Rationale.Add("assembly: the sheet, scale and view positions of " + replay.Reference
                                  + " were replayed, its dimensions and derived views were not");
        }
        else if (referenceHasDerived && assembly)
        {
            program.Rationale.Add("assembly: '" + replay.Reference + "' carries section or detail views, so this "
                                  + "standard's assembly drawings get them rather than balloons alone");
        }
        else
        {
            ReplayDerivedViews(program, replay, family);
        }

        // Reference view types are compared ordinally with program view roles, so the case must
        // match exactly.
        List<string> referenceTypes = replay.Views.Select(v => v.Type).ToList();
        List<ProgramView> omitted = program.Views
            .Where(v => (v.Role is "section" or "detail" or "auxiliary")
                        && !referenceTypes.Contains(v.Role, StringComparer.Ordinal))
            .ToList();
        // Dropping a view also drops every dimension placed on it, so no dimension is left
        // pointing at a missing view.
        foreach (ProgramView view in omitted)
        {
            program.Views.Remove(view);
            // The omitted list was built before this loop, so removing views here does not disturb
            // the enumeration.
            program.Dimensions.RemoveAll(d => d.View == view.Id);
        }

        if (omitted.Count > 0)
        {
            program.Markers.Add(new ProgramMarker
            {
                Code = "view.reference_omits",
                Message = string.Join(", ", omitted.Select(v => v.Role))
                          + " view(s) the drafting procedure would add are not on '" + replay.Reference
                          + "' and were left out to match it.",
            });
        }

        // The sheet step is rewritten only when the sheet or scale actually changed; otherwise the
        // sheet solver's step stands.
        if (changes.Count > 0)
        {
            program.SheetStep = new ProgramStep
            {
                Source = "rule", RuleId = replay.RuleId,
                Rationale = "as drawn on " + replay.Reference + ": " + string.Join(", ", changes),
            };
        }

        program.Rationale.Add($"layout replayed from {replay.Reference}: {replay.Views.Count} view position(s)"
                              + (changes.Count > 0 ? ", " + string.Join(", ", changes) : "")
                              + (omitted.Count > 0 ? $", {omitted.Count} view(s) left out" : ""));
    }

    /// <summary>Cuts the sections and places the details where the reference drawing has them.</summary>
    private static void ReplayDerivedViews(DrawingProgram program, ReferenceReplay replay, FamilyTable family)
    {
        // Each reference view that carries a section line or a detail is matched to a parent view
        // in this program before anything is cut or placed.
        foreach (ReplayView parentRef in replay.Views.Where(v => v.SectionLines.Count > 0 || v.Detail is not null))
        {
            // The parent is the first plain view looking in the reference view's direction.
            // Failing that, it is the front view.
            ProgramView? parent = program.Views.FirstOrDefault(v => v.Section is null && v.Detail is null
                                                                    && v.Direction == parentRef.Direction)
                                  ?? program.Views.FirstOrDefault(v => v.Role == "front");
            // A parent with fewer than two plane axes cannot map view coordinates onto the model,
            // so that reference view is skipped.
            if (parent is null || parent.PlaneAxes.Length < 2)
            {
                continue;
            }

            // Missing plane signs or too few of them default to (1, 1), so view coordinates are
            // then taken as they stand.
            int[] signs = parent.PlaneSigns is { Length: >= 2 } planeSigns ? planeSigns : new[] { 1, 1 };

            foreach (ReplaySectionLine line in parentRef.SectionLines)
            {
                double[]? lineMm = line.LineViewMm;
                if (lineMm is null || lineMm.Length < 4)
                {
                    continue;
                }

                // A line whose vertical run exceeds its horizontal run is vertical. For example,
                // (10, 0) to (10, 50) has a run of 0 against 50.
                bool vertical = Math.Abs(lineMm[2] - lineMm[0]) < Math.Abs(lineMm[3] - lineMm[1]);
                // A vertical line cuts across the parent's first plane axis at its x; a horizontal
                // line cuts across the second at its y.
                int cutAxis = vertical ? parent.PlaneAxes[0] : parent.PlaneAxes[1];
                // With the line above and a first sign of -1, the cut is made at -10 mm.
                double cutAt = vertical ? lineMm[0] * signs[0] : lineMm[1] * signs[1];
                // A reference label such as "B-B" gives "B"; a blank label takes the family's next
                // section letter.
                string label = string.IsNullOrWhiteSpace(line.Label)
                    ? ViewCoverageSolver.SectionLetter(family)
                    : line.Label.Trim().Split('-')[0].Trim();

                // A section is reused by label when one matches case-insensitively. Otherwise the
                // first section whose label matches none of the reference's labels is taken over
                // and relabelled.
                ProgramView? section = program.Views.FirstOrDefault(v => v.Section is not null
                                           && string.Equals(v.Section.Label, label, StringComparison.OrdinalIgnoreCase))
                                       ?? program.Views.FirstOrDefault(v => v.Section is not null
                                           && !replay.Views.Any(rv => rv.SectionLines.Any(sl =>
                                               string.Equals(sl.Label?.Split('-')[0].Trim(), v.Section.Label,
                                                             StringComparison.OrdinalIgnoreCase))));
                // When no section can be reused, a new full section is created, looking along the
                // cut axis.
                if (section is null)
                {
                    section = new ProgramView
                    {
                        Id = "section-" + label, Role = "section",
                        ViewAxis = cutAxis, ViewSign = 1, PlaneAxes = DraftingGeometry.PlaneAxes(cutAxis),
                        Parent = parent.Id,
                        Section = new SectionSpec { Label = label, Kind = "full" },
                        Step = new ProgramStep
                        {
                            Source = "rule", RuleId = replay.RuleId,
                            Rationale = $"section {label}-{label} as cut on {replay.Reference}",
                        },
                    };
                    program.Views.Add(section);
                }

                // Parent, cut axis, cut position and label are set again even on a reused section,
                // so it follows the reference.
                section.Parent = parent.Id;
                section.Section!.CutAxis = cutAxis;
                section.Section.CutAtMm = ProgramPrecision.Of(cutAt);
                section.Section.Label = label;
                section.Step = new ProgramStep
                {
                    Source = "rule", RuleId = replay.RuleId,
                    Rationale = $"section {label}-{label} cut along {GeometryAxis.Name(cutAxis)}={cutAt:0.##} mm as on {replay.Reference}",
                };
            }

            ReplayDetail? detail = parentRef.Detail;
            // A detail needs both a centre with at least two coordinates and a radius; without
            // them the reference view adds no detail.
            if (detail?.CenterViewMm is not { Length: >= 2 } centre || detail.RadiusViewMm is not double radius)
            {
                continue;
            }

            // The label is the first word of the first detail label, else the family's next detail
            // letter.
            string detailLabel = detail.Labels.FirstOrDefault()?.Trim().Split(' ')[0]
                                 ?? ViewCoverageSolver.DetailLetter(family);
            // The reference's detail view is matched by name. When the reference has only one
            // detail view, it is taken whatever its name.
            ReplayView? detailRef = replay.Views.FirstOrDefault(v => v.Type == "detail"
                && (v.Name.Contains(detailLabel, StringComparison.OrdinalIgnoreCase)
                    || replay.Views.Count(x => x.Type == "detail") == 1));

            // The 2D centre is lifted into model coordinates through the parent's plane axes and
            // signs, with zero along the view axis. For example, (5, 8) with axes [0, 2], signs
            // [1, -1] and view axis 1 gives (5, 0, -8).
            var centreMm = new double[3];
            centreMm[parent.PlaneAxes[0]] = centre[0] * signs[0];
            centreMm[parent.PlaneAxes[1]] = centre[1] * signs[1];
            centreMm[parent.ViewAxis] = 0;

            // Only the first existing detail view is reused, so every replayed detail writes into
            // that one view rather than into one view per label.
            ProgramView? detailView = program.Views.FirstOrDefault(v => v.Detail is not null);
            if (detailView is null)
            {
                detailView = new ProgramView
                {
                    Id = "detail-" + detailLabel, Role = "detail",
                    ViewAxis = parent.ViewAxis, ViewSign = parent.ViewSign,
                    PlaneAxes = parent.PlaneAxes, PlaneSigns = signs,
                    Parent = parent.Id,
                    Detail = new DetailSpec { Label = detailLabel },
                    Step = new ProgramStep
                    {
                        Source = "rule", RuleId = replay.RuleId,
                        Rationale = "detail " + detailLabel + " as drawn on " + replay.Reference,
                    },
                };
                program.Views.Add(detailView);
            }

            detailView.Parent = parent.Id;
            detailView.Detail!.CenterMm = centreMm;
            detailView.Detail.RadiusMm = ProgramPrecision.Of(radius);
            detailView.Detail.Label = detailLabel;
            // The reference view's scale wins when it is positive; otherwise the detail keeps the
            // scale it already had.
            double detailScale = detailRef?.Scale is double referenceScale && referenceScale > 0
                ? referenceScale
                : detailView.Detail.Scale;
            // A zero or negative result leaves both the detail's scale and the view's scale as
            // they were.
            if (detailScale > 0)
            {
                detailView.Detail.Scale = detailScale;
                detailView.Scale = detailScale;
            }
            detailView.Step = new ProgramStep
            {
                Source = "rule", RuleId = replay.RuleId,
                Rationale = $"detail {detailLabel} at ({centreMm[0]:0.#}, {centreMm[1]:0.#}, {centreMm[2]:0.#}) r={radius:0.#} mm as drawn on {replay.Reference}",
            };
        }
    }

    /// <summary>The sheet token of the paper size the references draw on first.</summary>
    private static string? PreferredSheet(StandardRule? paper)
    {
        // Only the first entry's paper size is read; the sheet token for it comes from
        // SheetGeometry, which receives null when the rule is absent.
        string? paperSize = paper?.Value?.AsArray().FirstOrDefault()?["paperSize"]?.GetValue<string>();
        return SheetGeometry.TokenForPaperEnum(paperSize);
    }

    /// <summary>The reference scale whose largest view extent is nearest the part's largest span.</summary>
    private static double? PreferredScale(StandardRule? scale, ExtentsMm envelope)
    {
        // No rule or an empty sample list gives no preference, and the caller then falls back to
        // 1.0 for the coverage solve.
        JsonArray? samples = scale?.Value?.AsArray();
        if (samples is null || samples.Count == 0)
        {
            return null;
        }

        // Samples without a parsable ratio are dropped. Those without an extent sort last. When
        // none remain, the default tuple yields a null ratio. For example, a span of 100 with
        // samples "1:2" at 180 and "1:1" at 95 picks 1.0.
        return samples
            .Select(s => (Ratio: ParseRatio(s?["scale"]?.GetValue<string>()),
                          Extent: s?["largestViewExtentMm"]?.GetValue<double?>()))
            .Where(s => s.Ratio.HasValue)
            .OrderBy(s => s.Extent is double extent ? Math.Abs(extent - envelope.LargestSpan) : double.MaxValue)
            .FirstOrDefault().Ratio;
    }

    /// <summary>
    /// Reads an "a:b" scale as a/b in the invariant culture: "1:2" gives 0.5 and "2:1" gives 2. It
    /// returns null for empty text, for anything other than exactly two parts, for a non-number, or
    /// for a denominator of zero or less.
    /// </summary>
    private static double? ParseRatio(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Splitting on ':' means "1:2:3" and a bare "1" are both rejected by the part count.
        string[] parts = text.Split(':');
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double numerator)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double denominator)
            || denominator <= 0)
        {
            return null;
        }
        // The numerator is not range-checked, so "0:1" gives 0; PreferredScale passes that through
        // as a preference.
        return numerator / denominator;
    }

    /// <summary>The "median" of a statistics object.</summary>
    internal static double? MedianStat(JsonNode? stats)
    {
        // It returns null unless the node is an object with a numeric "median"; a string median
        // also gives null.
        if (stats is JsonObject values && values["median"] is JsonValue median
            && median.TryGetValue<double>(out var value))
        {
            return value;
        }
        return null;
    }

    /// <summary>The per-axis median of a list of [x, y] samples.</summary>
    internal static double[]? MedianPair(JsonNode? samples)
    {
        // Null, non-array and empty inputs give null, the same as an array with no usable pairs.
        if (samples is not JsonArray pairs || pairs.Count == 0)
        {
            return null;
        }
        var xs = new List<double>();
        var ys = new List<double>();
        // Elements that are not arrays, that have fewer than two items, or whose first two items
        // are not numeric are skipped.
        foreach (var pair in pairs.OfType<JsonArray>())
        {
            if (pair.Count >= 2
                && pair[0] is JsonValue a && a.TryGetValue<double>(out var x)
                && pair[1] is JsonValue b && b.TryGetValue<double>(out var y))
            {
                xs.Add(x);
                ys.Add(y);
            }
        }
        // When every sample was unusable there is no median, so null is returned rather than
        // indexing an empty list.
        if (xs.Count == 0)
        {
            return null;
        }
        xs.Sort();
        ys.Sort();
        // The x and y values are sorted separately, so the result can mix coordinates from
        // different samples. With an even count the upper middle value is taken: xs [1, 3, 5, 7]
        // gives 5.
        return [xs[xs.Count / 2], ys[ys.Count / 2]];
    }
}
