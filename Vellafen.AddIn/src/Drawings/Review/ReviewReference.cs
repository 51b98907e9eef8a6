using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Drawings.Review;

/// <summary>
/// Chooses the drawing a reviewed sheet is read against, and renders the picture that goes with it.
/// </summary>
internal sealed class ReviewReference
{
    private readonly ReferenceRecordStore _records;
    private readonly ReplicaStore _replicas;

    public ReviewReference(IReferenceTypingClient artifacts, ReplicaStore replicas, ReferenceRecordCache cache)
    {
        // Records are read through the shared cache, so repeated lookups for one fingerprint can
        // be served without another fetch.
        _records = new ReferenceRecordStore(artifacts, cache);
        _replicas = replicas ?? throw new System.ArgumentNullException(nameof(replicas));
    }

    /// <summary>
    /// The basis a standard's choice gives the review, with the reference it chose, if any.
    /// </summary>
    public static ChoiceBasis BasisOf(DrawingStandardChoice choice, string scope, string standardName)
    {
        return choice switch
        {
            DrawingStandardChoice.UseReference ok => new ChoiceBasis(
                ReviewBasis.ComparedWith(ok.Reference.DisplayName, standardName), ok.Reference),
            DrawingStandardChoice.Asks { Ask.Code: "RC-CHOOSE-REFERENCE" }
                or DrawingStandardChoice.BuiltIn { Because: DefaultsBecause.OneReference } =>
                new ChoiceBasis(ReviewBasis.SeveralOfType(scope, standardName), null),
            DrawingStandardChoice.BuiltIn { Because: DefaultsBecause.NothingReadOfTheFamily } =>
                new ChoiceBasis(ReviewBasis.ReferencesUnread(standardName), null),
            _ => new ChoiceBasis(ReviewBasis.NoReferenceOfType(scope, standardName), null),
        };
    }

    /// <summary>Finds the drawing the precedent is read against, and renders what may be shown.</summary>
    public async Task<ChosenReference> ChooseAsync(ReviewReferenceRequest request, CancellationToken ct)
    {
        System.ArgumentNullException.ThrowIfNull(request);

        // A drawn-from relation without a drawn replica falls out of the switch to Nothing; a
        // sheet-only relation goes to the chat before the standard, and with neither it also gives
        // Nothing.
        switch (request.Precedent.Relation)
        {
            case ReferenceRelation.ReviewedSheetDrawnFrom:
            case ReferenceRelation.ReviewedSheetAboveModel:
                if (request.Drawn is { } drawn)
                {
                    return await DrawnFromAsync(request, drawn, ct).ConfigureAwait(false);
                }

                break;

            case ReferenceRelation.ReviewedSheetFollows:
                return await FollowedAsync(request, ct).ConfigureAwait(false);

            case ReferenceRelation.ReviewedSheetOnly when request.Chat is { } chat:
                return ComparedWithTheChats(request, chat);

            case ReferenceRelation.ReviewedSheetOnly when request.Standard is { } standard:
                return await ComparedWithTheStandardsAsync(request, standard, ct).ConfigureAwait(false);
        }

        return ChosenReference.Nothing(request.Precedent);
    }

    /// <summary>The rendered learned reference sheet for a plan, or null when it cannot be read.</summary>
    public static async Task<byte[]?> LearnedSheetOfAsync(
        DrawingStandardClient standards,
        CompanyDrawingStandard standard,
        DrawingPlan plan,
        string? partType,
        CancellationToken ct)
    {
        try
        {
            // A fresh replica store and the machine's record cache are used, so this call does not
            // share replicas with any other instance.
            return await new ReviewReference(standards, new ReplicaStore(), ReferenceRecordCache.OnThisMachine)
                .LearnedSheetAsync(standard, plan, partType, ct)
                .ConfigureAwait(false);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // A fault here costs only the picture; it is logged and the run goes on.
            Logger.Warn("[DrawingRefine] the learned reference sheet could not be read: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Renders the standard's learned reference for this part, narrowed to the sheet it follows.
    /// </summary>
    public async Task<byte[]?> LearnedSheetAsync(CompanyDrawingStandard standard, DrawingPlan plan, string? partType, CancellationToken ct)
    {
        // A template that holds its own sheet needs no learned picture, and a standard without a
        // non-empty id cannot name a record, so both give null before any lookup.
        if (plan.TemplateHoldsItsOwnSheet || standard?.StandardId is not { Length: > 0 })
        {
            return null;
        }

        var fingerprint = LearnedFingerprint(standard, plan, partType);
        if (fingerprint is null)
        {
            return null;
        }

        // The sheet role comes from the part type the plan was drawn from, which can differ from
        // the part type passed in for choosing the fingerprint.
        var followed = SheetOf(standard, new ReferenceCandidate { Fingerprint = fingerprint }, plan.Meta.DrawnFrom?.PartType);
        string? bind = plan.Meta.FollowsReference?.Reference;
        var document = OnSheet(await DocumentAsync(standard.StandardId, fingerprint, bind, ct).ConfigureAwait(false), followed);
        return document is null ? null : await RenderAsync(standard.StandardId, fingerprint, document, ct).ConfigureAwait(false);
    }

    /// <summary>The standard's own learned reference for this part.</summary>
    private static string? LearnedFingerprint(CompanyDrawingStandard standard, DrawingPlan plan, string? partType)
    {
        if (FingerprintNamed(standard, plan.Meta.FollowsReference?.Reference) is { } named)
        {
            // The reference the plan follows by name wins.
            return named;
        }

        var scope = RuleScopes.ForPartType(partType);
        if (scope is null)
        {
            return null;
        }

        // Otherwise only a single learned reference of the part's class is taken.
        var references = System.Linq.Enumerable.Distinct(
            System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<string>(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(standard.SourcePatterns,
                    pattern => !PatternAccumulator.IsFailed(pattern) && RuleScopes.SameClass(pattern.PartType, scope)),
                pattern => pattern.Fingerprint)), fingerprint => fingerprint.Length > 0),
            System.StringComparer.Ordinal).ToList();

        // With zero or with two or more distinct fingerprints of the class there is no unambiguous
        // reference, so null is returned rather than picking one; for example two patterns sharing
        // one fingerprint still count as one.
        return references.Count == 1 ? references[0] : null;
    }

    /// <summary>The drawing the review was drawn from; rendered only when it did not come from the chat.</summary>
    private async Task<ChosenReference> DrawnFromAsync(ReviewReferenceRequest request, StoredReplica drawn, CancellationToken ct)
    {
        var reference = OnSheet(drawn.Reference, request.ReviewedSheet);
        if (reference is null)
        {
            return ChosenReference.Unread(request.Precedent);
        }

        // A replica inside the chat's replica root came from the chat, and such a reference is
        // never rendered here; without a standard there is nothing to render from either.
        var fromTheChat = request.Chat is { } chat && IsUnder(drawn.Directory, chat.ReplicaRoot);
        var picture = fromTheChat || request.Standard is not { } standardless
            ? null
            : await RenderAsync(standardless.StandardId, drawn.Fingerprint, reference, ct).ConfigureAwait(false);

        return new ChosenReference(request.Precedent, reference, picture, null, null, request.Standard?.Name, null,
            AttachedToTheChat: fromTheChat, Read: true);
    }

    /// <summary>The learned reference the precedent follows by name, from the chat's replica or from the standard.</summary>
    private async Task<ChosenReference> FollowedAsync(ReviewReferenceRequest request, CancellationToken ct)
    {
        // This case is reached only for a precedent that follows a reference, which is taken to
        // carry its name; a null name would surface later as an empty lookup.
        var name = request.Precedent.Reference!;

        // When a chat is present its standard and replica are used exclusively; the request's
        // standard is not consulted even if the chat holds nothing.
        if (request.Chat is { } chat)
        {
            // The standard attached to this chat names the fingerprint; the chat's replica holds the drawing.
            var attached = FingerprintNamed(chat.Standard, name);
            var onSheet = attached is null
                ? null
                : OnSheet(Stored(new ReplicaStore(chat.ReplicaRoot), chat.StandardId, attached), FollowedSheet(chat.Standard, attached, request));
            return new ChosenReference(request.Precedent, onSheet, null, null, chat.Standard, null, null,
                AttachedToTheChat: true, Read: onSheet is not null);
        }

        if (request.Standard is not { } standard)
        {
            return ChosenReference.Unread(request.Precedent);
        }

        var learned = FingerprintNamed(standard.Standard, name);
        var document = learned is null
            ? null
            : OnSheet(await DocumentAsync(standard.StandardId, learned, name, ct).ConfigureAwait(false), FollowedSheet(standard.Standard, learned, request));
        // A missing document is reported as unread against the standard's name, and Alive is false
        // so the result does not count as a live comparison.
        return new ChosenReference(request.Precedent, document, null, document is null ? ReviewBasis.ReferencesUnread(standard.Name) : null, standard.Standard, standard.Name, null,
            AttachedToTheChat: false, Read: document is not null);
    }

    /// <summary>
    /// The chat's learned reference of the model's class: the one that draws this model, otherwise the only one held.
    /// </summary>
    private ChosenReference ComparedWithTheChats(ReviewReferenceRequest request, DrawingChatScope chat)
    {
        var scope = RuleScopes.ForPartType(request.TypeTheModel()?.Type);
        if (scope is null)
        {
            return ChosenReference.Nothing(request.Precedent, ReviewBasis.TypeUnread(null));
        }

        // One reference per class and fingerprint; only those the chat's replica can read are held.
        var store = new ReplicaStore(chat.ReplicaRoot);
        var standard = chat.StandardId;
        var held = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(
            global::Polyfills.Polyfill.DistinctBy(
            LearnedReferences.OneSheetEach(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(chat.Standard.SourcePatterns,
                    pattern => !PatternAccumulator.IsFailed(pattern) && RuleScopes.SameClass(pattern.PartType, scope) && !string.IsNullOrWhiteSpace(pattern.Fingerprint))), scope),
                pattern => pattern.Fingerprint, System.StringComparer.Ordinal),
            pattern => (pattern.Fingerprint, Document: OnSheet(Stored(store, standard, pattern.Fingerprint), pattern.Sheet?.Name))),
            entry => entry.Document is not null));

        // A stored model name that is blank never matches, and model names are compared ignoring
        // case.
        var drawing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(held, entry => Draws(store.ModelOf(standard, entry.Fingerprint), request.ModelFileName)));
        // The reference that draws this model wins only when exactly one does; otherwise a lone
        // held reference is used. With two held and none or both drawing the model, default gives
        // a null Document and nothing is chosen.
        var reference = (drawing.Count == 1 ? drawing[0] : held.Count == 1 ? held[0] : default).Document;
        if (reference is null)
        {
            return ChosenReference.Nothing(request.Precedent);
        }

        return new ChosenReference(ReferencePrecedent.ComparedWith(reference), reference, null, ReviewBasis.AttachedToTheChat(reference.File), chat.Standard, null, scope,
            AttachedToTheChat: true, Read: true);
    }

    /// <summary>
    /// The reference the company standard chooses for the model's part type, read from the replica or the
    /// standard's records and narrowed to its sheet.
    /// </summary>
    private async Task<ChosenReference> ComparedWithTheStandardsAsync(ReviewReferenceRequest request, ReviewStandard standard, CancellationToken ct)
    {
        var type = request.TypeTheModel();
        // An unknown type, or one without a rule scope, stops here before any readiness or store
        // lookup.
        if (type is null || RuleScopes.ForPartType(type.Type) is not { } scope)
        {
            return ChosenReference.Nothing(request.Precedent, ReviewBasis.TypeUnread(standard.Name));
        }

        if (standard.Readiness?.ByPartType is not { } readiness)
        {
            return ChosenReference.Nothing(request.Precedent, ReviewBasis.ReferencesUnread(standard.Name));
        }

        // Readiness entries are paired with the model each fingerprint's replica draws, so the
        // policy can prefer a reference made from this very model.
        var referenceModels = StoredReferenceModels.Apply(readiness, fingerprint => _replicas.ModelOf(standard.StandardId, fingerprint));
        var family = standard.Readiness.Family;
        var choice = DrawingStandardAskPolicy.Choose(standard.StandardId, type.Type, request.ModelFileName, type.Evidence,
            referenceModels, family, DrawingStandardAsking.OnATurn,
            new ReferenceHint(request.ModelFileName, type.MirrorOf is { Length: > 0 } mirror ? System.IO.Path.GetFileName(mirror) : null),
            candidate => LearnedReferences.Holds(standard.Standard, candidate.Fingerprint));
        var basis = BasisOf(choice, scope, standard.Name);
        // Only a UseReference choice carries a candidate; every other outcome returns its basis
        // with no reference.
        if (basis.Candidate is null)
        {
            return ChosenReference.Nothing(request.Precedent, basis.Basis);
        }

        var reference = OnSheet(await DocumentAsync(standard.StandardId, basis.Candidate.Fingerprint, basis.Candidate.DisplayName, ct).ConfigureAwait(false), SheetOf(standard.Standard, basis.Candidate, scope));
        if (reference is null)
        {
            // A chosen candidate whose document cannot be read, or lacks the chosen sheet, is
            // reported as unread rather than as having no reference.
            return ChosenReference.Nothing(request.Precedent, ReviewBasis.ReferencesUnread(standard.Name));
        }

        return new ChosenReference(ReferencePrecedent.ComparedWith(reference), reference, null, basis.Basis, standard.Standard, standard.Name, scope,
            AttachedToTheChat: false, Read: true);
    }

    /// <summary>The sheet the fingerprint's drawing is narrowed to, for the role the request was drawn as.</summary>
    private static string? FollowedSheet(CompanyDrawingStandard standard, string fingerprint, ReviewReferenceRequest request)
        => SheetOf(standard, new ReferenceCandidate { Fingerprint = fingerprint }, request.DrawnAs);

    /// <summary>
    /// The one sheet a read narrows its drawing to: the candidate's own sheet, otherwise the sheet of its learned role.
    /// </summary>
    private static string? SheetOf(CompanyDrawingStandard standard, ReferenceCandidate candidate, string? drawnAs)
        => candidate.Sheet?.Name ?? LearnedReferences.RoleFor(standard, candidate, drawnAs)?.Sheet.Name;
    /// <summary>Narrows a multi-sheet drawing to the given sheet; null when the drawing has no such sheet.</summary>
    private static DrawingDocumentModel? OnSheet(DrawingDocumentModel? reference, string? sheet)
    {
        // A drawing with one sheet, or no named sheet, is returned whole; narrowing applies only
        // when there are two or more sheets to choose from.
        if (reference is not null && sheet is not null && reference.Sheets.Count > 1)
        {
            // Sheet ids are matched with ordinal, case-sensitive comparison, and a missing sheet
            // yields null rather than the whole drawing, so the caller treats it as unread instead
            // of comparing against the wrong sheet.
            if (!reference.Sheets.Any(candidate => string.Equals(candidate.Id, sheet, System.StringComparison.Ordinal)))
            {
                return null;
            }

            return DdmSheetScope.Only(reference, sheet);
        }

        return reference;
    }

    /// <summary>The standard's own learned reference a name refers to; stored references first, then the source patterns.</summary>
    private static string? FingerprintNamed(CompanyDrawingStandard standard, string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        // Fingerprint keys are searched before source patterns; a null Key from the first search
        // falls through to the patterns, so a name missing from both gives null.
        return standard.ReferenceFingerprints.FirstOrDefault(entry => SameFile(entry.Value, reference)).Key
            ?? standard.SourcePatterns.FirstOrDefault(pattern => SameFile(pattern.Reference, reference))?.Fingerprint;
    }

    /// <summary>Whether two references name one file — compared by file name without extension.</summary>
    private static bool SameFile(string? a, string? b)
    {
        // Names are trimmed and compared without folder or extension, ignoring case, so a plain
        // name and a full path with an extension count as the same file; a blank value on either
        // side never matches.
        return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
            && string.Equals(System.IO.Path.GetFileNameWithoutExtension(a.Trim()), System.IO.Path.GetFileNameWithoutExtension(b.Trim()), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether the model the reference draws is the file in hand.</summary>
    private static bool Draws(string? storedModel, string modelFileName)
        => !string.IsNullOrWhiteSpace(storedModel)
        && string.Equals(storedModel, modelFileName, System.StringComparison.OrdinalIgnoreCase);

    private static DrawingDocumentModel? Stored(ReplicaStore store, string standardId, string fingerprint)
    {
        var stored = store.ModelOf(standardId, fingerprint);
        if (stored is null)
        {
            return null;
        }

        var directory = store.Find(standardId, new[] { fingerprint }, stored);
        foreach (var unreadable in directory.Unreadable)
        {
            Logger.Warn("[DrawReview] a stored reference could not be read: " + unreadable);
        }

        return directory.Found?.Reference;
    }

    private static bool IsUnder(string directory, string root)
    {
        var path = System.IO.Path.GetFullPath(directory);
        // Both paths are made full and the root's trailing separator is dropped, so the separator
        // appended below means a sibling folder whose name only starts with the root's name does
        // not count as under it.
        var base_ = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(root));
        // The root itself is not under itself; only paths strictly inside it match, and the
        // comparison ignores case.
        return path.StartsWith(base_ + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The reference named here — the standard's replica first, then the standard's records.</summary>
    private async Task<DrawingDocumentModel?> DocumentAsync(string standardId, string fingerprint, string? referenceFile, CancellationToken ct)
    {
        // The replica is tried first and the records only when it holds nothing; the records
        // lookup is the only awaited step here.
        return Stored(_replicas, standardId, fingerprint)
            ?? (await _records.RecordAsync(standardId, fingerprint, referenceFile, ct).ConfigureAwait(false))?.Document;
    }

    /// <summary>Renders the reference's active (or first) sheet from the standard's records.</summary>
    private async Task<byte[]?> RenderAsync(string standardId, string fingerprint, DrawingDocumentModel reference, CancellationToken ct)
    {
        // Without a record there is nothing to render from, so the picture is dropped even when
        // the document itself came from the replica.
        if (await _records.RecordAsync(standardId, fingerprint, reference.File, ct).ConfigureAwait(false) is not { } @record)
        {
            return null;
        }

        // A reference with no active sheet and no sheets leaves the id null, which matches only a
        // render with a null sheet or the lone-render case.
        var initialSheet = reference.ActiveSheet ?? reference.Sheets.FirstOrDefault()?.Id;
        if (RenderOf(@record, initialSheet) is not { } render)
        {
            return null;
        }

        return await _records.RenderAsync(standardId, render, ct).ConfigureAwait(false);
    }

    /// <summary>The record's rendering of the sheet — or of the only one it holds, which is one drawing, not a guess.</summary>
    private static ReferenceRecordAsset? RenderOf(ReferenceRecord record, string? sheet)
        => record.Renders?.FirstOrDefault(render => string.Equals(render.Sheet, sheet, System.StringComparison.Ordinal))
            ?? (record.Renders is { Count: 1 } renders && record.Document?.Sheets is not { Count: > 1 } ? renders[0] : null);
}
