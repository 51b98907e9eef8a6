using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// What one statement of a Program explains, resolved against the read-backs of the drawing
/// before and after it ran. A change in any other statement's scope is not explained by it.
/// </summary>
internal sealed class StatementScope
{
    private readonly GroupReads _reads;
    private readonly IReadOnlySet<string> _aligned;
    private readonly IReadOnlySet<string> _descendants;
    private readonly IReadOnlySet<string> _followingSheetScale;
    private readonly IReadOnlySet<string> _followingTargetScale;
    private readonly IReadOnlySet<string> _dependents;
    private readonly IReadOnlySet<string> _sectionsCutOnTarget;
    private readonly bool _reprojected;

    public StatementScope(GroupReads reads, ExecutedStatement statement, OpDelta delta)
    {
        _reads = reads;
        Statement = statement;
        Delta = delta;
        Target = reads.Either(statement.Target);

        // Aligned views only count as moved along with the target when the target's own position
        // changed; otherwise the set stays empty, so no aligned view is explained.
        bool moved = Target is not null && Changed(Target.Key, DdmFields.View.Position);
        var aligned = moved
            ? ViewNames(reads.Views.Where(view => view.Aligned && view.BaseView == TargetView))
            : new HashSet<string>(StringComparer.Ordinal).ToReadOnlySet();
        _aligned = aligned;

        // A statement with no target view has no descendants, dependents or scale followers,
        // because the walk starts from an empty root list.
        _descendants = DescendantsOf(TargetView is null ? Array.Empty<string>() : [TargetView]);

        _dependents = DescendantsOf(
            TargetView is null ? Array.Empty<string>() : [TargetView], Dependent);

        // Views only follow a sheet rescale when the sheet's scale actually changed. Those
        // followers and any of their children that follow their parent's scale are then all in
        // scope.
        var rescaled = SheetChanged(DdmFields.Sheet.Scale)
            ? reads.Views.Where(view =>
                view.FollowsSheetScale && view.Key.OnSheet(SheetId)).ToList()
            : [];
        _followingSheetScale = ViewNames(rescaled).Union(
                DescendantsOf(ViewNames(rescaled), FollowsItsParent))
            .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
        _followingTargetScale = DescendantsOf(
            TargetView is null ? Array.Empty<string>() : [TargetView], FollowsItsParent);
        // Sections only count as recut when the target itself moved or was rescaled. Only sections
        // whose labels the target carries are gathered.
        _sectionsCutOnTarget = SectionsCutOn(
            Target is not null && Recut(Target.Key) ? [Target] : []);
        _reprojected = SheetChanged(DdmFields.Sheet.Projection);
    }

    public ExecutedStatement Statement { get; }
    public OpDelta Delta { get; }

    /// <summary>
    /// The element the statement acted on, from whichever drawing carries it.
    /// </summary>
    public DdmElement? Target { get; }

    public string TargetView => Target?.ViewName;
    /// <summary>
    /// The sheet is looked up by its name after any renames, so a sheet renamed by the program is
    /// still matched.
    /// </summary>
    private string SheetId => _reads.Renames.Sheet(Statement.Sheet.Id);

    /// <summary>
    /// The element a change of the named kind to the target is about.
    /// </summary>
    public DdmElementKey Subject(DdmElementKind kind) => kind switch
    {
        DdmElementKind.Document => DdmElementKey.Document,
        DdmElementKind.Sheet when Statement.Target?.Kind is not DdmElementKind.Sheet =>
            DdmElementKey.OfSheet(SheetId),
        _ => Statement.Target
    };

    /// <summary>
    /// What a declared request asks the target to be.
    /// </summary>
    public DdmValue Requested(RequestedValue value) => value.Of(Context);

    /// <summary>
    /// The reason a declared request cannot be compared, for the report.
    /// </summary>
    public string Unresolved(RequestedValue value) => value.Unresolved(Context);

    /// <summary>
    /// A view as it stands after the program, by the name the statement knew it by.
    /// </summary>
    public DdmElement ViewAfter(string name) => _reads.After.Values.FirstOrDefault(element =>
        element.Key.Kind == DdmElementKind.View &&
        element.Key.OnSheet(SheetId) &&
        element.ViewName == _reads.Renames.View(SheetId, name));

    /// <summary>
    /// The statement's request, sheet, receipt and target, for resolving a declared value.
    /// </summary>
    private RequestContext Context => new(
        Statement.Request, Statement.Sheet, Statement.Receipt, Target);

    /// <summary>
    /// Whether the change is covered by the cascade's declaration and its kind is among those
    /// the cascade names.
    /// </summary>
    public bool Explains(OpCascade cascade, DdmChange change) =>
        Covers(cascade.Where, change.Element) && Allows(cascade, change);

    /// <summary>
    /// Filter and requested-value checks run first and reject the element outright. Only after that
    /// is it matched by kind and scope, or through the view that owns it when the selector takes
    /// owned elements.
    /// </summary>
    public bool Covers(DdmSelector selector, DdmElement element)
    {
        if (!Passes(selector.Filter, element) ||
            selector.Reads is { } reads && !ReadsRequested(element, reads))
        {
            return false;
        }
        if (selector.Covers(element.Key.Kind) && InScope(selector.Scope, element))
        {
            return true;
        }
        return selector.WithOwned && element.OwnerView is { } owner &&
            ViewsIn(selector.Scope).Contains(owner);
    }

    /// <summary>
    /// Whether the element is within a declared scope, whether or not it changed.
    /// </summary>
    public bool Houses(DdmScope scope, DdmElement element) => scope switch
    {
        DdmScope.Target => TargetView is { } view
            ? element.OwnedBy(view)
            : element.Key.OnSheet(SheetId) &&
              (element.OwnerView is null || element.OwnedBy(SheetId)),
        _ => InScope(scope, element)
    };

    /// <summary>
    /// An unknown filter throws instead of passing, so a filter the read-back cannot apply is never
    /// treated as a match.
    /// </summary>
    public static bool Passes(DdmFilter filter, DdmElement element) => filter switch
    {
        DdmFilter.None => true,
        DdmFilter.Balloon => element.Balloon,
        DdmFilter.NotBalloon => !element.Balloon,
        DdmFilter.FormatOwned => element.FormatOwned,
        DdmFilter.LinkedToSheetScale => Links(element, "SW-Sheet Scale"),
        DdmFilter.LinkedToSheetCount => Links(element, "SW-Total Sheets"),
        DdmFilter.ViewLabel => element.ViewLabel,
        DdmFilter.RevisionTable => DrawingTableKinds.Is(element.TableKind, "revision"),
        _ => throw new ArgumentOutOfRangeException(nameof(filter), filter,
            "a DDM filter the read-back cannot apply")
    };

    /// <summary>
    /// Where a declared scope puts something, for the report. A target that names no view
    /// reads as the sheet the statement acts on.
    /// </summary>
    public string Where(DdmScope scope) => scope switch
    {
        DdmScope.Target when TargetView is { } view => $" in {view}",
        DdmScope.Target or DdmScope.TargetSheet => $" on {Statement.Sheet.Id}",
        _ => ""
    };

    /// <summary>
    /// Appearance and disappearance are allowed by their own flags. Any other change needs a field,
    /// and it is allowed by any-field, by placement when the field is a placement field, or by
    /// being named in the cascade.
    /// </summary>
    private static bool Allows(OpCascade cascade, DdmChange change) => change.Kind switch
    {
        DdmChangeKind.Appeared =>
            cascade.Changes.HasFlag(ExplainedChange.Appearance),
        DdmChangeKind.Disappeared =>
            cascade.Changes.HasFlag(ExplainedChange.Disappearance),
        // An unread field was in nobody's scope and explains nothing.
        _ => change.Field is { } field && (
            cascade.Changes.HasFlag(ExplainedChange.AnyField) ||
            cascade.Changes.HasFlag(ExplainedChange.Placement) && field.Placement ||
            cascade.Changes.HasFlag(ExplainedChange.NamedFields) &&
            cascade.Fields.Contains(field))
    };

    /// <summary>
    /// A statement with no target is scoped to its sheet, keyed by the sheet's name after renames.
    /// </summary>
    private bool InScope(DdmScope scope, DdmElement element) => scope switch
    {
        DdmScope.Target => element.Key == (Statement.Target ?? DdmElementKey.OfSheet(SheetId)),
        DdmScope.OwnedByTarget => TargetView is { } view && element.OwnedBy(view),
        DdmScope.AlignedToTarget => IsViewIn(_aligned, element),
        DdmScope.DescendantsOfTarget => IsViewIn(_descendants, element),
        DdmScope.DependentsOfTarget => IsViewIn(_dependents, element),
        DdmScope.SectionsCutOnTarget => IsViewIn(_sectionsCutOnTarget, element),
        DdmScope.ParentOfTarget => Target?.BaseView is { } parent && element.ViewName == parent,
        DdmScope.FollowingSheetScale => IsViewIn(_followingSheetScale, element),
        DdmScope.FollowingTargetScale => IsViewIn(_followingTargetScale, element),
        DdmScope.ReprojectedSheet => _reprojected && element.Key.OnSheet(SheetId),
        DdmScope.TargetSheet => element.Key.OnSheet(SheetId),
        DdmScope.Document => element.Key.DocumentWide,
        DdmScope.Everywhere => true,
        _ => throw new ArgumentOutOfRangeException(nameof(scope), scope,
            "a DDM scope the read-back cannot place")
    };

    /// <summary>
    /// The notes of the reason a declared selector's element cannot be examined.
    /// </summary>
    public string Unlisted(DdmSelector where) => _reads.FailedToListAny(
        where.Kinds.SelectMany(kind => ListsHolding(kind, where.Scope)));

    /// <summary>
    /// The listings are those that would have held such elements, so a failed listing can be
    /// reported as the reason.
    /// </summary>
    public string Unlisted(DdmElementKind kind, DdmScope scope) =>
        _reads.FailedToListAny(ListsHolding(kind, scope));

    /// <summary>
    /// The note of the reason a named element cannot be examined.
    /// </summary>
    public string Unlisted(DdmElementKey key)
    {
        // When the key is in neither drawing, the reason falls back to the listings of its kind in
        // the target's scope.
        var element = _reads.Either(key);
        return element is null
            ? Unlisted(key.Kind, DdmScope.Target)
            : _reads.FailedToList(element);
    }

    /// <summary>
    /// The listings that hold every element of the named kind in the named scope.
    /// A target that is no view is held by the listing that read it.
    /// </summary>
    private IEnumerable<string> ListsHolding(DdmElementKind kind, DdmScope scope)
    {
        // A target that is not a view is examined through the single listing that read it, not by
        // walking views.
        if (scope is DdmScope.Target && TargetView is null &&
            Target?.ListedBy is { } owner)
        {
            return [owner];
        }
        return OwnersIn(scope).Select(owner => ListReads.Of(kind, owner)).OfType<string>();
    }

    /// <summary>
    /// A target key that matched nothing in either drawing is searched for across every view on the
    /// sheet and the sheet itself.
    /// </summary>
    private IEnumerable<string> OwnersIn(DdmScope scope) => scope switch
    {
        DdmScope.Target when TargetView is { } view => [view],
        DdmScope.Target when Statement.Target is { } key
            && Target is null => ViewsIn(DdmScope.TargetSheet).Append(SheetId),
        DdmScope.Target => [SheetId],
        DdmScope.Everywhere => ViewNames(_reads.Views).Concat(SheetIds()),
        _ => ViewsIn(scope).Append(SheetId)
    };

    private IEnumerable<string> SheetIds() => _reads.Before.Keys.Concat(_reads.After.Keys)
        .Where(key => key.Kind is DdmElementKind.Sheet)
        .Select(key => key.Id)
        .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// This recurses through InScope with a view as the element, so a scope's views are judged by
    /// the same rules as any element.
    /// </summary>
    private IReadOnlySet<string> ViewsIn(DdmScope scope) => ViewNames(
        _reads.Views.Where(view => InScope(scope, view)));

    private bool ReadsRequested(DdmElement element, RequestedValue value)
    {
        // A request that resolves to no value reads as not requested, so the selector does not
        // cover the element.
        if (Requested(value) is not { } wanted)
        {
            return false;
        }
        // The requested value is compared against the drawing after the program, on any of the
        // element's read fields.
        return _reads.After.GetValueOrDefault(element.Key) is { } after &&
            after.Values.Any(pair => pair.Item2.Same(wanted));
    }

    /// <summary>
    /// Breadth-first over BaseView links. The set only records new names, so a cycle or a shared
    /// child is visited once, and the roots themselves are left out.
    /// </summary>
    private IReadOnlySet<string> DescendantsOf(
        IEnumerable<string> roots, Func<DdmElement, bool>? through = null)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        var frontier = new Queue<string>(roots);
        while (frontier.Count > 0)
        {
            var parent = frontier.Dequeue();
            foreach (var name in _reads.Views
                .Where(view => view.BaseView == parent && (through is null || through(view)))
                .Select(view => view.ViewName))
            {
                // A view read without a name cannot be a parent and is skipped.
                if (name is not null && found.Add(name))
                {
                    frontier.Enqueue(name);
                }
            }
        }
        return found.ToReadOnlySet();
    }

    private bool SheetChanged(DdmField field) => Changed(DdmElementKey.OfSheet(SheetId), field);

    private bool Recut(DdmElementKey view) =>
        Changed(view, DdmFields.View.Position) || Changed(view, DdmFields.View.Scale);

    private bool Changed(DdmElementKey key, DdmField field) =>
        _reads.Changes.Any(change => change.Alters(key, field));

    private static bool FollowsItsParent(DdmElement view) => view.FollowsParentScale;

    private static bool Dependent(DdmElement view) =>
        DrawingViewKinds.IsSection(view.ViewType) || DrawingViewKinds.IsDetail(view.ViewType);

    /// <summary>
    /// The sections cut anywhere whose label names one of the given views.
    /// </summary>
    private IReadOnlySet<string> SectionsCutOn(IEnumerable<DdmElement> views)
    {
        var labels = views.SelectMany(view => view.SectionLabels);
        var dependents = SectionRecutPolicy.DependentSectionNames(labels, ViewNames(_reads.Views));
        // Sections deleted by the program are dropped, so only sections still drawn remain in
        // scope.
        var stillDrawn = ViewNames(_reads.After.Values.Where(element =>
            element.Key.Kind == DdmElementKind.View));
        return dependents.Intersect(stillDrawn, StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
    }

    private static bool Links(DdmElement element, string property) =>
        element.Links.Any(link => PropertyLinkParser.Names(link, property));

    private static bool IsViewIn(IReadOnlySet<string> names, DdmElement element) =>
        element.ViewName is { } name && names.Contains(name);

    private static IReadOnlySet<string> ViewNames(IEnumerable<DdmElement> views) =>
        // A view read without its name is left out.
        views.Select(view => view.ViewName).OfType<string>().ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
}
