using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// Whether a drawing asks when its part type has no reference drawing in the active
/// drawing standard: the flow pauses to offer ASME and ISO while the user is in the flow,
/// and draws with them when it is not.
/// </summary>
public static class DrawingStandardAskPolicy
{
    /// <summary>
    /// What to draw as: one learned reference, the built-in defaults of the standard's
    /// family, or a question the answer to which pauses the flow.
    /// </summary>
    /// <param name="standardId">
    /// The drawing standard that holds the references, or null when it holds none.
    /// </param>
    /// <param name="partType">
    /// The type the part to be drawn has.
    /// </param>
    /// <param name="modelFileName">
    /// The part to be drawn: named by the question, and a reference drawn from it is offered
    /// whatever type it was drawn as.
    /// </param>
    /// <param name="evidence">The observations the caller kept.</param>
    /// <param name="byPartType">
    /// Every reference the standard holds, by the part type it was drawn as: the offer is
    /// narrowed to the ones that type draws from.
    /// </param>
    /// <param name="standardFamily">
    /// The family the standard holds most of, empty when none: what the defaults draw with
    /// when it names a known family.
    /// </param>
    /// <param name="asking">How the user inside the flow was asked.</param>
    /// <param name="hint">The ranking hints the caller held.</param>
    /// <param name="learned">
    /// Whether a candidate was learned from; only those are drawn from or offered to choose.
    /// </param>
    /// <remarks>
    /// A reference the user answered with wins. Otherwise the reference drawn from the open
    /// model, from the mirror source, or the only one is picked — unless the user is asked and
    /// an unlearned reference of the hinted model waits to be learned.
    /// </remarks>
    public static DrawingStandardChoice Choose(
        string standardId,
        string partType,
        string modelFileName,
        IEnumerable<string> evidence,
        IReadOnlyList<PartTypeReadiness> byPartType,
        string standardFamily,
        DrawingStandardAsking asking,
        ReferenceHint hint,
        Func<ReferenceCandidate, bool> learned)
    {
        // The three checked arguments are dereferenced or invoked before any result is built; the
        // other nulls are tolerated: a null standard or reference list yields an empty offer.
        ArgumentNullException.ThrowIfNull(asking);
        ArgumentNullException.ThrowIfNull(hint);
        ArgumentNullException.ThrowIfNull(learned);
        // An unrecognised part type is a caller error, not a question for the user, so it throws
        // rather than asking.
        var scope = RuleScopes.ForPartType(partType)
            ?? throw new ArgumentException($"'{partType}' is not a type a drawing can be drawn as", nameof(partType));
        // Offered always returns a list, even for a null byPartType, so the two filters below
        // never see null.
        var offered = Offered(byPartType, scope, modelFileName);
        // Learned and unlearned split the offer into two disjoint lists; learned is called once
        // per candidate for each list.
        var usable = offered.Where(learned).ToList();
        var unlearned = offered.Where(candidate => !learned(candidate)).ToList();
        // Nothing learned means no reference can be drawn from, so the family answer, the defaults
        // or the family question decide instead.
        if (usable.Count == 0)
        {
            return WithoutAReference(standardId, scope, modelFileName, evidence, byPartType, standardFamily, asking, unlearned);
        }
        // An earlier answer naming a learned reference of the same class wins before any hint; an
        // answer naming an unlearned or unknown reference falls through.
        var answered = Use(Named(usable, AnsweredReference(scope, asking.Answer)), scope, ReferenceChoiceReason.Answered);
        if (answered is not null)
        {
            return answered;
        }
        // Unlearned references of the open model or mirror source are held back from the hint, so
        // the user is asked to learn them rather than being handed a weaker learned match.
        var missingItsModel = unlearned
            .Where(candidate => DrawsTheHintedModel(candidate, hint))
            .ToList();
        // The hint also applies when the flow never asks, since no one could answer the question
        // to learn the held-back reference.
        if (missingItsModel.Count <= 0 || asking.WhenUnanswered != UnansweredPartTypes.Ask)
        {
            // No unlearned reference of the hinted model waits for the user, so a hint
            // picks among the learned references.
            var picked = Picked(usable, scope, hint);
            if (picked is not null)
            {
                return picked;
            }
        }
        // Reached when the hint picked nothing, or when a hinted unlearned reference is waiting;
        // with defaults set, the defaults are drawn instead of asking.
        if (asking.WhenUnanswered == UnansweredPartTypes.DrawWithDefaults)
        {
            // Scope is passed here but null for an answered family, so the result tells defaults
            // drawn for this type apart from a family the user chose.
            return new DrawingStandardChoice.BuiltIn(DefaultFamily(standardFamily, asking), scope, DefaultsBecause.NonePicked);
        }
        // Options list every learned reference, plus upload_reference only when an unlearned
        // reference of the hinted model waits.
        return new DrawingStandardChoice.Asks(
            new DrawingStandardAsk
            {
                Code = "RC-CHOOSE-REFERENCE",
                StandardId = standardId ?? string.Empty,
                PartType = scope,
                ModelFileName = modelFileName,
                Evidence = [.. evidence],
                Options = [.. usable.Select(candidate => TypeDefaults.Reference(candidate.ArtifactId)), .. LearningAgainOf(missingItsModel)],
                KnownPartTypes = KnownPartTypes(byPartType),
                Candidates = usable,
                Unlearned = missingItsModel,
            });
    }

    /// <summary>Retrying what failed to learn is offered only when there is a failure to retry.</summary>
    private static IEnumerable<string> LearningAgainOf(IReadOnlyCollection<ReferenceCandidate> unlearned) =>
        unlearned.Count > 0 ? ["upload_reference"] : [];

    /// <summary>
    /// What to draw with when the standard holds no learned reference from which one can be
    /// picked: the family the user answered, the defaults, or a question.
    /// </summary>
    /// <remarks>
    /// Without a standard the question offers the built-in families only.
    /// </remarks>
    private static DrawingStandardChoice WithoutAReference(
        string standardId,
        string scope,
        string modelFileName,
        IEnumerable<string> evidence,
        IReadOnlyList<PartTypeReadiness> byPartType,
        string standardFamily,
        DrawingStandardAsking asking,
        IReadOnlyList<ReferenceCandidate> unlearned)
    {
        // The family answer only counts for the exact type asked about; a reference answer is
        // matched by class instead.
        var answered = AnsweredFamily(scope, asking.Answer);
        if (answered is not null)
        {
            return new DrawingStandardChoice.BuiltIn(answered, null, DefaultsBecause.Chosen);
        }
        // Defaults here carry NoReference, unlike NonePicked in Choose, so callers can tell no
        // usable reference from an ambiguous choice.
        if (asking.WhenUnanswered == UnansweredPartTypes.DrawWithDefaults)
        {
            return new DrawingStandardChoice.BuiltIn(DefaultFamily(standardFamily, asking), scope, DefaultsBecause.NoReference);
        }
        return new DrawingStandardChoice.Asks(
            new DrawingStandardAsk
            {
                StandardId = standardId ?? string.Empty,
                PartType = scope,
                ModelFileName = modelFileName,
                Evidence = [.. evidence],
                Options = [.. standardId is null ? DrawingStandardAskOptions.BuiltInFamilies : DrawingStandardAskOptions.ForMissingReference],
                KnownPartTypes = KnownPartTypes(byPartType),
                Unlearned = [.. unlearned],
            });
    }

    private static DrawingStandardChoice.UseReference? Use(ReferenceCandidate? candidate, string scope, ReferenceChoiceReason because) =>
        candidate is null ? null : new DrawingStandardChoice.UseReference(candidate, scope, because);

    /// <summary>
    /// The reference the user chose earlier, by its identity.
    /// </summary>
    private static ReferenceCandidate? Named(IReadOnlyList<ReferenceCandidate> candidates, string? artifactId) =>
        artifactId is null ? null : candidates.FirstOrDefault(candidate => string.Equals(candidate.ArtifactId, artifactId, StringComparison.Ordinal));

    /// <summary>
    /// The one reference drawn from <paramref name="modelFileName"/>, or null when the model
    /// is drawn from by none of them or by more than one.
    /// </summary>
    private static ReferenceCandidate? DrawnFrom(IReadOnlyList<ReferenceCandidate> candidates, string? modelFileName)
    {
        // Two or more references drawn from one model are ambiguous, so none is picked by that
        // model.
        var drawn = candidates.Where(candidate => Draws(candidate, modelFileName)).ToList();
        return drawn.Count == 1 ? drawn[0] : null;
    }

    private static bool Draws(ReferenceCandidate candidate, string? modelFileName) =>
        DrawnModels.Same(candidate.ModelFileName, modelFileName);

    private static bool DrawsTheHintedModel(ReferenceCandidate candidate, ReferenceHint hint) =>
        Draws(candidate, hint.OpenModelFileName) || Draws(candidate, hint.MirrorSourceFileName);

    /// <summary>
    /// The reference of <paramref name="scope"/> the user chose, or null when they chose
    /// none of the kind.
    /// </summary>
    private static string? AnsweredReference(string scope, DrawingStandardAnswer? answer) =>
        answer?.ReferenceId is { } id && RuleScopes.SameClass(answer.PartType, scope)
            ? id
            : null;

    /// <summary>
    /// The family the user chose for <paramref name="scope"/>, or null when they chose none.
    /// </summary>
    private static string? AnsweredFamily(string scope, DrawingStandardAnswer? answer) =>
        answer?.Family is { } family && string.Equals(answer.PartType, scope, StringComparison.Ordinal)
            ? StandardFamilies.Canonical(family)
            : null;

    /// <summary>
    /// The family to draw with by default: the standard's when it names one, otherwise the
    /// asking's own.
    /// </summary>
    private static string DefaultFamily(string standardFamily, DrawingStandardAsking asking) =>
        StandardFamilies.Canonical(standardFamily) ?? asking.Defaults;

    /// <summary>
    /// The reference drawn from the open model, else the one drawn from the mirror source,
    /// else the only one there is.
    /// </summary>
    private static DrawingStandardChoice.UseReference? Picked(IReadOnlyList<ReferenceCandidate> candidates, string scope, ReferenceHint hint) =>
        Use(DrawnFrom(candidates, hint.OpenModelFileName), scope, ReferenceChoiceReason.SameModel)
        ?? Use(DrawnFrom(candidates, hint.MirrorSourceFileName), scope, ReferenceChoiceReason.MirrorSource)
        ?? Use(candidates.Count == 1 ? candidates[0] : null, scope, ReferenceChoiceReason.OnlyOne);

    /// <summary>
    /// The references the standard holds that can be drawn from for a part of type
    /// <paramref name="scope"/>, together with any reference drawn from
    /// <paramref name="modelFileName"/> whatever its type.
    /// </summary>
    private static List<ReferenceCandidate> Offered(IReadOnlyList<PartTypeReadiness>? byPartType, string scope, string? modelFileName)
    {
        // No readiness data gives an empty offer; the caller then falls back to defaults or the
        // family question.
        if (byPartType is null)
        {
            return [];
        }
        var pool = PoolFor(byPartType, scope);
        // References of the model being drawn are added whatever type they were drawn as; the
        // dedupe key matches CandidatesOf, so a reference in both sets is kept once.
        return CandidatesOf(pool).Concat(CandidatesOf(byPartType).Where(candidate => Draws(candidate, modelFileName))).DistinctBy(candidate => (candidate.ArtifactId, candidate.Sheet?.Name)).ToList();
    }

    /// <summary>
    /// The entries of the class of <paramref name="scope"/>, narrowed to those of its exact
    /// kind (exploded or not) when that kind holds any reference.
    /// </summary>
    private static List<PartTypeReadiness> PoolFor(IReadOnlyList<PartTypeReadiness> byPartType, string scope)
    {
        // Exploded and plain entries of one class share a pool only when the exact kind holds no
        // reference, e.g. an exploded assembly with zero exploded references takes all assembly
        // references.
        var ofTheType = byPartType.Where(entry => RuleScopes.SameClass(entry.PartType, scope)).ToList();
        var exactKind = ofTheType.Where(entry => RuleScopes.IsExploded(entry.PartType) == RuleScopes.IsExploded(scope)).ToList();
        return exactKind.Sum(entry => entry.References) <= 0 ? ofTheType : exactKind;
    }

    /// <summary>
    /// The sort by display name then identity keeps the offer's order stable; HeldAs uses the same
    /// order so it matches the ask.
    /// </summary>
    private static List<ReferenceCandidate> CandidatesOf(IEnumerable<PartTypeReadiness> pool) =>
        pool
            .SelectMany(entry => entry.Candidates ?? new List<ReferenceCandidate>())
            .Where(candidate => ArtifactIds.IsSafe(candidate.ArtifactId))
            .DistinctBy(candidate => (candidate.ArtifactId, candidate.Sheet?.Name))
            .OrderBy(candidate => candidate.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.ArtifactId, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The learned references the standard holds as drawn from parts of <paramref name="partType"/>,
    /// ordered the same as the ask orders them.
    /// </summary>
    public static IReadOnlyList<ReferenceCandidate> HeldAs(
        IReadOnlyList<PartTypeReadiness>? byPartType,
        string partType,
        Func<ReferenceCandidate, bool> learned)
    {
        // HeldAs matches the type exactly, unlike the class match that builds the offer.
        ArgumentNullException.ThrowIfNull(learned);
        return byPartType is null
            ? []
            : [.. CandidatesOf(byPartType.Where(entry => string.Equals(entry.PartType, partType, StringComparison.Ordinal))).Where(learned)];
    }

    /// <summary>
    /// The types the standard holds at least one reference drawing of.
    /// </summary>
    private static List<string> KnownPartTypes(IReadOnlyList<PartTypeReadiness>? byPartType) =>
        byPartType?.Where(entry => entry.References > 0).Select(entry => entry.PartType).ToList() ?? [];
}
