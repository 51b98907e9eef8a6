using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Session;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Turns a learned standard into the standard a reference planning chat holds. That standard
/// is rebuilt from the patterns learned from the one reference, still named as the learned
/// standard, and it carries that reference's notes and sheet.
/// </summary>
public static class PlanningStandard
{
    // At most this many fingerprint characters follow the artifact id's prefix.
    private const int ArtifactIdSuffixChars = 64;

    /// <summary>
    /// Whether <paramref name="standard"/> was created from exactly one reference.
    /// </summary>
    public static bool IsOneReferencesOwn(CompanyDrawingStandard standard) =>
        standard.CreatedFromReferenceCount == 1;

    /// <summary>
    /// The standard a chat drawing from <paramref name="candidate"/> holds, under
    /// <paramref name="learned"/>, or null when the learned standard learned nothing from it.
    /// </summary>
    public static ReferencePlanningStandard? ForReference(
        CompanyDrawingStandard learned,
        ReferenceCandidate candidate,
        string targetScope,
        string targetModelFileName) =>
        ForReference(learned, candidate, targetScope, HandProofFor(candidate, targetModelFileName, DrawnModel.Unread));

    /// <summary>The same, with the hand the two drawings are in established already.</summary>
    private static ReferencePlanningStandard? ForReference(
        CompanyDrawingStandard learned, ReferenceCandidate candidate, string targetScope, HandProof hand)
    {
        // The learned-standard null check sits after PatternsFor, so that call meets a null
        // standard before this line can turn it away.
        var patterns = LearnedReferences.PatternsFor(learned, candidate, targetScope);
        if (learned is null || patterns.Count == 0) return null;

        // The standard is rebuilt from this reference's patterns alone, but keeps the learned org,
        // standard id and version so the plan still names the learned standard.
        var standard = new StandardBuilder().Build(
            learned.OrgId, learned.StandardId, learned.Version, patterns.ToList());
        // A build that counts no source references learned nothing usable, and is treated as if no
        // patterns were found.
        if (standard.CreatedFromReferenceCount == 0) return null;

        // A standard with a single part-type rule has that rule keyed to the target's part type.
        if (standard.PartTypeRules.Count == 1)
            KeyTheOnlyRuleTo(standard, DrawingPartTypes.Normalize(targetScope));
        // Runs before the handedness pass so that adopted company notes are also dropped when they
        // name a hand the target cannot be shown to have.
        AdoptTheCompanyNotesItCarries(standard, learned, candidate.Fingerprint);

        // The notes dropped here are kept on the result so the note carry can explain each one as
        // left out.
        var dropped = HandednessNotes.DropUnlessShown(standard, hand);

        return new ReferencePlanningStandard(standard, dropped)
            { Role = LearnedReferences.RoleOf(patterns) };
    }

    /// <summary>
    /// Everything a planning chat is handed when it draws from one reference: the reference's
    /// standard, its sheet when one could be found, the notes carried over from it, what was
    /// left out and why, and any faults met while rereading its recorded drawing.
    /// </summary>
    public static PlanningSource ForReference(
        ReferencePlanRequest request,
        CompanyDrawingStandard learned,
        Func<string, LearnedSheetRole?, ReferenceSheet?> sheetOf)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sheetOf);

        var reference = request.Reference;
        var drawn = request.Drawn ?? DrawnModel.Unread;

        // The hand is fixed once from the request's drawn model and passed down, so the sheet
        // lookup, the standard and the note carry all judge by the same proof.
        var hand = HandProofFor(reference, request.TargetModelFileName, drawn);
        var sheet = sheetOf(reference.Fingerprint, LearnedReferences.RoleFor(learned, reference, request.TargetScope));
        // When the recorded drawing can be reread, its standard replaces the learned one for
        // everything below, and any faults met while rereading are passed on to the caller.
        var replica = ReadFromItsRecord(learned, reference.Fingerprint, sheet?.Recorded);

        // The replica's standard may carry no StandardId of its own, so the message names the
        // learned standard, guarded in case that is null.
        var chosen = ForReference(replica?.Standard ?? learned, reference, request.TargetScope, hand)
            ?? throw new InvalidOperationException(
                $"{reference.DisplayName} was chosen to draw from, but standard {learned?.StandardId ?? "(none)"} " +
                "learned nothing from it; a reference that was not learned is never offered as a candidate");

        // A reference's sheet carries no planning overrides; upgrade it with the decision requested.
        if (sheet is not null && RuleScopes.IsExploded(request.TargetScope))
            sheet = sheet with { DrawnExploded = true };

        var notes = ReferenceNoteCarry.Decide(
            new NotesDrawnFrom(reference.DisplayName, sheet, chosen.Standard, drawn, hand),
            chosen.DroppedHandednessNotes);

        // Each entry here is a sentence written for the chat, saying what of the reference is not
        // copied and why.
        var dropped = new List<string>();
        if (sheet is null)
            dropped.Add($"{reference.DisplayName}'s sheet format, paper, scale and projection: no copy of that drawing could be read from the standard or found on this machine");
        dropped.AddRange(notes.LeftOut.Select(NoteLeftOut));

        var usedBecause = new StandardUse(
            StandardName: request.StandardName,
            PartType: request.TargetScope,
            ReferenceName: reference.DisplayName,
            Because: request.Because,
            MirrorSource: request.MirrorSource,
            ChatScoped: request.ChatScoped,
            ReferenceModel: sheet?.Model ?? reference.ModelFileName,
            TargetModel: request.TargetModelFileName);

        // An empty note carry becomes null rather than an empty object, so a consumer can tell "no
        // notes to speak of" apart from a decision with content.
        return new PlanningSource(chosen.Standard, sheet, usedBecause, dropped)
        {
            Notes = notes.SaysNothing ? null : notes,
            ReadingFaults = replica?.Faults ?? []
        };
    }

    /// <summary>
    /// The reference's recorded drawing reread under the learned standard, or null when there is
    /// no learned standard, no record, or record readings are turned off.
    /// </summary>
    private static RecordReread? ReadFromItsRecord(
        CompanyDrawingStandard? learned, string fingerprint, DrawingDocumentModel? record)
    {
        // Every guard gives the same null, so a caller cannot tell a missing record from readings
        // that are switched off.
        if (learned is null || record is null || !RecordReadingsPolicy.IsEnabled()) return null;

        return RecordReadings.Over(learned, fingerprint, record);
    }

    /// <summary>
    /// The standard a plan is judged against. A plan drawn from exactly one named reference is
    /// judged against that reference's standard under <paramref name="learned"/>; any other plan
    /// is judged against <paramref name="learned"/> itself.
    /// </summary>
    public static CompanyDrawingStandard Judging(
        DrawingPlan plan, CompanyDrawingStandard learned)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(learned);

        // Only a plan with exactly one source fingerprint qualifies; zero or several fall back to
        // the learned standard.
        if (plan.Meta.SourceReferenceFingerprints is not [var fingerprint])
            return learned;
        if (plan.Meta.DrawnFrom is not { Reference: { } reference } drawnFrom)
            return learned;

        // The candidate is rebuilt from plan metadata only, with no artifact id, since it is used
        // here only to look up patterns.
        var candidate = new ReferenceCandidate
        {
            DisplayName = reference,
            Fingerprint = fingerprint,
            ModelFileName = drawnFrom.ReferenceModel
        };
        // If the learned standard no longer holds patterns for this reference, the plan is judged
        // against the learned standard itself.
        return ForReference(learned, candidate,
                   drawnFrom.PartType ?? DrawingPartTypes.Normalize(plan.Meta.DrawingType), drawnFrom.TargetModel)
            ?.Standard ?? learned;
    }

    /// <summary>
    /// Chooses the standard a chat draws under. A chat holding exactly one reference uses it
    /// without asking. Otherwise the choice is made by <see cref="DrawingStandardAskPolicy"/>
    /// among the chat's references, and a resulting question is marked as scoped to the chat.
    /// </summary>
    public static DrawingStandardChoice ChooseInChat(
        DrawingChatScope chat,
        string? partType,
        string? modelFileName,
        IEnumerable<string> evidence,
        DrawingStandardAsking asking,
        ReferenceHint? hint)
    {
        ArgumentNullException.ThrowIfNull(chat);

        var references = ReferencesOf(chat);

        // A part type with a rule scope of its own uses that; otherwise the normalized part type
        // is the key.
        var scope = RuleScopes.ForPartType(partType) ?? DrawingPartTypes.Normalize(partType);

        // A chat with one reference uses it for the scope it is drawn under.
        if (references.Count == 1)
        {
            var only = references[0];
            return new DrawingStandardChoice.UseReference(only, scope, ReferenceChoiceReason.OnlyOne);
        }

        var readiness = new PartTypeReadiness
        {
            PartType = scope,
            References = references.Count,
            Status = ScopeReadinessStatuses.For(references.Count),
            TypeDefault = "ask",
            Candidates = references.ToList()
        };

        // With no references the chat's standard id is withheld, so the ask policy cannot fall
        // back to a standard with nothing learned in it.
        var choice = DrawingStandardAskPolicy.Choose(
            references.Count == 0 ? null : chat.StandardId,
            scope, modelFileName, evidence, [readiness], standardFamily: null, asking, hint, learned: _ => true);

        // Marking the question as scoped to the chat keeps its answer from being remembered beyond
        // this chat.
        if (choice is DrawingStandardChoice.Asks asks)
            asks.Ask.ChatScoped = true;

        return choice;
    }

    /// <summary>The standard that holds <paramref name="use"/>'s reference.</summary>
    public static PlanningSource ForChat(DrawingChatScope chat, DrawingStandardChoice.UseReference use,
        string targetScope, string targetModelFileName, DrawnModel? drawn = null)
    {
        ArgumentNullException.ThrowIfNull(chat);
        ArgumentNullException.ThrowIfNull(use);

        var replicas = new ReplicaStore(chat.ReplicaRoot);

        // The null-forgiving operator only silences nullability; the called overload already
        // throws rather than return null.
        return ForReference(
            new ReferencePlanRequest(
                Reference: use.Reference,
                TargetScope: targetScope,
                TargetModelFileName: targetModelFileName,
                StandardName: chat.StandardId,
                Because: use.Because,
                MirrorSource: null,
                ChatScoped: true,
                Drawn: drawn),
            chat.Standard,
            (fingerprint, role) => ReferenceSheet.Stored(replicas, chat.StandardId, fingerprint, role))!;
    }

    /// <summary>
    /// The chat's own references: one per drawing its standard learned from without failing,
    /// with the model file kept for it in the chat's replica store.
    /// </summary>
    private static IReadOnlyList<ReferenceCandidate> ReferencesOf(DrawingChatScope chat)
    {
        var replicas = new ReplicaStore(chat.ReplicaRoot);

        // Failed patterns are skipped, and several patterns of one drawing collapse to the first
        // by bare fingerprint, so each drawing is offered once.
        return chat.Standard.SourcePatterns
            .Where(pattern => !PatternAccumulator.IsFailed(pattern))
            .DistinctBy(pattern => DrawingFingerprintKey.Bare(pattern.Fingerprint), StringComparer.Ordinal)
            .Select(pattern => new ReferenceCandidate
            {
                ArtifactId = ChatArtifactIdOf(pattern.Fingerprint),
                DisplayName = pattern.Reference,
                Fingerprint = pattern.Fingerprint,
                ModelFileName = replicas.ModelOf(chat.StandardId, pattern.Fingerprint)
            })
            .Where(candidate => ArtifactIds.IsSafe(candidate.ArtifactId))
            .ToList();
    }

    /// <summary>
    /// A chat reference's artifact id: the prefix followed by the drawing's bare fingerprint,
    /// kept to lowercase letters, digits and underscores and cut to
    /// <see cref="ArtifactIdSuffixChars"/> characters.
    /// </summary>
    private static string ChatArtifactIdOf(string fingerprint)
    {
        // Any character outside a to z, 0 to 9 and underscore is removed, uppercase letters
        // included; a fingerprint of 100 such characters yields "art_" plus its first 64.
        var sanitized = new string(DrawingFingerprintKey.Bare(fingerprint).Where(IsArtifactIdChar).ToArray());
        return $"art_{sanitized[..Math.Min(sanitized.Length, ArtifactIdSuffixChars)]}";
    }

    private static bool IsArtifactIdChar(char c) =>
        c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_';

    /// <summary>
    /// The two drawings' hand, as far as the machine can be told: whether they are one model and
    /// whether the part it is drawing marks a hand.
    /// </summary>
    private static HandProof HandProofFor(ReferenceCandidate candidate, string targetModelFileName, DrawnModel drawn) =>
        new(
            DrawnModels.Same(candidate.ModelFileName, targetModelFileName),
            mirroredBy: drawn.MirroredBy,
            handed: drawn.MirrorOf is not null || HandednessNotes.MarksAHand(targetModelFileName));

    /// <summary>
    /// Weld notes are reported by count rather than by text, since one entry stands for every weld
    /// symbol.
    /// </summary>
    private static string NoteLeftOut(ReferenceNoteLeftOut note) =>
        note.Reason == "weld"
            ? $"the reference's {note.Count} weld symbol(s): weld sizes and joints are not read from a part"
            : $"the reference's note \"{note.Text}\": {NoteLeftOutBecause(note)}";

    /// <summary>
    /// A reason missing from this switch throws, so each new leave-out reason needs wording added
    /// here.
    /// </summary>
    private static string NoteLeftOutBecause(ReferenceNoteLeftOut note) => note.Reason switch
    {
        "hand" => "it names a hand, and no part mirroring this model was found",
        "unhanded" => "it names a hand, and nothing marks this part as one of a mirrored pair",
        "material" => $"it was written for {note.ReferenceMaterial}, and this part is {note.Material}",
        "materialUnmatched" => "it names a material or finish, and this part's material could not be matched to the reference's",
        "identity" => "it names the reference's own part",
        "quantity" => "it states a quantity of the reference's part",
        "anotherSheet" => "it points to another sheet of the reference",
        "standsAlone" => "it stands alone outside the reference's notes list, so it may describe that part only",
        "leader" => $"it has a leader to {PointedAt(note.PointsAt!)}, and a leader is never re-pointed onto another part",
        _ => throw new ArgumentOutOfRangeException(nameof(note), note.Reason, "a reason a reference note was left out")
    };

    private static string PointedAt(string? viewKind) =>
        viewKind is null ? "the reference's geometry" : $"the reference's {DrawingViewKinds.Words(viewKind)} view";

    /// <summary>
    /// Adds the learned standard's common notes that came from this reference, unless the
    /// standard already carries a note with nearly the same words: a note said twice is not two
    /// notes on the drawing.
    /// </summary>
    private static void AdoptTheCompanyNotesItCarries(
        CompanyDrawingStandard standard, CompanyDrawingStandard learned, string fingerprint)
    {
        var fromReference = learned.Common.Notes
            .Where(note => note.SourceFingerprints.Any(source => DrawingFingerprintKey.Matches(source, fingerprint)))
            .Where(note => !standard.Common.Notes.Any(own => NoteSimilarity.AreSame(own.Text, note.Text, threshold: 0.9)))
            .ToList();

        standard.Common.Notes.AddRange(fromReference);
    }

    /// <summary>
    /// Keys a standard's only part-type rule to <paramref name="planningKey"/>, whatever part type
    /// its drawings happened to be classified under.
    /// </summary>
    private static void KeyTheOnlyRuleTo(CompanyDrawingStandard standard, string planningKey)
    {
        // Single throws unless exactly one rule exists; the caller checks the count first.
        var rule = standard.PartTypeRules.Values.Single();

        // Clearing first drops the rule's old part-type key, so only the planning key remains.
        standard.PartTypeRules.Clear();
        standard.PartTypeRules[planningKey] = rule;
    }
}
