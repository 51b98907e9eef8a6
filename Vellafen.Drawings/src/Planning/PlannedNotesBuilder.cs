using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Annotation policy from rule objects, with the planned notes of a sheet.
/// </summary>
internal static class PlannedNotesBuilder
{
    /// <summary>
    /// The default top of the title block band, for a block with no keep-out to measure.
    /// </summary>
    private const double TitleBlockBandTopNormalized = 0.34;

    /// <summary>
    /// Placement source of a mass note drawn at the position the record learned.
    /// </summary>
    public const string LearnedMassNotePlacement = "derived_title_block_field";

    /// <summary>
    /// Placement source of the fallback mass note, drawn where no position was learned.
    /// </summary>
    public const string UnlearnedMassNotePlacement = "derived_title_block_field_unlearned_position";

    /// <summary>
    /// The zone of the fallback mass note: the upper right of the drawable area.
    /// </summary>
    private const string UnlearnedMassNoteZone = "top_right";

    /// <summary>
    /// Picks the standard's notes for a part type. A company-template note applies to every
    /// non-assembly part; on an assembly it applies only when it names "assembly" or was taken from
    /// a source drawing whose pattern is an assembly. A part-type note applies by its AppliesTo
    /// list. Blank notes and template boilerplate are always dropped.
    /// </summary>
    public static System.Collections.Generic.List<Vellafen.Drawings.Contracts.NoteRule> SelectNotes(Vellafen.Drawings.Contracts.CompanyDrawingStandard standard, string partType, out bool anyNeedsReview)
    {
        var isAssembly = partType == "assembly";
        var common = standard.Common;
        // Fingerprint to normalized part type, compared without case. Where several patterns share
        // a fingerprint, the first one's part type wins. A null pattern list gives an empty map,
        // so fingerprint matching then never succeeds.
        var fingerprintPartTypes = (standard.SourcePatterns ?? new System.Collections.Generic.List<ExtractedDrawingPattern>())
            .Where(p => !string.IsNullOrWhiteSpace(p.Fingerprint))
            .GroupBy(p => p.Fingerprint, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => DrawingPartTypes.Normalize(g.First().PartType), System.StringComparer.OrdinalIgnoreCase);
        var notes = common.Notes
            .Where(n => !string.IsNullOrWhiteSpace(n.Text))
            .Where(n => !NoteClassifier.IsTemplateBoilerplateText(n.Text))
            .Where(n =>
                (string.Equals(n.Scope, "company_template", System.StringComparison.OrdinalIgnoreCase)
                    && (!isAssembly
                        || n.AppliesTo.Any(a => DrawingPartTypes.Normalize(a) == "assembly")
                        || n.SourceFingerprints.Any(fp => fingerprintPartTypes.TryGetValue(fp ?? "", out var pt) && pt == "assembly")))
                || (string.Equals(n.Scope, "part_type", System.StringComparison.OrdinalIgnoreCase)
                    && AppliesTo(n, partType)))
            .ToList();
        // Set from the kept notes only, so a dropped rule that needs review does not raise the
        // flag.
        anyNeedsReview = notes.Any(n => n.NeedsHumanReview);
        return notes;
    }

    /// <summary>
    /// An empty AppliesTo list, or an entry of "all" in any case with surrounding spaces, applies
    /// to every part type. Any other entry must normalize to exactly the given part type, so
    /// partType is expected already normalized.
    /// </summary>
    private static bool AppliesTo(NoteRule note, string partType)
        => note.AppliesTo.Count == 0
           || note.AppliesTo.Any(a => string.Equals(a?.Trim(), "all", System.StringComparison.OrdinalIgnoreCase)
                                      || DrawingPartTypes.Normalize(a) == partType);

    public static AnnotationPolicy BuildAnnotationPolicy(DimensionPolicy dims, System.Collections.Generic.List<NoteRule> notes, System.Collections.Generic.List<NoteGenerationHint> noteHints, ZoneRef notesBlock, TypographyPolicy typography, ModelDimensionSource dimensionSource = ModelDimensionSource.TheModel, bool insertCenterMarks = false, bool insertCenterLines = false, bool cosmeticThreads = true, DrawingRequest request = null, double? observedAveragePerView = null, int? dimensionColor = null)
    {
        var noteStyle = typography?.NoteFont;
        var dimStyle = typography?.DimensionFont;
        // The request's per-view limit, the dimension policy and the observed average per view are
        // reconciled by the capacity policy, not here.
        var perViewBudget = AnnotationCapacityPolicy.PerViewBudget(DrawingRequestOverlay.MaxDimsPerView(request), dims, observedAveragePerView);
        // A hint placed in the notes block is preferred; otherwise the first hint with no
        // placement source at all. A hint from any other source never supplies the notes position.
        var preferred = noteHints.FirstOrDefault(h => Supplied.Text(h.PlacementSource) == "notes_block")
                        ?? noteHints.FirstOrDefault(h => Supplied.Text(h.PlacementSource) == null);
        return new AnnotationPolicy
        {
            ImportModelDimensions = dimensionSource == ModelDimensionSource.TheModel,
            DrawsEveryDimensionOnTheSheet = dimensionSource == ModelDimensionSource.TheSheetAsTheReferenceDraws,
            ImportTolerances = true,
            CosmeticThreads = cosmeticThreads,
            InsertCenterMarks = insertCenterMarks,
            InsertCenterLines = insertCenterLines,
            MaxDimsPerView = perViewBudget,
            AddUndimensionedNote = true,
            CustomNotes = WithRequestedNotes(BuildPlannedNotes(notes, noteHints), request),
            NotesZone = Supplied.Text(notesBlock?.Zone) ?? Supplied.Text(preferred?.Zone),
            NotesNormalizedPosition = Supplied.Point(notesBlock?.NormalizedPosition) ?? Supplied.Point(preferred?.NormalizedPosition),
            NoteFontName = Supplied.Text(noteStyle?.TypeFace),
            NoteFontHeightMm = Supplied.Magnitude(noteStyle?.HeightMm),
            DimensionFontName = Supplied.Text(dimStyle?.TypeFace),
            DimensionFontHeightMm = Supplied.Magnitude(dimStyle?.HeightMm),
            DimensionArrowStyle = Supplied.Text(dims?.Arrows?.Style),
            DimensionArrowSide = Supplied.Text(dims?.Arrows?.Side),
            HoleCalloutWording = dims?.HoleCalloutExemplars?.Select(Supplied.Text).FirstOrDefault(text => text != null),
            DimensionColor = dimensionColor,
        };
    }

    /// <summary>
    /// Appends the carried notes into the policy, skipping any that a requested note already says.
    /// A carried note replaces the unrequested planned notes it states.
    /// </summary>
    public static void AppendCarriedNotes(AnnotationPolicy policy, ReferenceNotesPlan carried)
    {
        // Order matters: a carried note added here is itself planned, but it is not Asked, so a
        // later carried note can remove it when it states that text.
        foreach (var note in carried.Carried)
        {
            // A carried note that matches an explicitly requested note at 0.9 similarity is
            // dropped, so a requested note always wins over the reference.
            if (policy.CustomNotes.Any(planned => planned.Asked && NoteSimilarity.AreSame(planned.Text, note.Text, 0.9)))
                continue;
            // Only unrequested planned notes are replaced. This covers a carried multi-line note
            // that restates a single planned line, which whole-text similarity would miss.
            policy.CustomNotes.RemoveAll(planned => !planned.Asked && States(note, planned.Text));
            policy.CustomNotes.Add(note);
        }
    }

    /// <summary>
    /// States either of two things: the same wording, or a single line of the note it says.
    /// </summary>
    private static bool States(PlannedNote carried, string text)
        => NoteSimilarity.AreSame(carried.Text, text, 0.9)
           || Reference.Ddm.DdmNotes.Lines(carried.Text).Any(line => NoteSimilarity.AreSame(line, text, 0.9));

    /// <summary>
    /// Appends the request's notes that are not already planned with the same text, so a note asked for more than once is drawn once.
    /// </summary>
    private static System.Collections.Generic.List<PlannedNote> WithRequestedNotes(System.Collections.Generic.List<PlannedNote> planned, DrawingRequest request)
    {
        // The match is exact text ignoring case, not similarity, so a reworded request is still
        // added. A request note that repeats an earlier one in the same request is also skipped,
        // since planned grows as the loop runs.
        foreach (var note in DrawingRequestOverlay.Notes(request))
            if (!planned.Any(n => string.Equals(n.Text, note.Text, System.StringComparison.OrdinalIgnoreCase)))
                planned.Add(note);
        return planned;
    }

    private static System.Collections.Generic.List<PlannedNote> BuildPlannedNotes(System.Collections.Generic.List<NoteRule> notes, System.Collections.Generic.List<NoteGenerationHint> noteHints)
    {
        // Positioned notes come first, top-down by y descending (a larger normalized y is higher),
        // then left to right by x. Unpositioned notes follow. OrderBy is stable, so they keep the
        // rule order. For example, (0.1, 0.9) precedes (0.5, 0.9), which precedes (0.1, 0.2).
        return notes
            .Select(n => PlanNote(n, noteHints))
            .Select(note => (note, position: Supplied.Point(note.NormalizedPosition)))
            .OrderBy(p => p.position == null ? 1 : 0)
            .ThenByDescending(p => p.position?[1] ?? 0)
            .ThenBy(p => p.position?[0] ?? 0)
            .Select(p => p.note)
            .ToList();
    }

    private static PlannedNote PlanNote(NoteRule note, System.Collections.Generic.List<NoteGenerationHint> noteHints)
    {
        // A hint amends a rule when both texts have the same canonical form, compared ordinally.
        // Only the first matching hint is used. With no match, every placement field stays null.
        var amendment = noteHints.FirstOrDefault(h => string.Equals(Reference.Ddm.DdmNotes.Canonical(h.Text), Reference.Ddm.DdmNotes.Canonical(note.Text), System.StringComparison.Ordinal));
        return new PlannedNote
        {
            Text = note.Text,
            Zone = Supplied.Text(amendment?.Zone),
            NormalizedPosition = Supplied.Point(amendment?.NormalizedPosition),
            PlacementSource = Supplied.Text(amendment?.PlacementSource),
            Route = Supplied.Text(amendment?.Route),
            Color = amendment?.Color,
        };
    }

    /// <summary>
    /// The top edge of the title block's band, taken from the block's keep-out. The default value stays for a block
    /// with no keep-out to measure.
    /// </summary>
    private static double TitleBlockBandTopOf(DrawingPlan plan)
    {
        // The first title block keep-out with at least four box values is used. Index 3 is taken
        // as the top edge of that box.
        var box = plan.KeepOuts?.FirstOrDefault(zone =>
            string.Equals(zone.Kind, "title_block", System.StringComparison.OrdinalIgnoreCase)
            && zone.NormalizedBbox is { Length: >= 4 });
        return box?.NormalizedBbox[3] ?? TitleBlockBandTopNormalized;
    }

    /// <summary>
    /// Removes the notes routed to a title block cell, and, on a sheet whose template carries a title block of its own,
    /// the unrouted notes whose text is title block cell content and whose position lies within the block's band.
    /// The removed notes are kept as the policy's suppressed notes.
    /// </summary>
    public static void SuppressTitleBlockRoutedNotes(DrawingPlan plan)
    {
        var policy = plan.AnnotationPolicy;
        if (policy == null)
            return;

        // Unrouted notes are suppressed by content only when the template already draws its own
        // title block. Notes routed to a title block cell are removed on every sheet.
        var sheetCarriesATitleBlock = TemplateTier.IsCustomerFormat(plan.Meta.TemplateSource)
                                      || TemplateTier.IsBuiltInTemplate(plan.Meta.TemplateSource, plan.Meta.TemplatePath);
        // A note is kept when its y is above the band top. For example, with the default top 0.34,
        // a title block text at y 0.30 is suppressed, while the same text at y 0.50 stays.
        var suppressed = policy.CustomNotes.Where(n =>
                string.Equals(n.Route, "titleblock_cell", System.StringComparison.OrdinalIgnoreCase)
                || sheetCarriesATitleBlock
                   && string.IsNullOrEmpty(n.Route)
                   && NoteClassifier.IsTitleBlockCellContent(n.Text)
                   && n.NormalizedPosition is { Length: >= 2 } corner
                   && corner[1] <= TitleBlockBandTopOf(plan))
            .ToList();
        // An empty result leaves SuppressedNotes untouched rather than overwriting it with an
        // empty list.
        if (suppressed.Count == 0)
            return;

        foreach (var note in suppressed)
            policy.CustomNotes.Remove(note);
        policy.SuppressedNotes = suppressed;
    }

    public static void AppendDerivedTitleBlockNotes(DrawingPlan plan, bool isAssembly = false, ModelContextSummary model = null, MetadataProfile metadata = null, bool forced = false)
    {
        // Unless forced, only a part whose record learned the mass as a note gets one.
        if (!forced)
        {
            // A forced mass note skips both the assembly check and the learned-destination check.
            // The duplicate check below still applies.
            if (isAssembly || !LearnedAsANote(metadata))
                return;
        }
        // Once per sheet: the mass is one fact drawn once.
        if (plan.AnnotationPolicy == null)
            return;
        // This is a substring test on the mass words. Any note containing "weight", "mass" or a
        // learned label word blocks the mass note, even one unrelated to this part's figure.
        if (plan.AnnotationPolicy.CustomNotes.Any(n => AlreadyStatesTheMass(n.Text, metadata)))
            return;
        // A forced note states the measured mass in kg. An unforced one uses the learned rule in
        // lb, or the stamped title block value.
        var text = forced ? MeasuredMassText(model, metadata) : LearnedMassText(plan, model, metadata);
        if (text == null)
            return;

        // A carrier at the field's learned position, or the fallback where nothing placed it.
        double[] learnedPosition = metadata?.MassNotePosition is { Length: >= 2 } p ? [p[0], p[1]] : null;
        // The placement source marks this note as the mass note for IsTheMassNote. It must stay
        // one of the two constants, or PlacesAMassNote stops finding the note.
        plan.AnnotationPolicy.CustomNotes.Add(new PlannedNote
        {
            Text = text,
            Zone = learnedPosition != null
                ? LayoutPolicyBuilder.ZoneOf(learnedPosition[0], learnedPosition[1])
                : UnlearnedMassNoteZone,
            NormalizedPosition = learnedPosition ?? UnlearnedMassNotePosition,
            PlacementSource = learnedPosition != null ? LearnedMassNotePlacement : UnlearnedMassNotePlacement,
            Route = "global_note",
            Color = metadata?.MassNoteColor,
            Asked = forced,
        });
    }

    /// <summary>
    /// Whether the sheet plans a drawable copy of the derived mass.
    /// </summary>
    public static bool PlacesAMassNote(DrawingPlan plan)
        => plan.AnnotationPolicy?.CustomNotes.Any(IsTheMassNote) == true;

    /// <summary>
    /// Whether a planned note is this sheet's derived mass note, at a learned or a fallback position.
    /// </summary>
    public static bool IsTheMassNote(PlannedNote note)
        => note.PlacementSource == LearnedMassNotePlacement
           || note.PlacementSource == UnlearnedMassNotePlacement;

    /// <summary>
    /// Only where the record names the note as the mass's destination.
    /// </summary>
    private static bool LearnedAsANote(MetadataProfile metadata)
        => string.Equals(metadata?.MassDestination, "note", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The model figure only where it is positive: a part converted without its density has mass zero,
    /// and a drawing is not stamped `0.000 kg`.
    /// </summary>
    public static double? MeasuredMassKg(ModelContextSummary model)
        => model?.MassKg is { } measured && measured > 0 ? measured : null;

    /// <summary>
    /// The measured figure, formatted as a note in kilograms.
    /// </summary>
    private static string MeasuredMassText(ModelContextSummary model, MetadataProfile metadata)
        => MeasuredMassKg(model) is { } measured
            ? MassDisplay.FormatNoteText(measured, metadata, "kg")
            : null;

    /// <summary>
    /// The model's mass where the model has no mass property of its own; otherwise the title block's stamped weight, if any.
    /// </summary>
    private static string LearnedMassText(DrawingPlan plan, ModelContextSummary model, MetadataProfile metadata)
    {
        var stamped = plan.TitleBlock?.Weight;
        // A Weight or Mass custom property on the model means the model states its own figure, so
        // the stamped title block value is used instead of the computed mass.
        var modelHasOwnMassField = model?.CustomProperties?.Keys.Any(k => string.Equals(k, "Weight", System.StringComparison.OrdinalIgnoreCase)
                                                                     || string.Equals(k, "Mass", System.StringComparison.OrdinalIgnoreCase)) == true;
        // A zero or missing model mass falls through to the stamped weight.
        if (!modelHasOwnMassField && model?.MassKg is > 0)
            return MassDisplay.FormatNoteText(model.MassKg.Value, metadata, "lb");
        return !string.IsNullOrWhiteSpace(stamped)
            ? MassDisplay.LabelValue(stamped, metadata)
            : null;
    }

    /// <summary>
    /// Whether a note's own text already names the mass, so the sheet is not stamped with the same figure twice.
    /// The words are the generic ones plus those of the label the sheet learned.
    /// </summary>
    private static bool AlreadyStatesTheMass(string noteText, MetadataProfile metadata)
    {
        if (string.IsNullOrWhiteSpace(noteText))
            return false;
        foreach (var word in MassWords(metadata))
        {
            if (noteText.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    private static System.Collections.Generic.IEnumerable<string> MassWords(MetadataProfile metadata)
    {
        // The two words a mass is stated under.
        yield return "weight";
        yield return "mass";
        // Plus whatever the customer's own wording is, for the figure they stamp as.
        if (Supplied.Text(metadata?.MassLabelTemplate) is not { } template)
            yield break;
        // The value placeholder is blanked first, so it cannot contribute a word. Only runs of
        // three or more letters count as words, so short units and digits are ignored. For
        // example, "Net Wt {value} lbs" yields only "lbs".
        foreach (Match match in Regex.Matches(template.Replace("{value}", " "), @"\p{L}{3,}"))
            yield return match.Value;
    }

    /// <summary>
    /// The drawable position of the mass note when the sheet has no learned field.
    /// </summary>
    private static double[] UnlearnedMassNotePosition => new[] { 0.84, 0.945 };

    /// <summary>
    /// Appends the decided process notes into the annotation policy, skipping a note whose dedupe token an existing note already carries.
    /// </summary>
    public static void AppendProcessNotes(DrawingPlan plan, DrawingDecisions decisions)
    {
        // A plan with no annotation policy is left as is, even when decisions hold process notes.
        if (plan.AnnotationPolicy == null || decisions.ProcessNotes.Count == 0)
            return;

        foreach (var note in decisions.ProcessNotes)
        {
            // Dedupes only against notes that themselves carry this token.
            var token = note.DedupeToken;
            // A blank token never matches, so its note is always added. A non-blank token matches
            // by substring anywhere in an existing note's text, ignoring case. Notes added earlier
            // in this loop count too.
            if (plan.AnnotationPolicy.CustomNotes.Any(n => !string.IsNullOrWhiteSpace(token)
                                                           && ((n.Text ?? "").IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0)))
                continue;
            plan.AnnotationPolicy.CustomNotes.Add(note.Note);
        }
    }
}
