using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>The exchange with the operator BEFORE the learned standard is made:
/// the companion models the scope and names the parts the
/// operator never typed; the panel asks.</summary>
/// <remarks>
/// <para>The operator was never going to give its type: is it a standard that,
/// from now on, marks the parts named like it as standard, and which the
/// companion was never asked to make standard — exactly the document the
/// context server refused as a second reference on the same sheet. The operator
/// says which of the two, BEFORE the reference is made, because once it is made
/// there is nothing left to take back (timeline rollback).</para>
/// <para>The companion does the modelling, not the panel. The answers, the
/// replacement of the standard already held and the fingerprint are committed
/// with the reference in the same committed pick — one transaction from the
/// operator's OK to a learned standard, a standard to stop coping with and a
/// second copy of the reference.</para>
/// </remarks>
internal sealed record ReferenceTypeSettlement(
    string PlanId,
    DrawingArtifactScope Scope,
    IReadOnlyList<PickToType> Picks)
{
    /// <summary>The ids the panel's questions carry — nothing the file names decides the path.</summary>
    private const string OptionIdPrefix = "type-";

    /// <summary>The settlement from the exchange, or nothing — the learning is refused on the bad shape of learning twice, which the first learnings of a scope share.</summary>
    public static ReferenceTypeSettlement? Of(
        DrawingArtifactScope scope,
        IReadOnlyList<DrawingArtifactUpload> uploads,
        DrawingReferenceLearnOutcome learn,
        IReadOnlyList<ListedArtifact> listed)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(uploads);
        ArgumentNullException.ThrowIfNull(listed);

        var picks = new List<PickToType>();
        foreach (var upload in uploads.Where(upload =>
                     upload.Learnable && learn.Learned(upload.FileName)))
        {
            if (upload.ArtifactId is not { } artifactId)
            {
                continue;
            }

            // The listing is matched on artifact id and the first row wins. An upload missing from
            // the listing is skipped.
            var drawing = listed.FirstOrDefault(row => row.ArtifactId == artifactId);
            if (drawing is null || !drawing.IsUntypedReference)
            {
                continue;
            }

            var check = learn.TypeCheckOf(upload.FileName);
            // Keep a drawing only if the learning stored a type for it or is still asking. Any
            // other check state gives the operator nothing to answer.
            if (check is null || (check.StoredType is null && check.State != "asked"))
            {
                continue;
            }

            var model = ModelOf(listed, drawing);
            if (model is null)
            {
                continue;
            }

            // Option ids count the kept picks in order, so with three kept picks they are
            // "type-1", "type-2" and "type-3". Skipped uploads leave no gaps, and no file name
            // appears in an id.
            picks.Add(new PickToType(
                $"{OptionIdPrefix}{picks.Count + 1}",
                upload.FileName,
                artifactId,
                model.FileName,
                drawing.Fingerprint ?? "",
                check)
            {
                PairId = drawing.PairId,
                SentByThisPick = !upload.AlreadyHeld
            });
        }

        // Null means the learning had nothing to settle, and the caller keeps the pick as it was.
        return picks.Count == 0
            ? null
            : new ReferenceTypeSettlement(Guid.NewGuid().ToString("N"), scope, picks);
    }

    /// <summary>The questions the panel asks — the claimed type among
    /// the choices, not to be declined. Every pick to type from the model's own
    /// pair, who already has standard and nothing about a NEW as standard.</summary>
    public IReadOnlyList<ReferenceTypeQuestion> Questions => Picks
        .Where(pick => pick.Asks)
        .Select(pick => new ReferenceTypeQuestion(
            pick.OptionId,
            pick.FileName,
            pick.Check.Choices))
        .ToList();

    /// <summary>The types the single choice makes of what the exchange asked:
    /// a pick as it claims it, untouched, every one the
    /// companion could not ask of — and, asked of, every one whose type is
    /// among its choices (a type nothing else has, the companion's to
    /// register) — and NONE of those not asked before. Nothing when the
    /// answers are not the picks' own.</summary>
    public IReadOnlyList<TypedPick>? Typed(IReadOnlyList<ReferenceTypeAnswer> answers)
    {
        ArgumentNullException.ThrowIfNull(answers);

        // One answer whose option id belongs to no asking pick rejects the whole set, so answers
        // from another settlement or a stale panel can never be applied in part.
        if (answers.Any(answer => Picks.All(pick => !pick.Asks || pick.OptionId != answer.OptionId)))
        {
            return null;
        }

        // Two answers with the same option id also reject the whole set, because otherwise only
        // the first of them would be read.
        if (answers.Select(answer => answer.OptionId).Distinct(StringComparer.Ordinal).Count() != answers.Count)
        {
            return null;
        }

        var typed = new List<TypedPick>();
        foreach (var pick in Picks)
        {
            if (!pick.Asks)
            {
                // A pick that does not ask keeps the type already stored for it. Of only keeps
                // checks that have a stored type or the state "asked", so a non-asking pick
                // without a type throws here instead of committing an empty type.
                typed.Add(new TypedPick(
                    pick,
                    pick.Check.StoredType
                    ?? throw new InvalidOperationException($"{pick.FileName} was kept to be typed without a type"),
                    ByTheEngineer: false));
                continue;
            }

            // An asking pick with no answer is left out of the result rather than rejecting the
            // set. It is not committed and stays untyped for a later ask.
            var type = answers.FirstOrDefault(answer => answer.OptionId == pick.OptionId)?.PartType;
            if (type is null)
            {
                continue;
            }

            // A type outside the pick's own choices rejects every answer, not only this one.
            if (!pick.Check.Choices.Contains(type, StringComparer.Ordinal))
            {
                return null;
            }

            typed.Add(new TypedPick(pick, type, ByTheEngineer: true));
        }

        return typed;
    }

    /// <summary>The pick the learning made of the exchange: one pair per
    /// drawing, grouped by its model — the drawing the operator
    /// sent is the standard, over the reference it stood on; a sheet the model
    /// is not of is refused; a name from the rename of a standard that no
    /// longer carries it is kept NOT taken back, its supersede the one pick's
    /// to keep. Nothing when no typed drawing pairs.</summary>
    public ReferencePickPlan? PlanFor(IReadOnlyList<TypedPick> typed, IReadOnlyList<ListedArtifact> listed)
    {
        ArgumentNullException.ThrowIfNull(typed);
        ArgumentNullException.ThrowIfNull(listed);

        // Drawings are grouped by model name, ignoring case. Two drawings of "Bracket.SLDPRT" and
        // one of "bracket.sldprt" become one pair with three drawings.
        var pairs = typed
            .GroupBy(entry => entry.Pick.ModelFileName, StringComparer.OrdinalIgnoreCase)
            .Select(byModel => new StandardReferencePair(
                byModel.Key,
                byModel.Select(entry => entry.Pick.FileName).ToList()))
            .ToList();
        var classified = new Dictionary<string, AttachedReferenceClassification>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in typed)
        {
            // Only the part type is filled in here. The other classification fields stay null or
            // false.
            var view = new AttachedReferenceClassification(entry.PartType, null, null, false);
            classified[entry.Pick.FileName] = view;
            // The drawing's own entry takes the last type written for it. The model keeps the type
            // of the first drawing seen, so later drawings of the same model never overwrite it.
            classified.TryAdd(entry.Pick.ModelFileName, view);
        }

        // The first fingerprint for a name is kept. The lookup below only answers names that came
        // in through typed.
        var fingerprints = typed
            .DistinctBy(entry => entry.Pick.FileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                entry => entry.Pick.FileName,
                entry => entry.Pick.Fingerprint,
                StringComparer.OrdinalIgnoreCase);

        return ReferencePickPlan.Of(
            PlanId,
            Scope,
            new StandardReferencePick(pairs, Array.Empty<string>(), Array.Empty<RefusedReference>()),
            new PickedReferences(classified, new Dictionary<string, PickRefusal>(StringComparer.OrdinalIgnoreCase)),
            null,
            listed,
            fingerprintOf: name => fingerprints[name]) with
        {
            NewStandard = NewStandardOffer.NotOffered
        };
    }

    /// <summary>The part the drawing was made of by its listing — paired models
    /// first, the strongest link a sheet has.</summary>
    private static ListedArtifact? ModelOf(IReadOnlyList<ListedArtifact> listed, ListedArtifact drawing)
    {
        // A drawing without a non-empty pair id has no model to group under, so it is never asked
        // about.
        if (drawing.PairId is not { Length: > 0 } pairId)
        {
            return null;
        }

        return listed.FirstOrDefault(row =>
            row.PairId == pairId && DrawingReferenceKinds.PairsWithADrawing(row.FileName));
    }
}

/// <summary>What was learned about the companion's picks before the standard was
/// made: how many were given their type, how many were not, and
/// how many the operator took back.</summary>
internal sealed record TypesSettled(int Typed, int NotTyped, int TakenBack)
{
    /// <summary>Whether nothing the companion was asked about the type is left
    /// unanswered — which a part that stopped being one (a rename) is not:
    /// not given, and not taken back either.</summary>
    public bool Complete => NotTyped == 0;
}

/// <summary>The exchange with the operator BEFORE the standard is made
/// and the committing of what it settled.</summary>
internal sealed class ReferenceTypeSettling
{
    private readonly StandardFiles _files;

    public ReferenceTypeSettling(IStandardFileWrites writes)
    {
        _files = new StandardFiles(writes);
    }

    /// <summary>The exchange, before the learned standard is made:
    /// the companion models the scope and names the parts the operator never
    /// typed, and what it answers — a type claim, the operator's choice between
    /// the types and not to declare one — is committed with the reference in
    /// the same committed pick. Nothing that cannot be asked is lost in
    /// the meantime: the parts that can be told apart are registered, the rest
    /// stand as reference still, and the standard waits for the next pick with
    /// every part typed.</summary>
    public async Task<CommittedPick> SettledAsync(DrawingArtifactScope scope, CommittedPick learned)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(learned);

        // A learning without type checks asked nothing, so the pick passes through unchanged.
        if (learned.Learn.Outcome.TypeChecks is not { Count: > 0 })
        {
            return learned;
        }

        var listed = await _files.ListedAsync(scope).ConfigureAwait(false);
        var settlement = listed is not null
            ? ReferenceTypeSettlement.Of(scope, learned.Uploads, learned.Learn.Outcome, listed)
            : null;
        if (settlement is null)
        {
            return learned;
        }

        // When no question is pending and the plan commits with no answers, the types are written
        // at once. The pick then returns without a settlement, so the panel has nothing to show.
        if (settlement.Questions.Count == 0 &&
            settlement.Typed(Array.Empty<ReferenceTypeAnswer>()) is { } typed &&
            settlement.PlanFor(typed, listed!) is { Questions: { Count: 0 } } plan &&
            plan.Commit(Array.Empty<ReferenceAnswer>(), null) is { } decided)
        {
            await TypedAsync(scope, typed, decided).ConfigureAwait(false);
            return learned;
        }

        // Otherwise the settlement rides on the pick so the panel can ask its questions.
        return learned with { Settlement = settlement };
    }

    /// <summary>Committing what the exchange settled: a
    /// transmittal's part typed its type — the model it is a revision of kept as
    /// the standard, bounded like any name from a transmittal; what the operator
    /// took back is its reference, the replacement of the standard it held
    /// removed; and what the companion was asked about without an answer is
    /// returned to the next ask — its standard held, which a part whose scope
    /// changed (it stopped being one) but never answers no other scope, so a
    /// scope of one kind holding it asks of the other.</summary>
    public async Task<TypesSettled> TypedAsync(
        DrawingArtifactScope scope,
        IReadOnlyList<TypedPick> typed,
        ReferenceCommit decided)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(typed);
        ArgumentNullException.ThrowIfNull(decided);

        var chosen = decided.Here.Pairs
            .SelectMany(pair => pair.DrawingPaths)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only what this commit removed — the rest of the plan's replacements
        // are earlier commits' own, carried again, whose replacement is gone
        // already (the operator was never asked about them).
        var retyped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only drawings the commit actually paired are retyped. Typed entries outside the decided
        // pairs are skipped.
        foreach (var entry in typed.Where(entry => chosen.Contains(entry.Pick.FileName)))
        {
            if (await _files.RetypedAsync(scope, entry).ConfigureAwait(false))
            {
                retyped.Add(entry.Pick.FileName);
            }
        }

        // A held standard is dropped only for a drawing whose retype succeeded in this call.
        // Replacements carried from earlier commits are left alone.
        var stopped = decided.Replacing
            .Where(replace => retyped.Contains(replace.DrawingPath))
            .SelectMany(replace => replace.Held);
        // An upload this pick sent that the commit did not choose is removed again. Uploads that
        // were already held are never removed here.
        var notKept = typed
            .Where(entry => entry.Pick.SentByThisPick && !chosen.Contains(entry.Pick.FileName))
            .Select(entry => entry.Pick.AsHeld())
            .ToList();
        // Superseded standards and withdrawn uploads go out in a single removal call.
        var removed = await _files.RemovedAsync(scope, stopped.Concat(notKept).ToList()).ConfigureAwait(false);
        // Mining runs only when something was retyped and nothing was removed.
        if (retyped.Count > 0 && removed.Count == 0)
        {
            // The context server mines a standard seen the first time: the
            // model a transmittal's part typed its type at is today's standard,
            // and a language model asks about it before any pick does — mined in
            // the gap before the reference ever lands.
            await _files.MinedAsync(scope).ConfigureAwait(false);
        }

        // A chosen drawing whose retype did not succeed counts as not typed. With 3 chosen and 2
        // retyped, NotTyped is 1 and Complete is false.
        var notTyped = chosen.Count - retyped.Count;
        // Only withdrawn uploads that the removal reported back, matched by display name with
        // exact case, count as taken back.
        var takenBack = notKept.Count(reference => removed.Contains(reference.DisplayName, StringComparer.Ordinal));
        return new TypesSettled(retyped.Count, notTyped, takenBack);
    }
}
