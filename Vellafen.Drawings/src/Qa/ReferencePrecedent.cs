using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Whose practice this drawing is judged by, when it is not the company's own: the replica being recreated, the drawing being
/// edited, the drawing it is compared with, or the reference a production plan follows.
/// </summary>
public sealed class ReferencePrecedent
{
    private static readonly IReadOnlyDictionary<string, string> NoViews = new Dictionary<string, string>();

    public static ReferencePrecedent None { get; } = new(ReferenceRelation.None, null, [], NoViews);

    private ReferencePrecedent(ReferenceRelation relation, string? reference, IReadOnlyList<ReferenceConvention> conventions, IReadOnlyDictionary<string, string> referenceViewOf)
    {
        Relation = relation;
        Reference = reference;
        _conventions = conventions;
        // Conventions learned before families existed carry no family at all; only then may a
        // finding's action stand in for its family. An empty list counts as learned before
        // families.
        _learnedBeforeConstructFamilies = conventions.All(convention => convention.Family is null);
        _referenceViewOf = referenceViewOf;
    }

    /// <summary>
    /// A millimetre of slack, so a drawing that floats as far as its reference, give or take
    /// rounding, still counts as no further.
    /// </summary>
    private const double SameReachMetres = 0.001;

    private readonly IReadOnlyList<ReferenceConvention> _conventions;
    private readonly IReadOnlyDictionary<string, string> _referenceViewOf;
    private readonly bool _learnedBeforeConstructFamilies;

    /// <summary>How this drawing is held against its reference. The honest "none" when the company's standard is the only judge.</summary>
    public ReferenceRelation Relation { get; }

    /// <summary>The drawing this one is measured against, by its filename.</summary>
    public string? Reference { get; }

    /// <summary>
    /// The standard this drawing is held to: none of the company's when it recreates, edits or is compared with its reference.
    /// </summary>
    /// <param name="active">The standard this judgement would otherwise rest on — the company's own.</param>
    /// <returns>
    /// <c>null</c> when the reference judges this drawing; otherwise <paramref name="active"/>.
    /// </returns>
    public CompanyDrawingStandard? JudgedBy(CompanyDrawingStandard active)
        => Relation is ReferenceRelation.RecreatesTheReference or ReferenceRelation.EditsTheReference or ReferenceRelation.ComparedWith
            ? null
            : active;

    /// <summary>
    /// The one reference relating this machine's drawings to the drawing being judged: the drawing is a reference itself,
    /// edits a stored reference, recreates one by fingerprint, or follows its production plan's reference.
    /// </summary>
    /// <param name="sources">The admitted references, in the order of their candidates.</param>
    /// <param name="drawingPath">The drawing being judged.</param>
    /// <param name="stampedAsAReplica">Whether its own stamp names it a recreation.</param>
    /// <param name="plan">The production plan, for a drawing that follows another's method.</param>
    /// <param name="snapshot">The drawing's own geometry, for which of its views are the asked-for set.</param>
    public static ReferencePrecedent For(
        IReadOnlyList<ReferenceSource> sources,
        string? drawingPath,
        bool stampedAsAReplica,
        DrawingPlan? plan,
        DrawingLayoutSnapshot? snapshot)
    {
        ArgumentNullException.ThrowIfNull(sources);

        // The order of these checks is the precedence: being a learned reference outranks editing
        // a stored one, which outranks recreating by fingerprint, which outranks a production
        // plan's reference.
        if (sources.Any(source => LearnedReferenceFile.IsOneOf(source.Standard, drawingPath)))
        {
            return new ReferencePrecedent(ReferenceRelation.IsTheReference, Path.GetFileName(drawingPath), [], NoViews);
        }

        if (sources.FirstOrDefault(source => LearnedReferenceFile.NamesTheStoredReference(source.Standard, drawingPath, source.StoredForItsModel)) is { StoredForItsModel: { } stored })
        {
            return Drawn(ReferenceRelation.EditsTheReference, stored);
        }

        // A fingerprint match alone is not enough; the drawing's own stamp must also name it a
        // recreation.
        if (stampedAsAReplica &&
            sources.FirstOrDefault(source => source.StoredForItsModel is { } match && LearnedReferenceFile.Fingerprinted(source.Standard.ReferenceFingerprints.Keys, match.Fingerprint)) is
            {
                StoredForItsModel: { } replicated,
            })
        {
            return Recreating(replicated);
        }

        if (plan is not null)
        {
            return Following(plan, snapshot);
        }

        // Nothing relates this drawing to a reference, so the company's standard alone judges it.
        return None;
    }

    /// <summary>Judged by the drawing it recreates, in terms of the convention that drew it.</summary>
    public static ReferencePrecedent Recreating(StoredReplica stored)
        => Drawn(ReferenceRelation.RecreatesTheReference, stored);

    /// <summary>
    /// Judged against a foreign drawing of the same part, in terms of the conventions it is drawn by.
    /// </summary>
    public static ReferencePrecedent ComparedWith(Contracts.Ddm.DrawingDocumentModel reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        return new ReferencePrecedent(ReferenceRelation.ComparedWith, reference.File, ReferenceConventions.Of(reference), NoViews);
    }

    /// <summary>
    /// Whether this reference's practice accounts for a finding at all — every flavour of relation, the plan included. A finding
    /// shown as information for any other reason stays information; this speaks only to what the paper's own practice explains.
    /// </summary>
    public bool Excuses(string family, string code, string? drawnView)
        => Relation switch
        {
            ReferenceRelation.None => false,
            ReferenceRelation.IsTheReference => true,
            ReferenceRelation.RecreatesTheReference or ReferenceRelation.EditsTheReference => _conventions.Any(convention => Holds(convention, family, code) && InTheSameView(convention.View, drawnView)),
            _ => _conventions.Any(convention => Holds(convention, family, code)),
        };

    /// <summary>
    /// Whether a convention speaks for the finding: by its family, or by its action when the conventions were learned without families.
    /// </summary>
    private bool Holds(ReferenceConvention convention, string family, string code)
        => convention.Family == family
           || (_learnedBeforeConstructFamilies && string.Equals(
               convention.Action,
               DrawingRevisionCatalog.RuleFor("gate." + code).Action,
               StringComparison.Ordinal));

    /// <summary>Whether the drawn view is the one the reference drew the convention in; with no view named on either side, it is.</summary>
    private bool InTheSameView(string? referenceView, string? drawnView)
        => referenceView is null ? drawnView is null : drawnView is not null && Follows(drawnView, referenceView);

    private static ReferencePrecedent Drawn(ReferenceRelation relation, StoredReplica stored)
    {
        ArgumentNullException.ThrowIfNull(stored);

        // Each named view of the reference stands for itself.
        Dictionary<string, string> viewOf = new(StringComparer.OrdinalIgnoreCase);
        // Unnamed views are skipped, and a repeated name keeps its first entry; names match
        // without regard to case.
        foreach (DdmView view in stored.Reference.Views.Where(view => view.Name.Length > 0))
        {
            viewOf.TryAdd(view.Name, view.Name);
        }

        return new ReferencePrecedent(relation, stored.Reference.File, ReferenceConventions.ToRedraw(stored.Reference), viewOf);
    }

    /// <summary>Judged against the drawing a production plan was asked to repeat, in terms of that plan's follow-reference clause.</summary>
    public static ReferencePrecedent Following(DrawingPlan plan, DrawingLayoutSnapshot? snapshot)
    {
        ArgumentNullException.ThrowIfNull(plan);

        FollowedReference? followed = plan.Meta.FollowsReference;
        // A plan that follows no reference leaves the company's standard as the only judge.
        if (followed is null)
        {
            return None;
        }

        Dictionary<string, string> asked = new(StringComparer.OrdinalIgnoreCase);
        foreach (DrawingViewSpec spec in plan.Sheets.SelectMany(sheet => sheet.Views))
        {
            // Only planned views that both have an id and name a reference view take part; the
            // first spec for an id wins.
            if (spec?.Id is { } id && spec.ReferenceView is { } name)
            {
                asked.TryAdd(id, name);
            }
        }

        Dictionary<string, string> viewOf = new(StringComparer.OrdinalIgnoreCase);
        // A drawn view is tied to a reference view through its planned id. For example, drawn view
        // "Drawing View1" planned as "front", where the plan asks "front" to follow reference view
        // "Front", maps "Drawing View1" to "Front".
        foreach (ViewLayoutInfo? view in snapshot?.Views ?? [])
        {
            if (view?.Name is { Length: > 0 } name && view.PlannedId is { } id && asked.TryGetValue(id, out string? referenceView))
            {
                viewOf.TryAdd(view.Name, referenceView);
            }
        }

        return new ReferencePrecedent(ReferenceRelation.FollowsTheReference, followed.Reference, followed.Conventions, viewOf);
    }

    /// <summary>
    /// The markers as they stand against what is on this paper, word for word otherwise: the same list comes back when there
    /// is no reference. View findings and sheet findings the reference explains become informational, each by its own standing.
    /// </summary>
    public IReadOnlyList<DrawingReviewMarker> AsItsReferenceDrawsIt(
        IReadOnlyList<DrawingReviewMarker> markers,
        ViewsOnPaper drawn)
    {
        ArgumentNullException.ThrowIfNull(markers);
        ArgumentNullException.ThrowIfNull(drawn);

        if (Relation == ReferenceRelation.None)
        {
            // The very same list instance comes back, not a copy.
            return markers;
        }

        // View findings are settled first, because a standing unexcused view finding blocks sheet
        // findings of the same action.
        List<bool> inAView = markers.Select(marker => marker.ViewName is { } name && Excused(marker, name, drawn)).ToList();

        // Actions of view findings that stay unexcused and still stand; a sheet finding with one
        // of these actions cannot be excused.
        HashSet<string> doneWhereTheReferenceDoesNot = markers
            .Where((marker, index) => marker.ViewName is not null && !inAView[index] && DrawingRevisionSheets.Stands(marker))
            .Select(ActionOf)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

        // Excused findings are kept, not dropped: they become informational and are flagged as
        // following the reference.
        return markers
            .Select((marker, index) => inAView[index] || (marker.ViewName is null && ExcusedOnTheSheet(marker, doneWhereTheReferenceDoesNot.ToReadOnlySet()))
                ? marker with { Severity = "info", FollowsReference = true }
                : marker)
            .ToList();
    }

    /// <summary>
    /// Whether a view finding stands down: it names a convention of the reference that was left out, or that the drawing
    /// followed in the very view the reference drew it, reaching no further off the paper or past the row than the reference did.
    /// </summary>
    private bool Excused(DrawingReviewMarker marker, string drawnView, ViewsOnPaper drawn)
    {
        // Only standing revisions are weighed; info, unmeasured findings and non-revision rules
        // are never excused here.
        if (!IsARevision(marker))
        {
            return false;
        }

        // A drawing that is itself the reference excuses every revision finding.
        if (Relation == ReferenceRelation.IsTheReference)
        {
            return true;
        }

        string? action = ActionOf(marker);
        // A convention left out excuses its action in any view; otherwise it must have been drawn
        // in the matching view and reach no further than the reference did.
        return action is not null && _conventions.Any(convention => string.Equals(convention.Action, action, StringComparison.Ordinal)
            && (convention.LeftOut
                || (convention.View is { } referenceView
                    && Follows(drawnView, referenceView)
                    && AsFarOnThePaper(convention, drawn.Find(drawnView))
                    && FloatsNoFurther(convention, drawn.FloatsPastRow(drawnView)))));
    }

    /// <summary>
    /// Whether a sheet finding stands down: the reference holds a convention of its action, and no standing view finding of
    /// the same action was left unexcused.
    /// </summary>
    private bool ExcusedOnTheSheet(DrawingReviewMarker marker, IReadOnlySet<string> doneWhereTheReferenceDoesNot)
    {
        // Same gate as for view findings: only standing, measured revisions can stand down.
        if (!IsARevision(marker))
        {
            return false;
        }

        if (Relation == ReferenceRelation.IsTheReference)
        {
            return true;
        }

        string? action = ActionOf(marker);
        // A sheet finding needs no view match, only a convention of the same action and no
        // unexcused view finding of that action.
        return action is not null && !doneWhereTheReferenceDoesNot.Contains(action) && _conventions.Any(convention => string.Equals(convention.Action, action, StringComparison.Ordinal));
    }

    /// <summary>Whether a drawing asks to be compared as its reference asked — under the same name, allowing for case.</summary>
    private bool Follows(string drawnView, string referenceView)
        => _referenceViewOf.TryGetValue(drawnView, out string? asked) && string.Equals(asked, referenceView, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a view-inside-sheet convention is met: the drawn view reaches no further off the paper than the reference's did.
    /// Any other convention is met here.
    /// </summary>
    private static bool AsFarOnThePaper(ReferenceConvention convention, ViewOnPaper? drawn)
        => convention.Action != "viewInsideSheet" || (convention.OnPaper is { } limit && drawn is not null && drawn.NoFurtherOffThan(limit));

    /// <summary>Whether the drawing settles no further past the main view's row than the remembered number adds at most.</summary>
    private static bool FloatsNoFurther(ReferenceConvention convention, double? drawnPastRowM)
        => convention.FloatsPastRowM is not { } asked
            || (drawnPastRowM is { } drawnIs && drawnIs <= asked + SameReachMetres);

    /// <summary>
    /// Severity compares with "info" by exact case.
    /// </summary>
    private static bool IsARevision(DrawingReviewMarker marker)
        => marker.Severity != "info" && !marker.Unmeasured
           && DrawingRevisionCatalog.RuleFor(marker.Code).Kind == RevisionRuleKind.Revision;

    private static string? ActionOf(DrawingReviewMarker marker)
        => DrawingRevisionCatalog.RuleFor(marker.Code).Action;
}
