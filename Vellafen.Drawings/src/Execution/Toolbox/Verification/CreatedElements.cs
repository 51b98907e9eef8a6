using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

// Judges the statements that require a new element. A statement whose receipt
// names its created element is judged by that name against the after-read. The
// rest are pooled by kind, filter and scope, and judged against the changes
// between the reads that no judgement by name has already claimed.
internal static partial class CreatedElements
{
    private sealed record Creation(int Index, StatementScope Scope, AddsElement Adds)
    {
        public string Where => Scope.Where(Adds.Scope);

        public string Noun => DdmElementNames.Noun(Adds.Kind);

        public string Shortfall => $"no new {Noun} appeared{Where}";

        public string? Unlisted(GroupReads reads)
        {
            string? reason = Scope.Unlisted(Adds.Kind, Adds.Scope);
            return reason is null ? null : $"whether a new {Noun} appeared{Where} was not read: {reason}";
        }

        // A missing element whose kind was not listed is unobservable rather than missing.
        public Judgement Missing(GroupReads reads, string evidence)
        {
            string? reason = Unlisted(reads);
            return reason is null ? Judgement.Missing(evidence) : Judgement.Unobservable(reason);
        }
    }

    private const string Separator = "; ";
    private const int NoneCounted = 0;

    public static IReadOnlyDictionary<int, Judgement> Judge(
        GroupReads reads, IReadOnlyList<StatementScope> scopes)
    {
        List<Creation> creations = scopes
            .Select((scope, index) => scope.Delta.Requires is AddsElement adds
                ? new Creation(index, scope, adds)
                : null)
            .OfType<Creation>()
            .ToList();

        // A creation whose receipt names handles is judged by the element those
        // handles name.
        IReadOnlyDictionary<int, Judgement> byHandle = creations
            .Select(creation => (creation, handles: HandlesOf(creation)))
            .Where(named => named.handles.Count > 0)
            .ToDictionary(named => named.creation.Index,
                named => ByHandle(reads, named.creation, named.handles));

        // Changes a judgement by name claims may not be claimed again by the pools below.
        HashSet<DdmChange> claimed = byHandle.Values
            .SelectMany(judged => reads.Changes.Where(judged.Claims))
            .ToHashSet();

        // The remaining creations are pooled by kind, filter, scope and place.
        IEnumerable<KeyValuePair<int, Judgement>> plural = creations
            .Where(creation => !byHandle.ContainsKey(creation.Index))
            .GroupBy(creation => (creation.Adds.Kind, creation.Adds.Filter, creation.Adds.Scope, creation.Where))
            .SelectMany(pool => Allocate(reads, pool.ToList(), claimed.ToReadOnlySet()));

        // Keys never collide: by-handle indexes were excluded from the pools.
        return byHandle.Concat(plural).ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    // The names the receipt gives the created element:
    //   view       — the created handles' view names and the receipt's view name
    //   note       — the created handles' note names and the receipt's NoteId
    //   dimension  — the created handles' dimension ids and the receipt's DimensionId
    //   table      — the created handles' table names, in each addressable form
    private static IReadOnlyList<string> HandlesOf(Creation creation)
    {
        ToolReceipt receipt = creation.Scope.Statement.Receipt;
        IEnumerable<string> handles = creation.Adds.Kind switch
        {
            DdmElementKind.View => receipt.Created.Select(ToolHandles.ViewName)
                .Append(receipt.View?.Name),
            DdmElementKind.Note => receipt.Created.Select(ToolHandles.NoteName)
                .Append(receipt.Note?.NoteId),
            DdmElementKind.Dimension => receipt.Created.Select(ToolHandles.DimensionId)
                .Append(receipt.Dimension?.DimensionId),
            DdmElementKind.Table => receipt.Created.SelectMany(handle =>
                DrawingTableKinds.Addressable.Select(kind => ToolHandles.TableName(handle, kind))),
            _ => [],
        };

        // Null names from absent receipt parts and empty names are dropped, and duplicates
        // removed, so a count of zero means the receipt names nothing.
        return handles.OfType<string>().Where(name => name.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    }

    // The after-read element a handle names, preferring one the before-read did not
    // hold. None is a shortfall; an element whose kind failed to list is
    // unobservable; an element that appeared is judged as created; one that was
    // already there proves nothing.
    private static Judgement ByHandle(GroupReads reads, Creation creation, IReadOnlyList<string> handles)
    {
        DdmElement? answering = reads.After.Values
            .Where(element => element.Key.Kind == creation.Adds.Kind
                && handles.Any(handle => element.AnswersTo(handle))
                && creation.Scope.Houses(creation.Adds.Scope, element)
                && StatementScope.Passes(creation.Adds.Filter, element))
            .OrderBy(element => reads.Before.ContainsKey(element.Key))
            .FirstOrDefault();
        if (answering is null)
        {
            // The evidence quotes only the first name; the others are the same element in other
            // forms.
            return creation.Missing(
                reads,
                $"the receipt names {DdmElementNames.Of(creation.Adds.Kind, handles[0])}, " +
                $"which the after-read does not hold{creation.Where}");
        }

        if (reads.FailedToList(answering) is { } kind)
        {
            return Judgement.Unobservable(RequirementJudge.NotRead(answering.Name, kind));
        }

        DdmChange? appeared = reads.Changes.FirstOrDefault(change =>
            change.Key == answering.Key && change.Kind is DdmChangeKind.Appeared);
        if (appeared is not null)
        {
            // Judged like a pooled creation, so its claims also cover elements built inside it and
            // keep the pools from taking them.
            return Created(reads, creation, [appeared]);
        }

        // Proven nothing, since the named element existed before; Missing here skips the unlisted
        // check because the element was read.
        return Judgement.Missing(
            $"the receipt names {answering.Name}, which was on the sheet before the group");
    }

    // The unclaimed changes that create the pool's kind; a kind without a census
    // count is picked change by change, a counted one is judged by its count.
    private static IEnumerable<KeyValuePair<int, Judgement>> Allocate(
        GroupReads reads, IReadOnlyList<Creation> pool, IReadOnlySet<DdmChange> claimed)
    {
        Creation first = pool[0];
        // Every creation in a pool shares kind, filter, scope and place, so the first one stands
        // for the whole pool.
        List<DdmChange> fresh = reads.Changes
            .Where(change => !claimed.Contains(change) && Creates(change, first))
            .ToList();
        // Kinds with a census count can grow by alteration as well as appearance, so they go to
        // the counted judgement rather than one change each.
        if (!DdmFields.Census.Count.ContainsKey(first.Adds.Kind))
        {
            return Picked(reads, pool, fresh);
        }

        return Counted(reads, pool, fresh);
    }

    private static IEnumerable<KeyValuePair<int, Judgement>> Picked(
        GroupReads reads, IReadOnlyList<Creation> pool, List<DdmChange> fresh)
    {
        // Each statement creating exactly one element takes one change, preferring
        // one that reads its requested value.
        foreach (Creation creation in pool.Where(creation => creation.Adds.Count is AddedCount.ExactlyOne))
        {
            // A change reading the requested value is taken first so that two one-element
            // statements asking for different values each get their own.
            DdmChange? change = fresh.FirstOrDefault(change => Reads(creation, change))
                ?? fresh.FirstOrDefault();
            if (change is null)
            {
                yield return new(creation.Index, creation.Missing(reads, creation.Shortfall));
            }
            else
            {
                // Removing the taken change keeps the next one-element statement from proving
                // itself on the same element.
                fresh.Remove(change);
                yield return new(creation.Index, Created(reads, creation, [change]));
            }
        }

        // A statement creating at least one element is judged against every change left.
        foreach (Creation creation in pool.Where(creation => creation.Adds.Count is AddedCount.AtLeastOne))
        {
            yield return new(creation.Index, fresh.Count is 0
                ? creation.Missing(reads, creation.Shortfall)
                : Created(reads, creation, fresh.ToList()));
        }
    }

    // A counted kind is judged by how far its census count grew: each statement creating
    // exactly one element takes one of the growth, and a statement creating at least one needs
    // some growth left after them.
    private static IEnumerable<KeyValuePair<int, Judgement>> Counted(
        GroupReads reads, IReadOnlyList<Creation> pool, List<DdmChange> fresh)
    {
        int grown = fresh.Sum(Increment);
        foreach (Creation creation in pool.Where(creation => creation.Adds.Count is AddedCount.ExactlyOne))
        {
            if (grown < 1)
            {
                yield return new(creation.Index, creation.Missing(reads, creation.Shortfall));
                continue;
            }

            grown--;
            yield return new(creation.Index, Created(reads, creation, fresh.ToList()));
        }

        foreach (Creation creation in pool.Where(creation => creation.Adds.Count is AddedCount.AtLeastOne))
        {
            yield return new(creation.Index, grown < 1
                ? creation.Missing(reads, creation.Shortfall)
                : Created(reads, creation, fresh.ToList()));
        }
    }

    private static bool Creates(DdmChange change, Creation creation)
    {
        // Only changes of the creation's kind and inside its scope count; others would let an
        // unrelated element prove the statement.
        if (change.Key.Kind != creation.Adds.Kind || !creation.Scope.Houses(creation.Adds.Scope, change.Element))
        {
            return false;
        }

        return StatementScope.Passes(creation.Adds.Filter, change.Element)
            && (change.Kind is DdmChangeKind.Appeared || Increment(change) > 0);
    }

    // How far a change moved the kind's census count: an appeared element's whole
    // count, or the difference an alteration of the count field made.
    private static int Increment(DdmChange change)
    {
        if (!DdmFields.Census.Count.TryGetValue(change.Key.Kind, out DdmField<int>? field))
        {
            return 0;
        }

        // Example: a count field altered from 2 to 5 gives 3; a missing count on either side is
        // read as 0.
        return change.Kind == DdmChangeKind.Appeared
            ? change.Element.Value(field).AsCount() ?? NoneCounted
            : change.Alteration is { Field: var moved } counting && ReferenceEquals(moved, field)
                ? (counting.After.AsCount() ?? NoneCounted)
                    - (counting.Before.AsCount() ?? NoneCounted)
                : 0;
    }

    // Whether the change's element carries the statement's reading field with the
    // requested value.
    private static bool Reads(Creation creation, DdmChange change) =>
        creation.Adds is { ReadingField: { } field, ReadingValue: { } requested }
        && creation.Scope.Requested(requested) is { } wanted
        && change.Element.Carries(field) && change.Element.Value(field).Same(wanted);

    // A statement without a requested reading is proven by its changes; one with a
    // reading is proven only when every created element reads the requested value.
    private static Judgement Created(
        GroupReads reads, Creation creation, IReadOnlyList<DdmChange> created)
    {
        string evidence = string.Join(Separator, created.Select(change => change.Describe()));
        // A created element also claims what appeared inside it, so its own contents are not
        // counted again for other statements.
        Func<DdmChange, bool> claims =
            change => created.Contains(change) || created.Any(made => Inside(made, change));
        if (creation.Adds is not { ReadingField: { } field, ReadingValue: { } requested }
            || creation.Scope.Requested(requested) is not { } wanted)
        {
            // A requested value that resolves to nothing leaves no reading to check, so the
            // changes alone prove it.
            return Judgement.Proven(evidence, claims);
        }

        DdmChange? unread = created.FirstOrDefault(change => !Reads(creation, change));
        if (unread is null)
        {
            return Judgement.Proven($"{evidence} reading {wanted.Show()}", claims);
        }

        // When the reading field could not be read, the verdict is unobservable instead of a wrong
        // value.
        return RequirementJudge.Unread(reads, unread.Element, [field]) is { } reason
            ? Judgement.Unobservable(reason)
            : Judgement.NotObserved(
                $"{evidence}, but its {field} reads {(unread.Element.Carries(field) ? unread.Element.Value(field).Show() : "(none)")}, " +
                $"not the requested {wanted.Show()}",
                claims);
    }

    // An appeared element built inside the created one: owned by its view, or, for a
    // created sheet, placed on that sheet.
    private static bool Inside(DdmChange made, DdmChange change) =>
        change.Kind is DdmChangeKind.Appeared
        && change.Key != made.Key
        && (made.Element.ViewName is { } viewName
            ? change.Element.OwnedBy(viewName)
            : made.Key.Kind is DdmElementKind.Sheet && change.Key.OnSheet(made.Key.Id));
}
