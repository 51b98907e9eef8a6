/*
 * Builds a summary that splits what a finished drawing shows into facts credited to an outside
 * source (a followed reference or a standard the plan was judged against) and facts the drawing
 * settled on itself. Of builds one Reading over the plan, the laid-out sheet and, only when the
 * source is not chat-scoped, the judgement. Each Reading method reads one fact off the sheet and
 * decides its side from the judgement's check results or from the followed reference. Place routes
 * the readers that return a fact and a flag, Views writes to both lists itself, and the rest add
 * single facts, so the call order fixes each list's order.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// What a drawing records about where its choices came from, read from what it actually shows.
/// </summary>
public static class DrawingSources
{
    /// <summary>How close a drawn view still sits to the standard's, in millimetres, for the arrangement to count as the standard's.</summary>
    /// <remarks>
    /// Large enough that a position survives being written down and read back, small enough that a
    /// view moved by a gap is plainly no longer where the standard put it. Below it the standard held
    /// the arrangement and drew the views where it placed them.
    /// </remarks>
    public const double ArrangementHeldWithinMm = 10;

    /// <summary>
    /// What the drawing says of where its choices came from, read from <paramref name="sheet"/> — and nothing else.
    /// </summary>
    /// <param name="plan">What the drawing resolved to, for the facts the sheet does not carry (the date's family, which view reads the part flat).</param>
    /// <param name="sheet">What the sheet actually holds; every fact here is read from this.</param>
    /// <param name="judged">
    /// The standard the plan was conformed against, when the plan was conformed against one. It is used
    /// only when the drawing was drawn from something that is not scoped to a chat.
    /// </param>
    /// <param name="supply">What all the dimensions the part calls for cost and where they came from; <c>null</c> when none were asked for.</param>
    public static DrawingSourceSummary Of(DrawingPlan plan, DrawingLayoutSnapshot sheet, StandardJudgement? judged, DimensionSupplyReport? supply)
    {
        // Only plan and sheet are required; judged and supply may be null, and each reader copes
        // with the judgement being absent.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(sheet);

        var drawnFrom = plan.Meta.DrawnFrom;
        // A null DrawnFrom fails the property pattern, so a drawing drawn from nothing never uses
        // the judgement even when one is passed; a chat-scoped source drops it too.
        var judgement = drawnFrom is { ChatScoped: false } ? judged : null;
        // FromAStandard depends only on DrawnFrom being set, so a chat-scoped source still keeps
        // its followed reference and carried tables while losing the judgement.
        var reading = new Reading(plan, sheet, judgement, drawnFrom is not null);

        // theirs collects facts credited to the source; ours collects what the drawing decided or
        // had to add.
        var theirs = new List<DrawnFact>();
        var ours = new List<DrawnFact>();

        // Each of these four readers returns null when the sheet shows no such fact, and Place
        // then adds nothing.
        Place(reading.SheetFormat(), theirs, ours);
        Place(reading.Paper(), theirs, ours);
        Place(reading.Projection(), theirs, ours);
        Place(reading.Scale(), theirs, ours);

        // Views appends to both lists itself, because one pass can yield chosen views, added views
        // and a left-out count.
        reading.Views(theirs, ours);

        if (reading.ArrangementHeld()) theirs.Add(new DrawnFact("arrangement"));
        // Text style is credited when at least one of the five text checks passed and none failed;
        // a check that never ran counts as neither.
        if (reading.TextStyleHeld()) theirs.Add(new DrawnFact("text_style"));
        // Only a Pass credits the date format; a failed or absent check adds nothing to either
        // side.
        if (reading.Passed("StandardDateFormat")) theirs.Add(new DrawnFact("date_format"));
        // The date order always lands in ours; who settled it travels in its Kinds.
        if (reading.DateOrderChosen() is { } chosen) ours.Add(chosen);
        // The { Count: > 0 } pattern skips both null and an empty list, so no empty tables fact is
        // recorded.
        if (reading.TablesTaken() is { Count: > 0 } taken) theirs.Add(new DrawnFact("tables") { Kinds = taken });

        // Dimensions are reported only for a single-sheet drawing. "measured" outranks "drawn",
        // and with neither the Value is null; for example supply null and a policy that draws
        // every dimension gives "drawn".
        if (sheet.Dimensions.Count > 0 && sheet.Sheet.OtherSheets.Count == 0)
        {
            ours.Add(new DrawnFact("dimensions")
            {
                Count = sheet.Dimensions.Count,
                Value = supply?.ModelCarriedNoMarkedDimensions == true
                    ? "measured"
                    : plan.AnnotationPolicy?.DrawsEveryDimensionOnTheSheet == true ? "drawn" : null,
            });
        }

        // The notes fact appears only when at least one asked note survived onto the sheet.
        if (reading.AskedNotesOnTheSheet() is { Count: > 0 } notes)
        {
            ours.Add(new DrawnFact("asked_notes") { Texts = notes });
        }

        return new DrawingSourceSummary(drawnFrom, theirs, ours);
    }

    /// <summary>Adds a read fact to whichever side it is attributed to.</summary>
    private static void Place((DrawnFact Fact, bool Attributable)? placed, List<DrawnFact> theirs, List<DrawnFact> ours)
    {
        // Null means the sheet shows nothing for this fact; otherwise the Attributable flag picks
        // the list.
        if (placed is not { } found) return;
        (found.Attributable ? theirs : ours).Add(found.Fact);
    }

    /// <summary>The QA checks the text style is read from.</summary>
    private static readonly string[] TextStyleChecks =
    [
        "StandardNoteTextHeight",
        "StandardNoteTypeFace",
        "StandardDimensionTextHeight",
        "StandardDimensionTypeFace",
        "StandardArrowStyle",
    ];

    /// <summary>The carried tables, by the check that vouches for each.</summary>
    private static readonly (string Check, string Kind)[] TableChecks =
    [
        ("StandardRevisionTableColumns", "revision"),
        ("StandardBomTableColumns", "bom"),
    ];

    /// <summary>Everything one summary is read from, held once so the facts are gathered one way.</summary>
    private sealed class Reading(
        DrawingPlan Plan,
        DrawingLayoutSnapshot Sheet,
        StandardJudgement? Judged,
        bool FromAStandard)
    {
        /// <summary>
        /// The judgement's own part type wins over the plan's normalized drawing type, so rule,
        /// layout and scale lookups all use the standard's typing when there is one.
        /// </summary>
        private readonly string _partType = Judged?.PartType ?? DrawingPartTypes.Normalize(Plan.Meta.DrawingType);
        /// <summary>
        /// Specs from every planned sheet are keyed by id ignoring case; specs without an id are
        /// dropped, and on a repeated id the first in sheet-then-view order wins, so ToDictionary
        /// never meets a duplicate key.
        /// </summary>
        private readonly Dictionary<string, DrawingViewSpec> _specs = Plan.Sheets
            .SelectMany(planned => planned.Views)
            .Where(view => view.Id != null)
            .GroupBy(view => view.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The reference counts only when the drawing was drawn from something; every reference
        /// branch below tests _followed for null.
        /// </summary>
        private readonly FollowedReference? _followed = FromAStandard ? Plan.Meta.FollowsReference : null;

        /// <summary>What every drawing does, so it is never claimed from a standard.</summary>
        private static readonly HashSet<string> CanonicalRoles = new(StringComparer.OrdinalIgnoreCase)
        {
            "primary_view",
            "projected_view",
            "isometric",
            "section",
            "detail",
            "flat_pattern",
            "auxiliary",
        };

        /// <summary>Whether the named check ran and its conformance holds.</summary>
        public bool Passed(string check) => Status(check) == QaStatus.Pass;

        /// <summary>The order the drawing settled on, by whoever settled it; <c>null</c> when no date was on the sheet.</summary>
        public DrawnFact? DateOrderChosen()
        {
            if (Plan.Dates is not { } dates) return null;
            // ChoiceOf gives "unsettled" for a null SettledBy but null for any other value it does
            // not name, and such a convention yields no fact.
            var choice = ChoiceOf(dates);
            if (choice is null) return null;

            // One place reads a date out of the sheet's title block, and it defines what counts as
            // one. A sheet with no such date carries no fact.
            var onSheet = StandardConformanceChecks.NumericTitleBlockDates(Sheet);
            if (onSheet.Count == 0) return null;

            // Value is the order derived from the date pattern; Texts holds the family when the
            // plan knows it and is empty otherwise.
            return new DrawnFact("date_order")
            {
                Value = DateOrders.Of(dates.Pattern),
                Kinds = [choice],
                Texts = dates.Family is { } family ? [family] : [],
            };
        }

        private static string? ChoiceOf(DateConvention dates) => dates.SettledBy switch
        {
            DateOrderSource.DraftingStandard => "drafting_standard",
            DateOrderSource.Computer => "computer",
            null => "unsettled",
            _ => null,
        };

        /// <summary>Whether the named check ran and its conformance does not hold.</summary>
        private bool Failed(string check) => Status(check) == QaStatus.Fail;

        /// <summary>
        /// Takes the first result whose CheckId matches ignoring case. With no judgement or no such
        /// check the status is null, so Passed and Failed are both false; "not failed" is therefore
        /// weaker than "passed".
        /// </summary>
        private QaStatus? Status(string check) => Judged?.Results
            .FirstOrDefault(result => string.Equals(result.CheckId, check, StringComparison.OrdinalIgnoreCase))?.Status;

        /// <summary>The sheet a drawing starts from text filled in and kept, and what that sheet was taken to be.</summary>
        public (DrawnFact Fact, bool Attributable)? SheetFormat()
        {
            // A format copied from the reference, or a standard's or customer's template the
            // conformance did not reject, is someone else's choice.
            var kept = Sheet.Sheet.FormatCopiedFromReference
                || Passed("StandardSheetTemplate")
                || (string.Equals(Plan.Meta.TemplateSource, "customer_template", StringComparison.OrdinalIgnoreCase)
                    && !Failed("StandardSheetTemplate"));
            // A kept format carries no Value, since what it was kept from is recorded elsewhere in
            // the summary.
            if (kept) return (new DrawnFact("sheet_format"), Attributable: true);

            // When the format was not kept, Value records which template started the sheet: one
            // token when no template path was set, the other when one was.
            return (new DrawnFact("sheet_format") { Value = string.IsNullOrWhiteSpace(Plan.Meta.TemplatePath) ? "solidworks" : "vellafen" }, Attributable: false);
        }

        /// <summary>The commercial size the sheet is, when it is one; <c>null</c> when it is a size of its own.</summary>
        /// <remarks>
        /// It is someone else's choice only when what stood behind the drawing named the same sheet: the
        /// plan's first sheet when a reference was followed, the standard's layout for the part type otherwise.
        /// </remarks>
        public (DrawnFact Fact, bool Attributable)? Paper()
        {
            // Only a measured size matching a known commercial token yields a fact; a sheet of its
            // own size gives null.
            if (SheetGeometry.TokenForMeasured(Sheet.Sheet.WidthMetres, Sheet.Sheet.HeightMetres) is not { } token) return null;

            // With no followed reference the named size is the paper of the standard's learned
            // layout for this part type; with one it is the plan's first sheet size. With neither,
            // named is null and the paper is not credited.
            var named = _followed is null
                ? Judged is { } judgement ? LearnedSheetPolicy.PaperOf(LearnedSheetPolicy.LayoutFor(judgement.Standard, _partType)) : null
                : Plan.Sheets.FirstOrDefault()?.Size;

            // IsKnownToken guards Resolve, and the resolved token is compared with the measured
            // one ignoring case.
            var attributable = SheetGeometry.IsKnownToken(named)
                && string.Equals(SheetGeometry.Resolve(named).Token, token, StringComparison.OrdinalIgnoreCase);
            return (new DrawnFact("paper") { Value = token }, attributable);
        }

        /// <summary>The drafting standard's projection, when the sheet agrees to one; <c>null</c> when it is none.</summary>
        public (DrawnFact Fact, bool Attributable)? Projection()
        {
            // A sheet projection with no canonical form yields no fact.
            if (DrawingProjections.Canonical(Sheet.Sheet.Projection) is not { } projection) return null;

            // When a reference was followed, the plan's projection agreeing with the sheet's is enough.
            var attributable = Passed("StandardProjectionConformance")
                || (_followed is not null && DrawingProjections.Canonical(Plan.Meta.Projection) == projection);
            // A passed projection check credits the projection on its own; without one, only a
            // followed reference whose projection agrees does.
            return (new DrawnFact("projection") { Value = projection }, attributable);
        }

        /// <summary>The scale, with where it came from: a number the standard set, a difference the reader closed raising it, or a size of its own.</summary>
        public (DrawnFact Fact, bool Attributable)? Scale()
        {
            // The pattern rejects a null, zero or negative scale, so every branch below works with
            // a positive drawn scale.
            if (Sheet.Sheet.ScaleDecimal is not (double drawn and > 0)) return null;

            // The reference's scale takes precedence; the standard's learned scale for the part
            // type is used only when no reference was followed.
            var choseTheScale = _followed?.Scale
                ?? (Judged is { } judgement ? PlanScaleResolver.LearnedScale(judgement.Standard, _partType) : null);
            var display = PlanScaleResolver.ScaleDisplay(drawn);

            // A raise counts only when it recorded a positive illegible share and the drawn scale
            // exceeds the starting one by more than 1e-3. Example: From 0.5, drawn 1.0 and
            // LargestThatFits 1.0 gives scale_raised_to_fill, Was set to the display of 0.5.
            if (Plan.Meta.RaisedToRead is { } raised
                && raised.ShareOfSheet > 0
                && drawn - raised.From > 1e-3)
            {
                var fill = IsTheLargestThatFits(raised, drawn);
                // A raised scale is never credited, even when it equals the prescribed one,
                // because this branch returns before the comparison below.
                return (new DrawnFact(fill ? "scale_raised_to_fill" : "scale_raised")
                {
                    Value = display,
                    Was = PlanScaleResolver.ScaleDisplay(raised.From),
                    Count = ViewCoverage.IllegiblePercent(raised.ShareOfSheet),
                }, Attributable: false);
            }

            // Equality within 1e-3 counts as the prescribed scale; a prescribed 0.5 against a
            // drawn 0.5004 is credited.
            if (choseTheScale is { } chosen && chosen > 0 && Math.Abs(chosen - drawn) <= 1e-3)
            {
                return (new DrawnFact("scale") { Value = display }, Attributable: true);
            }

            // A scale nobody stood behind; what the standard or reference would have set goes with it
            // when there was one.
            return (new DrawnFact("scale") { Value = display, Was = choseTheScale is { } prescribed and > 0 ? PlanScaleResolver.ScaleDisplay(prescribed) : null }, Attributable: false);
        }

        /// <summary>Whether a raise took the sheet as far as it would go rather than as far as it was asked.</summary>
        private static bool IsTheLargestThatFits(ScaleRaisedToRead raised, double drawn)
            => raised.LargestThatFits is { } fits && Math.Abs(fits - drawn) <= 1e-3;

        /// <summary>The views the drawing put on it, split here for what the standard chose and what it had to add.</summary>
        public void Views(List<DrawnFact> theirs, List<DrawnFact> ours)
        {
            // Main-sheet views are resolved through their plan spec; views on other sheets are
            // known only by their drawn type and carry no spec, so they can never count as the
            // reference's choice. Names outside the fixed set become null and OfType drops them.
            var views = Sheet.Views.Select(KindOf)
                .Concat(Sheet.Sheet.OtherSheets.SelectMany(other => other.Views).Select(view => Known(view.Type, null)))
                .OfType<SheetView>().ToList();
            if (views.Count == 0) return;

            // A reference was followed: the views it placed are its choice and the rest were added.
            // Views it had that were left out, or that were kept but not drawn, are counted.
            if (_followed is not null)
            {
                // CenterSource is compared with an exact, case-sensitive "reference", and a view
                // without a spec always falls into added.
                var chose = views.Where(view => view.Spec?.CenterSource == "reference").ToList();
                var added = views.Where(view => view.Spec?.CenterSource != "reference").ToList();
                Split(chose, added, theirs, ours);

                // Undrawn reference views are counted only when every drawn view carries a planned
                // id; otherwise a drawn but unmatched view would be miscounted as missing.
                var left = _followed.ViewsLeftOut.Count + (EveryViewMatched() ? ReferenceViewsNotDrawn().Count() : 0);
                if (left > 0) ours.Add(new DrawnFact("left_out_views") { Count = left });
                return;
            }

            // Roles come from the rule for the part type, with names the normalizer cannot map
            // dropped; no judgement, no rule or no usable role gives null.
            var roles = StandardRoles();
            // Without catalogued roles, every drawn view is reported in ours as plain views, with
            // no added or left-out split.
            if (roles is not { Count: > 0 })
            {
                ours.Add(new DrawnFact("views") { Kinds = Distinct(views) });
                return;
            }

            // A view is the standard's when its kind maps to any role the rule catalogues,
            // required or not; everything else counts as added.
            var standardViews = views.Where(view => Role(view.Kind) is { } role && roles.Contains(role)).ToList();
            var extraViews = views.Where(view => Role(view.Kind) is not { } role || !roles.Contains(role)).ToList();
            Split(standardViews, extraViews, theirs, ours);

            // Only the views the standard requires by role and the sheet does not hold; a flat pattern
            // only when the model makes one.
            var drawnRoles = new HashSet<string>(views.Select(view => Role(view.Kind)).OfType<string>(), StringComparer.OrdinalIgnoreCase);
            // Required roles exclude the flat pattern unless the model makes one, and missing
            // roles are turned back into view names, so a missing primary_view is reported as
            // "front".
            var left2 = RequiredRoles().Where(role => !drawnRoles.Contains(role)).Select(KindOfRole).ToList();
            if (left2.Count > 0) ours.Add(new DrawnFact("left_out_views") { Kinds = left2, Count = left2.Count });
        }

        /// <summary>Records the chosen views as theirs and the added ones as ours.</summary>
        private static void Split(List<SheetView> standards, List<SheetView> added, List<DrawnFact> theirs, List<DrawnFact> ours)
        {
            // Chosen views become "views" in theirs and added ones "added_views" in ours; an empty
            // group adds nothing.
            if (standards.Count > 0) theirs.Add(new DrawnFact("views") { Kinds = Distinct(standards) });
            if (added.Count > 0) ours.Add(new DrawnFact("added_views") { Kinds = Distinct(added) });
        }

        /// <summary>
        /// Kinds are already trimmed and lowered by Known, so this only collapses repeats.
        /// </summary>
        private static IReadOnlyList<string> Distinct(IEnumerable<SheetView> views)
            => views.Select(view => view.Kind).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        private SheetView? KindOf(ViewLayoutInfo view)
        {
            // A view with no planned id, or one the plan does not hold, gets no spec.
            var spec = view.PlannedId is not null && _specs.TryGetValue(view.PlannedId, out var planned) ? planned : null;
            // The plan's kind for the view wins over the drawn type, and the spec is kept even
            // when the name falls back to the drawn type.
            return Known(spec?.Kind, spec) ?? Known(view.Type, spec);
        }

        /// <summary>The name given when it is one the drawing's fixed set holds, with the spec that produced it.</summary>
        private static SheetView? Known(string? kind, DrawingViewSpec? spec)
            => kind is not null && DrawingViewKinds.All.Contains(kind.Trim(), StringComparer.OrdinalIgnoreCase)
                ? new SheetView(kind.Trim().ToLowerInvariant(), spec) : null;

        /// <summary>The standard's rule for the part's drawing type, when it names one.</summary>
        private PartTypeRule? Rule()
            => Judged is { } judgement && judgement.Standard.PartTypeRules.TryGetValue(_partType, out var rule) ? rule : null;

        /// <summary>Every role the standard catalogues, whether or not it asks for it.</summary>
        private HashSet<string>? StandardRoles()
            => Rule() is { } rule
                ? new HashSet<string>(rule.ViewPolicy.Select(role => Role(role.Role)).OfType<string>(), StringComparer.OrdinalIgnoreCase)
                : null;

        /// <summary>What the standard names as a required view: what it said by role and by type.</summary>
        private IEnumerable<string> RequiredRoles() => (Rule()?.ViewPolicy ?? [])
            .Where(role => role.Required)
            .Select(role => Role(role.Role))
            .OfType<string>()
            .Where(role => Plan.Meta.ModelMakesAFlatPattern || role != "flat_pattern")
            .Distinct(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A drawn view, reduced to a spec that produced it and the name the fixed set has for it. What was drawn
        /// decides, and it is decided by what it was when one exists: the name is the drawn view's, and the spec
        /// is the plan's, found by the identity the layout carries rather than by the sheet order they now share.
        /// A name a reader wrote that the set does not hold is ignored rather than becoming a view nobody drew.
        /// </summary>
        private sealed record SheetView(string Kind, DrawingViewSpec? Spec);

        /// <summary>The canonical role a view's drawn kind has, when it has one.</summary>
        private static string? Role(string? token)
        {
            // The normalizer is tried first, and a canonical role name it does not map is accepted
            // as-is; for example " Section " becomes "section" when the normalizer returns null.
            var normalized = ViewPolicyNormalizer.RoleOf(token);
            if (normalized is null && token is not null && CanonicalRoles.Contains(token.Trim()))
            {
                normalized = token.Trim().ToLowerInvariant();
            }
            return normalized;
        }

        /// <summary>
        /// Only the two roles whose view name differs are mapped; every other role is already its
        /// view name.
        /// </summary>
        private static string KindOfRole(string role) => role switch
        {
            "primary_view" => "front",
            "projected_view" => "projected",
            _ => role,
        };

        /// <summary>Whether every view on the sheet carries the plan's identity for it.</summary>
        private bool EveryViewMatched() => Sheet.Views.All(view => view.PlannedId is not null);

        /// <summary>The views the plan kept from the reference.</summary>
        private IEnumerable<DrawingViewSpec> ReferenceViews()
            => _specs.Values.Where(spec => spec.CenterSource == "reference");

        /// <summary>The kept views the sheet does not hold — the margin between the drawing and being finished.</summary>
        private IEnumerable<DrawingViewSpec> ReferenceViewsNotDrawn()
            => ReferenceViews().Where(spec => Sheet.Views.All(view => !string.Equals(view.PlannedId, spec.Id, StringComparison.OrdinalIgnoreCase)));

        /// <summary>Whether the drawing kept the arrangement: the standard's placement check held, or every view kept from the reference is drawn close to where the reference put it.</summary>
        public bool ArrangementHeld()
        {
            // Without a followed reference the arrangement rests entirely on the
            // StandardViewPlacement check.
            if (_followed is null) return Passed("StandardViewPlacement");
            // With a reference, there must be at least one kept view and every kept view must be
            // drawn.
            if (!ReferenceViews().Any() || ReferenceViewsNotDrawn().Any()) return false;

            // Centers are fractions of the sheet, so each offset is scaled by the sheet size in
            // millimetres; on a 420 mm wide sheet an x offset of 0.02 is 8.4 mm, inside the 10 mm
            // allowance.
            var sheetWidthMm = UnitConvert.MetersToMm(Sheet.Sheet.WidthMetres);
            var sheetHeightMm = UnitConvert.MetersToMm(Sheet.Sheet.HeightMetres);
            // A drawn view without at least two center coordinates, or a spec without a normalized
            // center, fails the whole arrangement.
            return ReferenceViews().All(spec =>
                Sheet.Views.FirstOrDefault(view => string.Equals(view.PlannedId, spec.Id, StringComparison.OrdinalIgnoreCase)) is { Center: [var x, var y, ..] } view
                && spec.NormalizedCenter is [var wantedX, var wantedY, ..]
                && Math.Abs(x - wantedX) * sheetWidthMm <= ArrangementHeldWithinMm
                && Math.Abs(y - wantedY) * sheetHeightMm <= ArrangementHeldWithinMm);
        }

        /// <summary>Whether the sheet's notes and dimensions are the standard's family of text: some judged text check held and none failed.</summary>
        public bool TextStyleHeld()
            => TextStyleChecks.Any(Passed) && !TextStyleChecks.Any(Failed);

        /// <summary>The carried tables on the drawing, taken from a standard rather than laid out by the plan.</summary>
        public IReadOnlyList<string>? TablesTaken()
        {
            // Carried tables count only when they are on the sheet; the checks that passed add theirs.
            var tables = FromAStandard && Plan.CarriedTables is { } carried
                ? carried.Tables.Select(table => table.Kind)
                    .Where(kind => Sheet.Tables.Any(onSheet => DrawingTableKinds.Is(onSheet.Type, kind)))
                : Enumerable.Empty<string>();

            // Tables on the sheet taken from a carried set are joined by the kinds whose checks
            // passed, then lowered and deduplicated, so a revision table found both ways appears
            // once; the result may be empty, which the caller skips.
            return tables.Concat(TableChecks.Where(table => Passed(table.Check)).Select(table => table.Kind))
                .Select(kind => kind.ToLowerInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>The explicit notes owed and still present after the layout, as the final layout reports them; never the ones that were simply lost.</summary>
        public IReadOnlyList<string>? AskedNotesOnTheSheet()
        {
            // Only notes marked as asked with non-blank text count; no annotation policy gives an
            // empty list.
            var asked = (Plan.AnnotationPolicy?.CustomNotes ?? [])
                .Where(note => note.Asked && !string.IsNullOrWhiteSpace(note.Text))
                .Select(note => note.Text)
                .ToList();

            // Notes the checker reports missing are removed by exact text match; each survivor is
            // clipped, and any that clip to null are dropped.
            var missing = DrawingQaChecker.MissingNotes(asked, Sheet);
            return asked.Except(missing, StringComparer.Ordinal)
                .Select(SheetWords.Clipped)
                .OfType<string>()
                .ToList();
        }
    }
}
