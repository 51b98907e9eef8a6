/*
 * Writes a drawing sheet's own text and tables once its views are placed. It first drops planned
 * notes that the tolerance block, the sheet format or the stock proprietary block already state.
 * It then fills and binds the title block, lays out and writes the general notes against measured
 * keep-outs, and inserts and seats the revision table. After that it writes each view's feature
 * callouts and stacked callout notes, inserts the BOM, and finally deletes assembly views that
 * carry no balloon. WriteSheetAnnotations runs these steps in a fixed order, because later steps
 * read the sheet back and depend on what earlier ones removed, wrote or measured. Planned notes
 * are removed from plan.AnnotationPolicy.CustomNotes in place, and every outcome is reported
 * through the warnings and created lists and the caveats of the shared SheetOutcome.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Planning;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// Title block, notes and revision table — the sheet's own text and tables,
    /// written once every view is in place.
    /// </summary>
    internal static class DrawingAnnotationStage
    {
        // Fallback seat size for a feature callout whose extent cannot be read.
        private const double CalloutFallbackWidthMetres = 0.060;
        /// <summary>
        /// WriteViewCalloutNotes uses these when note.GetExtent throws or returns fewer than six
        /// values. The seat search and the fence committed for that callout then work with a 60 mm
        /// by 6 mm box.
        /// </summary>
        private const double CalloutFallbackHeightMetres = 0.006;

        // Fallback seat size for a stacked callout note whose extent cannot be read.
        private const double StackedNoteFallbackWidthMetres = 0.020;
        /// <summary>
        /// Passed as one pair to ViewNoteSeat.Beside for every stacked callout note, giving a 20 mm
        /// by 6 mm box.
        /// </summary>
        private const double StackedNoteFallbackHeightMetres = 0.006;

        /// <summary>
        /// Changes its inputs as it goes: plan.AnnotationPolicy.CustomNotes loses every note found
        /// to be redundant, sheetPlan.Views may have entries marked not required, and run collects
        /// warnings, created lines and caveats. A null or empty toleranceBlock skips the tolerance
        /// suppression, and onStep is only forwarded to BomInserter.Insert.
        /// </summary>
        public static void WriteSheetAnnotations(
            ISldWorks swApp,
            IModelDoc2 drawingModelDoc,
            IDrawingDoc drawing,
            string drawingPath,
            DrawingPlan plan,
            DrawingSheetPlan sheetPlan,
            IReadOnlyDictionary<string, IView> viewsByPlannedId,
            WrapperResolver resolver,
            bool stockFormatAttached,
            double sheetW,
            double sheetH,
            IReadOnlyList<double[]> placementKeepOuts,
            double borderMarginMetres,
            SheetOutcome run,
            IReadOnlyDictionary<string, string>? toleranceBlock = null,
            Action<PipelineStep>? onStep = null)
        {
            // Both lists belong to run, so whatever is added to them here lands on the sheet
            // outcome directly; created receives a line for each callout written and for each view
            // removed.
            List<string> created = run.CreatedViews, warnings = run.Warnings;

            // ---- drop a note the tolerance block above already states ------
            //
            // This has to run before TitleBlockCoverage.Report counts notes: a
            // limit the block carries is not missing, it is already on the
            // drawing, and a report that counted it next would tell the user to
            // write it down a second time.
            SuppressNotesTheToleranceBlockAlreadyStates(plan, toleranceBlock, warnings);

            // Collected before any of our own annotations exist.
            var sheetNotes = SheetNoteReader.CollectSheetNoteTexts(drawingModelDoc);

            // A learned note the sheet format already carries is written once,
            // by the format.
            if (plan.AnnotationPolicy is { CustomNotes: { Count: > 0 } } dedupePolicy)
            {
                // Dedupe is given the resolved text of every note the sheet carried before this
                // stage wrote anything, so a note added later in this method can never count as
                // the format's own. Only the entries it reports as Suppressed are removed.
                var deduped = SheetFormatNoteDeduper.Dedupe(
                    dedupePolicy.CustomNotes, sheetNotes.Select(n => n.Resolved));
                if (deduped.Suppressed.Count > 0)
                {
                    foreach (var note in deduped.Suppressed)
                    {
                        // The removal is from the policy's own list, so every later step here no
                        // longer sees these notes, including LeaveToTheFormatWhatItPrints,
                        // NoteLayoutRepair.Repair and AnnotationWriter.WriteNotes.
                        dedupePolicy.CustomNotes.Remove(note);
                    }

                    // One warning covers the whole batch, with each suppressed text quoted and the
                    // quotes joined by ' | '.
                    warnings.Add(
                        $"{deduped.Suppressed.Count} learned note(s) already embedded in the sheet format — not duplicated: "
                        + string.Join(" | ", deduped.Suppressed.Select(s => DrawingText.Quote(s.Text))));
                }
            }

            // Falling back to the generic template is a licence question the model
            // answered by failing, not a geometric inconvenience — say so on the
            // run rather than leaving it buried in the warning list above.
            var tierWarning = TemplateTier.GenericTierWarning(plan);
            // A null result means the plan raised no tier warning, and nothing is added.
            if (tierWarning != null)
            {
                warnings.Add(tierWarning);
            }

            // ---- learned proprietary note ----------------------------------
            //
            // A learned confidentiality notice is folded into the stock
            // PROPRIETARY block's company placeholders instead, and removed from
            // the free-note list so it is written exactly once.
            if (stockFormatAttached && plan.AnnotationPolicy is { CustomNotes: { Count: > 0 } notes })
            {
                // Reached only when the stock format is attached and the plan has at least one
                // custom note. The pattern variable notes is the same list as CustomNotes, so
                // removing from it changes the plan.
                var proprietaryNote = SheetFormatPlaceholders.FindProprietaryNote(notes);
                // The note is dropped only when FillCompanyPlaceholders reports success. When it
                // returns false, the note stays in the free-note list, so the notice is still
                // written as a note.
                if (proprietaryNote is { } entry
                    && TitleBlockWriter.FillCompanyPlaceholders(drawingModelDoc, entry.Company, warnings))
                {
                    notes.Remove(entry.Note);
                    warnings.Add(
                        "learned proprietary note merged into the stock PROPRIETARY block (company: "
                        + entry.Company + ") — not duplicated as a free note");
                }
            }

            // Whenever the stock block is on the sheet it is completed from
            // whatever the model knows, and when the model names no company the
            // notice is still written with the owner the block was designed
            // around (SheetFormatPlaceholders.OwnerOr).
            if (stockFormatAttached)
            {
                // This runs whether or not the proprietary note above was merged. With a merged
                // note, FillCompanyPlaceholders is therefore called twice: first with the note's
                // company, then with the owner resolved here.
                var knownCompany = SheetFormatPlaceholders.ResolveCompanyName(plan);
                // OwnerOr yields a name even when knownCompany is null, which is why the warning
                // below can quote the owner that was written.
                var owner = SheetFormatPlaceholders.OwnerOr(knownCompany);
                // The warning is raised only when the fill succeeded and the plan knew no company.
                // A failed fill raises nothing here; FillCompanyPlaceholders receives the same
                // warnings list.
                if (TitleBlockWriter.FillCompanyPlaceholders(drawingModelDoc, owner, warnings)
                    && knownCompany == null)
                {
                    warnings.Add(
                        "proprietary note: no company name is known, so the notice was written without one (\""
                        + owner + "\") — set a Company custom property on the model to name the owner");
                }
            }

            // titleCells is the record every later title-block step works from: binding, the
            // visibility check, invisible-field detection and the coverage report. sheetNotes is
            // still the snapshot taken before this stage wrote anything.
            var titleCells = TitleBlockWriter.WriteTitleBlock(
                drawingModelDoc,
                plan.TitleBlock,
                warnings,
                sheetNotes);

            // Of this outcome only Relinked is read afterwards, and only to word the exact-replay
            // warning.
            var numberOutcome = TitleBlockNumber.ShowOriginal(drawingModelDoc, drawingPath, warnings);

            // A value wider than its cell flows into the neighbours.
            run.Caveats = run.Caveats.OverrunTheirCells(
                DrawingNumberCell.Fit(drawingModelDoc, sheetW, warnings));

            // ---- every sheet's title block ------------------------------
            //
            // Once per drawing, not per sheet: each sheet binds its own cells.
            // An exact replay of a reference drawing keeps the reference's
            // links as they were.
            IReadOnlyList<string> sheetNumberCells = Array.Empty<string>();
            // plan.Program may be null, in which case replay is null and the cells are bound
            // normally.
            var replay = plan.Program?.Replay;
            // An exact replay leaves sheetNumberCells empty. Every blank cell is then reported as
            // not printed, and none is reported as a sample left in.
            if (replay is { Exact: true })
            {
                warnings.Add(
                    "title block: the cells stay linked exactly as on '" + replay.Reference + "'"
                    + (numberOutcome.Relinked > 0
                        ? ", apart from the drawing number, which shows this drawing's number instead of its file name"
                        : "")
                    + "; blank cells were not rebound and label cells were not relinked");
            }
            else
            {
                // The cells Bind returns are excluded from the NotPrinted caveat further down and
                // are passed to SamplesLeftIn instead.
                sheetNumberCells = EverySheetsTitleBlock.Bind(drawingModelDoc, titleCells, warnings);
            }

            // This runs after the title block has been written and bound, and the method reads the
            // sheet afresh. A note is therefore dropped when the field it states is printed now,
            // including text this stage itself just wrote into the format's cells.
            LeaveToTheFormatWhatItPrints(drawingModelDoc, plan, warnings);

            // The safe area every note is repaired against.
            var sheetArea = SheetFormatCatalog.SafeArea(sheetPlan.Size);
            // Print ownership: only a band inked by the sheet format is the
            // format's to repair.
            var sheetFormatInk = NoteLayoutRepair.FilterBandBoxes(
                SheetNoteReader.CollectSheetNoteBoxesNormalized(drawingModelDoc, sheetW, sheetH),
                sheetArea,
                0.4);
            // The revision strip is a supplementary keep-out for the notes.
            var revisionKeepOut = GenerationKeepOuts.RevisionStrip(stockFormatAttached);
            AnnotationWriter.NotesColumnContext? notesColumn = null;
            // Layout repair and the notes column are prepared only when some custom note survived
            // the pruning above. Otherwise notesColumn stays null for WriteNotes.
            if (plan.AnnotationPolicy is { CustomNotes: { Count: > 0 } })
            {
                // Going by the indexing below, the first zone is the safe area used for repair,
                // and any further zones together form the contact block.
                var repairZones = GenerationKeepOuts.BuildNoteRepairZones(
                    stockFormatAttached, sheetPlan.Size, plan, revisionKeepOut);
                // An empty zone list yields a zero-sized zone rather than null, so Repair always
                // receives a zone.
                var repairSafeArea = repairZones.Count > 0
                    ? repairZones[0]
                    : new SheetFormatCatalog.Zone(0, 0, 0, 0);
                // GetRange(1, Count - 1) takes every zone after the first; with three zones that
                // is zones 1 and 2. A single zone leaves the contact block null.
                var repairContactBlock = repairZones.Count > 1
                    ? repairZones.GetRange(1, repairZones.Count - 1)
                    : null;
                // Repair works on the live CustomNotes list, and the warnings it returns are
                // appended in order. A plan that sets no note font height passes 0 to it.
                warnings.AddRange(NoteLayoutRepair.Repair(
                    plan.AnnotationPolicy.CustomNotes, sheetArea, repairSafeArea, sheetW,
                    repairContactBlock, sheetFormatInk, sheetH,
                    plan.AnnotationPolicy.NoteFontHeightMm ?? 0d));
                // The limit the notes column must not run past: the top of the
                // revision strip when there is one, the bottom of the safe area
                // otherwise.
                var notesArea = NoteLayoutRepair.NotesAreaAnchorRight(repairZones, sheetFormatInk, sheetArea);
                // The pattern binds the revision strip's box as rekTop, so its Top is read only
                // when a strip exists.
                double notesTop = revisionKeepOut is { } rekTop ? rekTop.Top : sheetArea.Bottom;
                notesColumn = new AnnotationWriter.NotesColumnContext(notesArea, notesTop);
            }
            // This is built whether or not custom notes exist, because WriteViewCalloutNotes also
            // fences feature callouts and callout notes with it.
            var noteKeepOuts = GenerationKeepOuts.BuildNoteKeepOuts(
                placementKeepOuts, sheetFormatInk, revisionKeepOut, sheetW, sheetH);
            // Everything a note must keep clear of, read from the sheet
            // itself as well as from what was committed: a view's outline
            // and every dimension's own text box, read off the view.
            var viewOutlines = ViewOutlinesMetres(viewsByPlannedId, warnings);
            // Every dimension text of every placed view is probed once here. The same list feeds
            // the general-note keep-outs and, through InkOf, the dimension ink that fences the
            // callouts later.
            var dimensionTexts = viewsByPlannedId.Values
                .SelectMany(DrawingDocumentProbe.DimensionTexts)
                .ToList();
            // Only the boxes are needed for notes and tables; the full records are kept for InkOf
            // further down.
            var dimensionText = dimensionTexts.Select(t => t.Box).ToList();

            // viewOutlines.Values is copied into a new list. Views whose outline could not be read
            // are absent from the dictionary, so general notes are not kept clear of them.
            var measuredKeepOuts = GenerationKeepOuts.BuildGeneralNoteKeepOuts(
                noteKeepOuts, new List<double[]>(viewOutlines.Values), dimensionText);

            // The selection is cleared before notes are inserted, as it is again before every
            // InsertNote in the callout loops.
            drawingModelDoc.ClearSelection2(true);
            // measuredKeepOuts combines the placement, format-ink and revision-strip keep-outs
            // with the view outlines and dimension text boxes. notesColumn is null when no custom
            // notes remain.
            AnnotationWriter.WriteNotes(
                drawingModelDoc, plan.AnnotationPolicy, sheetW, sheetH, warnings, measuredKeepOuts, resolver,
                notesColumn, borderMarginMetres);

            // What this stage printed, and which title-block cells now carry text
            // — read back rather than inferred. Anything left blank is then
            // tested against what the notes stated: one carrying its field says a
            // cell did not take, which is different from one the model never had.
            var sheetTextsAfterWrite = SheetNoteReader.CollectSheetNoteTexts(drawingModelDoc);
            // This second snapshot, taken after the notes are written, is what every check below
            // tests against. Testing against the first snapshot would report cells filled in this
            // stage as blank.
            var cellsLeft = TitleBlockWriter.VerifyTitleBlockVisibility(drawingModelDoc, titleCells, sheetTextsAfterWrite, warnings);
            // Blank cells are split case-insensitively: those not among sheetNumberCells become
            // NotPrinted caveats, and SamplesLeftIn receives every sheet-number cell. For example,
            // cellsLeft {A, B} with sheetNumberCells {b, C} gives NotPrinted {A} and SamplesLeftIn
            // {b, C}.
            run.Caveats = run.Caveats
                .NotPrinted(cellsLeft.Except(sheetNumberCells, StringComparer.OrdinalIgnoreCase))
                .SamplesLeftIn(sheetNumberCells);

            var invisible = TitleBlockVerifier.FindInvisibleFields(titleCells, sheetTextsAfterWrite);
            // The names of fields the format itself prints are passed in, so the report does not
            // list them as missing. A null report means there is nothing to add.
            var coverage = TitleBlockCoverage.Report(plan.TitleBlock, titleCells, invisible, FormatResolvedFields(sheetTextsAfterWrite));
            if (coverage != null)
            {
                warnings.Add(coverage);
            }

            // The planning warning is written even when the table is then withheld, so a customer
            // template still records what was planned and that nothing was inserted.
            var revisionTableRecipe = plan.RevisionTable;
            if (revisionTableRecipe != null)
            {
                // The position clause appears only when NormalizedPosition has at least two
                // values. Each value is shown with at most three decimals, for example ' at (0.85,
                // 0.1) of the sheet'.
                warnings.Add(
                    $"revision table: planned with {revisionTableRecipe.Columns.Count} column(s)"
                    + (revisionTableRecipe.NormalizedPosition is [var rx, var ry, ..]
                        ? $" at ({rx:0.###}, {ry:0.###}) of the sheet"
                        : "")
                    + (ShouldInsertRevisionTable(plan.Meta.TemplateSource)
                        ? ""
                        : " — not inserted on a " + plan.Meta.TemplateSource + " template"));
            }

            // The room the tables are placed in: the sheet's obstacles and the
            // measured title-block floor.
            var tableFrame = new TableRoom(
                GenerationKeepOuts.TableObstacles(
                        stockFormatAttached, sheetPlan.Size, sheetW, sheetH, plan,
                        stockFormatAttached ? FormatSketchLines.RulingOf(drawing, sheetW, sheetH) : null,
                        viewOutlines, dimensionText),
                TitleBlockTextFitter.FloorOn(drawing, warnings));

            // Whether the sheet already carries its own revision seats, read
            // before the revision table is inserted.
            var sheetHasOwnRevisionSeats = RevisionBlankRows.OnTheSheet(drawing) is not null;

            // This uses the same predicate as the warning above, so the ' — not inserted' wording
            // always matches what happens here.
            if (ShouldInsertRevisionTable(plan.Meta.TemplateSource))
            {
                // InsertRevisionTable returns at once when plan.RevisionTable is null. It catches
                // its own exceptions and reports through run, so this stage continues either way.
                InsertRevisionTable(swApp, drawingModelDoc, drawing, plan.RevisionTable, sheetW, sheetH, resolver, run, tableFrame);
            }

            // ---- release row into the title block's revision seat ------
            //
            // Every revision that needed a table has one, and what is left — the
            // initial revision pending before anything released the file — is
            // whatever the title block still carries, now filled in.
            ReleaseRevisionRow.Write(drawing, plan, sheetHasOwnRevisionSeats, DateTime.Today, run);

            // InkOf expands each dimension text into the ink that fences feature callouts and
            // callout notes, kept separate from the text boxes used for the general notes.
            var dimensionInk = dimensionTexts.SelectMany(DrawingDocumentProbe.InkOf).ToList();
            // Callouts are seated against noteKeepOuts, the view outlines and the dimension ink.
            // The safe area and the sheet size hold them inside the drawable area.
            WriteViewCalloutNotes(drawingModelDoc, sheetPlan, viewsByPlannedId, created, warnings, noteKeepOuts, viewOutlines, dimensionInk, sheetArea, sheetW, sheetH);

            // The BOM is given the table room clipped to the safe area. Its outcome carries the
            // item list and the ids of the views that host balloons, and both are used below.
            var bomOutcome = BomInserter.Insert(drawingModelDoc, drawing, plan, viewsByPlannedId, sheetW, sheetH, resolver, warnings, created, tableFrame.Within(sheetArea, sheetW, sheetH), onStep);
            // The source's balloons come from the parts it placed; ours come
            // from the part list the BOM gave them, so the item numbers and
            // the table never disagree.
            if (plan.Balloons != null)
            {
                // BOM items are recorded on the caveats only when balloons are planned.
                run.Caveats = run.Caveats.ListsItems(bomOutcome.Items);
            }

            // This is the last step, because it needs the balloon hosts that BomInserter reported.
            RemoveViewsNoBalloonNeeds(
                drawingModelDoc,
                drawing,
                plan,
                sheetPlan,
                viewsByPlannedId,
                bomOutcome.BalloonHostIds,
                created,
                warnings);
        }

        /// <summary>
        /// An assembly drawing carries the views its balloons need and nothing
        /// else: no section, detail or auxiliary view and no dimensions,
        /// callouts or datums. Run only when the plan has balloons. Views that
        /// cannot be deleted are named in a warning.
        /// </summary>
        private static void RemoveViewsNoBalloonNeeds(
            IModelDoc2 drawingModelDoc,
            IDrawingDoc drawing,
            DrawingPlan plan,
            DrawingSheetPlan sheetPlan,
            IReadOnlyDictionary<string, IView> viewsByPlannedId,
            IReadOnlySet<string> balloonHostIds,
            List<string> createdViews,
            List<string> warnings)
        {
            // Both conditions must hold. A drawing the assembly policy does not cover, or one with
            // no balloons planned, keeps every view.
            if (!AssemblyDrawingPolicy.Applies(plan.Meta.DrawingType)
                || plan.Balloons == null)
            {
                return;
            }

            // These are the planned views that host no balloon, judged against the hosts the BOM
            // reported and the balloon target view.
            var extraViews = AssemblyDrawingPolicy.ViewsWithoutBalloons(
                sheetPlan.Views, balloonHostIds, plan.Balloons.TargetViewId);
            // With nothing to remove, neither a created line nor a warning is written.
            if (extraViews.Count == 0)
            {
                return;
            }

            // This collects an 'id (name)' label for each view actually deleted; failed deletions
            // go to warnings instead.
            var removedNow = new List<string>();
            foreach (var id in extraViews)
            {
                // An id that was planned but never placed has nothing to delete and is skipped
                // without a warning.
                if (!viewsByPlannedId.TryGetValue(id, out var view))
                {
                    continue;
                }

                // Two ids can resolve to one placed view (an alias draw of a
                // view a placement already produced); the first pass deletes
                // it, the second must not delete it again.
                var name = DrawingViewNames.OrEmpty(view);
                // A view whose name reads empty is skipped without a deletion attempt or a
                // warning.
                if (name.Length == 0)
                {
                    continue;
                }

                // The deletion goes through the same request shape the edit tools use, addressed
                // by view name rather than by the IView object.
                var deletion = DrawingViewEditOps.DeleteView(
                    drawingModelDoc, drawing,
                    new DrawingEditRequest { Tool = "delete_drawing_view", ViewName = name });
                if (deletion.Success)
                {
                    // The label pairs the planned id with the view name; id V3 with view name
                    // Drawing View3 gives 'V3 (Drawing View3)'.
                    removedNow.Add(id + " (" + name + ")");

                    // The removed view is no longer required by the plan.
                    var index = sheetPlan.Views.FindIndex(v =>
                        string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                    {
                        // The entry is replaced by a copy made with `with`, not edited in place.
                        // The id match ignores case, and an id that is not in Views leaves the
                        // plan unchanged.
                        sheetPlan.Views[index] = sheetPlan.Views[index] with { Required = false };
                    }
                }
                else
                {
                    // A failed deletion does not stop the loop; the remaining views are still
                    // tried.
                    warnings.Add(
                        "assembly drawing: " + id + " carries no balloon but could not be removed — "
                        + deletion.Message);
                }
            }

            // When every deletion failed or was skipped, only the per-view warnings remain.
            if (removedNow.Count == 0)
            {
                return;
            }

            // A caveat line naming the count and the ids, and what the drawing
            // carries.
            createdViews.Add(
                "views: removed " + string.Join(", ", removedNow)
                + " — an assembly drawing carries the views its balloons need — "
                + "no section, detail or auxiliary views and no dimensions, callouts or datums");
            // The same labels appear in both the created line and this warning; two removals read
            // '2 view(s) carried no balloon and were removed (…)'.
            warnings.Add(
                $"assembly drawing: {removedNow.Count} view(s) carried no balloon and were removed "
                + $"({string.Join(", ", removedNow)}); the sheet keeps the views the balloons need");
        }

        /// <summary>
        /// Returns the canonical names of the title-block fields the sheet format itself prints,
        /// taken from the sheet texts read after writing. Blank format cells, and properties the
        /// mapper cannot name, are left out. Duplicates are folded case-insensitively, so two cells
        /// that map to the same property yield one name.
        /// </summary>
        private static List<string> FormatResolvedFields(
            IReadOnlyList<SheetNoteReader.SheetNoteTexts> sheetNotes)
        {
            var names = new List<string>();
            foreach (var cell in TitleBlockFormatCells.Discover(sheetNotes))
            {
                if (cell.IsBlank)
                {
                    continue;
                }

                var name = TitleBlockFieldMapper.CanonicalPropertyName(
                    TitleBlockFieldMapper.Map(cell.PropertyName));
                if (name != null)
                {
                    names.Add(name);
                }
            }

            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The on-sheet outline of each placed view, in metres, keyed by
        /// planned view id.
        ///
        /// Best effort per view: an unreadable outline is an omission to name,
        /// not a fatal.
        /// </summary>
        private static Dictionary<string, double[]> ViewOutlinesMetres(
            IReadOnlyDictionary<string, IView> viewsByPlannedId,
            List<string> warnings)
        {
            // The dictionary is keyed case-insensitively, so a planned id looked up in other
            // casing still finds its outline.
            var outlines = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            var unreadable = new List<string>();
            // Each view is read in its own try, so one failing outline leaves the others usable.
            foreach (var (plannedId, view) in viewsByPlannedId)
            {
                try
                {
                    if (view.GetOutline() is double[] outline && outline.Length >= 4)
                    {
                        // Only the first four values are copied, in the minX, minY, maxX, maxY
                        // order that HostOutline documents.
                        outlines[plannedId] = [outline[0], outline[1], outline[2], outline[3]];
                    }
                    else
                    {
                        // A null result, or one shorter than four values, counts as unreadable and
                        // is listed without an exception name.
                        unreadable.Add(plannedId);
                    }
                }
                catch (Exception exception)
                {
                    // The exception type is appended to the id, for example 'front
                    // (COMException)'.
                    unreadable.Add(plannedId + " (" + exception.GetType().Name + ")");
                }
            }

            // One warning names every unreadable view. The returned dictionary simply lacks those
            // views, and every consumer works with whatever is present.
            if (unreadable.Count > 0)
            {
                warnings.Add(
                    "the outline of " + string.Join(", ", unreadable) + " could not be read, so general notes "
                    + "were placed without keeping clear of those views — check for notes sitting over geometry");
            }

            return outlines;
        }

        /// <summary>
        /// Whether this sheet gets its own revision table. On a customer
        /// template the customer's block is the table and the generated one is
        /// withheld.
        /// </summary>
        internal static bool ShouldInsertRevisionTable(string templateSource) =>
            !string.Equals(templateSource, "customer_template", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Turns the tuple from SheetGeometry.ToSheetMetres into the two-element array that
        /// FitCornerAt takes.
        /// </summary>
        private static double[] ToMetres((double X, double Y) point) => [point.X, point.Y];

        /// <summary>
        /// Remove every planned note whose field the sheet format's title block
        /// already prints, so it lands exactly once.
        /// </summary>
        private static void LeaveToTheFormatWhatItPrints(
            IModelDoc2 drawingModelDoc,
            DrawingPlan plan,
            List<string> warnings)
        {
            var policy = plan.AnnotationPolicy;
            // The sheet is not read unless some note states a field; a null policy, or no such
            // note, returns at once.
            if (policy is null || !policy.CustomNotes.Any(SheetFormatNoteDeduper.StatesAField))
            {
                return;
            }

            var printed = SheetNoteReader.CollectSheetNoteTexts(drawingModelDoc);
            // The sheet texts are read afresh just above, so title-block text written earlier in
            // WriteSheetAnnotations counts as printed here.
            var redundant = SheetFormatNoteDeduper.NotesTheFormatPrints(policy.CustomNotes, printed);
            if (redundant.Count == 0)
            {
                return;
            }

            // Removal starts only after the redundant list is complete, so CustomNotes is not
            // modified while it is being compared.
            foreach (var note in redundant)
            {
                policy.CustomNotes.Remove(note);
            }

            warnings.Add(
                "the sheet format's title block already prints what these notes state, so they were not repeated: "
                + string.Join(" | ", redundant.Select(note => DrawingText.Quote(note.Text))));
        }

        /// <summary>
        /// Remove any planned note that only restates a limit the tolerance
        /// block wrote.
        ///
        /// <para>
        /// A standard that states a tolerance carries it in the title block's
        /// own fields, and a generation that repeats the same statement as a
        /// sheet note has produced two statements that can disagree. The block
        /// is the authoritative site, so the note is the one that goes, with a
        /// caveat left behind saying what the block now carries instead.
        /// </para>
        /// </summary>
        private static void SuppressNotesTheToleranceBlockAlreadyStates(
            DrawingPlan plan, IReadOnlyDictionary<string, string>? written, List<string> warnings)
        {
            // Skipped when toleranceBlock is null or empty, or when the plan has no annotation
            // policy.
            if (written is not { Count: > 0 } || plan.AnnotationPolicy is not { } policy)
            {
                return;
            }

            // ToList materialises the matches first. Removing from CustomNotes while the Where was
            // still enumerating it would throw.
            var restated = policy.CustomNotes
                .Where(note => ToleranceBlockWriter.StatesOnlyWhatTheBlockAlreadyShows(note.Text, written))
                .ToList();
            if (restated.Count == 0)
            {
                return;
            }

            foreach (var note in restated)
            {
                policy.CustomNotes.Remove(note);
            }

            // The warning lists every pair the block wrote, not only those the dropped notes
            // matched. With written {LINEAR: ±0.1, ANGULAR: ±0.5°} and one matching note, it reads
            // '1 learned note(s) stating LINEAR ±0.1, ANGULAR ±0.5° were dropped …'.
            warnings.Add(
                $"{restated.Count} learned note(s) stating "
                + string.Join(", ", written.Select(w => w.Key + " " + w.Value))
                + " were dropped — the title block's tolerance rows already carry those limits, "
                + "and a sheet that states one tolerance twice is a sheet that can contradict itself");
        }

        /// <param name="room">The room the table is held to on the sheet.</param>
        internal static void InsertRevisionTable(
            ISldWorks swApp,
            IModelDoc2 drawingModelDoc,
            IDrawingDoc drawing,
            RevisionTablePlan? recipe,
            double sheetW,
            double sheetH,
            WrapperResolver resolver,
            SheetOutcome run,
            TableRoom room)
        {
            // With no planned table there is nothing to report, and run is left untouched.
            if (recipe == null)
            {
                return;
            }

            var warnings = run.Warnings;
            // Everything below runs inside one try, so any exception ends as a single 'insertion
            // failed' warning instead of aborting the stage.
            try
            {
                // When the drawing has no current sheet, the method returns without a warning.
                if (drawing.GetCurrentSheet() is not ISheet sheet)
                {
                    return;
                }

                // A table the template already carries is kept as it is, and a second one is never
                // added.
                if (sheet.RevisionTable != null)
                {
                    warnings.Add("revision table: the template already carries one — not inserted (1:1)");
                    return;
                }

                // A column whose type cannot be reproduced fails the table
                // instead of leaving its neighbours drawn in SolidWorks' own
                // shape.
                var unlike = RevisionColumnPlan.Unreproducible(recipe);
                // The column check runs before anything is inserted, so an unreproducible recipe
                // leaves no table that would need taking back.
                if (unlike != null)
                {
                    LeaveTheRevisionTableOff(run, unlike);
                    return;
                }

                // Each capability is resolved by name; an unsupported insert is reported with its
                // SkipReason and nothing is inserted.
                var insert = resolver.ResolveByName("InsertRevisionTable");
                if (!insert.Supported)
                {
                    warnings.Add("revision table planned but skipped: " + insert.SkipReason);
                    return;
                }

                // No revision to record and no way to add a row: an empty
                // table would claim a revision history the drawing does not
                // have.
                if (string.IsNullOrWhiteSpace(recipe.InitialRevision)
                    && !resolver.ResolveByName("RevisionTableAddRow").Supported)
                {
                    // The table is withheld only when both conditions hold. With an initial
                    // revision but no AddRow support, the table is still inserted and the row is
                    // reported as not seeded further down.
                    warnings.Add(
                        "revision table not inserted: no revision to record, and an empty table would "
                        + "state a revision history this drawing does not have");
                    return;
                }

                // A supported insert may still carry a caveat, which is passed on as a warning.
                if (insert.Caveat is { } insertCaveat)
                {
                    warnings.Add(insertCaveat);
                }

                // Inserting a revision table without a template terminates
                // SOLIDWORKS rather than failing, so the template is resolved
                // from SOLIDWORKS' own file locations first.
                var templateName = TableTemplateLocator.ResolveFor(
                    swApp, TableTemplateLocator.Revision);
                // A null or empty template name stops here, before InsertRevisionTable2 is ever
                // called.
                if (templateName is not { Length: > 0 })
                {
                    warnings.Add(
                        "revision table not inserted: SOLIDWORKS lists no revision-table template ("
                        + TableTemplateLocator.Revision.Extension + ") under Options → File Locations, "
                        + "and inserting one without a template terminates SOLIDWORKS rather than failing");
                    return;
                }

                // The anchor is parsed once and used for the insert, for the retry and for seating
                // the table afterwards.
                var anchorType = SheetLayoutPolicy.ParseTableAnchor(recipe.AnchorType);

                // This starts as the recipe's flag and is cleared if the anchored insert falls
                // back. It decides the wording of the success warning and how SeatOnTheSheet holds
                // the table.
                var anchoredOnTemplate = recipe.Anchored;
                // A planned position needs at least two values; otherwise the sheet's revision
                // corner is used. Either one is converted to sheet coordinates using sheetW and
                // sheetH.
                double[]? recipeSeat = recipe.NormalizedPosition is { Length: >= 2 } planned ? planned : null;
                var (x, y) = SheetGeometry.ToSheetMetres(
                    recipeSeat ?? SheetLayoutPolicy.RevisionCornerOf(sheetW, sheetH), sheetW, sheetH);

                // The first argument is recipe.Anchored, so an unanchored recipe is inserted at x,
                // y directly, and a null result from it is never retried.
                var table = sheet.InsertRevisionTable2(
                    recipe.Anchored, x, y, (int)anchorType, templateName, 1, true);
                if (table is null && recipe.Anchored)
                {
                    // A sheet format that defines no anchor for this table
                    // makes the anchored insert return null without inserting
                    // anything; retry at the planned position instead.
                    warnings.Add(
                        $"revision table: this sheet format defines no {anchorType} table anchor, "
                        + "so the table was placed at the corner of the drawable area instead");
                    // This is cleared before the retry, so seating treats the table as placed at
                    // x, y rather than at a template anchor.
                    anchoredOnTemplate = false;
                    table = sheet.InsertRevisionTable2(
                        false, x, y, (int)anchorType, templateName, 1, true);
                }

                // Reached when the unanchored insert, whether first or retried, also returned
                // null.
                if (table is null)
                {
                    warnings.Add("revision table: InsertRevisionTable2 returned null — not inserted");
                    return;
                }

                RevisionTableConformance conformance;
                // Conformance needs the table interface. A table not exposed as ITableAnnotation
                // is treated as unlike the reference and taken back below.
                if (table is ITableAnnotation conformingTable)
                {
                    conformance = RevisionTableConformer.Conform(conformingTable, recipe);
                }
                else
                {
                    conformance = RevisionTableConformance.UnlikeBecause(
                        "SolidWorks did not expose it as a table");
                }

                if (conformance.Unlike is { } tableUnlike)
                {
                    // The text that TakeBack returns is appended to the reason, so the caveat
                    // carries both why the table was left off and what the take-back reported.
                    LeaveTheRevisionTableOff(
                        run,
                        tableUnlike + DrawingTableEditOps.TakeBack(drawingModelDoc, drawing, "revision", "a revision table that did not take the reference's form"));
                    return;
                }

                // Missing columns do not fail the table. They are recorded as a skip on run, and
                // the table keeps the columns it could take.
                if (conformance.ColumnsLeftOff.Count > 0)
                {
                    run.Skip(true, "the revision table's column(s) "
                        + string.Join(", ", conformance.ColumnsLeftOff.Select(title => "'" + title + "'"))
                        + ": SolidWorks would not add a column of that kind, so the table carries the reference's other columns — add it in SolidWorks before releasing");
                }

                // Sizes the table and holds it on the sheet: a table not
                // anchored on the template is fitted at its planned seat,
                // otherwise it is kept within the sheet.
                void SeatOnTheSheet()
                {
                    // SeatOnTheSheet captures table, recipe, anchoredOnTemplate, x, y and room, so
                    // it sees the fallback state set above. Every path that keeps the table calls
                    // it exactly once, after any row has been seeded.
                    if (table is not ITableAnnotation onSheet)
                    {
                        warnings.Add("revision table: SolidWorks did not expose it as a table, so it was not checked against the sheet edge");
                        return;
                    }

                    // A planned size is applied before placement, so the fit and keep-on-sheet
                    // calls act on the table at its final size.
                    if (recipe.Size is { } revisionSize)
                    {
                        TableSizeWriter.ApplyAsDrawnOn(onSheet, "revision table", revisionSize, warnings);
                    }

                    // FitCornerAt is used only for an unanchored table that has a planned seat. An
                    // anchored table, or one inserted at the revision corner, goes to KeepOnSheet.
                    if (!anchoredOnTemplate
                        && recipe.NormalizedPosition is { Length: >= 2 } plannedSeat)
                    {
                        // The seat is converted again from the normalised position rather than
                        // reusing x and y; the anchor's name is passed with it.
                        SheetTablePlacement.FitCornerAt(
                            onSheet, "revision table", TableAnchors.NameOf(anchorType),
                            ToMetres(SheetGeometry.ToSheetMetres(plannedSeat, sheetW, sheetH)),
                            sheetW, sheetH, room, warnings);
                        return;
                    }

                    // KeepOnSheet receives the insertion point and whether it sat on a template
                    // anchor.
                    SheetTablePlacement.KeepOnSheet(
                        onSheet, "revision table", anchoredOnTemplate, [x, y],
                        sheetW, sheetH, anchorType, room, warnings);
                }

                // This is added before seeding and seating, so the insertion is reported even if
                // seeding fails later.
                warnings.Add(
                    "revision table inserted ("
                    + (anchoredOnTemplate
                        ? $"anchored {anchorType}"
                        : "at the planned position")
                    + ")");

                // The initial revision is whatever the source title block
                // actually carried; no detectable revision means no row at all.
                if (string.IsNullOrWhiteSpace(recipe.InitialRevision))
                {
                    // With no initial revision the table gets no row and is only seated.
                    SeatOnTheSheet();
                    return;
                }

                var addRow = resolver.ResolveByName("RevisionTableAddRow");
                // Support for adding a row was checked earlier only together with an empty initial
                // revision; here it is checked for the seeding itself.
                if (!addRow.Supported)
                {
                    warnings.Add(
                        "revision row '" + recipe.InitialRevision + "' not seeded: " + addRow.SkipReason);
                    SeatOnTheSheet();
                    return;
                }

                try
                {
                    // A failed cast or an AddRevision error lands in the catch below, and the
                    // table is still seated afterwards. A negative return is reported together
                    // with its value.
                    var added = ((IRevisionTableAnnotation)table).AddRevision(recipe.InitialRevision);
                    warnings.Add(
                        added >= 0
                            ? "revision row '" + recipe.InitialRevision + "' seeded in the revision table"
                            : $"revision row '{recipe.InitialRevision}' was not added (AddRevision -> {added})");
                }
                catch (Exception exception)
                {
                    warnings.Add("revision row seed failed: " + exception.Message);
                }

                // Seeding grows the table, so it is seated again afterwards.
                SeatOnTheSheet();
            }
            catch (Exception exception)
            {
                // The outer catch: SeatOnTheSheet is not run on this path.
                warnings.Add("revision table insertion failed: " + exception.Message);
            }
        }

        // Leave the revision table off rather than write it in a form the
        // reference did not have.
        private static void LeaveTheRevisionTableOff(SheetOutcome run, string why)
        {
            // The kind 'revision' is the same key that TakeBack is given, and the reason is
            // wrapped into a sentence naming the table.
            run.TableLeftOff(
                "revision",
                "the revision table: " + why + ", so it was left off rather than drawn in SolidWorks' own form");
        }

        /// <summary>
        /// On-sheet outline (minX, minY, maxX, maxY) of the placed view a planned
        /// annotation hangs off — or null, saying (once) why the annotations go
        /// unwritten. Only called for a spec that actually carries annotations
        /// to place.
        /// </summary>
        private static double[]? HostOutline(
            DrawingViewSpec spec,
            IReadOnlyDictionary<string, IView> viewsByPlannedId,
            int annotationCount,
            string annotationNoun,
            List<string> warnings)
        {
            // The label falls back to spec.Kind when the spec has no id, so the warnings still
            // name the view.
            var view = spec.Id ?? spec.Kind;
            // A spec with no id cannot be looked up and is reported as never placed.
            if (spec.Id is null || !viewsByPlannedId.TryGetValue(spec.Id, out var placed))
            {
                // A view that was never placed has no later symptom.
                warnings.Add(
                    $"{view}: {annotationCount} planned {annotationNoun}(s) were not written because the "
                    + "view itself was never placed");
                return null;
            }

            double[]? outline;
            try
            {
                // A failure here is an omission to surface, not a fatal for the
                // whole drawing.
                outline = placed.GetOutline() as double[];
            }
            catch (Exception exception)
            {
                // The exception's type and message are both quoted, and null is returned so that
                // the caller skips every annotation on this view.
                warnings.Add(
                    $"{view}: {annotationCount} planned {annotationNoun}(s) were not written because the "
                    + $"view's outline is unreadable ({exception.GetType().Name}: {exception.Message})");
                return null;
            }

            // A null outline, or one with fewer than four values, gives no corners to anchor to;
            // the warning counts every annotation planned on the view.
            if (outline is not { Length: >= 4 })
            {
                warnings.Add(
                    $"{view}: {annotationCount} planned {annotationNoun}(s) were not written because "
                    + "SolidWorks reported no outline for the view to anchor them to");
                return null;
            }

            return outline;
        }

        /// <summary>
        /// Write every planned feature callout at its offset from the host
        /// view's centre, lifted clear of the view's keep-outs, and then every
        /// callout note stacked above or under its host view, seated beside the
        /// view where the stack is blocked.
        /// </summary>
        private static void WriteViewCalloutNotes(
            IModelDoc2 drawingModelDoc,
            DrawingSheetPlan sheetPlan,
            IReadOnlyDictionary<string, IView> viewsByPlannedId,
            List<string> created,
            List<string> warnings,
            IReadOnlyList<double[]>? noteKeepOuts,
            IReadOnlyDictionary<string, double[]>? viewOutlines,
            IReadOnlyList<double[]>? dimensionInk,
            SheetFormatCatalog.Zone? safeArea = null,
            double sheetW = 0d,
            double sheetH = 0d)
        {
            // Feature callouts, written before the callout notes.
            foreach (var spec in sheetPlan.Views)
            {
                if (spec.FeatureCallouts is not { Count: > 0 } calloutsOnView)
                {
                    continue;
                }

                // HostOutline has already warned when it returns null, so the view is skipped
                // without a second message.
                var outline = HostOutline(spec, viewsByPlannedId, calloutsOnView.Count, "feature callout", warnings);
                if (outline == null)
                {
                    continue;
                }

                // The other blocks the view carries, committed as each seat is
                // taken.
                var fences = new List<double[]>(
                    GenerationKeepOuts.BuildViewAnnotationKeepOuts(noteKeepOuts, viewOutlines, dimensionInk, spec.Id));

                // Centre and size come from the outline (minX, minY, maxX, maxY): [0.10, 0.20,
                // 0.30, 0.30] gives centre (0.20, 0.25), width 0.20 and height 0.10.
                var hostCentreX = (outline[0] + outline[2]) / 2.0;
                var hostCentreY = (outline[1] + outline[3]) / 2.0;
                var hostWidth = outline[2] - outline[0];
                var hostHeight = outline[3] - outline[1];

                // fences is shared by all callouts on this view and grows as each one is seated,
                // so later callouts avoid earlier ones; it starts afresh for each view.
                foreach (var plannedCallout in calloutsOnView)
                {
                    // Blank callout text is skipped without a warning.
                    if (string.IsNullOrWhiteSpace(plannedCallout.Text))
                    {
                        continue;
                    }

                    if (plannedCallout.Flagged)
                    {
                        // The standard puts a callout here, but the model names
                        // no pattern to caption — a placeholder is not written.
                        warnings.Add(
                            $"{spec.Id}: the learned standard puts a feature callout here, but nothing in the model "
                            + "names the pattern it should caption — no callout was placed, because a bracketed "
                            + "placeholder on a released drawing is worse than none");
                        continue;
                    }

                    try
                    {
                        drawingModelDoc.ClearSelection2(true);
                        // InsertNote must return an INote; anything else is a failed insert, and
                        // that callout is not recorded as created.
                        if (drawingModelDoc.InsertNote(plannedCallout.Text) is not INote note)
                        {
                            warnings.Add($"{spec.Id}: feature callout could not be inserted");
                            continue;
                        }

                        // Offsets are fractions of the host's width and height measured from its
                        // centre. An offset with fewer than two values falls back to the default.
                        var offset = plannedCallout.OffsetFromViewCenter is { Length: >= 2 } plannedOffset
                            ? plannedOffset
                            : DefaultCalloutOffsetFromViewCentre;
                        // With the outline above and the default [0.6, 0.4], x = 0.20 + 0.6 × 0.20
                        // = 0.32 and y = 0.25 + 0.4 × 0.10 = 0.29. That is 0.02 right of the
                        // view's right edge and 0.01 below its top.
                        var x = hostCentreX + (offset[0] * hostWidth);
                        var y = hostCentreY + (offset[1] * hostHeight);
                        var annotation = note.GetAnnotation() as IAnnotation;
                        // A null annotation leaves the note where InsertNote put it.
                        annotation?.SetPosition2(x, y, 0);

                        double width = CalloutFallbackWidthMetres, height = CalloutFallbackHeightMetres;
                        try
                        {
                            // Indices 0 to 2 and 3 to 5 are read as two corners, and Math.Abs
                            // keeps the size positive whichever way they are ordered. A shorter
                            // array, or a throw, keeps the fallback size.
                            if (note.GetExtent() is double[] extent && extent.Length >= 6)
                            {
                                width = Math.Abs(extent[3] - extent[0]);
                                height = Math.Abs(extent[4] - extent[1]);
                            }
                        }
                        catch
                        {
                            // keep the fallbacks
                        }

                        // The result is the seat to use and, if any, the fence that seat still
                        // clashes with. It is given the growing fences and the same 0.004 that the
                        // note stacking below uses.
                        var (seatX, seatY, clashedWith) = NoteAnchorPolicy.ResolveCalloutAnchor(
                            x, y, width, height, safeArea, sheetW, sheetH, fences, 0.004);
                        // A shift of more than 1e-9 on either axis counts as a move; anything
                        // smaller is treated as the planned point.
                        var rowMoved = Math.Abs(seatX - x) > 1e-9 || Math.Abs(seatY - y) > 1e-9;
                        // SetPosition2 is called only when the seat moved, and a null annotation
                        // short-circuits before it. A false return is reported as a callout that
                        // could not be repositioned.
                        if (rowMoved && (annotation is null || !annotation.SetPosition2(seatX, seatY, 0)))
                        {
                            warnings.Add(
                                $"{spec.Id}: feature callout '{DrawingText.Quote(plannedCallout.Text)}' extends past the border but could not be repositioned");
                        }
                        else if (clashedWith is not null)
                        {
                            // The warnings are checked in order: a failed move first, then a
                            // remaining clash, then a successful lift. A callout placed as planned
                            // with no clash gets no warning.
                            warnings.Add(
                                $"{spec.Id}: feature callout '{DrawingText.Quote(plannedCallout.Text)}' still overlaps {NoteAnchorPolicy.DescribeBlocker(clashedWith, sheetW, sheetH)} — lifting it clear was the "
                                + "only move tried, and there was no room above");
                        }
                        else if (rowMoved)
                        {
                            warnings.Add(
                                $"{spec.Id}: feature callout '{DrawingText.Quote(plannedCallout.Text)}' overlapped something below the view — lifted clear of it");
                        }

                        // The callout counts as created even after a warning, and its box at the
                        // resolved seat becomes a fence for the next callout on this view.
                        created.Add($"{spec.Id}: feature callout '{DrawingText.Quote(plannedCallout.Text)}'");
                        fences.Add(NoteAnchorPolicy.BoxAt(seatX, seatY, width, height));
                    }
                    catch (Exception exception)
                    {
                        // A failure is confined to this callout; the loop carries on with the next
                        // one.
                        warnings.Add($"{spec.Id}: feature callout failed: {exception.Message}");
                    }
                }
            }

            foreach (var spec in sheetPlan.Views)
            {
                if (spec.CalloutNotes is not { Count: > 0 } notesOnView)
                {
                    continue;
                }

                // The same HostOutline check as for feature callouts, counted against this view's
                // callout notes.
                var outline = HostOutline(spec, viewsByPlannedId, notesOnView.Count, "callout", warnings);
                if (outline == null)
                {
                    continue;
                }

                // Each note is seated against what its neighbours actually
                // occupy, the view's own outline included.
                var fences = new List<double[]>(
                    GenerationKeepOuts.BuildViewAnnotationKeepOuts(noteKeepOuts, viewOutlines, dimensionInk, spec.Id));
                // Unlike the feature-callout fences, the host outline is added here, so stacked
                // notes are kept off the view itself.
                fences.Add([outline[0], outline[1], outline[2], outline[3]]);
                // One NoteRoom is built per view and shared by every note stacked on it.
                var seats = new NoteRoom(safeArea, sheetW, sheetH, 0.004);

                var above = spec.CalloutNotesAbove;
                // The stack starts 0.004 beyond the outline's top (maxY) when stacking above, or
                // below its bottom (minY) otherwise. A view spanning y 0.20 to 0.30 starts at
                // 0.304 or at 0.196.
                var stackY = above ? outline[3] + 0.004 : outline[1] - 0.004;

                foreach (var noteText in notesOnView)
                {
                    if (string.IsNullOrWhiteSpace(noteText))
                    {
                        continue;
                    }

                    try
                    {
                        drawingModelDoc.ClearSelection2(true);
                        // Both the note and its annotation must be available; without either, the
                        // note is reported and skipped.
                        if (drawingModelDoc.InsertNote(noteText) is not INote note
                            || note.GetAnnotation() is not IAnnotation annotation)
                        {
                            warnings.Add($"{spec.Id}: callout '{noteText}' could not be inserted");
                            continue;
                        }

                        // The note's own formatting, before it is measured: the
                        // height decides where it sits below the previous one.
                        if (spec.CalloutNotesFormat is { } format)
                        {
                            // Dress returns a description of each change it made, and each one
                            // becomes a warning.
                            foreach (var change in NoteAsWrittenWriter.Dress(drawingModelDoc, note, annotation,
                                new NoteAsWritten { TextFormat = format }))
                            {
                                warnings.Add($"{spec.Id}: callout '{noteText}': {change}");
                            }
                        }

                        // The note is placed at the outline's horizontal centre on the current
                        // stack line before Beside measures it and, where needed, moves it.
                        annotation.SetPosition2(RectGeometry.CentreX(outline), stackY, 0);
                        // Beside receives the stacking direction, the fallback size for an
                        // unreadable extent, the per-view NoteRoom and the growing fences.
                        var seat = ViewNoteSeat.Beside(
                            note, annotation, outline, stackY, above,
                            (StackedNoteFallbackWidthMetres, StackedNoteFallbackHeightMetres),
                            seats, fences);
                        // A remaining blocker is reported before a shift, so a note that was
                        // shifted and still blocked gets only the overlap warning.
                        if (seat.Blocker is { } blocker)
                        {
                            warnings.Add($"{spec.Id}: callout '{noteText}' still overlaps {NoteAnchorPolicy.DescribeBlocker(blocker, sheetW, sheetH)} — no seat beside the view is clear of it");
                        }
                        else if (seat.Shifted)
                        {
                            warnings.Add($"{spec.Id}: callout '{noteText}' could not sit {(above ? "above" : "under")} the " +
                            $"view — seated beside it, clear of the lines and keep-outs in its way");
                        }

                        // The note counts as created even after a warning.
                        created.Add($"{spec.Id}: callout '{noteText}'");
                        fences.Add(seat.Box);
                        // The next stack line follows the seat actually taken. When stacking
                        // above, a seat box with top 0.312 moves the line to 0.316; when stacking
                        // below, a box with bottom 0.180 moves it to 0.176.
                        stackY = above ? seat.Box[3] + 0.004 : seat.Box[1] - 0.004;
                    }
                    catch (Exception exception)
                    {
                        // A failure is confined to this note, and stackY keeps its last value for
                        // the next one.
                        warnings.Add($"{spec.Id}: callout '{noteText}' failed: {exception.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// [0.6, 0.4] sets a callout right of the host's centre by 60 % of its width, which is past
        /// its right edge, and up by 40 % of its height, inside its top.
        /// </summary>
        private static readonly double[] DefaultCalloutOffsetFromViewCentre = [0.6, 0.4];
    }
}
