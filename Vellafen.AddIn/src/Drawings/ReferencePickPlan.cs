using System.Collections.Concurrent;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What the designer drew indexed, grouped by the view that finished it. Which drawing clears the
/// symbol is a property of the drawing instance, not of its file: a part type one drawing template draws in
/// inches another draws in millimetres, so a learned file finishes only the tab, model and scale it was read
/// from. The rules this reads are all pre-drafted in the same section, so the awaited one is never among
/// them, and the scope it holds is the one drawing type it learned from; <see cref="DrawingVerification"/>
/// checks the rest.</summary>
/// <remarks>
/// The picker's run, after the letter the designer's choice; <see cref="Of"/> computes the questions and
/// <see cref="Commit"/> only checks the answers against them, so each decides once.
/// </remarks>
internal sealed record ReferencePickPlan(
    string PlanId,
    DrawingArtifactScope Scope,
    string DeclaredPartType,
    PickedReferences Typing,
    IReadOnlyList<RefusedReference> Refused,
    IReadOnlyList<ReferenceQuestion> Questions,
    StandardReferencePick Unquestioned)
{
    /// <summary>The prefix of each option's id; the number after it is unique per plan.</summary>
    private const string OptionIdPrefix = "option-";

    /// <summary>A name for the folder this run learns into, which the plan already knows every part of; naming
    /// it in the same letter as the pick is an answer even while the pick is still unknown.</summary>
    public NewStandardOffer NewStandard { get; init; } = NewStandardOffer.NotOffered;

    /// <summary>One held drawing it would replace, held or not, which shows the dialog without this letter
    /// knowing anything about what was picked; each file's prior drawings are already listed together in it.</summary>
    public bool AsksToReplace => Questions.Any(question => question.Held.Count > 0);

    /// <summary>The files the dialog shows that asks about nothing, for the blind case — the designer is not
    /// watching the screen this letter shows and never sees it unless something is in it.</summary>
    public int FilesWithoutAQuestion => Unquestioned.Pairs.Sum(pair => pair.DrawingPaths.Count + 1) +
                                        Unquestioned.Templates.Count +
                                        Unquestioned.Refused.Count;

    /// <summary>
    /// The plan a pick makes: files another type keeps apart are refused rather than put away; for types where
    /// an assembly is finished by a drawing tab saved under its derived serial, an "assembly" reads as the
    /// part type the drawing was typed for (<see cref="RuleScopes.IsExploded"/>), and the files that leaves
    /// between them and their model ask which set of parts the drawing is of.
    /// </summary>
    /// <remarks>
    /// A file reads as another type only when its model's typing is actually a different part; a file not
    /// indexed names no type and reads as what was picked, the way a refusal reason it did not earn is set
    /// aside rather than spent on it.
    /// </remarks>
    public static ReferencePickPlan Of(
        string planId,
        DrawingArtifactScope scope,
        StandardReferencePick pick,
        PickedReferences typing,
        string? declaredPartType,
        IReadOnlyList<ListedArtifact> listed,
        Func<string, string?> fingerprintOf)
    {
        ArgumentNullException.ThrowIfNull(pick);
        ArgumentNullException.ThrowIfNull(typing);
        ArgumentNullException.ThrowIfNull(listed);
        ArgumentNullException.ThrowIfNull(fingerprintOf);

        // Only real refusals are kept here; the other entries of pick.Refused pass through
        // unchanged into the unquestioned pick at the end.
        var refused = pick.Refused
            .Where(file => DrawingStandardUploadFailures.IsRefusal(file.Reason))
            .ToList();

        var chosen = new List<PickedDrawing>();
        var teaches = new List<(string PartType, PickedDrawing Drawing)>();

        foreach (var pair in pick.Pairs)
        {
            // A refusal the typing already holds for the model wins; the part type check runs only
            // when it has none.
            var modelIsAnotherType = typing.RefusalFor(pair.ModelPath) ?? OfAnotherType(declaredPartType, typing.TypingOf(pair.ModelPath));
            // A result whose reason is not a refusal does not drop the pair; its drawings go on to
            // be chosen below, untyped.
            if (modelIsAnotherType is { } why && DrawingStandardUploadFailures.IsRefusal(why.Reason))
            {
                // The model is refused along with every drawing paired to it, so no drawing is
                // learned without its model.
                refused.AddRange(pair.DrawingPaths.Prepend(pair.ModelPath).Select(path => RefusedReference.Of(path, why)));
                continue;
            }

            foreach (var drawing in pair.DrawingPaths)
            {
                var picked = new PickedDrawing(pair, drawing);
                // A drawing is grouped by its own part type only when its model passed the type
                // check with no result at all; an untyped drawing is chosen as it is.
                if (modelIsAnotherType is null && typing.TypingOf(drawing)?.PartType is { } partType)
                {
                    teaches.Add((partType, picked));
                }
                else
                {
                    chosen.Add(picked);
                }
            }
        }

        var questions = new List<ReferenceQuestion>();
        var optionId = 0;
        // OrdinalIgnoreCase would also fold cases of non-ASCII text that compare distinct, where two part
        // types would be taken for one; they are not folded for equality, so neither is grouped for it.
        foreach (var teach in teaches.GroupBy(entry => entry.PartType, StringComparer.Ordinal))
        {
            var held = HeldOf(listed, teach.Key);
            var picked = teach.Select(entry => entry.Drawing).ToList();
            // A drawing whose fingerprint matches one already held was learned before, so it is
            // taken again without a question.
            var refinished = picked.Where(drawing => IsHeld(held, fingerprintOf(drawing.Path))).ToList();

            chosen.AddRange(refinished); // what the designer finished before is finished again the same way
            var others = picked.Except(refinished).ToList();
            if (others.Count == 0)
            {
                continue;
            }

            // One new drawing with nothing held to replace leaves no choice, so it is taken
            // outright.
            if (others.Count == 1 && held.Count == 0)
            {
                // Only one other way the same scope could be teaching is taken, so the one it could be is
                // taken rather than asked about; more than one, or a refinished drawing kept beside, is a
                // choice the designer settles.
                chosen.Add(others[0]);
                continue;
            }

            var options = new List<ReferenceOption>();
            foreach (var option in others)
            {
                // The counter is shared by every question, so ids stay unique across the plan: two
                // questions of two options each give option-1 to option-4.
                options.Add(new ReferenceOption($"{OptionIdPrefix}{++optionId}", option.Path, option.Pair));
            }

            // HeldPickedAgain lets a later "replace" answer drop these refinished drawings.
            questions.Add(new ReferenceQuestion(teach.Key, held, options)
            {
                HeldPickedAgain = refinished.Select(drawing => drawing.Path).ToList(),
            });
        }

        // Refused files are sorted by file name, ignoring case, so the list reads the same
        // whatever order they were picked in.
        return new ReferencePickPlan(
            planId,
            scope,
            declaredPartType,
            typing,
            refused.OrderBy(file => Path.GetFileName(file.Path), StringComparer.OrdinalIgnoreCase).ToList(),
            questions,
            PickOf(chosen, pick.Templates, pick.Refused.Where(file => !DrawingStandardUploadFailures.IsRefusal(file.Reason)).ToList()));
    }

    /// <summary>Checks the designer's choices against what this letter held, once per question each part type of
    /// the drawing's model earned.</summary>
    /// <remarks>
    /// Null when it answered a part type more than once or one that was not asked about, an answer named none of
    /// its question's options, or named an action its question does not allow, and no offered name when it
    /// chooses a standard that did not offer one. An answer that names no option is skipped.
    /// </remarks>
    public ReferenceCommit? Commit(IReadOnlyList<ReferenceAnswer> answers, string? newStandardName)
    {
        ArgumentNullException.ThrowIfNull(answers);

        // Two answers for one part type would make the outcome depend on their order, so the whole
        // commit is rejected.
        if (answers.Select(answer => answer.PartType).Distinct(StringComparer.Ordinal).Count() != answers.Count)
        {
            return null;
        }

        // Every commit starts from the drawings no question was asked about; answers only add to
        // them or remove from them.
        var chosen = Unquestioned.Pairs
            .SelectMany(pair => pair.DrawingPaths.Select(drawing => new PickedDrawing(pair, drawing)))
            .ToList();
        var replaced = new List<ReplacedReferences>();
        var newStandardNames = new List<PickedDrawing>();
        foreach (var answer in answers)
        {
            // Part types are matched with ordinal equality, the same comparison used to group them
            // in Of.
            var question = Questions.FirstOrDefault(planned => planned.PartType == answer.PartType);
            if (question is null)
            {
                return null;
            }

            // A question left unanswered adds nothing; its options are neither chosen nor
            // archived.
            if (answer.OptionId is null)
            {
                continue;
            }

            var picked = question.Options.FirstOrDefault(option => option.OptionId == answer.OptionId);
            // An option id from another question, or an action the question does not allow,
            // rejects the whole commit.
            if (picked is null || !Answers(question, answer.Action))
            {
                return null;
            }

            var drawing = new PickedDrawing(picked.Pair, picked.DrawingPath);
            // A drawing started as a new standard is kept out of the chosen set and archived under
            // its own name instead.
            if (answer.Action == "newStandard")
            {
                newStandardNames.Add(drawing);
                continue;
            }

            chosen.Add(drawing);
            // "replace" records every held reference of the question as replaced by this one
            // drawing.
            if (answer.Action == "replace")
            {
                replaced.Add(new ReplacedReferences(picked.DrawingPath, question.Held));
                // One drawing finished them all, so a second kept beside it finishes the same references
                // a second time and nothing is added by keeping it.
                chosen.RemoveAll(drawing => question.HeldPickedAgain.Contains(drawing.Path, StringComparer.OrdinalIgnoreCase));
            }
        }

        // The whole plan fails rather than indexing the files that were not answered and not the ones refused
        // for lack of a name, so a retried letter starts from the same place it failed.
        var newStandardPick = NewStandardOf(newStandardNames, newStandardName);
        // Answers that asked for a new standard but got no usable name fail the commit instead of
        // being learned elsewhere.
        if (newStandardNames.Count > 0 && newStandardPick is null)
        {
            return null;
        }

        // The key is derived only from the plan id, so committing the same plan again yields the
        // same key.
        return new ReferenceCommit(
            PickOf(chosen, Unquestioned.Templates, Unquestioned.Refused),
            replaced,
            newStandardPick,
            Sha256Hex.OfText(PlanId));
    }

    /// <summary>Whether <paramref name="action"/> may finish <paramref name="question"/>: a question with nothing
    /// held in it is the new folder asking which kind of drawing it is, so the action is "add" whatever options
    /// it offers, while a held file keeps what it had and "replace" only when its drawing may finish it.</summary>
    private bool Answers(ReferenceQuestion question, string action) =>
        question.Held.Count == 0
            ? action == "add"
            : action == "replace"
              || (action == "newStandard" && NewStandard == NewStandardOffer.Offered);

    /// <summary>The name the drawings started as new standards are archived under, or null when there is
    /// nothing to archive under it or the name does not pass for one.</summary>
    private static NewStandardPick? NewStandardOf(IReadOnlyList<PickedDrawing> chosen, string? name)
    {
        // The name is trimmed before its limits are checked, so surrounding spaces neither count
        // against it nor are stored.
        var trimmed = name?.Trim();
        if (chosen.Count == 0 || trimmed is null || !DrawingStandardNameLimits.Fits(trimmed))
        {
            return null;
        }

        // A new standard carries only drawings; templates and refusals stay with the main pick.
        return new NewStandardPick(trimmed, PickOf(chosen, [], []));
    }

    /// <summary>The refusal for a model whose indexed typing is a different part from the drawing's, or null
    /// when the drawing declares no part type or the model reads as what its drawing types it as, the one
    /// <see cref="IsDrawnAs"/> says may draw it.</summary>
    private static PickRefusal? OfAnotherType(string? declaredPartType, ArtifactTyping? modelTyping) =>
        declaredPartType is not null && modelTyping?.PartType is { } partType && !IsDrawnAs(partType, declaredPartType)
            ? new PickRefusal("model_is_another_type", null, partType)
            : null;

    /// <summary>The same class, and for an exploded drawing a part of one named class rather than one already
    /// exploded.</summary>
    private static bool IsDrawnAs(string modelPartType, string declaredPartType) =>
        RuleScopes.IsExploded(declaredPartType)
            ? RuleScopes.SameClass(modelPartType, "assembly")
            : string.Equals(modelPartType, declaredPartType, StringComparison.Ordinal);

    /// <summary>The references this part type's dimensioning standards earned so far, and the drawings each one
    /// finished its part with.</summary>
    private static IReadOnlyList<HeldReference> HeldOf(IReadOnlyList<ListedArtifact> listed, string partType) =>
        listed.Where(row => DrawingReferenceRoles.Of(row.ArtifactType) == "drawing"
                            // What is not learnable holds nothing, and a drawing that holds none of the
                            // references scoped to this part type finished a different scope.
                            && DrawingReferenceKinds.IsLearnable(row.FileName)
                            && row.Holds(partType))
            .Select(row => new HeldReference(row.ArtifactId, row.DisplayName, row.PairId, row.Fingerprint))
            .ToList();

    /// <summary>Whether a file this pick chose is the one a held reference is filed on.</summary>
    private static bool IsHeld(IReadOnlyList<HeldReference> held, string? fingerprint) =>
        held.Any(reference => DrawingFingerprintKey.Matches(reference.Fingerprint, fingerprint));

    /// <summary>
    /// Drawings are grouped by model path ignoring case, and repeated drawing paths collapse into
    /// one; a model with no chosen drawing yields no pair.
    /// </summary>
    private static StandardReferencePick PickOf(
        IEnumerable<PickedDrawing> drawings,
        IReadOnlyList<string> templates,
        IReadOnlyList<RefusedReference> refused) =>
        new(
            drawings.GroupBy(drawing => drawing.Pair.ModelPath, StringComparer.OrdinalIgnoreCase)
                .Select(byModel => new StandardReferencePair(
                    byModel.Key,
                    byModel.Select(drawing => drawing.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList()))
                .ToList(),
            templates,
            refused);

    /// <summary>A drawing the letter chose, and the pair it finishes.</summary>
    private sealed record PickedDrawing(StandardReferencePair Pair, string Path);
}
