/*
 * Judges a delivered drawing sheet against a company's learned drawing standard, one convention
 * per check, and returns one pass, fail, skipped or unmeasured result for each. For runs the
 * checks in a fixed order over a layout snapshot, the learned standard, an optional part type and
 * an optional plan. When the plan follows a single reference, the layout checks for required
 * views, orientation, view placement, zones and table columns are left out of the sequence
 * entirely. Each check first asks whether the references state anything, and reports Skipped if
 * not. It then asks whether the sheet reports the value, and reports Unmeasured if not, and only
 * then compares. A part type's rule replaces the common profile through PartRule, Layout and
 * Dimensions, and the checks share no mutable state.
 */
using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// The conventions the references demanded, judged against what was delivered.
///
/// <para>
/// Where the references are silent a check reports <c>Skipped</c>, never a
/// failure. A drawing with nothing to conform to costs nothing and is never
/// blamed for it.
/// </para>
/// </summary>
public static class StandardConformanceChecks
{
    /// <summary>
    /// The share of the references' average dimensions per view below which a
    /// sheet no longer reads like the reference drawings.
    /// </summary>
    public const double DensityFloorShare = 0.5;

    /// <summary>
    /// The share of the references' average dimensions per view above which a
    /// sheet no longer reads like the reference drawings.
    /// </summary>
    public const double DensityCeilingShare = 2.0;

    /// <summary>
    /// Scope a learned note must carry to count as printed on every drawing; Notes compares it
    /// without regard to case.
    /// </summary>
    private const string CompanyTemplateScope = "company_template";

    /// <summary>
    /// Role token that ViewRoleToken gives "primary_view", and that RequiredViews adds when any
    /// orthographic view is on the sheet.
    /// </summary>
    private const string PrimaryRole = "primary";

    /// <summary>
    /// Drafting standard word that names no comparable standard, so DraftingStandard reports it as
    /// Unmeasured rather than as a mismatch.
    /// </summary>
    private const string UserDefinedDraftingStandard = "UserDefined";

    // The two destinations a learned mass convention names.
    private const string MassInNote = "note";

    /// <summary>
    /// Destination recorded when the mass comes from a filled weight cell; it is compared with the
    /// learned MassDestination without regard to case.
    /// </summary>
    private const string MassInCell = "cell";

    /// <summary>
    /// True when <paramref name="checkId"/> is one of this file's checks, so its
    /// outcome says what the references expect and not what field it read.
    /// </summary>
    public static bool IsConvention(string checkId)
        => StandardCheckIds.All.Contains(checkId);

    /// <summary>
    /// Each convention of the learned standard measured against what the sheet shows.
    /// </summary>
    public static IEnumerable<DrawingQaResult> For(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType,
        DrawingPlan? plan)
    {
        // Only the snapshot and the standard are required; a null part type or plan reaches each
        // check, which falls back to the common profile or to its own default.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(standard);

        // True only when the plan's meta names a reference it follows; with no plan this is false,
        // so every layout check runs.
        var followsOneReference = plan?.Meta.FollowsReference is not null;

        // The format that owns the title block's fields, or null when the
        // references' own fields are what the sheet is held to.
        var formatOwningItsFields = snapshot.Sheet.FormatCopiedFromReference
            ? "the reference drawing's own sheet format"
            : TemplateTier.IsTheChosenTemplate(plan) ? "the template chosen in Settings" : null;

        // Results come out in the order of these yields; GeneralTolerances is public but is not
        // among them, so For never runs it.
        yield return Notes(snapshot, standard);
        yield return Projection(snapshot, standard);

        if (!followsOneReference)
        {
            // With no plan the model is taken to make a flat pattern, so a required flat_pattern
            // role stays required.
            yield return RequiredViews(snapshot, standard, partType, plan?.Meta.ModelMakesAFlatPattern ?? true);
        }

        // formatOwningItsFields is null only when neither a copied reference format nor the chosen
        // template owns the title block; only then are absent fields held against the sheet.
        yield return TitleBlockFields(snapshot, standard, formatOwningItsFields, plan);
        yield return DimensionDensity(snapshot, standard, partType);
        yield return DimensionTextHeight(snapshot, standard);
        yield return NoteTextHeight(snapshot, standard);
        yield return DimensionTypeFace(snapshot, standard);
        yield return NoteTypeFace(snapshot, standard);
        yield return ArrowStyle(snapshot, standard, partType);
        yield return UnitPrecision(snapshot, standard);
        yield return DualUnits(snapshot, plan);

        if (!followsOneReference)
        {
            // Placed after the per-sheet text and unit checks, so a following copy, which skips
            // this, still gets every other result in the same relative order.
            yield return SheetOrientation(snapshot, standard, partType, plan);
        }

        yield return TemplateName(snapshot, standard, partType, plan);

        if (!followsOneReference)
        {
            yield return ViewPlacement(snapshot, standard, partType);

            // ZonePlacement always yields four results (title block, notes block, BOM table,
            // revision table), each of which may itself be Skipped.
            foreach (var check in ZonePlacement(snapshot, standard, partType, plan))
            {
                yield return check;
            }

            // TableColumns always yields two results, one for the BOM table and one for the
            // revision table.
            foreach (var check in TableColumns(snapshot, standard, partType))
            {
                yield return check;
            }
        }

        // These last checks run whether or not the plan follows a reference.
        yield return AnnotationVocabulary(snapshot, standard, partType);
        yield return HoleCallouts(snapshot, standard, partType);
        yield return BendNotes(snapshot, standard, partType, plan);
        yield return DraftingStandard(snapshot, standard, plan);
        yield return MassConvention(snapshot, standard);
        yield return DateFormat(snapshot, standard, plan);
        yield return MaterialRequired(snapshot, standard);
    }

    /// <summary>Do the delivered notes carry every note the company always prints?</summary>
    public static DrawingQaResult Notes(DrawingLayoutSnapshot snapshot, CompanyDrawingStandard? standard)
    {
        // Unlike For, this public entry accepts a null standard and reports Skipped instead of
        // throwing.
        if (standard is null)
        {
            return Skipped("StandardNotesConformance", "no learned company standard yet — VELLAFEN defaults apply, nothing to conform to");
        }

        // Only notes scoped to company_template with non-blank text are required; duplicates are
        // kept as given and are passed to MissingNotes as they stand.
        List<string> required = (standard.Common?.Notes ?? [])
            .Where(note => string.Equals(note.Scope, CompanyTemplateScope, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(note.Text))
            .Select(note => note.Text)
            .ToList();

        // An empty list passes rather than being skipped, because a learned standard exists and
        // simply asks for no universal notes.
        if (required.Count == 0)
        {
            return Judged("StandardNotesConformance", true, "the learned standard declares no universal company notes");
        }

        // MissingNotes decides which required texts the snapshot lacks; the result fails when any
        // are missing, and each missing text is quoted in the detail.
        List<string> missing = DrawingQaChecker.MissingNotes(required, snapshot);

        return Judged(
            "StandardNotesConformance",
            missing.Count == 0,
            missing.Count == 0
                ? $"all {required.Count} company standard note(s) present"
                : "missing company standard note(s): " + string.Join(" | ", missing.Select(DrawingText.Quote)));
    }

    /// <summary>Is the sheet drawn in the learned projection?</summary>
    public static DrawingQaResult Projection(DrawingLayoutSnapshot snapshot, CompanyDrawingStandard? standard)
    {
        // Null when the standard, Common, Projection or its Value is null; the stored value is
        // turned to a string before it is compared.
        var learned = standard?.Common?.Projection?.Value?.ToString();
        if (standard is null || string.IsNullOrWhiteSpace(learned))
        {
            return Skipped("StandardProjectionConformance", "no learned projection convention — VELLAFEN defaults apply");
        }

        var delivered = snapshot.Sheet.Projection;
        // A blank sheet projection is a read limit, reported as Unmeasured rather than as a
        // mismatch.
        if (string.IsNullOrWhiteSpace(delivered))
        {
            return Unmeasured("StandardProjectionConformance", "sheet projection could not be read from this drawing");
        }

        // NormalizeProjection folds case, hyphens and spaces, so "Third-Angle" and "third angle"
        // both become "third_angle" and match.
        var match = NormalizeProjection(delivered) == NormalizeProjection(learned);

        return Judged(
            "StandardProjectionConformance",
            match,
            match
                ? $"sheet projection '{delivered}' matches the learned standard"
                : $"sheet projection '{delivered}' does not match the learned standard's '{learned}'");
    }

    /// <summary>
    /// Does this sheet carry the company's general tolerance block, limit for limit?
    ///
    /// <para>
    /// The tolerances the plan's format prints are the ground truth when the plan
    /// carries some; the learned standard's block fills in otherwise. With no
    /// learned block, only the presence of a readable block is judged.
    /// </para>
    /// </summary>
    public static DrawingQaResult GeneralTolerances(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard? standard,
        DrawingPlan? plan)
    {
        // The plan's printed tolerances win whenever the plan carries a non-null dictionary, even
        // an empty one; an empty dictionary then falls to the presence-only branch below.
        var learned = plan?.TolerancesTheFormatPrints ?? standard?.Common?.Metadata?.GeneralTolerances;

        // Delivered is either null, meaning no limit could be read at all, or a dictionary keyed
        // by limit name.
        var delivered = GeneralToleranceReader.LimitsOn(ToleranceCells.On(snapshot));

        // With nothing learned, the check passes only when at least one readable limit is on the
        // sheet.
        if (learned is null or { Count: 0 })
        {
            return Judged(
                "HasGeneralTolerances",
                delivered is { Count: > 0 },
                delivered is { Count: > 0 }
                    ? $"the general tolerance block carries {delivered.Count} limit(s)"
                    : "no general tolerance block with readable limits on the sheet");
        }

        // From here learned has at least one limit; a sheet with none readable fails, unless a
        // cut-off note makes the absence inconclusive.
        if (delivered is null)
        {
            // A tolerance note cut off by the snapshot's capture is a read limit,
            // never a verdict.
            return !TruncatedToleranceNote(snapshot)
                ? Judged(
                    "HasGeneralTolerances",
                    false,
                    "the references stamp " + DescribeLimits(learned) + " and this sheet carries no readable general tolerance limits at all")
                : Unmeasured(
                    "HasGeneralTolerances",
                    "the tolerance note on this sheet is longer than the snapshot captures, so its limits could not be compared against the references'");
        }

        // Each learned limit lands in missing when the sheet lacks its key, or in wrong when
        // SameLimit rejects the stated value; limits found only on the sheet are never reported.
        var wrong = new List<string>();
        var missing = new List<string>();
        foreach (var (limit, expected) in learned)
        {
            if (!delivered.TryGetValue(limit, out var actual))
            {
                missing.Add(limit);
            }
            else if (!GeneralToleranceReader.SameLimit(expected, actual))
            {
                wrong.Add($"{limit} is {actual}, the references stamp {expected}");
            }
        }

        // Every learned limit was found and matched, so the result passes and lists the learned
        // limits.
        if (wrong.Count == 0 && missing.Count == 0)
        {
            return Judged(
                "HasGeneralTolerances",
                true,
                $"all {learned.Count} general tolerance limit(s) match the references: {DescribeLimits(learned)}");
        }

        // A miss is only conclusive when the sheet's note was read whole; a
        // limit the sheet states differently still judges.
        if (wrong.Count == 0 && TruncatedToleranceNote(snapshot))
        {
            // Only missing limits and a truncated note make the result Unmeasured; one wrong limit
            // forces a failure even when the note was cut off.
            return Unmeasured(
                "HasGeneralTolerances",
                $"the tolerance note is longer than the snapshot captures and {missing.Count} learned limit(s) " +
                $"were not found in the captured text: {string.Join(", ", missing)}");
        }

        // The findings are joined with ". ", so a sheet with one wrong and two missing limits
        // reports both sentences in a single detail.
        var findings = new List<string>();
        if (wrong.Count > 0)
        {
            findings.Add($"{wrong.Count} limit(s) differ from the references: {string.Join("; ", wrong)}");
        }

        if (missing.Count > 0)
        {
            findings.Add($"{missing.Count} learned limit(s) are not on the sheet: {string.Join(", ", missing)}");
        }

        return Judged(
            "HasGeneralTolerances",
            false,
            string.Join(". ", findings) + " — the sheet carries a tolerance block, but not this company's");
    }

    /// <summary>
    /// Key and value are joined by a space and the entries by commas, so {A: 1, B: 2} reads "A 1, B
    /// 2".
    /// </summary>
    private static string DescribeLimits(IReadOnlyDictionary<string, string> limits)
        => string.Join(", ", limits.Select(limit => $"{limit.Key} {limit.Value}"));

    // A note at least as long as the snapshot's capture that ends in an elision
    // was cut off, so its text is not the whole note.
    private static bool TruncatedToleranceNote(DrawingLayoutSnapshot snapshot)
        => snapshot.Notes.Any(note =>
        {
            // A note of 120 characters or more that ends in "..." counts as cut off; a shorter
            // note ending the same way does not.
            var text = note.Text;
            return text is not null
                && text.Length >= 120
                && text.EndsWith("...", StringComparison.Ordinal);
        });

    /// <summary>
    /// Does the sheet carry the company's required view roles, judged
    /// against the model the drawing stands for?
    /// </summary>
    private static DrawingQaResult RequiredViews(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType,
        bool makesAFlatPattern)
    {
        // There is no rule when the part type is null or is not a key of PartTypeRules; the check
        // is then Skipped, not failed.
        PartTypeRule? rule = PartRule(standard, partType);
        if (rule is null)
        {
            return Skipped("StandardRequiredViews", $"the learned standard has no rule for a {partType} part");
        }

        // Required roles are folded through ViewRoleToken and deduplicated, and flat_pattern is
        // dropped when the model makes no flat pattern.
        List<string> required = rule.ViewPolicy
            .Where(role => role.Required && !string.IsNullOrWhiteSpace(role.Role))
            .Select(role => ViewRoleToken(role.Role))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(role => makesAFlatPattern || !DrawingViewKinds.Is(role, "flat_pattern"))
            .ToList();
        // Reached also when the only required role was a flat pattern that the model cannot make.
        if (required.Count == 0)
        {
            return Skipped("StandardRequiredViews", $"the learned standard declares no required view roles for a {partType} part");
        }

        // Each view contributes its delivered kinds and its planned id, folded the same way as the
        // required roles so that both sides compare as like tokens.
        HashSet<string> onSheet = snapshot.Views
            .SelectMany(view => SheetViewKinds.Delivered(view).Append(view.PlannedId))
            .Where(token => !string.IsNullOrWhiteSpace(token))
            .Select(token => ViewRoleToken(token!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Any orthographic projection on the sheet stands for the primary view.
        if (onSheet.Any(DrawingViewKinds.IsOrthographic))
        {
            // Any orthographic token therefore satisfies a required primary role, even when no
            // view is named primary.
            onSheet.Add(PrimaryRole);
        }

        // Lookup is case-insensitive through the set's comparer; every required role not found is
        // listed in the failure detail.
        List<string> missing = required.Where(role => !onSheet.Contains(role)).ToList();

        return Judged(
            "StandardRequiredViews",
            missing.Count == 0,
            missing.Count == 0
                ? $"all {required.Count} view role(s) the standard requires are on the sheet"
                : "the standard requires view(s) the sheet does not carry: " + string.Join(", ", missing));
    }

    /// <summary>
    /// Trace for "View-ISO": trimmed and lowercased to "view-iso", hyphen to "view_iso", the prefix
    /// stripped to "iso", then mapped to "isometric".
    /// </summary>
    private static string ViewRoleToken(string role)
    {
        // Folded to one spelling so different role dialects judge through one compare.
        var token = role.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        // The five characters removed are exactly the "view_" prefix; a role that is only "view_"
        // becomes empty and stays empty through the switch.
        if (token.StartsWith("view_", StringComparison.Ordinal))
        {
            token = token[5..];
        }

        // Anything not listed passes through already folded, so "Front View" becomes "front_view"
        // and needs the other side to fold to the same token.
        return token switch
        {
            "primary_view" => PrimaryRole,
            "iso" => "isometric",
            "projected_view" => "projected",
            "flat" or "flatpattern" => "flat_pattern",
            _ => token,
        };
    }

    /// <summary>
    /// Does the title block carry filled the fields the references carry?
    ///
    /// <para>
    /// A field the sheet resolves itself (scale, sheet size, sheet name) counts
    /// as carried. A field the sheet format lacks is only held against the sheet
    /// when no format owns the title block. Sign-off fields a new drawing leaves
    /// blank for approval are named apart.
    /// </para>
    /// </summary>
    private static DrawingQaResult TitleBlockFields(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? formatOwningItsFields,
        DrawingPlan? plan)
    {
        // Learned field names are trimmed and deduplicated without regard to case; blank names are
        // dropped before they are counted.
        List<string> learned = (standard.Common?.TitleBlockFields?.Values ?? [])
            .Where(field => !string.IsNullOrWhiteSpace(field))
            .Select(field => field.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (learned.Count == 0)
        {
            return Skipped("StandardTitleBlockFields", "the learned standard names no title-block fields");
        }

        // With no title-block state at all, nothing can be compared, so the result is Unmeasured
        // before any learned field is looked at.
        if (snapshot.TitleBlock.Count == 0)
        {
            return Unmeasured("StandardTitleBlockFields", "no title-block state could be read from this drawing");
        }

        // Delivered holds only cells with a non-blank value, and carried holds every cell; a field
        // in carried but not in delivered is a blank cell.
        var delivered = TitleBlockCells(snapshot, include: field => !string.IsNullOrWhiteSpace(field.Value));
        var carried = TitleBlockCells(snapshot, include: _ => true);

        var emptyCells = new List<string>();
        var authoredInstead = new List<string>();
        var notCarried = new List<string>();
        // Each learned field counts as filled, or as a blank cell, or as a sign-off field left
        // blank, or as absent from the format; absent counts only when no format owns the fields.
        foreach (var name in learned)
        {
            var key = FieldKey(name);
            // A field whose canonical key is empty is passed over, yet it still counts in
            // learned.Count in the messages below.
            if (key.Length == 0)
            {
                continue;
            }

            // The slot lets a field match by meaning when the sheet names the cell differently; a
            // sheet-owned slot that the sheet resolves counts as filled.
            TitleBlockSlot slot = TitleBlockFieldMapper.Map(name);
            if (delivered.Carries(key, slot) || SheetResolvesItself(snapshot, slot))
            {
                continue;
            }

            // Without a plan every blank cell is an empty cell, because only the plan can say a
            // field is left for sign-off.
            if (carried.Carries(key, slot))
            {
                (plan is not null && ReferenceFillIns.LeavesForSignOff(plan, name) ? authoredInstead : emptyCells).Add(name);
            }
            else if (formatOwningItsFields is null)
            {
                notCarried.Add(name);
            }
        }

        // Sign-off fields never fail the check; they are only named in a trailing clause.
        var authoredClause = authoredInstead.Count == 0
            ? ""
            : "; a new drawing leaves its sign-off field(s) blank for approval: " + string.Join(", ", authoredInstead.Select(DrawingText.Quote));
        // The pass count leaves out sign-off fields, so 6 learned fields with 2 left for sign-off
        // reads "all 4".
        if (emptyCells.Count == 0 && notCarried.Count == 0)
        {
            return Judged(
                "StandardTitleBlockFields",
                true,
                (formatOwningItsFields is null
                    ? $"all {learned.Count - authoredInstead.Count} title-block field(s) the references carry are filled"
                    : $"every title-block field {formatOwningItsFields} carries is filled") + authoredClause);
        }

        // Only absent fields remain, so the failure points at the sheet format rather than at
        // blank values.
        if (emptyCells.Count == 0)
        {
            return Judged(
                "StandardTitleBlockFields",
                false,
                $"{notCarried.Count} of {learned.Count} title-block field(s) the references carry do not exist " +
                "in the sheet format this drawing was made on, so nothing can fill them — upload the company template to get them: " +
                string.Join(", ", notCarried.Select(DrawingText.Quote)));
        }

        // Blank cells lead the detail; any absent fields are added as a second sentence.
        var detail = $"{emptyCells.Count} of {learned.Count} title-block field(s) the references carry are " +
            $"blank: {string.Join(", ", emptyCells.Select(DrawingText.Quote))}";
        if (notCarried.Count > 0)
        {
            detail += $". A further {notCarried.Count} do not exist in the sheet format in use: " +
                string.Join(", ", notCarried.Select(DrawingText.Quote));
        }

        return Judged("StandardTitleBlockFields", false, detail);
    }

    /// <summary>
    /// Builds the canonical keys and mapped slots of the cells that pass include; empty keys and
    /// the None slot are left out, so Carries cannot match on them.
    /// </summary>
    private static TitleBlockCellSet TitleBlockCells(
        DrawingLayoutSnapshot snapshot,
        Func<TitleBlockFieldState, bool> include)
    {
        var cells = snapshot.TitleBlock.Where(include).ToList();
        return new TitleBlockCellSet(
            cells.Select(cell => FieldKey(cell.Name)).Where(key => key.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase),
            cells.Select(cell => TitleBlockFieldMapper.Map(cell.Name)).Where(slot => slot != TitleBlockSlot.None).ToHashSet());
    }

    /// <summary>
    /// True when the slot is resolved from the sheet itself rather than authored
    /// into it — scale, sheet size and sheet name are read off the sheet.
    /// </summary>
    private static bool SheetResolvesItself(DrawingLayoutSnapshot snapshot, TitleBlockSlot slot)
        => TitleBlockFieldMapper.IsSheetOwnedSlot(slot) && slot switch
        {
            TitleBlockSlot.Scale => !string.IsNullOrWhiteSpace(snapshot.Sheet.ScaleDisplay)
                || snapshot.Sheet.ScaleDecimal is > 0,
            TitleBlockSlot.SheetSize => snapshot.Sheet.WidthMetres > 0 && snapshot.Sheet.HeightMetres > 0,
            _ => !string.IsNullOrWhiteSpace(snapshot.Sheet.Name),
        };

    /// <summary>
    /// Do the dimensionable views carry about as many dimensions each as the
    /// references do?
    /// </summary>
    private static DrawingQaResult DimensionDensity(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType)
    {
        // The part type's layout replaces the common one whole; the average is read from whichever
        // layout applies.
        var learned = Layout(standard, partType)?.AvgDimensionsPerView;
        // The pattern "is not > 0" catches null, zero and negative averages alike.
        if (learned is not > 0)
        {
            return Skipped("StandardDimensionDensity", "the learned standard carries no dimension density evidence");
        }

        // Only dimensionable views divide the count; a sheet with none cannot be measured, so the
        // result is Unmeasured.
        var views = DimensionCoverageExpectation.DimensionableViews(snapshot).ToList();
        if (views.Count == 0)
        {
            return Unmeasured("StandardDimensionDensity", "no dimensionable view on the sheet to measure density on");
        }

        // Every dimension on the sheet is counted: 12 dimensions over 3 views is 4 per view, and
        // with a learned 5 the band is 2.5 to 10, so this passes.
        var perView = (double)snapshot.Dimensions.Count / views.Count;
        var typical = perView >= learned.Value * DensityFloorShare && perView <= learned.Value * DensityCeilingShare;

        return Judged(
            "StandardDimensionDensity",
            typical,
            $"{perView:0.#} dimension(s) per view vs the references' {learned.Value:0.#}"
                + (typical ? "" : " — the sheet does not read like the reference drawings"));
    }

    /// <summary>Is the dimension text at least as large as the references print it?</summary>
    private static DrawingQaResult DimensionTextHeight(DrawingLayoutSnapshot snapshot, CompanyDrawingStandard standard)
    {
        // Null, zero or negative learned heights skip the check.
        var learned = standard.Common?.Typography?.DimensionFont?.HeightMm;
        if (learned is not > 0)
        {
            return Skipped("StandardDimensionTextHeight", "the references carry no dimension text height to conform to");
        }

        // Heights declared in each dimension's text format come first; when none are readable, the
        // measured text box is used instead.
        var delivered = CharHeightsMm(snapshot.Dimensions.Select(dimension => dimension.TextStyle));

        // Prefer the document's own text format; the measured text box is the fallback.
        if (delivered.Count > 0)
        {
            return TextHeightVerdict("StandardDimensionTextHeight", "dimension", learned.Value, delivered, "the dimension text format");
        }

        // The sheet height is in metres, the text height in millimetres.
        var sheetHeightMm = snapshot.Sheet.HeightMetres * 1000.0;
        if (sheetHeightMm <= 0)
        {
            return Unmeasured("StandardDimensionTextHeight", "the sheet height could not be read, so no text height can be measured");
        }

        // The fallback measures text boxes against the sheet height in millimetres; the height
        // guard above keeps this from dividing by a zero or negative height.
        var measured = DrawingQualityRubric.MeasuredCharHeightsMm(snapshot.Dimensions, sheetHeightMm);
        if (measured.Count == 0)
        {
            return Unmeasured("StandardDimensionTextHeight", "no dimension on the sheet reported a text format or a measurable text box");
        }

        return TextHeightVerdict("StandardDimensionTextHeight", "dimension", learned.Value, measured, "the text box on the sheet");
    }

    /// <summary>Is the note text at least as large as the references print it?</summary>
    private static DrawingQaResult NoteTextHeight(DrawingLayoutSnapshot snapshot, CompanyDrawingStandard standard)
    {
        // Notes have no text-box fallback, unlike dimensions; an unreadable format leaves the
        // check Unmeasured.
        var learned = standard.Common?.Typography?.NoteFont?.HeightMm;
        if (learned is not > 0)
        {
            return Skipped("StandardNoteTextHeight", "the references carry no note text height to conform to");
        }

        // AuthoredNotes leaves out sheet-format notes and balloons, so only text placed onto the
        // drawing is judged.
        var delivered = CharHeightsMm(AuthoredNotes(snapshot).Select(note => note.TextStyle));
        if (delivered.Count == 0)
        {
            return Unmeasured("StandardNoteTextHeight", "no note authored onto this sheet reported a text format");
        }

        return TextHeightVerdict("StandardNoteTextHeight", "note", learned.Value, delivered, "the note text format");
    }

    /// <summary>Character text-box heights reported on the sheet, in millimetres, readable only.</summary>
    private static List<double> CharHeightsMm(IEnumerable<TextStyleState?> styles)
    {
        // Null styles, missing heights and heights of zero or below are dropped, so the list holds
        // only positive readings.
        var heights = new List<double>();
        foreach (var style in styles)
        {
            if (style?.CharHeightMm is double height and > 0)
            {
                heights.Add(height);
            }
        }

        return heights;
    }

    private static DrawingQaResult TextHeightVerdict(
        string checkId,
        string subject,
        double learnedMm,
        IReadOnlyCollection<double> measuredMm,
        string source)
    {
        // The smallest reading decides; callers pass only non-empty collections, because Min
        // throws on an empty one.
        var delivered = measuredMm.Min();

        // ~0.05 mm of slack for rounding through model units and back.
        var bigEnough = delivered >= learnedMm - 0.05;

        // With a learned 3.5 mm the bar is 3.45 mm, so 3.46 passes and 3.44 fails; text larger
        // than learned always passes.
        return Judged(
            checkId,
            bigEnough,
            bigEnough
                ? $"the smallest {subject} text is {delivered:0.##} mm against the references' {learnedMm:0.##} mm, " +
                    $"read from {source}"
                : $"{subject} text prints at {delivered:0.##} mm but the references use {learnedMm:0.##} mm — " +
                    $"the learned font never reached the sheet");
    }

    /// <summary>Do dimensions print in the typeface the references print them in?</summary>
    private static DrawingQaResult DimensionTypeFace(DrawingLayoutSnapshot snapshot, CompanyDrawingStandard standard)
        => TypeFaceVerdict(
            "StandardDimensionTypeFace",
            "dimension",
            standard.Common?.Typography?.DimensionFont?.TypeFace,
            snapshot.Dimensions.Select(dimension => dimension.TextStyle?.TypeFace));

    /// <summary>Do authored notes print in the typeface the references print them in?</summary>
    private static DrawingQaResult NoteTypeFace(DrawingLayoutSnapshot snapshot, CompanyDrawingStandard standard)
        => TypeFaceVerdict(
            "StandardNoteTypeFace",
            "note",
            standard.Common?.Typography?.NoteFont?.TypeFace,
            AuthoredNotes(snapshot).Select(note => note.TextStyle?.TypeFace));

    /// <summary>
    /// Shared by the dimension and note typeface checks; subject only shapes the wording of the
    /// messages.
    /// </summary>
    private static DrawingQaResult TypeFaceVerdict(string checkId, string subject, string? learned, IEnumerable<string?> delivered)
    {
        if (string.IsNullOrWhiteSpace(learned))
        {
            return Skipped(checkId, $"the references carry no {subject} typeface to conform to");
        }

        // Null and blank typefaces are dropped before counting, so they neither pass nor stray.
        var faces = delivered.Select(face => (face ?? "").Trim()).Where(face => face.Length > 0).ToList();
        if (faces.Count == 0)
        {
            return Unmeasured(checkId, $"no {subject} on the sheet reported a typeface");
        }

        // Strays are grouped without regard to case and ordered by count, so the message names the
        // commonest wrong face first.
        var strays = faces
            .Where(face => !string.Equals(face, learned, StringComparison.OrdinalIgnoreCase))
            .GroupBy(face => face, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ToList();
        // Every stray counts, so one stray face among a hundred correct ones fails the check.
        var strayCount = strays.Sum(group => group.Count());

        return Judged(
            checkId,
            strayCount == 0,
            strayCount == 0
                ? $"all {faces.Count} {subject}(s) are set in the references' '{learned}'"
                : $"{strayCount} of {faces.Count} {subject}(s) are set in {string.Join(", ", strays.Select(group => $"'{group.Key}'"))} " +
                    $"where the references use '{learned}'");
    }

    /// <summary>Do the arrowheads carry the references' style and side?</summary>
    private static DrawingQaResult ArrowStyle(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType)
    {
        // The part type's dimension policy replaces the common one when present; arrows may still
        // be null.
        ArrowPolicy? arrows = Dimensions(standard, partType)?.Arrows;

        // Judged only where the references name a readable style or side.
        string? learnedStyle = Named(arrows?.Style, DimensionArrowWords.Style);
        // Named keeps a learned value only when the arrow vocabulary recognises it, so an
        // unreadable learned style or side is treated as not stated.
        string? learnedSide = Named(arrows?.Side, DimensionArrowWords.Side);
        // Both unreadable or absent means the references expose no arrow choice, so the check is
        // Skipped.
        if (learnedStyle is null && learnedSide is null)
        {
            return Skipped("StandardArrowStyle", "the references carry no readable arrowhead convention to conform to");
        }

        // Only trimmed, non-blank values that the vocabulary recognises are kept; either list may
        // be empty while the other is not.
        var styles = Readable(snapshot.Dimensions.Select(dimension => dimension.ArrowStyle), DimensionArrowWords.Style);
        var sides = Readable(snapshot.Dimensions.Select(dimension => dimension.ArrowSide), DimensionArrowWords.Side);

        // Measurement needs at least one readable style or side on the sheet.
        if (styles.Count == 0 && sides.Count == 0)
        {
            return Unmeasured("StandardArrowStyle", "no dimension on the sheet reported a readable arrowhead style or side");
        }

        var findings = new List<string>();

        // Style is strict: any dimension whose style differs from the learned one counts as a
        // stray, and the finding names the most common style on the sheet.
        if (learnedStyle is not null)
        {
            var dominant = Dominant(styles);
            if (dominant is not null)
            {
                var strays = styles.Count(style => !string.Equals(style, learnedStyle, StringComparison.OrdinalIgnoreCase));
                if (strays > 0)
                {
                    findings.Add(
                        $"{strays} of {Counted.Of(styles.Count, "dimension")} draw {DimensionArrowWords.Style(dominant)} " +
                        $"where the references draw {DimensionArrowWords.Style(learnedStyle)}");
                }
            }
        }

        // Side is judged only by the dominant side, so a minority of dimensions with their arrows
        // on the other side does not fail.
        if (learnedSide is not null)
        {
            var dominant = Dominant(sides);
            if (dominant is not null && !string.Equals(dominant, learnedSide, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add($"arrows sit {DimensionArrowWords.Side(dominant)}; the references put them {DimensionArrowWords.Side(learnedSide)}");
            }
        }

        // The pass message counts the longer of the two readable lists.
        return Judged(
            "StandardArrowStyle",
            findings.Count == 0,
            findings.Count == 0
                ? Counted.Of(Math.Max(styles.Count, sides.Count), "dimension") + " carry the references' arrowhead convention"
                : string.Join("; ", findings));
    }

    /// <summary>
    /// The name as stated, when the arrowhead vocabulary recognises it; an
    /// unrecognised name exposes no authored choice.
    /// </summary>
    private static string? Named(string? swName, Func<string, string?> words)
        => swName is not null && words(swName) is not null ? swName.Trim() : null;

    /// <summary>
    /// Stated drops blanks, and words then filters to the vocabulary, so "", null and unknown names
    /// are all discarded.
    /// </summary>
    private static List<string> Readable(IEnumerable<string?> values, Func<string, string?> words)
        => Stated(values).Where(value => words(value) is not null).ToList();

    /// <summary>Do the document's units carry the references' precision?</summary>
    private static DrawingQaResult UnitPrecision(DrawingLayoutSnapshot snapshot, CompanyDrawingStandard standard)
    {
        // Both the learned metadata and the document units may be null; every row then carries
        // null on that side.
        MetadataProfile? metadata = standard.Common?.Metadata;
        DocumentUnitState? units = snapshot.Units;

        // Rows compare as invariant-culture strings, so a learned 2 and a delivered 2 match as
        // "2".
        var rows = new List<PrecisionRow>
        {
            new("linear decimals", Number(metadata?.LinearDecimals), Number(units?.LinearDecimals)),
            new("angular decimals", Number(metadata?.AngularDecimals), Number(units?.AngularDecimals)),
        };
        // The fraction rows are added only when the references use fractions; the learned side of
        // the display row is the fixed "on".
        if (metadata?.UsesFractions is true)
        {
            rows.Add(new PrecisionRow("fractional display", "on", Switch(units?.UsesFractions)));
            rows.Add(new PrecisionRow("fraction denominator", Number(metadata.FractionDenominator), Number(units?.FractionDenominator)));
        }

        // Rows with no learned value are not judged at all.
        var judged = rows.Where(row => row.Learned is not null).ToList();
        if (judged.Count == 0)
        {
            return Skipped("StandardUnitPrecision", "the references carry no unit precision to conform to");
        }

        // Learned precision exists but no units were read, so the result is Unmeasured.
        if (units is null)
        {
            return Unmeasured("StandardUnitPrecision", "the document's unit preferences could not be read");
        }

        // A disagreement outranks an unreadable value: one wrong row and one unread row still
        // fail.
        var disagreements = judged
            .Where(row => row.Delivered is not null && !string.Equals(row.Learned, row.Delivered, StringComparison.OrdinalIgnoreCase))
            .Select(row => $"{row.Label} is {row.Delivered}, the references use {row.Learned}")
            .ToList();
        if (disagreements.Count > 0)
        {
            return Judged(
                "StandardUnitPrecision",
                false,
                string.Join("; ", disagreements) + " — every value on this sheet is rounded to a precision the references do not use");
        }

        // No disagreement, but some rows could not be read, so nothing conclusive can be said.
        var missing = judged.Where(row => row.Delivered is null).Select(row => row.Label).ToList();
        if (missing.Count > 0)
        {
            return Unmeasured("StandardUnitPrecision", $"the document reports no {string.Join(", ", missing)}, so its precision could not be compared");
        }

        return Judged("StandardUnitPrecision", true, $"the document matches the references on {string.Join(", ", judged.Select(row => $"{row.Label} {row.Learned}"))}");
    }

    /// <summary>
    /// Do the document's dual-dimension switches print only the units the
    /// reference prints? Only switches the document has on where the reference
    /// prints single units decide this.
    /// </summary>
    public static DrawingQaResult DualUnits(DrawingLayoutSnapshot snapshot, DrawingPlan? plan)
    {
        // A drawing that follows no reference style that sets dual dimensions
        // is outside this check's read rather than failing it.
        var reference = DualDimensionDisplay.AsTheReferenceShowsIt(plan?.CopiedDocumentStyle);
        // Null when the plan, its copied style or that style's dual setting is absent.
        if (reference is null)
        {
            return Skipped("StandardDualUnits", "the drawing follows no reference style that sets dual dimensions");
        }

        // A document whose switches cannot all be read is an outcome, not a verdict.
        var delivered = snapshot.Units?.DualDimensions;
        // Every switch must be readable; a partial read is Unmeasured rather than judged on the
        // switches that were read.
        if (delivered is null || !DualDimensionDisplay.ReadsEverySwitch(delivered))
        {
            return Unmeasured("StandardDualUnits", "the document's dual-dimension switches could not all be read");
        }

        // Lists the dimension kinds that print dual units where the reference prints single units;
        // switches the reference has on are not held against the sheet here.
        var shown = DualDimensionDisplay.PrintedWhereTheReferenceIsSingle(reference, delivered);
        return Judged(
            "StandardDualUnits",
            shown.Count == 0,
            shown.Count == 0
                ? $"dimensions print in the units the reference prints"
                : $"dual units print on {string.Join(", ", shown)} dimensions, which the reference prints in single units");
    }

    /// <summary>Is the sheet the orientation the references use?</summary>
    private static DrawingQaResult SheetOrientation(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType,
        DrawingPlan? plan)
    {
        // A template that holds its own sheet decides the orientation itself.
        if (plan?.TemplateHoldsItsOwnSheet == true)
        {
            // A template that brings its own sheet is never judged on orientation.
            return Skipped("StandardSheetOrientation", "the sheet is the one the template chosen in Settings is drawn on");
        }

        // The orientation comes from the part type's layout, or from the common layout when that
        // is absent.
        var learned = Layout(standard, partType)?.Orientation;
        if (string.IsNullOrWhiteSpace(learned))
        {
            return Skipped("StandardSheetOrientation", "the references carry no sheet orientation to conform to");
        }

        var sheet = snapshot.Sheet;
        // A zero or negative width or height leaves the orientation unknown, so the check is
        // Unmeasured.
        if (sheet.WidthMetres <= 0 || sheet.HeightMetres <= 0)
        {
            return Unmeasured("StandardSheetOrientation", "the sheet size could not be read, so its orientation is unknown");
        }

        // The comparison is case-insensitive against the learned word.
        var delivered = SheetOrientations.Of(sheet.WidthMetres, sheet.HeightMetres);
        var match = string.Equals(delivered, learned, StringComparison.OrdinalIgnoreCase);

        return Judged(
            "StandardSheetOrientation",
            match,
            match
                ? $"the sheet is {delivered}, as every reference is"
                : $"the sheet is {delivered}; the references are {learned}");
    }

    /// <summary>
    /// Is the sheet drawn on the format the references name?
    ///
    /// <para>
    /// Judged on the template's name key, never the path — the references and
    /// the sheet live in different folders. A format copied from the reference
    /// passes by construction, and a template chosen in Settings is not judged.
    /// </para>
    /// </summary>
    private static DrawingQaResult TemplateName(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType,
        DrawingPlan? plan)
    {
        // A copied reference format passes before the learned name is even read.
        if (snapshot.Sheet.FormatCopiedFromReference)
        {
            return Judged("StandardSheetTemplate", true, "the sheet is drawn on the reference drawing's own sheet format");
        }

        // A chosen template is Skipped rather than judged, even when it happens to match the
        // references.
        if (TemplateTier.IsTheChosenTemplate(plan))
        {
            return Skipped("StandardSheetTemplate", "the sheet is drawn on the template chosen in Settings, not the references' format");
        }

        var learned = Layout(standard, partType)?.TemplateName;
        // Skipped unless the learned template name names a file.
        if (!ReplicaSheetFormats.NamesAFile(learned))
        {
            return Skipped("StandardSheetTemplate", "the references name no sheet format file to conform to");
        }

        var delivered = snapshot.Sheet.FormatTemplateName;
        if (string.IsNullOrWhiteSpace(delivered))
        {
            return Unmeasured("StandardSheetTemplate", "the sheet reports no format template name");
        }

        // Name keys are compared, falling back to the trimmed text when NameKey yields null; the
        // same key is shown in the messages.
        var match = string.Equals(TemplateKey(delivered), TemplateKey(learned), StringComparison.OrdinalIgnoreCase);

        return Judged(
            "StandardSheetTemplate",
            match,
            match
                ? $"the sheet is drawn on the references' format '{TemplateKey(learned)}'"
                : $"the sheet is drawn on '{TemplateKey(delivered)}'; the references use " +
                    $"'{TemplateKey(learned)}' — upload that sheet format to get the company's border and " +
                    $"title block");
    }

    /// <summary>
    /// Used on both sides, so the learned name and the delivered name reduce the same way.
    /// </summary>
    private static string TemplateKey(string template)
        => TemplateSelectionPolicy.NameKey(template) ?? template.Trim();

    /// <summary>
    /// Does each drawing view sit in the zone where the references put that view?
    /// Judged against the learned layout alone, never against the plan being checked.
    /// </summary>
    private static DrawingQaResult ViewPlacement(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType)
    {
        // The part type's layout replaces the common one whole; with neither present the expected
        // set is empty and the check is Skipped.
        LayoutPolicy? layout = Layout(standard, partType);

        // The first rule for a role decides a duplicate.
        var expected = (layout?.Views ?? [])
            .Where(rule => !string.IsNullOrWhiteSpace(rule.Role) && !string.IsNullOrWhiteSpace(rule.Zone))
            .GroupBy(rule => rule.Role, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Zone, StringComparer.OrdinalIgnoreCase);

        // The isometric corner the references showed, when no view rule carried it.
        if (!string.IsNullOrEmpty(layout?.IsoCorner))
        {
            // TryAdd keeps a view rule's own isometric zone; IsoCorner fills in only when no rule
            // names the isometric role.
            expected.TryAdd("isometric", layout.IsoCorner);
        }

        if (expected.Count == 0)
        {
            return Skipped("StandardViewPlacement", "the references place no view on the sheet");
        }

        // Keyed by layout role without regard to case; the first view of a role wins, and centres
        // with fewer than two coordinates are ignored.
        var delivered = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in snapshot.Views)
        {
            var center = view.Center;
            if (center is not null && center.Length >= 2)
            {
                delivered.TryAdd(LayoutPolicyBuilder.LayoutRoleOf(view.Type), center);
            }
        }

        if (delivered.Count == 0)
        {
            return Unmeasured("StandardViewPlacement", "no view on the sheet reports a centre position");
        }

        var findings = new List<string>();
        var judged = 0;
        // Only roles present both in the rules and on the sheet are judged; sheet views that the
        // references do not place are ignored.
        foreach (var (role, zone) in expected)
        {
            if (delivered.TryGetValue(role, out var center))
            {
                judged++;
                // The centre's first two values give the zone, which is compared with the learned
                // zone without regard to case.
                var actual = LayoutPolicyBuilder.ZoneOf(center[0], center[1]);
                if (!string.Equals(actual, zone, StringComparison.OrdinalIgnoreCase))
                {
                    findings.Add($"the {role} view sits {Words(actual)}, the references put it {Words(zone)}");
                }
            }
        }

        // A sheet with centres but none of the placed roles is Skipped, not Unmeasured.
        if (judged == 0)
        {
            return Skipped("StandardViewPlacement", "no view the references place is on this sheet");
        }

        return Judged(
            "StandardViewPlacement",
            findings.Count == 0,
            findings.Count == 0
                ? $"all {judged} placed view(s) sit where the references put them"
                : string.Join("; ", findings));
    }

    /// <summary>
    /// Do the title block, the notes block and the tables sit in the zones
    /// where the references put them?
    /// </summary>
    private static IEnumerable<DrawingQaResult> ZonePlacement(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType,
        DrawingPlan? plan)
    {
        // One layout serves all four zone checks below.
        LayoutPolicy? layout = Layout(standard, partType);

        // The title block is located from the sheet's placed notes.
        var placed = PlacedNotes(snapshot);
        // Notes without a position are left out; a null region makes the title-block zone
        // unreadable.
        var titleBlock = LayoutPolicyBuilder.TitleBlockRegionOf(placed);

        // The chosen template's title block is Skipped; the notes block and the tables are still
        // judged below.
        yield return TemplateTier.IsTheChosenTemplate(plan)
            ? Skipped("StandardTitleBlockZone", "the title block is the one the template chosen in Settings carries")
            : ZoneVerdict(
                "StandardTitleBlockZone",
                "title block",
                layout?.TitleBlock,
                ZoneAt(titleBlock?.Zone.NormalizedPosition),
                "fewer than 3 title-block cells could be located on the sheet");

        // The notes-block zone is worked out with the title block's box, so the title block must
        // be located first.
        yield return ZoneVerdict(
            "StandardNotesBlockZone",
            "notes block",
            layout?.NotesBlock,
            ZoneAt(LayoutPolicyBuilder.NotesBlockZoneOf(placed, titleBlock?.Bbox)?.NormalizedPosition),
            "no general note on the sheet reports a position");

        // BOM and revision tables are judged one at a time, each on the
        // footprint the table reports.
        yield return ZoneVerdict(
            "StandardBomTableZone",
            "BOM table",
            layout?.BomTable,
            TableZone(snapshot, "bom"),
            "no BOM table on the sheet reports the footprint it covers");

        // Each table is judged on its own; a missing learned zone skips that table alone.
        yield return ZoneVerdict(
            "StandardRevisionTableZone",
            "revision table",
            layout?.RevisionTable,
            TableZone(snapshot, "revision"),
            "no revision table on the sheet reports the footprint it covers");
    }

    /// <summary>
    /// One zone judged against one expectation, or skipped when the references
    /// say nothing.
    /// </summary>
    private static DrawingQaResult ZoneVerdict(string checkId, string subject, ZoneRef? learned, string? actual, string unmeasured)
    {
        // A null expectation or a blank zone means the references say nothing about where this
        // item sits.
        if (learned is null || string.IsNullOrWhiteSpace(learned.Zone))
        {
            return Skipped(checkId, "the references place no " + subject);
        }

        // Null actual means the sheet gave no position; the caller supplies the reason that is
        // shown.
        if (actual is null)
        {
            return Unmeasured(checkId, unmeasured);
        }

        var match = string.Equals(actual, learned.Zone, StringComparison.OrdinalIgnoreCase);
        return Judged(
            checkId,
            match,
            match
                ? $"the {subject} sits {Words(actual)}, where the references put it"
                : $"the {subject} sits {Words(actual)}; the references put it {Words(learned.Zone)}");
    }

    /// <summary>
    /// Do the delivered BOM and revision tables carry the columns the
    /// references carry, as titled columns?
    /// </summary>
    private static IEnumerable<DrawingQaResult> TableColumns(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType)
    {
        // Column expectations come from the same layout fallback as the zone checks.
        LayoutPolicy? layout = Layout(standard, partType);

        yield return ColumnVerdict("StandardBomTableColumns", "BOM", layout?.BomTableColumns, snapshot, "bom");
        yield return ColumnVerdict("StandardRevisionTableColumns", "revision", layout?.RevisionTableColumns, snapshot, "revision");
    }

    /// <summary>
    /// One table's learned columns judged against the table the sheet carries.
    /// Titles are sanitized the way the references' were and compared without
    /// regard to case.
    /// </summary>
    private static DrawingQaResult ColumnVerdict(
        string checkId,
        string subject,
        IReadOnlyList<string>? learned,
        DrawingLayoutSnapshot snapshot,
        string tableKind)
    {
        // Learned titles are sanitized, blanks are dropped and duplicates are removed without
        // regard to case.
        var expected = (learned ?? [])
            .Select(LayoutPolicyBuilder.SanitizeColumnTitle)
            .Where(title => title.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (expected.Count == 0)
        {
            return Skipped(checkId, $"the references name no {subject} table columns");
        }

        // Only the first table of the kind is judged; any further tables of that kind are ignored.
        var table = snapshot.Tables.FirstOrDefault(t => DrawingTableKinds.Is(t.Type, tableKind));
        // A missing table fails, whereas a table present with unreadable titles is only
        // Unmeasured.
        if (table is null)
        {
            return Judged(
                checkId,
                false,
                $"the references carry a {subject} table with {expected.Count} column(s) " +
                    $"({string.Join(", ", expected)}); this sheet carries no {subject} table");
        }

        if (table.ColumnTitles.Count == 0)
        {
            // A table whose titles could not be read is an outcome, never a verdict.
            return Unmeasured(checkId, $"the {subject} table on the sheet reports no column titles");
        }

        // Sheet titles are sanitized with the same function, so formatting differences do not
        // count as missing columns.
        HashSet<string> onTable = table.ColumnTitles
            .Select(LayoutPolicyBuilder.SanitizeColumnTitle)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Extra columns on the sheet are tolerated; only learned columns that are absent fail.
        var missing = expected.Where(title => !onTable.Contains(title)).ToList();

        return Judged(
            checkId,
            missing.Count == 0,
            missing.Count == 0
                ? $"the {subject} table carries all {expected.Count} column(s) the references name"
                : $"the {subject} table is missing the column(s) the references name: " + string.Join(", ", missing));
    }

    /// <summary>
    /// Does the sheet carry every kind of symbol the references carry —
    /// geometric tolerances, datum features and surface finishes?
    /// </summary>
    private static DrawingQaResult AnnotationVocabulary(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType)
    {
        // Symbol flags come from the part type's dimension policy, or from the common one.
        DimensionPolicy? policy = Dimensions(standard, partType);

        // Each row pairs a message label, the references' flag and the symbol kinds that satisfy
        // it.
        var declared = new (string Word, bool? Uses, string[] Kinds)[]
        {
            ("geometric tolerances", policy?.UsesGeometricTolerances, ["geometric_tolerance"]),
            ("datum features", policy?.UsesDatums, ["datum_tag", "datum_target"]),
            ("surface finishes", policy?.UsesSurfaceFinishes, ["surface_finish"]),
        };

        // A null flag counts as not used, so only families the references positively use are
        // required.
        var families = declared.Where(row => row.Uses ?? false).ToList();

        // With geometric tolerancing off in this build, the sheet was asked only
        // for surface finishes.
        var tolerancingOff = !GeometricTolerancePolicy.IsEnabled();
        if (tolerancingOff)
        {
            // Only the surface-finish row survives, so datum and control-frame symbols are never
            // demanded while tolerancing is off.
            families = families.Where(row => row.Word == "surface finishes").ToList();
        }

        if (families.Count == 0)
        {
            var detail = tolerancingOff
                ? "geometric tolerancing is off in this build, so the sheet was not asked for datum or control-frame symbols; no other symbol family is named by the references"
                : "the references use no geometric tolerance, datum or surface-finish symbol";
            return Skipped("StandardAnnotationVocabulary", detail);
        }

        // A family is present when any symbol on the sheet is of any of its kinds; one datum
        // target satisfies the datum features row.
        var missing = families
            .Where(row => !snapshot.Symbols.Any(symbol => row.Kinds.Any(symbol.IsKind)))
            .Select(row => row.Word)
            .ToList();

        return Judged(
            "StandardAnnotationVocabulary",
            missing.Count == 0,
            missing.Count == 0
                ? $"the sheet carries every symbol family the references use ({string.Join(", ", families.Select(row => row.Word))})"
                : $"every reference drawing carries {string.Join(" and ", missing)}; this sheet carries none");
    }

    /// <summary>
    /// Does a sheet that shows circular features carry a hole callout, as the
    /// references do?
    /// </summary>
    private static DrawingQaResult HoleCallouts(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType)
    {
        // A null policy or null exemplars become an empty list and skip the check.
        var exemplars = Dimensions(standard, partType)?.HoleCalloutExemplars ?? [];
        if (exemplars.Count == 0)
        {
            return Skipped("StandardHoleCallouts", "the references carry no hole callout to conform to");
        }

        // Circular edges are summed across every view; a sheet with none has nothing to call out.
        var circularEdges = snapshot.Views.Sum(view => view.CircularEdgeCount);
        if (circularEdges == 0)
        {
            return Skipped("StandardHoleCallouts", "no view on this sheet shows a circular feature to call out");
        }

        // Unmeasured only when no dimension reports either way; dimensions reporting false make
        // the result judged.
        if (snapshot.Dimensions.Count(dimension => dimension.IsHoleCallout is not null) == 0)
        {
            return Unmeasured("StandardHoleCallouts", "no dimension on the sheet reports whether it is a hole callout");
        }

        // One callout anywhere on the sheet is enough to pass.
        var callouts = snapshot.Dimensions.Count(dimension => dimension.IsHoleCallout == true);

        return Judged(
            "StandardHoleCallouts",
            callouts > 0,
            callouts > 0
                ? $"{callouts} hole callout(s) on the sheet, as the references use"
                : $"the references call out holes (for example {DrawingText.Quote(exemplars[0])}); this sheet dimensions its circular features without one");
    }

    /// <summary>
    /// Does the flat pattern carry bend notes?
    /// </summary>
    private static DrawingQaResult BendNotes(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        string? partType,
        DrawingPlan? plan)
    {
        // The plan's flat pattern view says whether its source shows bend notes;
        // without one, the part type's rule decides.
        DrawingViewSpec? flat = plan?.Sheets.SelectMany(sheet => sheet.Views)
            .FirstOrDefault(view => DrawingViewKinds.Is(view.Kind, "flat_pattern"));
        // A plan flat view that shows no bend notes skips the check; one that does show them makes
        // bend notes required whatever the part rule says.
        if (flat is not null && !flat.ShowBendNotes)
        {
            return Skipped("StandardBendNotes", "the flat pattern's source shows no bend notes");
        }
        // With no plan flat view, the part type's bend-note rule must require them, or the check
        // is Skipped.
        if (flat is null)
        {
            var rule = PartRule(standard, partType)?.BendNotes;
            if (rule is null or { Required: false })
            {
                return Skipped("StandardBendNotes", "the references require no bend notes for this part type");
            }
        }

        // Even when required, a sheet with no flat pattern view is Skipped, not failed.
        if (DrawingQaChecker.FindFlatPatternView(snapshot) is null)
        {
            return Skipped("StandardBendNotes", "this sheet carries no flat pattern for a bend note to sit on");
        }

        // Every note on the sheet is tested, not only notes near the flat pattern.
        var notes = snapshot.Notes.Count(note => SheetMetalBendNotes.IsBendNote(note.Text));

        return Judged(
            "StandardBendNotes",
            notes > 0,
            notes > 0
                ? $"{notes} bend note(s) on the flat pattern, as the references carry"
                : "every reference flat pattern carries bend notes; this one carries none");
    }

    /// <summary>
    /// Is the document on the drafting standard its references are dimensioned to?
    /// </summary>
    private static DrawingQaResult DraftingStandard(
        DrawingLayoutSnapshot snapshot,
        CompanyDrawingStandard standard,
        DrawingPlan? plan)
    {
        // A drawing that follows a reference's own style is held to the standard
        // that style names; otherwise the learned standard is the reference.
        var followedStyle = BaseDraftingStandard.Of(plan?.CopiedDocumentStyle) is { } follows
            ? BaseDraftingStandard.Token(follows)
            : null;

        // Precedence: the followed style's token, then the learned tolerancing standard, then the
        // learned general standard, each read through StatedStandard.
        var required = followedStyle ?? PlanMetaBuilder.StatedStandard(standard.Common?.Metadata?.GeometricTolerancingStandard)
            ?? PlanMetaBuilder.StatedStandard(standard.Common?.Standard?.Value?.ToString());
        if (required is null)
        {
            return Skipped("StandardDraftingStandard", "the references name no drafting standard to conform to");
        }

        // Supplied.Text yields null for a missing value, which is reported as Unmeasured.
        var delivered = Supplied.Text(snapshot.DraftingStandard);
        if (delivered is null)
        {
            return Unmeasured("StandardDraftingStandard", "the document reports no drafting standard");
        }

        // Compared without regard to case against the user-defined word before any resolving is
        // tried.
        if (string.Equals(delivered, UserDefinedDraftingStandard, StringComparison.OrdinalIgnoreCase))
        {
            return Unmeasured("StandardDraftingStandard", "the document's drafting standard is user-defined, so it names no standard to compare");
        }

        // A following copy compares the document's own word with the style's
        // token; otherwise the document's word is resolved to the standard it names.
        var cited = followedStyle is not null ? delivered : PlanMetaBuilder.StatedStandard(delivered);
        // When the document's word cannot be resolved, the result is Unmeasured rather than a
        // mismatch.
        if (cited is null)
        {
            return Unmeasured("StandardDraftingStandard", $"the document is drafted to {delivered}, a standard the references' {required} cannot be compared with");
        }

        // Comparison is case-insensitive between the resolved word, or the raw word in a following
        // copy, and the required token.
        var match = string.Equals(cited, required, StringComparison.OrdinalIgnoreCase);
        return Judged(
            "StandardDraftingStandard",
            match,
            match
                ? $"the document is drafted to {cited}, as the references are"
                : $"the document is drafted to {cited}; the references use {required} — leading zeros, " +
                    "trailing zeros and arrowheads all follow the wrong standard");
    }

    /// <summary>
    /// Is the part's mass stated the way the references state it — unit,
    /// decimals, label, destination (note or title-block cell) and note colour?
    /// A note stating mass is looked for first, then a filled weight cell.
    /// </summary>
    private static DrawingQaResult MassConvention(DrawingLayoutSnapshot snapshot, CompanyDrawingStandard standard)
    {
        // Every learned mass setting is optional except the unit, which gates the whole check.
        MetadataProfile? profile = standard.Common?.Metadata;

        // A weight cell is any title-block cell that maps to the Weight slot, whatever it is
        // called.
        static bool IsWeightField(TitleBlockFieldState field)
            => TitleBlockFieldMapper.Map(field.Name) == TitleBlockSlot.Weight;

        // No learned unit means the references never stated a mass, so the check is Skipped.
        var unit = Supplied.Text(profile?.MassUnit);
        if (unit is null)
        {
            return Skipped("StandardMassConvention", "the references state no mass, so there is no mass convention to conform to");
        }

        // The first note whose text parses as a mass wins, and its colour travels with it for the
        // colour test.
        var found = snapshot.Notes
            .Select(note => new { Mass = MetadataProfileBuilder.ParseMass(NoteText(note)), note.Color })
            .FirstOrDefault(found => found.Mass is not null);
        MetadataProfileBuilder.MassEvidence? mass = found?.Mass;
        // The destination starts as a note and changes only if the cell fallback below runs.
        var destination = MassInNote;

        if (mass is null)
        {
            // The cell name and value are joined as "name: value" so that the parser also sees the
            // label; found stays null, so the colour test cannot apply.
            mass = snapshot.TitleBlock.Where(IsWeightField)
                .Where(field => !string.IsNullOrWhiteSpace(field.Value))
                .Select(field => MetadataProfileBuilder.ParseMass($"{field.Name}: {field.Value}"))
                .FirstOrDefault(mass => mass is not null);
            // Set even when no weight cell parses; that case fails just below before the
            // destination is used.
            destination = MassInCell;
        }

        // A learned unit with no mass on the sheet fails outright.
        if (mass is null)
        {
            return Judged(
                "StandardMassConvention",
                false,
                $"every reference states mass in {unit}; this sheet states none");
        }

        var issues = new List<string>();
        // A unit mismatch is recorded, and the remaining tests still run so that every difference
        // is reported together.
        if (!string.Equals(mass.Unit, unit, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add($"mass reads in {mass.Unit}, the references use {unit}");
        }

        // Decimals are judged only when both the learned and the read counts are known.
        if (profile?.MassDecimals is int wanted && mass.Decimals is int gave && gave != wanted)
        {
            issues.Add($"mass carries {gave} decimal(s), the references carry {wanted}");
        }

        var label = Supplied.Text(profile?.MassLabelTemplate);
        // Both labels are compared after collapsing whitespace and without regard to case.
        if (label is not null && !string.Equals(Squashed(label), Squashed(mass.LabelTemplate), StringComparison.OrdinalIgnoreCase))
        {
            issues.Add($"mass is labelled '{mass.LabelTemplate}', the references label it '{label}'");
        }

        // Learned destinations are compared with the "note" or "cell" value set above.
        var wantedDestination = Supplied.Text(profile?.MassDestination);
        if (wantedDestination is not null && !string.Equals(wantedDestination, destination, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add($"mass is stated in a {destination}, the references state it in a {wantedDestination}");
        }

        // Colour applies only to a mass stated in a note, and only when both colours are known.
        if (destination == MassInNote && profile?.MassNoteColor is int wantedColor && found?.Color is int color && color != wantedColor)
        {
            issues.Add($"the mass note is coloured {color}, the references colour it {wantedColor}");
        }

        return Judged(
            "StandardMassConvention",
            issues.Count == 0,
            issues.Count == 0
                ? $"mass is stated in {mass.Unit} in a {destination}, as the references do"
                : string.Join("; ", issues));
    }

    /// <summary>
    /// Split with a null separator splits on whitespace and drops empties, so " Mass:   kg "
    /// becomes "Mass: kg"; null becomes an empty string.
    /// </summary>
    private static string Squashed(string? text)
        => string.Join(" ", (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    // The date format the references stamp: the plan's date convention when a
    // plan exists and it is the references' format, else the learned metadata.
    private static string? TheReferencesDateFormat(CompanyDrawingStandard standard, DrawingPlan? plan)
        => plan is not null
            ? plan.Dates is { IsTheReferencesFormat: true } dates ? dates.Pattern : null
            : Supplied.Text(standard.Common?.Metadata?.DateFormat);

    // Every title-block date cell whose value reads as a date written in
    // numbers; a date that names its month is left out.
    public static IReadOnlyList<(string Field, string Value)> NumericTitleBlockDates(DrawingLayoutSnapshot snapshot)
    {
        // Collects field and value pairs in title-block order; the list may be empty.
        var dates = new List<(string Field, string Value)>();
        foreach (var cell in snapshot.TitleBlock)
        {
            var field = cell.Name;
            // Cells with no name or a name that is not a date field are passed over.
            if (field is null || !TitleBlockFieldNormalizer.IsDateField(field))
            {
                continue;
            }

            var value = Supplied.Text(cell.Value)?.Trim();
            // A value counts if DrawingDateFormat or an invariant-culture parse reads it as a
            // date; a date that names its month is dropped, since only numeric dates are judged.
            if (value is null
                || !(DrawingDateFormat.IsDate(value) || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                || DrawingDateFormat.NamesItsMonth(value))
            {
                continue;
            }

            dates.Add((field, value));
        }

        return dates;
    }

    /// <summary>
    /// Is the references' date format on every numeric title-block date?
    /// </summary>
    private static DrawingQaResult DateFormat(DrawingLayoutSnapshot snapshot, CompanyDrawingStandard standard, DrawingPlan? plan)
    {
        // With a plan, the learned metadata is never consulted, so a plan whose dates are not the
        // references' format skips the check.
        var required = TheReferencesDateFormat(standard, plan);
        if (required is null)
        {
            return Skipped("StandardDateFormat", "the references carry no date format to conform to");
        }

        // Public NumericTitleBlockDates supplies the values; with no numeric dates the result is
        // Unmeasured.
        var dates = NumericTitleBlockDates(snapshot);
        if (dates.Count == 0)
        {
            return Unmeasured("StandardDateFormat", "no title-block cell on the sheet carries a date written in numbers");
        }

        // Every date not stamped in the required pattern is listed by field and value.
        var stray = dates
            .Where(date => !DrawingDateFormat.Stamped(date.Value, required))
            .Select(date => $"{date.Field} reads '{date.Value}'")
            .ToList();
        return Judged(
            "StandardDateFormat",
            stray.Count == 0,
            stray.Count == 0
                ? $"all {dates.Count} date(s) are stamped {required} as the references are"
                : $"the references stamp dates {required}; " + string.Join(", ", stray));
    }

    // Where the references state a material on every drawing, the sheet's
    // material cell must carry a value.
    private static DrawingQaResult MaterialRequired(DrawingLayoutSnapshot snapshot, CompanyDrawingStandard standard)
    {
        // The pattern "is not true" skips on both null and false.
        if (standard.Common?.Metadata?.MaterialRequired is not true)
        {
            return Skipped("StandardMaterialRequired", "the references do not state a material on every drawing");
        }

        // No title-block state is a read limit, so a missing material cannot be judged.
        if (snapshot.TitleBlock.Count == 0)
        {
            return Unmeasured("StandardMaterialRequired", "no title-block state could be read from this drawing");
        }

        // A null cell and a blank value both reach the failure below through Supplied.Text.
        var material = DrawingQaChecker.MaterialCell(snapshot);
        var value = Supplied.Text(material?.Value);
        // The failure asks for the model's material, since this check never fills a value in
        // itself.
        if (value is null)
        {
            return Judged("StandardMaterialRequired", false, "every reference states a material; this sheet states none — set the model's material (no value is ever invented)");
        }

        return Judged("StandardMaterialRequired", true, $"material '{value}' is stated, as every reference states one");
    }

    /// <summary>
    /// A null part type never looks up a rule, so every caller falls back to the common profile.
    /// </summary>
    private static PartTypeRule? PartRule(CompanyDrawingStandard standard, string? partType)
        => partType is not null && standard.PartTypeRules.TryGetValue(partType, out var rule) ? rule : null;

    /// <summary>
    /// Replacement is whole: a part rule's layout hides the common layout entirely, with no merging
    /// field by field.
    /// </summary>
    private static LayoutPolicy? Layout(CompanyDrawingStandard standard, string? partType)
        => PartRule(standard, partType)?.Layout ?? standard.Common?.LayoutPolicy;

    /// <summary>
    /// The same whole-replacement fallback as Layout, applied to the dimension policy.
    /// </summary>
    private static DimensionPolicy? Dimensions(CompanyDrawingStandard standard, string? partType)
        => PartRule(standard, partType)?.Dimensions ?? standard.Common?.DimensionPolicy;

    /// <summary>
    /// A null sheet-format flag counts as authored, so notes that do not report it are still
    /// judged.
    /// </summary>
    private static IReadOnlyList<NoteLayoutInfo> AuthoredNotes(DrawingLayoutSnapshot snapshot)
        => snapshot.Notes.Where(note => !(note.IsSheetFormatNote ?? false) && !note.IsBalloon).ToList();

    /// <summary>
    /// Notes with no position or fewer than two coordinates are left out of placement.
    /// </summary>
    private static List<LayoutPolicyBuilder.PlacedText> PlacedNotes(DrawingLayoutSnapshot snapshot)
    {
        var notes = new List<LayoutPolicyBuilder.PlacedText>();
        foreach (var note in snapshot.Notes)
        {
            var position = note.Position;
            if (position is not null && position.Length >= 2)
            {
                notes.Add(new LayoutPolicyBuilder.PlacedText(note.Text, position[0], position[1]));
            }
        }

        return notes;
    }

    /// <summary>
    /// Null and blank values are dropped and the rest are returned trimmed.
    /// </summary>
    private static List<string> Stated(IEnumerable<string?> values)
        => values.Select(value => (value ?? "").Trim()).Where(value => value.Length > 0).ToList();

    /// <summary>
    /// Null for a missing point or one with fewer than two values, which the zone checks turn into
    /// Unmeasured.
    /// </summary>
    private static string? ZoneAt(double[]? point)
        => point is not null && point.Length >= 2
            ? LayoutPolicyBuilder.ZoneOf(point[0], point[1])
            : null;

    // The zone of the first table of the kind, from the extent it reports.
    private static string? TableZone(DrawingLayoutSnapshot snapshot, string tableKind)
    {
        // Only the first table of the kind is used, and an extent shorter than four values gives
        // no zone.
        var extent = snapshot.Tables.FirstOrDefault(table => DrawingTableKinds.Is(table.Type, tableKind))?.Extent;
        if (extent is null || extent.Length < 4)
        {
            return null;
        }

        return LayoutPolicyBuilder.TableZoneOf(extent);
    }

    /// <summary>
    /// A null note text becomes empty so the mass parser never receives null.
    /// </summary>
    private static string NoteText(NoteLayoutInfo note)
        => note.Text ?? "";

    // The field's canonical key, as the title-block normalizer classifies it.
    private static string FieldKey(string? field)
        => TitleBlockFieldNormalizer.CanonicalFieldKey(field);

    /// <summary>
    /// A title-block field is carried when its canonical key or its mapped slot appears among the
    /// chosen cells.
    /// </summary>
    private readonly struct TitleBlockCellSet
    {
        private readonly HashSet<string> _keys;

        private readonly HashSet<TitleBlockSlot> _slots;

        public TitleBlockCellSet(HashSet<string> keys, HashSet<TitleBlockSlot> slots)
        {
            _keys = keys;
            _slots = slots;
        }

        /// <summary>
        /// And binds tighter than or, so a key match alone is enough, while a slot match needs a
        /// slot other than None.
        /// </summary>
        public bool Carries(string key, TitleBlockSlot slot)
            => _keys.Contains(key) || slot != TitleBlockSlot.None && _slots.Contains(slot);
    }

    /// <summary>
    /// Ties keep the first group seen, since GroupBy keeps first-appearance order and the sort is
    /// stable: for "a", "b", "B" the result is "b".
    /// </summary>
    private static string? Dominant(IReadOnlyCollection<string> values)
        => values.Count == 0
            ? null
            : values
                .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .First().Key;

    /// <summary>
    /// Invariant culture, so precision values compare the same under any locale.
    /// </summary>
    private static string? Number(int? value)
        => value?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null stays null, which makes an unread fraction switch count as missing rather than as off.
    /// </summary>
    private static string? Switch(bool? value)
        => value is null ? null : value == true ? "on" : "off";

    /// <summary>
    /// Zone names are shown with underscores as spaces in the messages.
    /// </summary>
    private static string Words(string zone)
        => zone.Replace('_', ' ');

    /// <summary>
    /// Trims, replaces hyphens and spaces with underscores, then lowercases, so both projections
    /// reduce to one spelling.
    /// </summary>
    private static string NormalizeProjection(string value)
        => value.Trim().Replace("-", "_").Replace(" ", "_").ToLowerInvariant();

    /// <summary>
    /// Judged, Skipped and Unmeasured are the three outcomes every check returns.
    /// </summary>
    private static DrawingQaResult Judged(string checkId, bool passed, string detail)
        => DrawingQaResult.Judged(checkId, passed, detail);

    private static DrawingQaResult Skipped(string checkId, string detail)
        => DrawingQaResult.Skipped(checkId, detail);

    private static DrawingQaResult Unmeasured(string checkId, string detail)
        => DrawingQaResult.Unmeasured(checkId, detail);

    /// <summary>
    /// One precision row, holding a label, the learned value and the delivered value as strings,
    /// either of which may be null.
    /// </summary>
    private readonly record struct PrecisionRow(string Label, string? Learned, string? Delivered);
}
